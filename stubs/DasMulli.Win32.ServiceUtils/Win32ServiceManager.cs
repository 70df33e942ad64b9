// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceManager: creates and deletes Windows services.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DasMulli.Win32.ServiceUtils
{
    /// <summary>
    /// Keeps the service definitions it is given, by service name, instead of registering them with
    /// the Windows service control manager, so they can be inspected.
    /// </summary>
    public class Win32ServiceManager
    {
        /// <summary>
        /// Error code the service control manager gives for a service that does not exist.
        /// </summary>
        private const int ErrorServiceDoesNotExist = 1060;

        private static readonly Dictionary<string, ServiceDefinition> services = new Dictionary<string, ServiceDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The definitions created or updated so far, by service name.
        /// </summary>
        public static IReadOnlyDictionary<string, ServiceDefinition> Services
        {
            get
            {
                lock (services)
                    return new Dictionary<string, ServiceDefinition>(services, StringComparer.OrdinalIgnoreCase);
            }
        }

        public void CreateOrUpdateService(ServiceDefinition serviceDefinition, bool startImmediately = false)
        {
            if (serviceDefinition == null) throw new ArgumentNullException(nameof(serviceDefinition));
            if (startImmediately)
                throw new PlatformNotSupportedException("Starting a Windows service needs the Windows service control manager.");

            lock (services)
                services[serviceDefinition.ServiceName] = serviceDefinition;
        }

        public void DeleteService(string serviceName)
        {
            if (serviceName == null) throw new ArgumentNullException(nameof(serviceName));

            lock (services)
            {
                if (!services.Remove(serviceName))
                    throw new Win32Exception(ErrorServiceDoesNotExist, $"The service '{serviceName}' does not exist.");
            }
        }
    }
}
