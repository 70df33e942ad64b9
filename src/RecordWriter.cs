/// <summary>
/// After resetting writer.rhf, writes a record header into writer: the content type byte, the
/// constant 771, and the length narrowed to ushort. It then returns AeadAdditionalData built over
/// writer.hre().
/// </summary>
internal static class RecordWriter
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static AeadAdditionalData WriteHeader(int length, ContentType contentType, PacketWriter writer)
    {
        writer.rhf = 0;
        writer.hpk((byte)contentType);
        writer.hpm(771);
        writer.hpm((ushort)length);
        return new AeadAdditionalData(writer.hre());
    }
}
