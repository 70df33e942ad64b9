using Rebex.CmdParse;


namespace Rebex.TlsProxy.Cli
{
    /// <summary>
    /// tunnel verb base.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("GeneratedRegex", "SYSLIB1045:Convert to \'GeneratedRegexAttribute\'.", Justification = "CmdParse requires it to be instance.")]
    [Verb(name: "tunnel")]
    public abstract class TunnelCliOptionsBase : VerbOptionsBase
    {
        /// <summary>
        /// --dh-key-size CLI option.
        /// </summary>
        public const string DHKeySizeName = "dh-key-size";

        /// <summary>
        /// --http-x-real-ip CLI option.
        /// </summary>
        public const string Http_X_Real_Ip_Name = "http-x-real-ip";

        /// <summary>
        /// --http-x-forwarded-for CLI option.
        /// </summary>
        public const string Http_X_Forwarded_For_Name = "http-x-forwarded-for";

        /// <summary>
        /// --http-x-ssl-cert CLI option.
        /// </summary>
        public const string Http_X_Ssl_Cert_Name = "http-x-ssl-cert";

        /// <summary>
        /// A name of the CLI option.
        /// </summary>
        public abstract string TunnelCliOptionName { get; }

        /// <summary>
        /// The man page name is built from the derived tunnel option name, e.g. "x" gives
        /// "TlsProxy-tunnel-x"; the "TlsProxy-" prefix is what makes help resolve it under
        /// docs/TlsProxy/.
        /// </summary>
        public override string ManPageFileName => "TlsProxy-tunnel-" + TunnelCliOptionName;
    }
}
