/*
 * Drives one Windows service toward a running or stopped state through a single ServiceController
 * and reports the outcome as a ServiceStatus. StartService and StopService read CurrentStatus,
 * wait out any pending transition, issue Start or Stop through RefreshControllerUntilFinished when
 * needed, then log whether the target state was reached. RestartService chains the two. MapStatus
 * collapses every controller state into four coarser ones, and a service that cannot be queried
 * reads as NotFound.
 */
using System;
using System.ServiceProcess;
using Serilog;
using Rebex.TlsProxy.Service;
using System.Runtime.Versioning;

/// <summary>
///     Wrapper for a <see cref = "ServiceController" /> that provides several convenience methods for
///     stopping and starting services in an attempt to automatically resolve
///     common issues and make sure the service is up and running after this method returns.
/// </summary>
[SupportedOSPlatform("windows")]
internal partial class ServiceManager : IDisposable
{
    /// <summary>
    /// Created once in the constructor, shared by every status read and wait, and released by
    /// Dispose.
    /// </summary>
    private readonly ServiceController _controller;
    private readonly string _serviceName;

    /// <summary>
    /// The name is not checked against installed services here; a missing service shows up later as
    /// NotFound from CurrentStatus.
    /// </summary>
    public ServiceManager(string serviceName)
    {
        if (serviceName == null) throw new ArgumentNullException(nameof(serviceName));

        _serviceName = serviceName;
        _controller = new ServiceController(serviceName);
    }

    public ServiceStatus CurrentStatus
    {
        get
        {
            try {
                var status = _controller.Status;
                return MapStatus(status);
            }
            catch (InvalidOperationException) {
                // ServiceController throws InvalidOperationException from Status when the service
                // cannot be queried, so that case becomes NotFound instead of an exception.
                return ServiceStatus.NotFound;
            }
        }
    }

    public void Dispose()
    {
        _controller.Dispose();
    }

    #region Service management implementation

    /// <summary>
    /// Limit for WaitForStatus; a service still pending after 5 seconds makes ServiceController
    /// throw System.ServiceProcess.TimeoutException, which is not caught here.
    /// </summary>
    private readonly static TimeSpan ControllerRefreshTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Restarts the service by stopping it and starting it again once it has stopped
    /// </summary>
    public ServiceStatus RestartService()
    {
        var status = StopService();
        // A stop ending anywhere but Stopped, for example still Stopping or NotFound, is returned
        // unchanged and no start is tried.
        if (status == ServiceStatus.Stopped) {
            return StartService();
        }

        return status;
    }

    public ServiceStatus StartService()
    {
        ServiceStatus status;
        switch (CurrentStatus) {
            case ServiceStatus.Starting:
                Log.Information("Service {Service} is starting", _serviceName);
                status = WaitForStatus(ServiceControllerStatus.Running);
                WaitForServiceToRun(status);
                return status;

            case ServiceStatus.Stopped:
                Log.Information("Service {Service} is starting", _serviceName);
                status = RefreshControllerUntilFinished(c => c.Start(), ServiceControllerStatus.Running);
                WaitForServiceToRun(status);
                return status;

            case ServiceStatus.Stopping:
                Log.Information("Waiting for {Service} to stop before starting anew", _serviceName);
                // The pending stop is waited out first, and Start is issued only if the service
                // then reads Stopped; otherwise the status after the wait is logged and returned.
                status = WaitForStatus(ServiceControllerStatus.Stopped);

                if (status == ServiceStatus.Stopped) {
                    Log.Information("Service {Service} stopped - starting again", _serviceName);
                    status = RefreshControllerUntilFinished(c => c.Start(), ServiceControllerStatus.Running);
                }

                WaitForServiceToRun(status);
                return status;

            // Started and NotFound land here; the status is read again, and NotFound is logged as
            // a failure to start.
            default:
                status = CurrentStatus;
                WaitForServiceToRun(status);
                return status;
        }
    }

    public ServiceStatus StopService()
    {
        ServiceStatus status;
        switch (CurrentStatus) {
            case ServiceStatus.Starting:
                Log.Information("Waiting for service {Service} to start before stopping", _serviceName);
                status = WaitForStatus(ServiceControllerStatus.Running);

                if (status == ServiceStatus.Started) {
                    Log.Information("Service {Service} started - stopping", _serviceName);
                    status = RefreshControllerUntilFinished(c => c.Stop(), ServiceControllerStatus.Stopped);
                }

                WaitForServiceToBeStopped(status);
                return status;

            case ServiceStatus.Started:
                Log.Information("Service {Service} is stopping", _serviceName);
                status = RefreshControllerUntilFinished(c => c.Stop(), ServiceControllerStatus.Stopped);
                WaitForServiceToBeStopped(status);
                return status;

            case ServiceStatus.Stopping:
                Log.Information("Service {Service} is stopping", _serviceName);
                status = WaitForStatus(ServiceControllerStatus.Stopped);
                WaitForServiceToBeStopped(status);
                return status;

            // Stopped and NotFound land here; only Stopped counts as success.
            default:
                status = CurrentStatus;
                WaitForServiceToBeStopped(status);
                return status;
        }
    }

    /// <summary>
    /// Paused counts as Stopped, PausePending as Stopping and ContinuePending as Starting. Values
    /// outside the enum throw NotSupportedException, which CurrentStatus does not catch.
    /// </summary>
    private static ServiceStatus MapStatus(ServiceControllerStatus status)
    {
        switch (status) {
            case ServiceControllerStatus.Running:
                return ServiceStatus.Started;
            case ServiceControllerStatus.StartPending:
            case ServiceControllerStatus.ContinuePending:
                return ServiceStatus.Starting;
            case ServiceControllerStatus.StopPending:
            case ServiceControllerStatus.PausePending:
                return ServiceStatus.Stopping;
            case ServiceControllerStatus.Stopped:
            case ServiceControllerStatus.Paused:
                return ServiceStatus.Stopped;
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Blocks until the controller reports the requested state, then re-reads it through
    /// CurrentStatus so the caller gets the mapped value.
    /// </summary>
    private ServiceStatus WaitForStatus(ServiceControllerStatus status)
    {
        _controller.WaitForStatus(status, ControllerRefreshTimeout);
        return CurrentStatus;
    }

    #endregion

    /// <summary>
    /// Only logs the outcome; the waiting already happened in the caller.
    /// </summary>
    private void WaitForServiceToRun(ServiceStatus status)
    {
        if (status != ServiceStatus.Started) {
            Log.Error("Unable to start service {Service} - service status: {Status}",
                _serviceName,
                status
            );
        }
        else {
            Log.Information("Service {Service} up and running.", _serviceName);
        }
    }

    /// <summary>
    /// Only logs; the caller has already waited.
    /// </summary>
    private void WaitForServiceToBeStopped(ServiceStatus status)
    {
        if (status != ServiceStatus.Stopped) {
            Log.Error("Unable to stop service {Service} - service status: {Status}",
                _serviceName,
                status
            );
        }
        else {
            Log.Information("Service {Service} is stopped.", _serviceName);
        }
    }
}
