using FluentValidation;
using JetBrains.Annotations;
using Rebex.CmdParse;
using Rebex.TlsProxy.Cli;

namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    /// <summary>
    /// CLI validation of <see cref="CertInfoCliOptions"/> used in <see cref="CliCommand"/>.
    /// </summary>
    [VerbAttribute("certinfo")]
    public class CertInfoCliOptions : VerbOptionsBase
    {
        /// <summary>
        /// Names the man page shown for this verb.
        /// </summary>
        [PublicAPI]
        public override string ManPageFileName => "TlsProxy-certinfo";

        // tlsproxy certinfo fils.key
        [ValueAttribute("uri", 0, Required = true)]
        public string Uri { get; set; } = null!;
    }
}
