using FluentValidation;
using JetBrains.Annotations;
using Rebex.CmdParse;
using Rebex.TlsProxy.Cli;

namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    /// <summary>
    /// CLI validation of <see cref="InstallCliOptions"/> used in <see cref="CliCommand"/>.
    /// </summary>
	[VerbAttribute("install")]
    public class InstallCliOptions : VerbOptionsBase
    {
        /// <summary>
        /// Takes no options; the verb alone installs the service.
        /// </summary>
        [PublicAPI]
        public override string ManPageFileName => "TlsProxy-install";
    }
}
