// Stand-in for DasMulli.Win32.ServiceUtils (IWin32Service, ServiceStoppedCallback): the contract of a Windows service.
namespace DasMulli.Win32.ServiceUtils
{
    /// <summary>
    /// Called by a service when it has stopped by itself.
    /// </summary>
    public delegate void ServiceStoppedCallback();

    /// <summary>
    /// A service that a <see cref="Win32ServiceHost"/> starts and stops.
    /// </summary>
    public interface IWin32Service
    {
        /// <summary>
        /// Name of the service.
        /// </summary>
        string ServiceName { get; }

        /// <summary>
        /// Starts the service; <paramref name="serviceStoppedCallback"/> is called when the service stops by itself.
        /// </summary>
        void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback);

        /// <summary>
        /// Stops the service.
        /// </summary>
        void Stop();
    }
}
