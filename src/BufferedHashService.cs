/*
 * Computes a running hash over appended bytes and keeps a copy of every appended byte in a memory
 * stream. The transform is fed as data arrives. Reading Hash finalizes the transform and caches
 * the result, and the next append resets the transform and replays the buffered bytes before
 * adding the new ones. Clone copies the buffer into a new instance that replays it into its own
 * transform, so the copy and the original then hash independently. While nothing has been
 * appended, the hash comes from a per-algorithm memoized hash of an empty array instead of the
 * transform.
 */
using System;
using System.IO;

using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Security.Cryptography;
using Rebex.Utils.Functional;

/// <summary>
/// Hash service that keeps the appended data, so that the hash can be computed again after more data is appended and the service can be cloned.
/// </summary>
internal sealed class BufferedHashService : HashService, IDisposable {
    /// <summary>
    /// Memoized per algorithm id in the static constructor, so the empty-input hash is computed
    /// once per id and shared by all instances.
    /// </summary>
    private static readonly Func<HashingAlgorithmId, TranscriptHash> _emptyArrayHashFunc;
    private readonly HashingAlgorithmId _hashingAlgorithmId;
    private readonly IHashAlgorithm _transform;
    private bool _isDisposed;
    /// <summary>
    /// The default (not valid) value means the hash must be computed again. A valid value means the
    /// transform has already been finalized.
    /// </summary>
    private TranscriptHash _hash;
    private readonly HashingAlgorithm _hashAlgorithm;
    /// <summary>
    /// Holds every appended byte. Its content is what gets replayed after finalization and what
    /// Clone copies.
    /// </summary>
    private readonly MemoryStream _data;

    static BufferedHashService() {
        _emptyArrayHashFunc = createEmptyArrayHash;
        _emptyArrayHashFunc = FuncUtils.Memoize<TranscriptHash, HashingAlgorithmId>(_emptyArrayHashFunc);
    }

    public BufferedHashService(HashingAlgorithmId hashingAlgorithmId, HashingAlgorithm hashAlgorithm) {
        if(hashAlgorithm == null) throw new ArgumentNullException(nameof(hashAlgorithm));

        _hashingAlgorithmId = hashingAlgorithmId;
        _hashAlgorithm = hashAlgorithm;
        _data = new MemoryStream();
        _transform = hashAlgorithm.CreateTransform();
        _isDisposed = false;
    }

    /// <summary>
    /// Used by Clone. It builds its own HashingAlgorithm and transform and replays the copied
    /// bytes, so the clone shares no state with its source.
    /// </summary>
    private BufferedHashService(HashingAlgorithmId hashingAlgorithmId, MemoryStream currentData) {
        _hashingAlgorithmId = hashingAlgorithmId;
        _hashAlgorithm = new HashingAlgorithm(hashingAlgorithmId);
        _data = new MemoryStream();
        currentData.WriteTo(_data);
        _transform = _hashAlgorithm.CreateTransform();
        if(_data.Length > 0) {
            _transform.Process(_data.GetBuffer(), 0, (int)_data.Length);
        }
        _isDisposed = false;
    }

    public void Dispose() {
        if(!_isDisposed) {
            dispose(true);
            _isDisposed = true;
        }
    }

    /// <summary>
    /// Appends data to the hashed content.
    /// </summary>
    public void AppendData(ByteSegment<byte> data) {
        var segment = data.Copy();
        // The copy is taken first, but an empty segment then returns before anything is written,
        // leaving the buffer and any cached hash untouched.
        if(data.IsEmpty) return;

        if(_hash.IsValid) {
            // the transform has been finalized by computing the hash, restart it with the data appended so far
            _hash = default;
            // When the buffer is empty, the cached hash came from the memoized empty hash and the
            // transform was never finalized, so no reset is needed.
            if(_data.Length > 0) {
                _transform.Reset();
                _transform.Process(_data.GetBuffer(), 0, (int)_data.Length);
            }
        }

        _data.Write(segment.Array, segment.Offset, segment.Count);
        _transform.Process(segment.Array, segment.Offset, segment.Count);
    }

    public TranscriptHash EmptyHash {
        get => _emptyArrayHashFunc(HashingAlgorithmId);
    }

    public HashService Clone() {
        var currentData = new MemoryStream();
        // The position is saved and restored so that copying from the start does not move where
        // later appends are written.
        var position = _data.Position;
        _data.Position = 0;
        _data.CopyTo(currentData);
        _data.Position = position;
        return new BufferedHashService(HashingAlgorithmId, currentData);
    }

    public TranscriptHash Hash {
        get {
            if(!_hash.IsValid) {
                computeHash();
            }
            return _hash;
        }
    }

    public HashingAlgorithmId HashingAlgorithmId {
        get => _hashingAlgorithmId;
    }

    public OptionalInt HashSize {
        get => _hashAlgorithm.GetHashSizeInBytes();
    }

    /// <summary>
    /// Disposes the buffer, the transform and the HashingAlgorithm. This instance owns all three,
    /// including the algorithm passed to the public constructor.
    /// </summary>
    private void dispose(bool disposing) {
        if(!disposing) return;

        _data.Dispose();
        _transform.Dispose();
        _hashAlgorithm.Dispose();
    }

    [System.Diagnostics.Conditional("DEBUG")]
    private void assertNotDisposed() {
        if(_isDisposed) ExceptionHelper2.ThrowDisposed(GetType());
    }

    private static TranscriptHash createEmptyArrayHash(HashingAlgorithmId hashAlgorithmId) {
        using var hashAlgorithm = new HashingAlgorithm(hashAlgorithmId);
        return new TranscriptHash((ByteSegment<byte>)hashAlgorithm.ComputeHash(Tls13Messages.EmptyBytes), hashAlgorithmId);
    }

    private void computeHash() {
        // An empty buffer uses the shared empty hash. Otherwise the transform is finalized, which
        // is why AppendData restarts it before the next write.
        _hash = _data.Length == 0
            ? _emptyArrayHashFunc(_hashingAlgorithmId)
            : new TranscriptHash((ByteSegment<byte>)_transform.GetHash(), HashingAlgorithmId);
    }
}
