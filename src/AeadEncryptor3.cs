/*
 * Holds the write-side record cipher state, mirroring the decryptor. SetKey stores Iv through
 * SetKeyBytes, and UpdateIv derives Nonce from Iv and the write counter's xyn, so SetKey must come
 * first. Encrypt forwards to the wrapped encryptor, and Dispose releases it before the base
 * returns its header buffer.
 */
using System;
using System.Runtime.CompilerServices;
using Rebex.Net.Tls13.CryptoServices.Utils;

/// <summary>
/// The record encryption state.
/// </summary>
internal class AeadEncryptor3 : CipherStateBase, IRecordEncryptor, AeadEncryptor2, ICipherState, IDisposable, IServerRecordEncryptor
{
	private readonly ISimpleEncryptor _encryptor;

	/// <summary>
	/// Initializes a new instance of the <see cref="AeadEncryptor3"/> class.
	/// </summary>
	/// <param name="encryptor">The encryptor.</param>
	public AeadEncryptor3(ISimpleEncryptor encryptor) => _encryptor = encryptor;

	/// <summary>
	/// Both overloads overwrite the same Iv, so whichever runs last wins.
	/// </summary>
	public void SetKey(InitVector iv) => SetKeyBytes((ByteSegment<byte>)iv);

	public void SetKey(ImportedKey key) => SetKeyBytes((ByteSegment<byte>)key);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void UpdateIv(IRecordCounterCopy writeRecordStatistics)
	{
		VerifyWriteRecordStatistics(writeRecordStatistics);

		AeadCipherHelper.TransformIv(Iv, Nonce, writeRecordStatistics.xyn);
	}

	/// <summary>
	/// Returns the wrapped encryptor's int result unchanged.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public int Encrypt(ByteSegment<byte> plaintextFragment, ByteSegment<byte> nonce, ByteSegment<byte> additionalData, ByteSegment<byte> cipherFragment, ByteSegment<byte> authTag)
		=> _encryptor.TransformSegments(plaintextFragment, nonce, additionalData, cipherFragment, authTag);

	/// <inheritdoc/>
	protected override void Dispose(bool disposing)
	{
		if (disposing) _encryptor.Dispose();

		// Must run after the encryptor is released, because it returns the shared header buffer to
		// the pool.
		base.Dispose(disposing);
	}

	private static void VerifyWriteRecordStatistics(IRecordCounterCopy writeRecordStatistics)
	{
		if (writeRecordStatistics == null) throw new ArgumentNullException(nameof(writeRecordStatistics));
	}
}
