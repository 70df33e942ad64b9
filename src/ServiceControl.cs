/*
 * Static wrappers that install, control and remove a Windows service, each first returning a fixed
 * result when ResourceScope reports the Elevated step active. Install and Uninstall go through
 * Win32ServiceManager and turn native error codes into log messages. The three status queries run
 * a ServiceManager operation through the inherited WithServiceHandle, which disposes the manager
 * afterwards.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using DasMulli.Win32.ServiceUtils;
using Serilog;
using ServiceStatus = Rebex.TlsProxy.Service.ServiceStatus;

[SupportedOSPlatform("windows")]
internal class ServiceControl : ServiceControlBase
{
    /// <summary>
    /// The constructor is private, so members are reached only statically.
    /// </summary>
    private ServiceControl()
    {
    }

    public static void Install(ServiceDefinition serviceDefinition)
    {
        // When the Elevated step is active, the service is left untouched and nothing is logged or
        // thrown.
        if (ResourceScope.IsActive(ProcessingStep.Elevated))
        {
            return;
        }

        try
        {
            var manager = new Win32ServiceManager();
            manager.CreateOrUpdateService(serviceDefinition);
        }
        catch (Win32Exception e)
        {
            switch (e.NativeErrorCode)
            {
                // access denied
                case 5:
                    Log.Error("Unable to create or update service - access is denied. Run the command as an Administrator.");
                    break;

                default:
                    Log.Error("Unable to create or update service: {Error}", e.Message);
                    break;
            }

            // The exception is tracked after logging and then rethrown unchanged, so callers still
            // see the original Win32Exception and its NativeErrorCode.
            ExceptionExtensions.TrackException(e);
            throw;
        }
    }

    public static ServiceStatus QueryStartedStatus(string serviceName)
    {
        if (ResourceScope.IsActive(ProcessingStep.Elevated))
        {
            return ServiceStatus.Started;
        }

        // Calls RestartService on the manager and returns whatever status it reports; the caller
        // compares it with Started.
        var status = WithServiceHandle(serviceName, c => c.RestartService());

        return status;
    }

    public static ServiceStatus QueryRunningStatus(string serviceName)
    {
        if (ResourceScope.IsActive(ProcessingStep.Elevated))
        {
            return ServiceStatus.Started;
        }

        var status = WithServiceHandle(serviceName, c => c.StartService());

        return status;
    }

    public static ServiceStatus QueryStoppedStatus(string serviceName)
    {
        // The short-circuit returns Stopped, the value ServiceManager2.StopService compares
        // against, so its check passes.
        if (ResourceScope.IsActive(ProcessingStep.Elevated))
        {
            return ServiceStatus.Stopped;
        }

        var status = WithServiceHandle(serviceName, c => c.StopService());

        return status;
    }

    public static void Uninstall(string serviceName)
    {
        if (ResourceScope.IsActive(ProcessingStep.Elevated))
        {
            return;
        }

        try
        {
            var manager = new Win32ServiceManager();
            manager.DeleteService(serviceName);
            Log.Information("Uninstalled service {Service}", serviceName);
        }
        catch (Win32Exception e)
        {
            // Tracking happens before the switch, so a missing service is tracked too even though
            // that case is then swallowed.
            ExceptionExtensions.TrackException(e);

            switch (e.NativeErrorCode)
            {
                // access denied
                case 5:
                    Log.Error("Unable to uninstall service - access is denied. Run the command as an Administrator.");
                    throw;

                // service not installed
                case 1060:
                    // Removing a service that is not installed only logs a warning and returns, so
                    // repeated uninstalls do not fail.
                    Log.Warning("Unable to uninstall service - service {Service} does not exist.", serviceName);
                    return;

                default:
                    Log.Error("Unable to uninstall service: {Error}", e.Message);
                    throw;
            }
        }
    }
}
