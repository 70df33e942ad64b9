using System.Buffers;
using System.Globalization;
using System.Net.Sockets;

/// <summary>
/// Converts the dash-separated listener id from the MSYS2 socket file into the 16 bytes sent first
/// on the socket.
/// </summary>
internal static class ListenerIdCodec {

   /// <summary>
   /// MSYS environment variable.
   /// </summary>
   public const string MsysVariableName = "MSYSTEM";

   /// <summary>
   /// A variable with a path to a file to an SSH agent's Unix socket.
   /// </summary>
   public const string SshAuthSockVariable = "SSH_AUTH_SOCK";

   /// <summary>
   /// The expected format of the SSH auth socket file.
   /// </summary>
   public const string SocketFileFormat = "!<socket >{0} s {1}-{2}-{3}-{4}";

   /// <summary>
   /// The listener id of an SSH agent socket consists of 4 hex groups with 8 characters each.
   /// "21f7fb99-3c621902-00000c5b-0ac44c3f" -> 21F7FB99 3C621902 00000C5B 0AC44C3F
   /// </summary>
   public static void WriteListenerId(string[] groups , ByteSegment<byte> target) {
      uint value;
      var index = 0;
      // Each group fills four bytes at offset index*4, so four groups fill bytes 0 to 15; more
      // groups would write past the 16-byte segment.
      for (; index < groups.Length; index++) {
         // Throws FormatException or OverflowException on a group that is not hex or exceeds eight
         // digits.
         value = uint.Parse(groups[index] , NumberStyles.AllowHexSpecifier);
         ByteArrayHelper.vvh(target.ots , target.ott + ( index * 4 ) , value);
      }
   }
}
