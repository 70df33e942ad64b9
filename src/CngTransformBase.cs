/*
 * Implements ICryptoTransform over a CNG algorithm handle. The constructor copies the parameters,
 * fixes the block size and creates the native key handle; subclasses then do the cipher work
 * through the two abstract core methods. The public transform methods validate arguments and
 * delegate. State shared across calls is the key handle, the settable IV and a scratch buffer
 * handed out when input and output overlap.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Cng;

/// <summary>
/// Base class for CNG-based symmetric cipher transforms.
/// </summary>
abstract class CngTransformBase : ICryptoTransform, IDisposable {

    private readonly BCryptAlgorithmHandle _algHandle;
    private readonly BCryptNative.CipherModeInfo _modeInfo;
    private readonly byte[] _key;
    private readonly int _keySize;
    private readonly RecordState _transformMode;
    private bool _isDisposed;
    private int _inputBlockSize;
    private byte[] _iv;
    private BCryptNative.BCryptHandle _keyHandle;
    private int _outputBlockSize;
    private byte[] _scratchBuffer;

    protected abstract int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

    protected abstract byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount);

    protected CngTransformBase(CngTransformParams bCryptTransformParams) {
        if (bCryptTransformParams == null) throw new ArgumentNullException("bCryptTransformParams");

        _transformMode = bCryptTransformParams.TransformMode;
        // Any mode other than Decrypt selects encrypt mode info; the params class admits only
        // Encrypt and Decrypt.
        _modeInfo = bCryptTransformParams.TransformMode == RecordState.Decrypt
            ? new BCryptNative.CipherModeInfo(BCryptNative.DecryptMode)
            : new BCryptNative.CipherModeInfo(BCryptNative.EncryptMode);
        _key = bCryptTransformParams.Key;
        _keySize = bCryptTransformParams.KeySize;
        _iv = bCryptTransformParams.Iv;
        _isDisposed = false;
        // The algorithm handle and key fields must be set before the two calls below, which read
        // them through properties.
        _algHandle = bCryptTransformParams.AlgorithmHandle;
        InitializeBlockSize(bCryptTransformParams.BlockSize);
        GenerateKey();
    }

    public BCryptNative.CipherModeInfo ModeInfo {
        get { return _modeInfo; }
    }

    public byte[] Key {
        get { return _key; }
    }

    public int KeySize {
        get { return _keySize; }
    }

    public byte[] Iv {
        get { return _iv; }
        set { _iv = value; }
    }

    public BCryptNative.BCryptHandle KeyHandle {
        get { return _keyHandle; }
    }

    public RecordState TransformMode {
        get { return _transformMode; }
    }

    public int InputBlockSize {
        get { return _inputBlockSize; }
        private set { _inputBlockSize = value; }
    }

    public int OutputBlockSize {
        get { return _outputBlockSize; }
        private set { _outputBlockSize = value; }
    }

    public bool CanTransformMultipleBlocks {
        get { return true; }
    }

    public bool CanReuseTransform {
        get { return true; }
    }

    protected BCryptAlgorithmHandle AlgorithmHandle {
        get { return _algHandle; }
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        ArgumentValidator.ValidateBuffer(inputBuffer, "inputBuffer", inputOffset, "inputOffset", inputCount, "inputCount");
        // The output count is the space from outputOffset to the end of the array, so that whole
        // tail is checked as one range.
        ArgumentValidator.ValidateOutputBuffer(outputBuffer, outputOffset, outputBuffer.Length - outputOffset);
        return TransformBlockCore(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
        ArgumentValidator.ValidateBuffer(inputBuffer, "inputBuffer", inputOffset, "inputOffset", inputCount, "inputCount");
        return TransformFinalBlockCore(inputBuffer, inputOffset, inputCount);
    }

    public void Dispose() {
        // Repeated calls return early, so the key handle is disposed at most once through this
        // method.
        if (_isDisposed) return;
        Dispose(true);
        _isDisposed = true;
    }

    public bool IsEncrypting() {
        return TransformMode == RecordState.Encrypt;
    }

    public bool IsDecrypting() {
        return TransformMode == RecordState.Decrypt;
    }

    protected virtual void Dispose(bool disposing) {
        if (!disposing) return;
        if (_keyHandle != null) _keyHandle.Dispose();
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method are dropped in builds without
    /// DEBUG, so other builds never throw here.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    protected void ThrowIfDisposed() {
        if (_isDisposed) throw new ObjectDisposedException(this.GetType().FullName);
    }

    protected ByteSegment<byte> GetOutputSegment(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        // Only the same array can overlap. When the helper reports outputOffset inside the input
        // range, output goes to the scratch buffer at offset 0 rather than being written over
        // input in place.
        if (inputBuffer == outputBuffer) {
            bool overlaps = CngNativeHelpers.IsWithinRange(inputOffset, inputCount, outputOffset);
            byte[] buffer = overlaps ? GetScratchBuffer(inputCount) : outputBuffer;
            int offset = overlaps ? 0 : outputOffset;
            return ArrayExtensions.AsSpan<byte>(buffer, offset);
        }
        return ArrayExtensions.AsSpan<byte>(outputBuffer, outputOffset);
    }

    private void InitializeBlockSize(int? blockSize) {
        // A given block size is used as is; otherwise the algorithm's BlockLength property is read
        // through the native handle. Input and output block sizes are always equal.
        int size = blockSize.HasValue
            ? blockSize.GetValueOrDefault()
            : CngNativeHelpers.GetHashSize("BlockLength", (BCryptNative.AlgorithmHandle)AlgorithmHandle);
        InputBlockSize = OutputBlockSize = size;
    }

    private void GenerateKey() {
        // The helper may return null, in which case no key object memory is passed and its size is
        // 0.
        Tuple<BCryptNative.SafeNativeHandle, int> keyObject = CngNativeHelpers.AllocateKeyObjectMemoryIfNeeded(AlgorithmHandle);
        try {
            BCryptNative.CheckStatus(BCryptNative.BCryptGenerateSymmetricKey(
                (BCryptNative.AlgorithmHandle)AlgorithmHandle,
                out _keyHandle,
                keyObject == null ? CngNativeHelpers.ZeroHandle : keyObject.Item1,
                keyObject == null ? 0 : keyObject.Item2,
                Key,
                KeySize,
                0u));
            // Runs only after CheckStatus returns; the key object memory is then attached to the
            // new key handle.
            if (keyObject != null) _keyHandle.SetKeyObject(keyObject.Item1);
        } finally {
            // The handle from the tuple is disposed on both success and failure.
            if (keyObject != null) keyObject.Item1.Dispose();
        }
    }

    private byte[] GetScratchBuffer(int size) {
        // The buffer only grows: asking for 16 bytes then 8 returns the 16-byte array, and a later
        // request for 32 replaces it. Output written there is overwritten by the next overlapping
        // transform.
        if (_scratchBuffer == null || _scratchBuffer.Length < size) {
            _scratchBuffer = new byte[size];
        }
        return _scratchBuffer;
    }
}
