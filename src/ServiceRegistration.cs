/*
 * Describes the Windows service entry for the proxy: a default definition built once from the
 * launcher paths, a cached definition loaded from the registry, and extensions that resolve the
 * account a definition runs under to a name or security identifier.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Principal;
using DasMulli.Win32.ServiceUtils;

/// <summary>
///     Shared instance of a service definition for a standard LocalSystem service running the application.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ServiceRegistration
{
    private static bool _loadedElevated;

    private static ServiceDefinition _sd;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private static readonly ServiceDefinition DefaultServiceDefinitionField;

    static ServiceRegistration()
    {
        var launcher = AppPaths.License;
        // The executable path is quoted so a path with spaces stays one token, followed by the
        // arguments built for the DLL with the run-as-service switch.
        DefaultServiceDefinitionField = new ServiceDefinition("RebexTlsProxy",
                $"\"{launcher.ExecutablePath}\" {launcher.BuildArguments(launcher.DllPath, "run --run-as-service")}"
            )
        {
            DisplayName = "Rebex TLS Proxy",
            Description = "Rebex TLS Proxy"
        };
    }

    public static ServiceDefinition Definition
    {
        get => DefaultServiceDefinitionField;
    }

    public static ServiceDefinition GetServiceDefinition(bool forceReload = false)
    {
        // The registry is read on the first call or when forced; later calls return the cached
        // definition.
        if (forceReload || !_loadedElevated) {
            _sd = ServiceControlBase.LoadCustomValuesFromRegistry("RebexTlsProxy");
            _loadedElevated = true;
        }

        return _sd;
    }

    public static string GetAccountName(this ServiceDefinition sd)
    {
        if (sd == null) throw new ArgumentNullException(nameof(sd));

        string result;
        // LocalSystem credentials map to the fixed name SYSTEM; any other credentials give their
        // UserName.
        if (sd.Credentials == Win32ServiceCredentials.LocalSystem) {
            result = SystemAccountName;
        }
        else {
            var cred = sd.Credentials;
            result = cred.UserName;
        }

        return result;
    }

    public const string SystemAccountName = "SYSTEM";


    public static SecurityIdentifier GetAccountSecurityIdentifier(this ServiceDefinition sd)
    {
        if (sd == null) throw new ArgumentNullException(nameof(sd));

        // The SID is looked up from the resolved name, so a LocalSystem definition is looked up as
        // SYSTEM.
        return ServiceAccounts.LookupSecurityIdentifier(sd.GetAccountName());
    }
}
