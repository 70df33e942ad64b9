/// <summary>
/// Writes a message code byte of 94, the channel number as a UInt32, then size bytes of data
/// starting at offset. The constructor keeps a reference to the array, not a copy, so changes made
/// before WriteTo are included.
/// </summary>
internal class DataBlockMessage : MessageBase
{
    private uint _channelNumber;
    private byte[] _data;
    private int _offset;
    private int _size;

    public override void WriteTo(EncodingMemoryStream stream)
    {
        MessageBase.WriteByte(stream, 94);
        MessageBase.WriteUInt32(stream, _channelNumber);
        MessageBase.WriteBinary(stream, _data, _offset, _size, false);
    }

    public DataBlockMessage(uint channelNumber, byte[] data, int offset, int size) : base()
    {
        _channelNumber = channelNumber;
        _data = data;
        _offset = offset;
        _size = size;
    }
}
