namespace Rebex.TlsProxy.ConsoleApp.Cli;

using Rebex.TlsProxy.Cli;

/// <summary>
/// Represents options for "TlsProxy.exe svc restart" command.
/// </summary>
public class SvcRestartCliOptions
    : SvcRestartCliOptionsBase
{
    /// <inheritdoc/>
    public override string ManPageFileName =>
        "TlsProxy-svc-restart";
}
