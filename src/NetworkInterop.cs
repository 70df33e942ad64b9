/*
 * Binds the Windows IP Helper function GetNetworkParams for calls through a raw buffer pointer.
 */
using System.Runtime.InteropServices;

internal static class NetworkInterop
{
    [DllImport("iphlpapi.dll", EntryPoint = "GetNetworkParams", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetNetworkParams(nint buffer, ref int size);
}
