/*
 * Extracts the underlying Socket from a transport that implements IEntryProvider, and reports
 * whether that type check succeeded alongside an optional socket.
 */
using System;
using System.Net.Sockets;

internal static class SocketExtensions
{
  public static SocketExtensions.SocketResult GetSocket(this ITransport2 socket) {
    if (socket == null)
      throw new ArgumentNullException(nameof (socket));
    // HasSocket records only that the transport matched IEntryProvider; the optional socket comes
    // from the provider unchanged.
    if (!(socket is IEntryProvider entryProvider))
      return new SocketExtensions.SocketResult(false, OptionalFactory.None<Socket>());
    return new SocketExtensions.SocketResult(true, entryProvider.Socket);
  }

  internal struct SocketResult
  {
    [SensitiveData]
    private bool hasSocket;
    [SensitiveData]
    private Optional<Socket> socket;

    public SocketResult(bool hasSocket, Optional<Socket> socket)
    {
      this.socket = socket;
      this.hasSocket = hasSocket;
    }

    public bool HasSocket => this.hasSocket;

    public Optional<Socket> Socket => this.socket;
  }
}
