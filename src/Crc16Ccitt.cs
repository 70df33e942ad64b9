/// <summary>
/// Table-driven CRC-16 with polynomial 0x1021, starting from 0 and processing bytes
/// most-significant bit first. The static constructor fills a 256-entry table once; for example,
/// entry 1 becomes 0x1021 after seven plain shifts and one shift plus XOR. Value can be read or set
/// to resume a running checksum, and Update folds count bytes starting at offset.
/// </summary>
class Crc16Ccitt
{
    private static ushort[] table;
    private ushort crc;
    static Crc16Ccitt()
    {
        ushort[] values = new ushort[256];
        for (int i = 0; i < 256; i++)
        {
            int value = i << 8;
            for (int j = 0; j < 8; j++)
            {
                if ((value & 0x8000) != 0)
                {
                    value <<= 1;
                    value ^= 0x1021;
                }
                else
                {
                    value <<= 1;
                }
            }
            values[i] = (ushort)value;
        }
        table = values;
    }
    public Crc16Ccitt()
    {
        Reset();
    }
    public ushort Value
    {
        get { return crc; }
        set { crc = value; }
    }
    public void Reset()
    {
        crc = 0;
    }
    public void UpdateByte(byte value)
    {
        crc =(ushort)((crc<<8) ^ table[(crc>>8)^value]);
    }
    public void Update(byte[] buffer, int offset, int count)
    {
        for (int i = 0; i <count; i++)
        {
            crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ buffer[offset++]]);
        }
    }
}
