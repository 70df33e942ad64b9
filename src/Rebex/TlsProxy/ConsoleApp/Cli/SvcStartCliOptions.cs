namespace Rebex.TlsProxy.ConsoleApp.Cli;

using Rebex.TlsProxy.Cli;

/// <summary>
/// Represents options for "TlsProxy.exe svc start" command.
/// </summary>
public class SvcStartCliOptions
    : SvcStartCliOptionsBase
{
    /// <inheritdoc/>
    public override string ManPageFileName =>
        "TlsProxy-svc-start";
}
