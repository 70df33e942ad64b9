namespace Rebex.TlsProxy.ConsoleApp.Cli;

using Rebex.TlsProxy.Cli;

/// <summary>
/// Represents options for "TlsProxy.exe svc stop" command.
/// </summary>
public class SvcStopCliOptions
    : SvcStopCliOptionsBase
{
    /// <inheritdoc/>
    public override string ManPageFileName =>
        "TlsProxy-svc-stop";
}
