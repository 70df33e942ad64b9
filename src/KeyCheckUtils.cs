using System;
using Rebex.Utils;

/// <summary>
/// The component's licence-key check. Keys are registered by <see cref="LicenseManager"/>; no key
/// is shipped with the program and this build holds no verifier that could accept one, so every
/// key is refused and every check fails, saying why.
/// </summary>
internal static class KeyCheckUtils
{
    /// <summary>
    /// Registers a key under a name. Returns the reason it was refused, or null when accepted.
    /// </summary>
    public static KeyCheckException Add(string name, string key)
    {
        return new KeyCheckException("The licence key cannot be verified by this build.");
    }

    /// <summary>
    /// Removes the key registered under a name; no key is ever registered, so there is nothing to remove.
    /// </summary>
    public static void ehz(string name)
    {
    }

    /// <summary>
    /// Throws unless a verified key for the component is registered.
    /// </summary>
    public static void Check(ProductInfo info)
    {
        throw new KeyCheckException("No verified licence key for the " + (info?.ComponentName ?? "TLS") + " component is registered.");
    }

    /// <summary>
    /// Checks the key and returns the credential it grants.
    /// </summary>
    public static CredentialInfo CreateCredential(ProductInfo info)
    {
        Check(info);
        return new CredentialInfo(info.Label);
    }
}

/// <summary>
/// The credential that a verified licence key grants.
/// </summary>
internal struct CredentialInfo
{
    private readonly string label;

    public CredentialInfo(string label)
    {
        this.label = label;
    }

    public override string ToString() => label ?? string.Empty;
}

/// <summary>
/// Describes the TLS component for the key check.
/// </summary>
internal static class KeyCheckProvider
{
    public const string ComponentName = "TLS";

    public static ProductInfo GetProductInfo() => new ProductInfo(default(ComponentFeatures), ComponentName, AppConstants.AssemblyVersion.Major, "TLS server", LicenseManager.LicenseKey, ComponentContext.Server);

    public static string GetDescription() => ComponentName + " " + AppConstants.AssemblyVersion;
}

/// <summary>
/// Describes the TLS client component for the key check.
/// </summary>
internal static class ProtocolInfoFactory
{
    public static ProductInfo Create() => new ProductInfo(default(ComponentFeatures), KeyCheckProvider.ComponentName, AppConstants.AssemblyVersion.Major, "TLS client", LicenseManager.LicenseKey, ComponentContext.Client);
}
