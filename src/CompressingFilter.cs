/*
 * Base for outgoing packet filters that optionally deflate a payload and place the result five
 * bytes into the output buffer, leaving room for the frame a subclass writes there afterwards. A
 * deflater exists only when a compression level is given. Compression stays off until Invalidate
 * turns it on, unless the previous filter already had it on. The stream-style Write, Read and
 * Flush are refused, so subclasses call CompressBlock and then seal the result.
 */
using System;
using Rebex.Net;

internal abstract class CompressingFilter : MacFilter {
    private readonly Deflater deflater;
    private bool compressionEnabled;
    private bool headerWritten;

    public CompressingFilter(PacketFilter previousState, IHashAlgorithm mac, int? compressionLevel) : base(previousState, mac) {
        if (compressionLevel.HasValue) {
            deflater = new Deflater(compressionLevel.Value);
            // Only the on/off state carries over from the previous filter; the deflater is new, so
            // headerWritten starts false and the header bytes are emitted again on its first
            // block.
            CompressingFilter previous = previousState as CompressingFilter;
            if (previous != null) {
                compressionEnabled = previous.compressionEnabled;
            }
        }
    }

    public override int Overhead {
        get => 0;
    }

    public override void Invalidate() {
        if (deflater != null) {
            compressionEnabled = true;
        }
    }

    public override int Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override int Flush(ArraySegment<byte> packet, out byte[] output) => throw new NotSupportedException();

    protected int CompressBlock(byte[] input, int length, byte[] output, int outputOffset) {
        if (!compressionEnabled) {
            // Offset 5 leaves room for the four-byte packet length and the one-byte padding length
            // that WritePacketFrame fills in later.
            Array.Copy(input, 0, output, outputOffset + 5, length);
            return length;
        }

        try {
            deflater.vvg(input, 0, length, FlushMode.Partial);
            // The two fixed header bytes are written only before this deflater's first output, and
            // the returned length counts them, e.g. 30 deflated bytes give 32.
            if (!headerWritten) {
                output[outputOffset + 5] = 120;
                output[outputOffset + 6] = 156;
                length = deflater.vvh(output, outputOffset + 7, output.Length - 7 - outputOffset);
                length += 2;
                headerWritten = true;
            } else {
                length = deflater.vvh(output, outputOffset + 5, output.Length - 5 - outputOffset);
            }

            // After draining, any deflater status other than kpz is reported as a block too long
            // for the remaining output space.
            if (deflater.vkh != StreamStatus.kpz) {
                throw new SshException(SshErrorCode.tti, ErrorMessages3.CompressionError, new InvalidOperationException("Compressed block size too long."));
            }
        } catch (Exception ex) {
            throw new SshException(SshErrorCode.tti, ErrorMessages3.CompressionError, ex);
        }

        return length;
    }
}
