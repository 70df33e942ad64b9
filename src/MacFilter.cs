/*
 * Carries the packet sequence number from filter to filter and MACs that number, written as four
 * bytes, followed by the packet bytes. Each ComputeMac call advances the counter before using it.
 */
using System.Runtime.CompilerServices;

internal abstract class MacFilter : PacketFilter {
    private int sequenceNumber;
    private readonly IHashAlgorithm mac;
    private readonly byte[] sequenceBytes = new byte[4];

    public override int SequenceNumber {
        get => sequenceNumber;
    }

    public MacFilter(PacketFilter previousState, IHashAlgorithm mac) {
        sequenceNumber = previousState.SequenceNumber;
        this.mac = mac;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void IncrementCounter() => sequenceNumber++;

    protected byte[] ComputeMac(byte[] buffer, int offset, int count) {
        sequenceNumber++;
        ByteArrayHelper.vvo(sequenceBytes, 0, sequenceNumber);
        mac.Reset();
        mac.Process(sequenceBytes, 0, 4);
        mac.Process(buffer, offset, count);
        return mac.GetHash();
    }

    public override void Close() {
        if (mac != null) {
            mac.Dispose();
        }
        base.Close();
    }

    /// <summary>
    /// After this, the next ComputeMac or IncrementCounter takes the number to 0.
    /// </summary>
    public override void Abandon() => sequenceNumber = -1;
}
