/*
 * Abstract contract for a packet filter that replaces a previous one and takes over its sequence
 * number; Close, Invalidate and Abandon do nothing by default.
 */
using System;

internal abstract class PacketFilter {
    public abstract int SequenceNumber { get; }

    public abstract int Write(byte[] buffer, int offset, int count);

    public abstract int Read(byte[] buffer, int offset, int count);

    public abstract int Flush(ArraySegment<byte> packet, out byte[] output);

    public abstract int SealPacket(byte[] payload, int length, byte[] output);

    public abstract int Overhead { get; }

    public virtual void Close() {
    }

    public virtual void Invalidate() {
    }

    public virtual void Abandon() {
    }

    protected PacketFilter() {
    }
}
