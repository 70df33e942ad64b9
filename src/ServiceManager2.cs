/*
 * Drives install, start, stop, restart and uninstall for the one service described by the
 * ServiceDefinition passed to the constructor. Each action first calls
 * ElevationHelper.RelaunchElevated, then delegates to the static ServiceControl helpers. An
 * unexpected resulting status becomes a tracked InvalidOperationException. Install also fills the
 * definition's credentials and start mode from command-line options before handing it on, so the
 * definition is changed in place.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;
using Rebex.TlsProxy.Cli;
using Serilog;
using ServiceStatus = Rebex.TlsProxy.Service.ServiceStatus;

[SupportedOSPlatform("windows")]
public class ServiceManager2
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ServiceDefinition serviceDefinition;

    public ServiceManager2(ServiceDefinition sd)
    {
        var serviceDefinition = sd;
        // A null definition is rejected here, so every later member can read Definition without
        // checks.
        if (sd == null)
        {
            throw new ArgumentNullException(nameof(sd));
        }

        this.serviceDefinition = serviceDefinition;
    }

    public ServiceDefinition Definition => serviceDefinition;

    public void Install(SvcInstallCliOptionsBase options)
    {
        ElevationHelper.RelaunchElevated("--wait-for-keypress");

        // Blank or whitespace user names fall back to the default, and the option object itself is
        // updated.
        if (string.IsNullOrWhiteSpace(options.ServiceUser))
        {
            options.ServiceUser = SvcInstallCliOptionsBase.DefaultSvcUser;
        }

        var credentials = ServiceAccounts.GetServiceCredentials(options.ServiceUser, () =>
        {
            // A password given in the options is used as is; otherwise the user is prompted twice,
            // and a null result ends the install with an InvalidOperationException.
            var password = options.ServicePassword ?? CommandLineTools.ReadConfirmedPassword($"Enter password for user {options.ServiceUser}: ", "Retype password: ", "Passwords do not match!");
            return password ?? throw ExceptionExtensions.TrackException(new InvalidOperationException());
        });

        // The start mode is checked only after credentials are obtained, so a password prompt can
        // still appear before an unsupported mode such as Disabled is rejected.
        if (options.StartMode is not ServiceStartMode.Automatic and not ServiceStartMode.Manual)
        {
            throw ExceptionExtensions.TrackException(new ArgumentException("Startup mode can be set only to automatic or manual. Other startup modes are not supported."));
        }

        Definition.Credentials = credentials;
        // Automatic maps to AutoStart true and Manual to false; the check above leaves no other
        // value here.
        Definition.AutoStart = options.StartMode is ServiceStartMode.Automatic;

        ServiceControl.Install(Definition);
        Log.Information("Created or updated service {Service}", Definition.ServiceName);
    }

    public void RestartService()
    {
        ElevationHelper.RelaunchElevated("--wait-for-keypress");

        // QueryStartedStatus returns the status after the restart attempt; anything but Started is
        // reported as a failure.
        if (ServiceControl.QueryStartedStatus(Definition.ServiceName) != ServiceStatus.Started)
        {
            throw ExceptionExtensions.TrackException(new InvalidOperationException("Unable to restart service"));
        }
    }

    public void StartService()
    {
        ElevationHelper.RelaunchElevated("--wait-for-keypress");

        if (ServiceControl.QueryRunningStatus(Definition.ServiceName) != ServiceStatus.Started)
        {
            throw ExceptionExtensions.TrackException(new InvalidOperationException("Unable to start service"));
        }
    }

    public void StopService()
    {
        ElevationHelper.RelaunchElevated("--wait-for-keypress");

        if (ServiceControl.QueryStoppedStatus(Definition.ServiceName) != ServiceStatus.Stopped)
        {
            throw ExceptionExtensions.TrackException(new InvalidOperationException("Unable to stop service"));
        }
    }

    public void Uninstall()
    {
        ElevationHelper.RelaunchElevated("--wait-for-keypress");

        ServiceControl.Uninstall(Definition.ServiceName);
    }

    /// <summary>
    /// Enumerates every installed service and matches names case-insensitively with the invariant
    /// culture, so a differently cased name still counts.
    /// </summary>
    public bool IsServiceInstalled() => ServiceController.GetServices().Any(this.IsOurService);

    public static void ShowStartupFailureHelp(string serviceName)
    {
        ConsoleUi.WriteLineColored(ConsoleColor.Red, "Unable to start the service. Please check / try the following:", Array.Empty<object>());
        ConsoleUi.WriteColored(ConsoleColor.White, "- Try starting the application from the command line (", Array.Empty<object>());
        ConsoleUi.WriteColored(ConsoleColor.Cyan, serviceName, Array.Empty<object>());
        ConsoleUi.WriteLineColored(ConsoleColor.White, ") to see if there are any errors in the configuration file.", Array.Empty<object>());
        ConsoleUi.WriteLineColored(ConsoleColor.White, "- Ensure the service user has read access to the installation folder and read/write access to 'config' subfolder.", Array.Empty<object>());
        ConsoleUi.WriteLineColored(ConsoleColor.White, "- Ensure the service user can logon as a service.", Array.Empty<object>());
    }

    private bool IsOurService(ServiceController sc)
    {
        return string.Equals(sc.ServiceName, Definition.ServiceName, StringComparison.InvariantCultureIgnoreCase);
    }
}
