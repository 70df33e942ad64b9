/*
 * Holds the options of the command line given with no verb: the --license and --version flags,
 * both false unless passed, and a null man page name.
 */
using FluentValidation;
using JetBrains.Annotations;
using Rebex.CmdParse;
using Rebex.TlsProxy.Cli;

namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    /// <summary>
    /// CLI validation of <see cref="DefaultCliOptions"/> used in <see cref="CliCommand"/>.
    /// </summary>
    [PublicAPI]
    public class DefaultCliOptions : VerbOptionsBase
    {
        [OptionAttribute("license", Required = false)]
        public bool ShowLicense { get; set; } = false;

        [OptionAttribute("version", Required = false)]
        public bool ShowVersion { get; set; } = false;
        public override string? ManPageFileName => null;
    }
}
