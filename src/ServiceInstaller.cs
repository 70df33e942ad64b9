/*
 * Interactive console flows that install or uninstall the proxy as a Windows service through the
 * shared service manager. Install asks whether to register the service. The private overload then
 * checks for an existing service, stopping it before a reinstall, and ensures the event log
 * source. It resolves and normalizes the account, grants logon-as-service if missing and warns
 * about folder access. Finally it installs with the collected options and optionally starts the
 * service. Uninstall checks registration and asks for confirmation before stopping and removing
 * the service.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Service;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal class ServiceInstaller
{
    private readonly ServiceManager2 m_svcInstallHandler;
    private readonly CliCommandRouter m_handler;

    public ServiceInstaller(ServiceManager2 svcInstallHandler, CliCommandRouter handler)
    {
        m_svcInstallHandler = svcInstallHandler ?? throw new ArgumentNullException(nameof(svcInstallHandler));
        m_handler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public void Install()
    {
        Console.WriteLine("Rebex TLS Proxy installation");
        Console.WriteLine();
        ElevationHelper.RelaunchElevated("--wait-for-keypress");
        // Declining skips service registration, but the success message below is still printed.
        bool quickInstall = ConsoleUi.AskConfirmation("Install Rebex TLS Proxy as Windows Service", true);
        if (quickInstall)
            Install(m_svcInstallHandler); // Enough to call install without any special parameters
        else
            Console.WriteLine("You can run the application manually by typing 'tlsproxy run' in the command line.");
        Console.WriteLine();
        ConsoleUi.WriteLineColored(ConsoleColor.Green, "Installation completed successfully");
    }

    public void Uninstall()
    {
        Console.WriteLine("Rebex TLS Proxy uninstaller");
        Console.WriteLine();
        ElevationHelper.RelaunchElevated("--wait-for-keypress");
        UninstallService(m_svcInstallHandler, "Rebex TLS Proxy");
        ConsoleUi.WriteLineColored(ConsoleColor.Green, "Uninstallation completed successfully");
    }

    private Exception BreakInstallation(string message, params object[] args)
    {
        ConsoleUi.WriteLineColored(ConsoleColor.Red, message, args);

        throw ExceptionExtensions.TrackException(new Exception());
    }

    private void Install(ServiceManager2 svcInstallHandler)
    {
        // The installed state decides whether this is a reinstall; declining the reinstall prompt
        // returns without changing anything.
        bool updateExisting = ConsoleUi.RunWithCheck<bool>("Checking existing service", svcInstallHandler.IsServiceInstalled, null);
        if (updateExisting)
        {
            if (!ConsoleUi.AskConfirmation("Service already exists - reinstall", true))
                return;

            // The stop runs only in the reinstall path, before the new installation step.
            ConsoleUi.RunStep("Stopping service", svcInstallHandler.StopService);
        }

        ConsoleUi.RunStep("Ensuring access to Event Log", TlsProxyLogging.EnsureEventLogSource);

        SvcInstallCliOptions svcOptions = new SvcInstallCliOptions();

        string user = ConsoleUi.PromptWithDefault("Run the service as user", SvcInstallCliOptionsBase.DefaultSvcUser);
        
        // The predicate makes a null SID show as a failed check; the installation then ends with a
        // red message and an exception.
        SecurityIdentifier? sid = ConsoleUi.RunWithCheck("Checking user exists", () => ServiceAccounts.LookupSecurityIdentifier(user), r => r != null);
        if (sid == null)
            throw BreakInstallation("User " + user + " cannot be found.");

        // The name resolved from the SID replaces the typed input, so ServiceUser and later
        // messages use the resolved account name.
        user = WindowsAuthzHelper.SidToAccountName(sid); // normalize

        bool canLogonAsService = ConsoleUi.RunWithResult("Checking user can logon as service", () => WindowsAuthzHelper.HasLogonRight(sid), r => r
            ? (ConsoleColor.Green, "YES")
            : (ConsoleColor.Yellow, "NO"));

        // The logon right is granted only when the check above reported NO.
        if (!canLogonAsService)
            ConsoleUi.RunStep("Granting " + user + " logon as service privilege", () => WindowsAuthzHelper.GrantServiceLogonRight(sid));

        // Missing folder access produces warnings only; installation continues either way.
        if (!ConsoleUi.RunWithCheck("Checking access to installation folder", () =>
            {
                var mask = WindowsAuthzHelper.CheckAccessToFolder(sid, AppPaths.BaseDirectory);
                // Read access alone passes this check for the installation folder.
                return mask.HasFlag(ShareOptions.ReadData);
            },
            r => r))
        {
            Warning($"User {user} does not have read access to {AppPaths.BaseDirectory} - the service will not be able to start. Please grant read permissions.");
        }

        if (!ConsoleUi.RunWithCheck("Checking access to config folder for " + user, () =>
            {
                var mask = WindowsAuthzHelper.CheckAccessToFolder(sid, AppPaths.ConfigDirectory);
                // HasFlag on the combined value is true only when both ReadData and WriteData are
                // granted; either one alone counts as missing access.
                return mask.HasFlag(ShareOptions.ReadData | ShareOptions.WriteData);
            },
            r => r))
        {
            // Only a warning is printed here, and installation continues.
            Warning($"User {user} does not have read/write access to {AppPaths.ConfigDirectory} - the service will not be able to change the config and user database. Please grant read/write permissions.");
        }

        svcOptions.ServiceUser = user;
        // The default answer, yes, gives Automatic; any refusal gives Manual.
        svcOptions.StartMode = ConsoleUi.AskConfirmation("Start automatically when system starts", true) ? ServiceStartMode.Automatic : ServiceStartMode.Manual;

        // This single call registers the service with the account and start mode gathered above.
        ConsoleUi.RunWithStatus("Installing service", () => svcInstallHandler.Install(svcOptions));

        bool start = ConsoleUi.AskConfirmation("Start the service immediately", true);
        // Declining leaves the service installed but stopped, and the caller still prints its
        // success message.
        if (!start)
            return;

        try
        {
            ConsoleUi.RunStep("Starting service", () =>
            {
                // Any status other than Started becomes an InvalidOperationException, which makes
                // this step fail.
                if (ServiceControl.QueryRunningStatus(svcInstallHandler.Definition.ServiceName) != ServiceStatus.Started)
                    throw new InvalidOperationException("Unable to start service");
            });
        }
        catch (System.ServiceProcess.TimeoutException e)
        {
            // Only a service timeout shows the manual-run help before rethrowing; other exceptions
            // propagate unchanged.
            ServiceManager2.ShowStartupFailureHelp("tlsproxy.exe run");
            throw ExceptionExtensions.TrackException(e);
        }
    }

    private void UninstallService(ServiceManager2 handler, string description)
    {
        // An unregistered service returns early with a message, and the public Uninstall still
        // prints success.
        bool isRegistered = ConsoleUi.RunWithCheck<bool>("Checking whether " + description + " is registered as Windows Service", handler.IsServiceInstalled, null);
        if (!isRegistered)
        {
            Console.WriteLine(description + " is not registered as Windows Service");
            return;
        }

        if (!ConsoleUi.AskConfirmation("Uninstall " + description, true))
            return;

        // The service is stopped before it is uninstalled.
        ConsoleUi.RunStep("Stopping service", handler.StopService);
        ConsoleUi.RunStep("Uninstalling", handler.Uninstall);
    }

    private static void Error(string text) => ConsoleUi.WriteLineColored(ConsoleColor.Red, text);
    /// <summary>
    /// Used for the folder-access warnings, which do not stop the installation.
    /// </summary>
    private static void Warning(string text) => ConsoleUi.WriteLineColored(ConsoleColor.Yellow, text);
}
