/// <summary>
/// Writes whole hello extensions of the classic TLS handshake.
/// </summary>
internal static class PacketWriters
{
    /// <summary>
    /// Writes a server_name extension (type 0) holding one host name.
    /// </summary>
    public static void WriteStringPacket(PacketWriter writer, string hostName)
    {
        byte[] name = TextEncodings.Ascii.GetBytes(hostName);
        writer.hpm(0);
        writer.hpm((ushort)(name.Length + 5));
        writer.hpm((ushort)(name.Length + 3));
        writer.hpk(0);
        writer.hpm((ushort)name.Length);
        writer.hpy(name);
    }

    /// <summary>
    /// Writes an application_layer_protocol_negotiation extension (type 16) listing the names.
    /// </summary>
    public static void WriteStringListPacket(PacketWriter writer, string[] names)
    {
        byte[][] encoded = new byte[names.Length][];
        int listLength = 0;
        for (int i = 0; i < names.Length; i++)
        {
            encoded[i] = TextEncodings.dqs.GetBytes(names[i]);
            listLength += 1 + encoded[i].Length;
        }

        writer.hpm(16);
        writer.hpm((ushort)(listLength + 2));
        writer.hpm((ushort)listLength);
        foreach (byte[] name in encoded)
        {
            writer.hpk((byte)name.Length);
            writer.hpy(name);
        }
    }

    /// <summary>
    /// Writes the zero length of an extension with no body.
    /// </summary>
    public static void WriteExtensionsPacket(PacketWriter writer) => writer.hpm(0);
}
