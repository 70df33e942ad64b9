using System;
using System.ServiceProcess;
using Rebex.TlsProxy.Service;

internal partial class ServiceManager
{
    /// <summary>
    /// Sends a command to the service and refreshes the controller until the service reaches
    /// <paramref name="desiredStatus"/>; the wait lasts at most ControllerRefreshTimeout, and its
    /// timeout exception reaches the caller.
    /// </summary>
    private ServiceStatus RefreshControllerUntilFinished(Action<ServiceController> command, ServiceControllerStatus desiredStatus)
    {
        command(_controller);
        _controller.Refresh();
        return WaitForStatus(desiredStatus);
    }
}
