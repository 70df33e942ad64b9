using Rebex.CmdParse;

using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Rebex.TlsProxy.Cli
{
    /// <summary>
    /// "svc" CLI verb base.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Verb(name: "svc", HelpText = "Install as Windows service.")]
    public abstract class SvcCliOptionsBase : VerbOptionsBase
    {
    }

    /// <summary>
    /// "svc install" CLI verb.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Verb(name: "install", Index = 1)]
    public abstract class SvcInstallCliOptionsBase : SvcCliOptionsBase
    {
        /// <summary>
        /// The value of --su CLI option.
        /// </summary>  
        [Option("su")]
        public string? ServiceUser { get; set; }

        /// <summary>
        /// The value of --sp CLI option.
        /// </summary>
        [Option("sp")]
        public string? ServicePassword { get; set; }

        /// <summary>
        /// The value of --startup CLI option.
        /// </summary>  
        [Option("startup")]
        public ServiceStartMode StartMode { get; set; } = ServiceStartMode.Automatic;

        /// <summary>
        /// The default value of --su CLI option.
        /// </summary>
        public static readonly string DefaultSvcUser = DasMulli.Win32.ServiceUtils.Win32ServiceCredentials.NetworkService.UserName;
    }

    /// <summary>
    /// "svc uninstall" CLI verb.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Verb(name: "uninstall", Index = 1)]
    public abstract class SvcUninstallCliOptionsBase : SvcCliOptionsBase
    {
    }

    /// <summary>
    /// Abstract class for service actions (start/stop/restart).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public abstract class SvcStartStopCliOptionsBase : SvcCliOptionsBase
    {
        /// <summary>
        /// Each start/stop/restart verb maps to exactly one ServiceManager2 call, so the caller can
        /// dispatch any of them through this single method without knowing which verb was parsed.
        /// </summary>
        public abstract void Run(ServiceManager2 handler);
    }

    /// <summary>
    /// "svc restart" CLI verb.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Verb(name: "restart", Index = 1)]
    public abstract class SvcRestartCliOptionsBase : SvcStartStopCliOptionsBase
    {
        /// <summary>
        /// Restart is delegated as one call rather than composed from stop and start here, so any
        /// ordering or waiting between the two stays inside ServiceManager2.
        /// </summary>
        public override void Run(ServiceManager2 handler)
        {
            handler.RestartService();
        }
    }

    /// <summary>
    /// "svc start" CLI verb.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Verb(name: "start", Index = 1)]
    public abstract class SvcStartCliOptionsBase : SvcStartStopCliOptionsBase
    {
        /// <summary>
        /// Starting assumes the service was installed earlier with "svc install"; this verb carries
        /// no installation options of its own.
        /// </summary>
        public override void Run(ServiceManager2 handler)
        {
            handler.StartService();
        }
    }

    /// <summary>
    /// "svc stop" CLI verb.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Verb(name: "stop", Index = 1)]
    public abstract class SvcStopCliOptionsBase : SvcStartStopCliOptionsBase
    {
        /// <summary>
        /// Stopping takes no options beyond the shared flags, so --verbose and --debug only affect
        /// logging around the call.
        /// </summary>
        public override void Run(ServiceManager2 handler)
        {
            handler.StopService();
        }
    }
}
