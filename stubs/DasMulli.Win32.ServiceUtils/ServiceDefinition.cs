// Stand-in for DasMulli.Win32.ServiceUtils.ServiceDefinition: what the Windows service manager is told about a service.
using System;

namespace DasMulli.Win32.ServiceUtils
{
    /// <summary>
    /// Name, command line, account and start mode of a Windows service.
    /// </summary>
    public class ServiceDefinition
    {
        public ServiceDefinition(string serviceName, string binaryPath)
        {
            ServiceName = serviceName ?? throw new ArgumentNullException(nameof(serviceName));
            BinaryPath = binaryPath ?? throw new ArgumentNullException(nameof(binaryPath));
        }

        public string ServiceName { get; }

        public string BinaryPath { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public Win32ServiceCredentials Credentials { get; set; } = Win32ServiceCredentials.LocalSystem;

        public bool AutoStart { get; set; } = true;
    }
}
