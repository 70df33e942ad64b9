namespace Rebex.TlsProxy.ConsoleApp.Cli;

using Rebex.TlsProxy.Cli;

/// <summary>
/// Represents options for "TlsProxy.exe svc uninstall" command.
/// </summary>
public class SvcUninstallCliOptions
    : SvcUninstallCliOptionsBase
{
    /// <inheritdoc/>
    public override string ManPageFileName =>
        "TlsProxy-svc-uninstall";
}
