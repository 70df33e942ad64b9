/*
 * Runs a CNG symmetric key over caller buffers through the struct TMode, whose Transform method
 * makes the native call. Block and final-block requests both end in TransformCore. The final path
 * first asks the native call for its output size and allocates exactly that. When input and output
 * overlap in one array, output lands in the base class scratch buffer and is then copied to the
 * caller's buffer.
 */
using System;
using System.Runtime.CompilerServices;

/// <summary>
/// A managed encryption/decryption transform for symmetric block ciphers based on the Cryptography API: Next Generation (CNG).
/// </summary>
class CngTransform<TMode> : CngTransformBase where TMode : struct, BCryptNative.IBlockCipherMode {

    public CngTransform(CngTransformParams transformParams) : base(transformParams) {

    }

    protected override int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        return TransformCore(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    }

    protected override byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount) {
        // The array is sized by a separate native size query, so it matches what TransformCore
        // writes into it.
        byte[] output = new byte[GetOutputSize(inputBuffer, inputOffset, inputCount)];
        TransformCore(inputBuffer, inputOffset, inputCount, output, 0);
        return output;
    }

    private int GetOutputSize(byte[] inputBuffer, int inputOffset, int inputCount) {
        int outputSize;
        PinnedBuffer pinnedInput = new PinnedBuffer(inputBuffer, inputOffset, inputCount);
        try {
            TMode mode = default(TMode);
            // A zero output pointer with zero length asks the call only for the byte count it
            // would produce, returned through outputSize.
            BCryptNative.CheckStatus(mode.Transform(KeyHandle, pinnedInput.GetPointer(), pinnedInput.Length,
                CngNativeHelpers.ZeroHandle, Iv, GetIvLength(), IntPtr.Zero, 0, out outputSize, 0u));
        } finally {
            pinnedInput.Release();
        }
        return outputSize;
    }

    private int TransformCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        // When the AlgorithmSupport check on these two buffers is true, no native call is made and
        // 0 bytes are reported.
        if (AlgorithmSupport.UseWorkaroundForVistaOrCompactAndSymmetricAlgorithmAndEmptyBuffers(inputBuffer, outputBuffer))
            return 0;

        // The segment is either the caller's output array at outputOffset or the shared scratch
        // buffer at offset 0.
        ByteSegment<byte> segment = GetOutputSegment(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        byte[] buffer = segment.Array;
        int bufferOffset = segment.Offset;
        PinnedBuffer pinnedInput = new PinnedBuffer(inputBuffer, inputOffset, inputCount);
        PinnedBuffer pinnedOutput = new PinnedBuffer(buffer, bufferOffset);
        try {
            TMode mode = new TMode();
            int written;
            BCryptNative.CheckStatus(mode.Transform(KeyHandle, pinnedInput.GetPointer(), pinnedInput.Length,
                CngNativeHelpers.ZeroHandle, Iv, GetIvLength(), pinnedOutput.GetPointer(), pinnedOutput.Length, out written, 0u));

            if (buffer != outputBuffer) {
                // Only the scratch path gets here; its bytes start at offset 0 and are copied to
                // the caller's offset.
                Array.Copy(buffer, 0, outputBuffer, outputOffset, inputCount);
            }

            return written;
        } finally {
            pinnedInput.Release();
            pinnedOutput.Release();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int GetIvLength() {
        return Iv != null ? Iv.Length : 0;
    }
}
