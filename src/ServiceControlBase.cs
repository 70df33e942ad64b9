/*
 * Shared base for the service-control helpers. It holds native advapi32 declarations and runs an
 * operation against a ServiceManager for a named service, disposing the manager even when the
 * operation throws. GetServiceStatus reads the current status through that same path.
 */
using System;
using System.Runtime.InteropServices;
using Rebex.TlsProxy.Service;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
// ReSharper disable once ClassNeverInstantiated.Global
internal partial class ServiceControlBase
{
    /// <summary>
    /// Laid out sequentially with Unicode strings to mirror the native QUERY_SERVICE_CONFIGW
    /// record; field order and types must stay as they are for marshaling to read it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceConfigBlock
    {
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string BinaryPathName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string LoadOrderGroup;

        public uint TagId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Dependencies;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string ServiceStartName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string DisplayName;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr schSCObject);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig(IntPtr service, IntPtr pQueryConfig, uint bufSize, out UInt32 bytesNeeded);

    [DllImport("kernel32.dll")]
    private static extern UInt32 GetLastError();

    protected ServiceControlBase()
    {
    }

    public static ServiceStatus GetServiceStatus(string serviceName)
    {
        return WithServiceHandle(serviceName, c => c.CurrentStatus);
    }

    /// <summary>
    /// A new ServiceManager is created for each call, so no handle is shared between operations;
    /// the operation's result is returned after disposal in finally.
    /// </summary>
    protected static T WithServiceHandle<T>(string serviceName, Func<ServiceManager, T> operation)
    {
        var manager = new ServiceManager(serviceName);

        try
        {
            return operation(manager);
        }
        finally
        {
            ((IDisposable)manager).Dispose();
        }
    }
}
