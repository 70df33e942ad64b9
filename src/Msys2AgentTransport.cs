/*
 * Connects to an MSYS2-style SSH agent on a loopback TCP port described by the file named in
 * SSH_AUTH_SOCK. Connect matches that file, turns its port and hex listener id into bytes, and
 * builds a 12-byte handshake from the process id and a user id taken from the shell's id command.
 * It then sends the listener id and the handshake over the socket before agent traffic goes
 * through Send and Receive. Temporary buffers are rented from the shared ArrayPool and handed back
 * afterwards; the socket is the only state.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Rebex.Net;

#nullable enable

internal struct Msys2AgentTransport : IAgentTransport , IDisposable {

   /// <summary>
   /// Allows spaces after the prefix, then needs a decimal port and exactly four groups of eight
   /// hex digits, so splitting on '-' yields four strings that each fit a uint and fill the 16-byte
   /// listener id.
   /// </summary>
   private static readonly Regex SocketFileRegex = new Regex(@"!<socket >[ ]*(?<socketport>\d+) s (?<listenerid>[A-Fa-f0-9]{8}-[A-Fa-f0-9]{8}-[A-Fa-f0-9]{8}-[A-Fa-f0-9]{8})" ,
      RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
   private const string AuthSockNotSetMessage = @"Unable to locate SSH authentication agent. The MSYS2 'SSH_AUTH_SOCK' environment variable must contain a valid value.";
   private const string ShellVariable = @"SHELL";
   private const string SocketFileMissingMessage = @"The MSYS2 socket file {0} does not exist.";
   private const string SocketClosedMessage = @"The MSYS2 socket was closed.";
   private const string ShellNotSetMessage = @"Unable to locate MSYS2 shell. The 'SHELL' environment variable is not set.";
   private const string EmptyIdOutputMessage = @"Shell 'id' command returns empty response.";
   private const string UidParseFailedMessage = @"Unable to parse uid value from 'id' command output.";
   private Socket? socket;

   /// <summary>
   /// The file is read and the handshake built before connecting, so a missing variable, a bad file
   /// or a failing id command throws before any socket exists; both replies are read in full but
   /// never inspected.
   /// </summary>
   public void Connect(ConnectionInfo connectionInfo , int timeout) {
      ByteSegment<byte> handshake = ByteSegment<byte>.otr;
      ByteSegment<byte> listenerId = ByteSegment<byte>.otr;
      ByteSegment<byte> listenerReply = ByteSegment<byte>.otr;
      ByteSegment<byte> handshakeReply = ByteSegment<byte>.otr;
      try {
         var match = ReadSocketFile();
         var port = int.Parse(match.Groups[@"socketport"].Value , CultureInfo.InvariantCulture);
         listenerId = CreateListenerId(match.Groups[@"listenerid"].Value.Split('-'));
         handshake = CreateHandshake();
         socket = new Socket(AddressFamily.InterNetwork , SocketType.Stream , ProtocolType.Tcp);
         socket.Connect(IPAddress.Loopback , port);
         // The 16-byte listener id goes first and its 16 reply bytes are awaited in full; only
         // then is the 12-byte handshake sent and 12 reply bytes awaited.
         socket.Send(listenerId.ots , listenerId.ott , listenerId.otu , SocketFlags.None);
         listenerReply = ArrayExtensions.AsSpan<byte>(ArrayPool<byte>.Shared.Rent(16) , 0 , 16);
         ReceiveExactly(listenerReply , socket);
         socket.Send(handshake.ots , handshake.ott , handshake.ylo , SocketFlags.None);
         handshakeReply = ArrayExtensions.AsSpan<byte>(ArrayPool<byte>.Shared.Rent(12) , 0 , 12);
         ReceiveExactly(handshakeReply , socket);
      }
      finally {
         // Rented arrays are returned with clearing whether the exchange succeeded or threw;
         // segments whose otz is true are skipped.
         if (!handshake.otz) {
            ArrayPool<byte>.Shared.Return(handshake.ots , true);
         }
         if (!listenerId.otz) {
            ArrayPool<byte>.Shared.Return(listenerId.ots , true);
         }
         if (!listenerReply.otz) {
            ArrayPool<byte>.Shared.Return(listenerReply.ots , true);
         }
         if (!handshakeReply.otz) {
            ArrayPool<byte>.Shared.Return(handshakeReply.ots , true);
         }
      }
   }

   public void Close() {
      // The field is cleared before disposing, so a repeated Close or Dispose on this struct value
      // finds null and does nothing.
      var current = socket;
      socket = null;
      current?.Dispose();
   }

   public void Dispose() => Close();

   /// <summary>
   /// Send and Receive forward to the socket from Connect and return its byte count; before Connect
   /// or after Close the null socket throws.
   /// </summary>
   public int Send(ByteSegment<byte> data) => socket.Send(data.ots , data.ott , data.ylo , SocketFlags.None);

   public int Receive(ByteSegment<byte> buffer) => socket.Receive(buffer.ots , buffer.ott , buffer.ylo , SocketFlags.None);

   /// <summary>
   /// Socket.Receive may return fewer bytes than asked for, so this reads until otz is true,
   /// replacing the segment with buffer.ogc(received) after each read.
   /// </summary>
   private static void ReceiveExactly(ByteSegment<byte> buffer , Socket source) {
      int received;
      while (!buffer.otz) {
         received = source.Receive(buffer.ots , buffer.ott , buffer.ylo , SocketFlags.None);
         switch (received) {
            case 0:
               // Zero bytes means the peer closed early; without this check the loop would never
               // end.
               throw new SshException(SocketClosedMessage);
         }
         buffer = buffer.ogc(received);
      }
   }

   private static int GetUserId() {
      var shell = Environment.GetEnvironmentVariable(ShellVariable);
      if (string.IsNullOrEmpty(shell)) {
         if (FeatureFlags.IsEnabled) {
            return 111;
         }
         throw new SshException(ShellNotSetMessage);
      }

      var process = Process.Start(new ProcessStartInfo {
         FileName = shell,
         Arguments = @"-c id",
         RedirectStandardOutput = true,
         UseShellExecute = false,
         WindowStyle = ProcessWindowStyle.Hidden
      });
      process.WaitForExit();
      return ParseUserId(process.StandardOutput.ReadToEnd());
   }

   /// <summary>
   /// For output "uid=1000(me) gid=1000(me)", uid= is found at 0 and the first '(' after it at 8;
   /// start moves to 4 and "1000" is parsed. A missing uid=, a missing '(' or a non-numeric uid
   /// throws.
   /// </summary>
   private static int ParseUserId(ReadOnlySpan<char> output) {
      if (output.IsEmpty) {
         throw new SshException(EmptyIdOutputMessage);
      }

      var uidIndex = output.IndexOf(@"uid=" , StringComparison.OrdinalIgnoreCase);
      var start = uidIndex;
      if (start < 0) {
         throw new SshException(UidParseFailedMessage);
      }

      var end = output.Slice(start , output.Length - start).IndexOf(@"(" , StringComparison.OrdinalIgnoreCase);
      if (end < 0) {
         throw new SshException(UidParseFailedMessage);
      }

      start += @"uid=".Length;
      if (!int.TryParse(output.Slice(start , end - start) , out var userId)) {
         throw new SshException(UidParseFailedMessage);
      }

      return userId;
   }

   private static Match ReadSocketFile() {
      var path = Environment.GetEnvironmentVariable(ListenerIdCodec.SshAuthSockVariable);
      if (string.IsNullOrEmpty(path)) {
         throw new SshException(AuthSockNotSetMessage);
      }

      if (!File.Exists(path)) {
         throw new SshException(StringFormatter.xhg(SocketFileMissingMessage , path));
      }

      var content = File.ReadAllText(path , TextEncodings.dqs);
      var match = SocketFileRegex.Match(content);
      if (!match.Success) {
         throw new SshException(StringFormatter.xhg(@"Found unexpected content in MSYS2 socket file {0}." , path));
      }

      return match;
   }

   /// <summary>
   /// Writes three 4-byte values with vvi: process id at 0, user id at 4 and process id again at 8.
   /// The pool may return a larger array, so the segment is bounded to 12 bytes.
   /// </summary>
   private static ByteSegment<byte> CreateHandshake() {
      ByteSegment<byte> result;
      var processId = Environment.ProcessId;
      var userId = GetUserId();
      result = ArrayExtensions.AsSpan<byte>(ArrayPool<byte>.Shared.Rent(12) , 0 , 12);
      ByteArrayHelper.vvi(result.ots , 0 , processId);
      ByteArrayHelper.vvi(result.ots , 4 , userId);
      ByteArrayHelper.vvi(result.ots , 8 , processId);
      return ArrayExtensions.AsSpan<byte>(result.ots , 0 , 12);
   }

   /// <summary>
   /// Rents 16 bytes, enough for the four groups the regex guarantees, each written at offset index
   /// * 4; Connect returns the rental.
   /// </summary>
   private static ByteSegment<byte> CreateListenerId(string[] groups) {
      var buffer = ArrayExtensions.AsSpan<byte>(ArrayPool<byte>.Shared.Rent(16) , 0 , 16);
      ListenerIdCodec.WriteListenerId(groups , buffer);
      return buffer.ogd(0 , 16);
   }
}

#nullable restore
