/*
 * Runs AES-GCM through a BCrypt authenticated-cipher call on a CNG key handle. The generic
 * TCipherMode struct picks the native routine and decides whether the tag is produced or checked.
 * Callers set the IV, tag and associated data, either through the setters or per call through
 * TransformSegments. TransformFinalBlock and TransformSegments then go through TransformInternal
 * to ProcessSegments, which pins the nonce, associated data, tag, input and output, fills the
 * native mode-info struct and makes a single native call. The inUse flag is raised just before
 * that call and cleared afterwards. AesGcmTransformParams carries the construction inputs, and
 * pooled scratch buffers rented in the constructor are wiped and returned on Dispose.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class AesGcmTransform<TCipherMode> : CngTransformBase, IEncryptor, ICipherTransform, IDisposable, IDecryptor, ISimpleEncryptor, ISimpleDecryptor
    where TCipherMode : struct, BCryptNative.IAuthenticatedCipherModeInfo
{
    private const string NotCompletedMessage = "Crypto transformation is not completed.";
    private const string UnexpectedAuthTagSizeMessage = "Unexpected size of the AuthTag.";

    /// <summary>
    /// Length used when a fresh tag buffer has to be created, and the largest number of tag bytes
    /// ReadOutput hands out.
    /// </summary>
    private readonly int preferredAuthTagSize;
    private ByteSegment<byte> associatedData;
    private ByteSegment<byte> authTag;
    private readonly int blockSize;
    private byte[] inputBlockBuffer;
    private bool inUse;
    private byte[] authTagBuffer;

    public AesGcmTransform(AesGcmTransformParams bCryptAesGcmTransformParams)
        : base((CngTransformParams)bCryptAesGcmTransformParams)
    {
        if (bCryptAesGcmTransformParams == null)
            throw new ArgumentNullException("bCryptAesGcmTransformParams");

        // The AES block size in bytes, which is also the largest tag IsValidAuthTagSize accepts.
        this.blockSize = 16;
        this.preferredAuthTagSize = bCryptAesGcmTransformParams.PreferredAuthTagSize;
        byte[] tag = bCryptAesGcmTransformParams.AuthTag;
        // A null tag becomes an empty segment. IsValidAuthTagSize rejects length 0, so
        // EnsureAuthTag may then replace it.
        this.authTag = tag != null ? (ByteSegment<byte>)tag : ByteSegment<byte>.Empty;
        // authTag must already be assigned here, because EnsureAuthTag reads and may replace it.
        EnsureAuthTag();
        byte[] aad = bCryptAesGcmTransformParams.AssociatedData;
        this.associatedData = aad != null ? (ByteSegment<byte>)aad : ByteSegment<byte>.Empty;
        // ArrayPool may hand back arrays longer than requested. Both rented arrays go back to the
        // pool in Dispose.
        this.authTagBuffer = ArrayPool<byte>.Shared.Rent(blockSize);
        this.inputBlockBuffer = ArrayPool<byte>.Shared.Rent(InputBlockSize);
        ReleaseInUse();
    }

    public int BlockSize
    {
        get { return this.blockSize; }
    }

    public ByteSegment<byte> AuthTag
    {
        get { return this.authTag; }
        private set { this.authTag = value; }
    }

    public ByteSegment<byte> AssociatedData
    {
        get { return this.associatedData; }
        private set { this.associatedData = value; }
    }

    public void SetAuthTag(byte[] buffer, int offset, int count)
    {
        ArgumentValidator.CheckBufferRange(buffer, offset, count);
        ByteSegment<byte> tag = ArrayExtensions.AsSpan<byte>(buffer, offset, count);
        // Accepted lengths are 1 to 16. For example, count 0 or count 17 throws.
        if (!IsValidAuthTagSize(tag))
            throw new ArgumentException(UnexpectedAuthTagSizeMessage, "buffer");
        AuthTag = tag;
    }

    public void SetIV(byte[] rgbIV)
    {
        if (rgbIV == null)
            throw new ArgumentNullException("rgbIV");
        // GCM here uses a 96-bit nonce, the same 12 bytes GenerateIV produces.
        if (rgbIV.Length != 12)
            throw new ArgumentException("IV must be exactly 12 bytes long.", "rgbIV");
        Iv = rgbIV;
    }

    public void SetAssociatedData(byte[] data)
    {
        AssociatedData = (ByteSegment<byte>)data;
    }

    public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        if (outputBuffer == null)
            throw new ArgumentNullException("outputBuffer");
        // The finally clears the in-use flag even when the native call throws.
        try
        {
            return TransformInternal(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, true);
        }
        finally
        {
            ReleaseInUse();
        }
    }

    /// <summary>
    /// Both this and TransformSegmentsAlternate delegate to TransformSegmentsCore and behave
    /// identically.
    /// </summary>
    public int TransformSegments(ByteSegment<byte> input, ByteSegment<byte> output, ByteSegment<byte> iv, ByteSegment<byte> tag, ByteSegment<byte> aad)
    {
        return TransformSegmentsCore(input, output, iv, tag, aad);
    }

    public int TransformSegmentsAlternate(ByteSegment<byte> input, ByteSegment<byte> output, ByteSegment<byte> iv, ByteSegment<byte> tag, ByteSegment<byte> aad)
    {
        return TransformSegmentsCore(input, output, iv, tag, aad);
    }

    public int ReadOutput(byte[] buffer, int offset)
    {
        if (buffer == null)
            throw new ArgumentNullException("buffer");
        if (offset < 0)
            throw new ArgumentOutOfRangeException("offset");

        // At most preferredAuthTagSize bytes are copied, and fewer if the buffer has less room
        // after offset or the tag is shorter.
        ByteSegment<byte> tag = AuthTag;
        int count = Math.Min(Math.Min(buffer.Length - offset, preferredAuthTagSize), tag.Length);
        // Example: a 20-byte buffer, offset 8, preferred size 16 and a 16-byte tag give count =
        // min(min(12, 16), 16) = 12.
        tag.Slice(0, count).CopyTo(ArrayExtensions.AsSpan<byte>(buffer, offset, count));
        return count;
    }

    protected override int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        // Passes isFinal false, and ProcessSegments answers that with NotSupportedException.
        return TransformInternal(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
    }

    protected override byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        // GCM output has the same length as its input. The tag is kept separately in AuthTag, not
        // appended here.
        byte[] output = new byte[inputCount];
        TransformFinalBlock(inputBuffer, inputOffset, inputCount, output, 0);
        return output;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void ReleaseInUse()
    {
        inUse = false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void MarkInUse()
    {
        inUse = true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected bool IsInUse()
    {
        return inUse;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            byte[] input = inputBlockBuffer;
            // CompareExchange nulls the field only if it still holds the array just read. So when
            // Dispose runs twice, or concurrently, each array is wiped and returned once.
            if (input != null && (input = Interlocked.CompareExchange(ref inputBlockBuffer, null, input)) != null)
            {
                // The buffer is zeroed before it goes back to the shared pool, so no block data
                // stays in pooled memory.
                ArrayFactory.Clear<byte>(ArrayExtensions.AsSpan<byte>(input));
                ArrayPool<byte>.Shared.Return(input, false);
            }

            byte[] tag = authTagBuffer;
            if (tag != null && (tag = Interlocked.CompareExchange(ref authTagBuffer, null, tag)) != null)
            {
                ArrayFactory.Clear<byte>(ArrayExtensions.AsSpan<byte>(tag));
                ArrayPool<byte>.Shared.Return(tag, false);
            }
        }
        base.Dispose(disposing);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int TransformSegmentsCore(ByteSegment<byte> input, ByteSegment<byte> output, ByteSegment<byte> iv, ByteSegment<byte> tag, ByteSegment<byte> aad)
    {
        // The per-call IV, tag and associated data replace the instance state and remain set after
        // the call.
        Iv = iv.ToArray();
        authTag = tag;
        associatedData = aad;
        int result = TransformInternal(input.Array, input.Offset, input.Count, output.Array, output.Offset, true);
        ReleaseInUse();
        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int TransformInternal(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, bool isFinal)
    {
        ByteSegment<byte> inputSegment = ArrayExtensions.AsSpan<byte>(inputBuffer, inputOffset, inputCount);
        // If the output segment lives in another array than outputBuffer, inputCount bytes from
        // its index 0 are copied back to outputBuffer at outputOffset after processing.
        ByteSegment<byte> outputSegment = this.GetOutputSegment(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        byte[] outputArray = outputSegment.Array;
        int result = ProcessSegments(inputSegment, outputSegment, isFinal);
        if (outputArray != outputBuffer)
            Array.Copy(outputArray, 0, outputBuffer, outputOffset, inputCount);
        return result;
    }

    /// <summary>
    /// Runs one whole message through BCrypt's GCM mode: nonce, associated data and tag travel in a
    /// BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO. Encrypting writes the tag into AuthTag; decrypting
    /// checks it and fails on a mismatch.
    /// </summary>
    private int ProcessSegments(ByteSegment<byte> input, ByteSegment<byte> output, bool isFinal)
    {
        // CNG chains partial GCM calls only with a MAC context; this transform takes each message
        // in one final call.
        if (!isFinal)
            throw new NotSupportedException("AES-GCM transform takes a whole message in one final call.");

        // The direction comes from the generic type argument, not from TransformMode.
        bool encrypting = typeof(TCipherMode) == typeof(BCryptNative.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_EncryptALGO);
        // When encrypting with an empty or longer-than-16-byte tag, a zero-filled buffer of
        // preferredAuthTagSize takes its place to receive the computed tag.
        if (encrypting && !IsValidAuthTagSize(authTag))
            authTag = (ByteSegment<byte>)new byte[preferredAuthTagSize];

        // Empty arrays stand in for a missing IV, associated data or tag, so every PinnedBuffer
        // gets a real array.
        byte[] nonce = Iv ?? new byte[0];
        byte[] aad = associatedData.Count > 0 ? associatedData.ToArray() : new byte[0];
        byte[] tag = authTag.Count > 0 ? authTag.ToArray() : new byte[0];

        // Marks the transform busy for the native call. TransformFinalBlock and
        // TransformSegmentsCore clear the flag afterwards.
        MarkInUse();
        PinnedBuffer pinnedNonce = new PinnedBuffer(nonce, 0, nonce.Length);
        PinnedBuffer pinnedAad = new PinnedBuffer(aad, 0, aad.Length);
        PinnedBuffer pinnedTag = new PinnedBuffer(tag, 0, tag.Length);
        PinnedBuffer pinnedInput = new PinnedBuffer(input.Array ?? new byte[0], input.Offset, input.Count);
        PinnedBuffer pinnedOutput = new PinnedBuffer(output.Array ?? new byte[0], output.Offset, output.Count);
        // The finally unpins all five buffers whether the native call succeeds or throws.
        try
        {
            AuthenticatedCipherModeInfo info = new AuthenticatedCipherModeInfo();
            // LayoutKind.Sequential makes the marshalled size and field order follow the native
            // struct declaration.
            info.cbSize = Marshal.SizeOf<AuthenticatedCipherModeInfo>();
            info.dwInfoVersion = 1;
            info.pbNonce = pinnedNonce.GetPointer();
            info.cbNonce = nonce.Length;
            // With no associated data, a null pointer is passed instead of a pointer to an empty
            // pinned array.
            info.pbAuthData = aad.Length > 0 ? pinnedAad.GetPointer() : IntPtr.Zero;
            info.cbAuthData = aad.Length;
            info.pbTag = pinnedTag.GetPointer();
            info.cbTag = tag.Length;

            // The struct is marshalled into unmanaged memory, and that allocation is what the
            // native call receives as its padding-info argument.
            using (BCryptNative.SafeNativeHandle paddingInfo = new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(info.cbSize)))
            {
                Marshal.StructureToPtr(info, paddingInfo.DangerousGetHandle(), false);
                TCipherMode mode = default(TCipherMode);
                int written;
                // The IV argument is null with length 0, because the nonce travels inside the
                // mode-info struct.
                BCryptNative.CheckStatus(mode.Transform(KeyHandle, pinnedInput.GetPointer(), input.Count, paddingInfo,
                    null, 0, pinnedOutput.GetPointer(), pinnedOutput.Length, out written, 0u));
                // During encryption the native call writes the tag into the pinned tag array. It
                // is copied back into authTag so that AuthTag and ReadOutput expose it.
                if (encrypting)
                    ((ByteSegment<byte>)tag).CopyTo(authTag);
                return written;
            }
        }
        finally
        {
            pinnedNonce.Release();
            pinnedAad.Release();
            pinnedTag.Release();
            pinnedInput.Release();
            pinnedOutput.Release();
        }
    }

    /// <summary>
    /// BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AuthenticatedCipherModeInfo
    {
        public int cbSize;
        public int dwInfoVersion;
        public IntPtr pbNonce;
        public int cbNonce;
        public IntPtr pbAuthData;
        public int cbAuthData;
        public IntPtr pbTag;
        public int cbTag;
        /// <summary>
        /// The MAC-context, cbAAD, cbData and dwFlags fields stay zero, since each message goes
        /// through in one call without chaining.
        /// </summary>
        public IntPtr pbMacContext;
        public int cbMacContext;
        public int cbAAD;
        public long cbData;
        public int dwFlags;
    }

    private void EnsureAuthTag()
    {
        // Only modes other than Encrypt get a placeholder. An empty or oversized tag becomes a
        // zero-filled buffer of preferredAuthTagSize.
        if (TransformMode == RecordState.Encrypt)
            return;

        if (!IsValidAuthTagSize(authTag))
            authTag = (ByteSegment<byte>)new byte[preferredAuthTagSize];
    }

    private bool IsValidAuthTagSize(ByteSegment<byte> tag)
    {
        // Valid lengths run from 1 to BlockSize (16). An empty tag is invalid.
        if (tag.Length > 0)
            return tag.Length <= BlockSize;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    private void EnsureNotInUse()
    {
        if (IsInUse())
            throw new InvalidOperationException(NotCompletedMessage);
    }
}

internal class AesGcmTransformParams
{
    private CngTransformParams bCryptParams;
    private int preferredAuthTagSize;
    private byte[] authTag;
    private byte[] associatedData;

    public AesGcmTransformParams(CngTransformParams bCryptTransformParams, byte[] authTag
        , int preferredAuthTagSizeInBytes, byte[] associatedData)
    {
        if (bCryptTransformParams == null)
            throw new ArgumentNullException("bCryptTransformParams");

        this.BCryptParams = bCryptTransformParams;
        this.PreferredAuthTagSize = preferredAuthTagSizeInBytes;
        // A missing tag stays null, while missing associated data becomes an empty array.
        this.AuthTag = authTag != null ? ByteArrayHelper.Copy(authTag) : null;
        this.AssociatedData = associatedData != null ? ByteArrayHelper.Copy(associatedData) : new byte[0];        
    }

    public CngTransformParams BCryptParams
    {
        get { return this.bCryptParams; }
        private set { this.bCryptParams = value; }
    }

    public int PreferredAuthTagSize
    {
        get { return this.preferredAuthTagSize; }
        private set { this.preferredAuthTagSize = value; }
    }

    public byte[] AuthTag
    {
        get { return this.authTag; }
        private set { this.authTag = value; }
    }

    public byte[] AssociatedData
    {
        get { return this.associatedData; }
        private set { this.associatedData = value; }
    }

    /// <summary>
    /// This conversion is what lets the transform constructor pass these parameters to its
    /// CngTransformParams base.
    /// </summary>
    public static implicit operator CngTransformParams(AesGcmTransformParams aesGcm)
    {
        return aesGcm.BCryptParams;
    }
}
