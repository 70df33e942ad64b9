using System;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Name resolution and socket error helpers. Error codes are the Windows Sockets codes
/// (for example 10060 for a timeout) on every platform.
/// </summary>
internal static class NetResolver
{
    public static int GetErrorCode(SocketException exception) => (int)exception.SocketErrorCode;

    public static string GetErrorMessage(SocketException exception) => exception.Message;

    public static string GetErrorMessage(int errorCode) => new SocketException(errorCode).Message;

    /// <summary>
    /// The host of the URI as used for name resolution (an IPv6 address without brackets).
    /// </summary>
    public static string GetHost(Uri uri) => uri.DnsSafeHost;

    /// <summary>
    /// The end point when <paramref name="host"/> is an IP address; null for a host name.
    /// </summary>
    public static IPEndPoint ParseEndPoint(string host, int port)
    {
        string address = host;
        if (address.Length > 2 && address[0] == '[' && address[address.Length - 1] == ']')
            address = address.Substring(1, address.Length - 2);
        return IPAddress.TryParse(address, out IPAddress ip) ? new IPEndPoint(ip, port) : null;
    }

    public static IPHostEntry GetHostEntry(string host) => Dns.GetHostEntry(host);

    public static IAsyncResult BeginGetHostEntry(string host, AsyncCallback callback) => Dns.BeginGetHostEntry(host, callback, null);

    public static IPHostEntry EndResolveHost(IAsyncResult result) => Dns.EndGetHostEntry(result);

    /// <summary>
    /// The first resolved address, IPv4 addresses first; no address throws HostNotFound.
    /// </summary>
    public static IPEndPoint GetEndPoint(IPHostEntry entry, int port)
    {
        IPAddress chosen = null;
        foreach (IPAddress address in entry.AddressList)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                chosen = address;
                break;
            }
            if (chosen == null && address.AddressFamily == AddressFamily.InterNetworkV6) chosen = address;
        }
        if (chosen == null) throw new SocketException((int)SocketError.HostNotFound);
        return new IPEndPoint(chosen, port);
    }
}
