using System;
using DasMulli.Win32.ServiceUtils;
using Microsoft.Win32;

internal partial class ServiceControlBase
{
    /// <summary>
    /// Registry key under which Windows keeps the settings of each installed service.
    /// </summary>
    private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// SERVICE_AUTO_START value of a service's Start setting.
    /// </summary>
    private const int AutoStartType = 2;

    /// <summary>
    /// Reads the definition of an installed service (command line, names, account and start mode)
    /// from the registry; returns null when no service of that name is installed.
    /// </summary>
    public static ServiceDefinition LoadCustomValuesFromRegistry(string serviceName)
    {
        if (serviceName == null) throw new ArgumentNullException(nameof(serviceName));

        using var key = Registry.LocalMachine.OpenSubKey(ServicesKeyPath + "\\" + serviceName);
        if (key == null)
            return null;

        var binaryPath = key.GetValue("ImagePath", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
        // The account has no password stored in the registry; the built-in accounts need none.
        var account = key.GetValue("ObjectName") as string;

        return new ServiceDefinition(serviceName, binaryPath)
        {
            DisplayName = key.GetValue("DisplayName") as string,
            Description = key.GetValue("Description") as string,
            Credentials = string.IsNullOrWhiteSpace(account) ? Win32ServiceCredentials.LocalSystem : ServiceAccounts.GetServiceCredentials(account),
            AutoStart = key.GetValue("Start") is int start && start == AutoStartType,
        };
    }
}
