using System;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Host name resolution and socket error codes for the network code. Error codes are the
/// SocketError values (the Windows Sockets numbers, such as 10054 for a reset), on every platform.
/// </summary>
internal static class NetResolver
{
    public static int GetErrorCode(SocketException exception) => (int)exception.SocketErrorCode;

    public static string GetErrorMessage(SocketException exception) => exception.Message;

    public static string GetErrorMessage(int errorCode) => new SocketException(errorCode).Message;

    /// <summary>
    /// Gives the endpoint when host is an IP address literal (IPv6 may be in brackets), else null.
    /// </summary>
    public static IPEndPoint ParseEndPoint(string host, int port)
    {
        if (string.IsNullOrEmpty(host))
            return null;

        string literal = host.Length > 2 && host[0] == '[' && host[host.Length - 1] == ']' ? host.Substring(1, host.Length - 2) : host;
        IPAddress address;
        if (!IPAddress.TryParse(literal, out address))
            return null;

        return new IPEndPoint(address, port);
    }

    public static IPHostEntry GetHostEntry(string host) => Dns.GetHostEntry(host);

    public static IAsyncResult BeginGetHostEntry(string host, AsyncCallback callback) => Dns.BeginGetHostEntry(host, callback, null);

    public static IPHostEntry EndResolveHost(IAsyncResult asyncResult) => Dns.EndGetHostEntry(asyncResult);

    /// <summary>
    /// The first IPv4 address of the entry, else its first IPv6 address.
    /// </summary>
    public static IPEndPoint GetEndPoint(IPHostEntry entry, int port)
    {
        IPAddress found = null;
        foreach (IPAddress address in entry.AddressList)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
                return new IPEndPoint(address, port);

            if (found == null && address.AddressFamily == AddressFamily.InterNetworkV6)
                found = address;
        }

        if (found == null)
            throw new SocketException((int)SocketError.HostNotFound);

        return new IPEndPoint(found, port);
    }

    /// <summary>
    /// The host of the URI as it is resolved (IPv6 without brackets).
    /// </summary>
    public static string GetHost(Uri uri) => uri.DnsSafeHost;
}
