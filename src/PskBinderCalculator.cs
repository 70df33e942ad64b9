/*
 * Computes a PSK binder value. The raw transcript bytes are hashed with the requested algorithm,
 * and that hash goes with the base key to VerifyDataCalculator, whose result is wrapped as an
 * OpaqueValue. Dispose only sets a flag, after which CreatePskBinderEntry throws.
 */
using System;
using Rebex.Security.Cryptography;

internal class PskBinderCalculator: BinderEntryService, IDisposable
{
    public PskBinderCalculator(HashServiceProvider hashServiceProvider)
    {
        if (hashServiceProvider == null)
            throw new ArgumentNullException(nameof(hashServiceProvider));
        
        _hashServiceProvider = hashServiceProvider;
        _isDisposed = false;
    }

    public OpaqueValue CreatePskBinderEntry(Secret baseKey, ByteSegment<byte> transcriptRawData,
        HashingAlgorithmId hashingAlgorithmId)
    {
        OpaqueValue result = default;

        // The disposed check runs before the argument checks, so a disposed instance throws even
        // when the arguments are bad.
        ThrowIfDisposed();
        if(!baseKey.IsValid)
            throw new ArgumentException(nameof(baseKey));
        if(transcriptRawData.IsEmpty)
            throw new ArgumentException(nameof(transcriptRawData));

        // Each call creates and disposes its own hash service, so calls share no hash state. The
        // hash is read before the using block ends.
        using (HashService hashService = _hashServiceProvider.CreateHashService(hashingAlgorithmId))
        {
            TranscriptHash transcriptHash;

            hashService.AppendData(transcriptRawData);
            transcriptHash = hashService.Hash;

            result = new OpaqueValue(VerifyDataCalculator.CalculateVerifyData(
                _hashServiceProvider, baseKey, transcriptHash, hashingAlgorithmId));
        }

        return result;
    }

    #region IDisposable members

    public void Dispose()
    {
        _isDisposed = true;
    }

    #endregion

    #region Private methods

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
            ExceptionHelper2.ThrowDisposed(GetType());
    }
    #endregion
    #region Instance field declarations

    private readonly HashServiceProvider _hashServiceProvider;
    private bool _isDisposed;

    #endregion
}
