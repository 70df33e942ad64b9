/*
 * Holds the read-side record cipher state and hands the AEAD work to a wrapped decryptor. SetKey
 * stores bytes as the base class's Iv through SetKeyBytes, and UpdateIv then derives Nonce from Iv
 * and a record counter. Because of this, SetKey must run before UpdateIv. Disposal releases the
 * wrapped decryptor first, then the base header buffer.
 */
using System;
using System.Runtime.CompilerServices;
using Rebex.Net.Tls13.CryptoServices.Utils;

/// <summary>
/// The record decryption state.
/// </summary>
internal class AeadDecryptor3 : CipherStateBase, IReadKeySetter, AeadDecryptor2, ICipherState, IDisposable, IReadCipher
{
	private readonly ISimpleDecryptor _decryptor;

	/// <summary>
	/// Initializes a new instance of the <see cref="AeadDecryptor3"/> class.
	/// </summary>
	/// <param name="aeadDecryptor">The decryptor.</param>
	/// <exception cref="ArgumentNullException"><paramref name="aeadDecryptor"/> is null.</exception>
	public AeadDecryptor3(ISimpleDecryptor aeadDecryptor)
	{
		// Rejecting null here lets Decrypt and Dispose use _decryptor without checks.
		if (aeadDecryptor == null) throw new ArgumentNullException(nameof(aeadDecryptor));

		_decryptor = aeadDecryptor;
	}


	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void UpdateIv(IRecordCounter readRecordStatistics)
	{
		VerifyReadRecordStatistics(readRecordStatistics);

		// Before any SetKey call, Iv and Nonce are still default segments.
		AeadCipherHelper.TransformIv(Iv, Nonce, readRecordStatistics.xym);
	}

	/// <summary>
	/// Both overloads write the same Iv field, so whichever runs last wins.
	/// </summary>
	public void SetKey(ImportedKey key) => SetKeyBytes((ByteSegment<byte>)key);

	public void SetKey(InitVector iv) => SetKeyBytes((ByteSegment<byte>)iv);

	/// <summary>
	/// Passes the segments through unchanged and returns the wrapped decryptor's int result.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public int Decrypt(ByteSegment<byte> cipherFragmentWithAuthTag, ByteSegment<byte> nonce, ByteSegment<byte> additionalData, ByteSegment<byte> plaintextFragment, ByteSegment<byte> authTag)
		=> _decryptor.TransformSegmentsAlternate(cipherFragmentWithAuthTag, nonce, additionalData, plaintextFragment, authTag);

	/// <inheritdoc/>
	protected override void Dispose(bool disposing)
	{
		if (disposing) _decryptor.Dispose();

		base.Dispose(disposing);
	}

	private static void VerifyReadRecordStatistics(IRecordCounter readRecordStatistics)
	{
		if (readRecordStatistics == null) throw new ArgumentNullException(nameof(readRecordStatistics));
	}
}
