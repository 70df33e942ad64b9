/*
 * Connects to an SSH agent over the Unix domain socket whose path is in SSH_AUTH_SOCK. Send and
 * Receive pass straight through to that socket, and Close or Dispose ends it.
 */
using System;
using System.Net.Sockets;
using Rebex.Net;

#nullable enable

internal struct UnixAgentTransport : IAgentTransport , IDisposable {

   public const string AuthSockVariable = "SSH_AUTH_SOCK";
   public const string AuthSockNotSetMessage = "Unable to locate SSH authentication agent. The 'SSH_AUTH_SOCK' environment variable must contain valid value.";
   private Socket? socket;

   public void Connect(ConnectionInfo connectionInfo , int timeout) {
      var path = Environment.GetEnvironmentVariable(AuthSockVariable);
      // Fails before any socket is created when the variable is unset or empty.
      if (string.IsNullOrEmpty(path)) throw new SshException(AuthSockNotSetMessage);
      var endPoint = new UnixDomainSocketEndPoint(path);
      socket = new Socket(AddressFamily.Unix , SocketType.Stream , ProtocolType.IP);
      socket.Connect(endPoint);
   }

   public void Close() {
      var current = socket;
      socket = null;
      if (current == null) {
         return;
      }
      // Shutting down only the sending side signals end of data before the socket is closed; a
      // second Close finds null and returns.
      current.Shutdown(SocketShutdown.Send);
      current.Close();
   }

   public int Send(ByteSegment<byte> data) => socket.Send(data.ots , data.ott , data.otu , SocketFlags.None);

   public int Receive(ByteSegment<byte> buffer) => socket.Receive(buffer.ots , buffer.ott , buffer.otu , SocketFlags.None);

   public void Dispose() => Close();
}
#nullable restore
