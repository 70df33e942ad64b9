/*
 * Seals outgoing SSH-style binary packets in several steps. The payload is compressed or copied,
 * then framed with a length, a padding length and random padding. A MAC is taken over the
 * plaintext together with the sequence number, and the frame is then encrypted in place, with the
 * MAC left after the ciphertext. In CBC mode each call first seals a small ignore payload, so both
 * packets come out back to back in one output buffer, which must have room for both with their
 * padding and MACs.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;

internal class EncryptingFilter : CompressingFilter {
    private readonly ICryptoTransform transform;
    private readonly int blockSize;
    private readonly int macSize;
    private readonly byte[] ignorePacket;

    public EncryptingFilter(PacketFilter previousState, IHashAlgorithm mac, ICryptoTransform transform, CipherMode mode, int? compressionLevel) : base(previousState, mac, compressionLevel) {
        if (mode == CipherMode.CBC) {
            // This five-byte payload is message type 2 followed by four zero bytes, and it is
            // sealed before every packet when the cipher runs in CBC mode.
            ignorePacket = new byte[5];
            ignorePacket[0] = 2;
        }
        this.transform = transform;
        macSize = mac.HashSize / 8;
        // Padding aligns to at least 8 bytes, so a cipher with 1-byte input blocks still pads to
        // multiples of 8.
        blockSize = Math.Max(this.transform.InputBlockSize, 8);
    }

    public override int SealPacket(byte[] payload, int length, byte[] output) {
        int offset = 0;
        if (ignorePacket != null) {
            offset = SealSinglePacket(ignorePacket, 5, output, offset);
        }
        return SealSinglePacket(payload, length, output, offset);
    }

    private int SealSinglePacket(byte[] payload, int length, byte[] output, int outputOffset) {
        length = CompressBlock(payload, length, output, outputOffset);
        int packetLength = WritePacketFrame(output, outputOffset, length);
        // The MAC must be computed before TransformBlock overwrites the frame in place. It is
        // stored right after the frame and is not encrypted.
        ComputeMac(output, outputOffset, packetLength).CopyTo(output, outputOffset + packetLength);
        transform.TransformBlock(output, outputOffset, packetLength, output, outputOffset);
        return outputOffset + packetLength + macSize;
    }

    private int WritePacketFrame(byte[] buffer, int offset, int payloadLength) {
        // This is the smallest multiple of blockSize above payloadLength + 4. For example, payload
        // 10 with blockSize 16 gives 16 and padding 1; that is below 4, so it becomes 32 and 17,
        // and packetLength is 28.
        int totalLength = ((payloadLength + 5 - 1) / blockSize + 1) * blockSize;
        int paddingLength = totalLength - payloadLength - 5;
        if (paddingLength < 4) {
            totalLength += blockSize;
            paddingLength += blockSize;
        }

        int packetLength = payloadLength + paddingLength + 1;
        // The length field excludes its own four bytes, so packetLength is always totalLength - 4.
        if (packetLength > 16777215) {
            throw new SshException(SshErrorCode.ttk, StringFormatter.xhg(ErrorMessages3.SentPacketTooLong, packetLength));
        }

        ByteArrayHelper.vvo(buffer, offset, packetLength);
        buffer[offset + 4] = (byte)paddingLength;
        BufferHelper.FillRandomBytes(buffer, offset + payloadLength + 5, paddingLength);
        return totalLength;
    }

    public override void Close() {
        transform.Dispose();
        base.Close();
    }
}
