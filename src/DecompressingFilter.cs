/*
 * Base for incoming packet filters that turn a received payload, which starts five bytes into the
 * packet, into plain bytes in a reusable buffer. The payload is copied unchanged when there is no
 * inflater, or before decompression is enabled, either by Invalidate or by inheriting the state
 * from the previous filter. The returned array is that shared buffer, so the next call overwrites
 * it and only the returned count of bytes is meaningful.
 */
using System;
using Rebex.Net;

internal abstract class DecompressingFilter : MacFilter {
    private readonly Inflater inflater;
    private bool decompressionEnabled;
    private byte[] buffer;
    private bool headerSkipped;

    public DecompressingFilter(PacketFilter previousState, IHashAlgorithm mac, bool compression) : base(previousState, mac) {
        buffer = new byte[0];
        if (!compression) {
            return;
        }

        inflater = new Inflater();
        DecompressingFilter previous = previousState as DecompressingFilter;
        if (previous != null) {
            decompressionEnabled = previous.decompressionEnabled;
        }
    }

    public override void Invalidate() {
        if (inflater != null) {
            decompressionEnabled = true;
        }
    }

    protected int DecompressBlock(ArraySegment<byte> packet, out byte[] output, int length) {
        if (!decompressionEnabled) {
            if (buffer.Length < length) {
                // This rounds up to a multiple of 4096 with at least 4096 bytes spare: length 5000
                // gives 13191 & -4096 = 12288.
                buffer = new byte[(length + 8191) & -4096];
            }
            Array.Copy(packet.Array, packet.Offset + 5, buffer, 0, length);
            output = buffer;
            return length;
        }

        try {
            // This inflater's first compressed payload begins with two header bytes, which are
            // skipped and never fed to it.
            if (!headerSkipped) {
                inflater.vvg(packet.Array, packet.Offset + 7, length - 2, FlushMode.uiz);
                headerSkipped = true;
            } else {
                inflater.vvg(packet.Array, packet.Offset + 5, length, FlushMode.uiz);
            }

            int total = 0;
            while (true) {
                total += inflater.vvh(buffer, total, buffer.Length - total);
                if (inflater.vkh == StreamStatus.kpz) {
                    output = buffer;
                    return total;
                }

                // The buffer grows only when it is full. Starting from the empty initial buffer,
                // total 0 equals its length, so the first pass grows it to 8191 & -4096 = 4096.
                if (total == buffer.Length) {
                    byte[] previous = buffer;
                    buffer = new byte[(total + 8191) & -4096];
                    Array.Copy(previous, 0, buffer, 0, total);
                }
            }
        } catch (Exception ex) {
            // Every failure in this block, including those from the inflater, surfaces as an
            // SshException with the decompression message and the original exception inside.
            throw new SshException(SshErrorCode.tto, ErrorMessages3.DecompressionError, ex);
        }
    }

    public override int SealPacket(byte[] payload, int length, byte[] output) => throw new NotSupportedException();
}
