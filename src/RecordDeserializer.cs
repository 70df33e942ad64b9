// ReSharper disable InconsistentNaming

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Rebex.Net.Tls13.CryptoServices.Utils;

/// <summary>
/// Deserializer for TLS Records.
/// </summary>
/// <remarks>
/// Based on  <see href="https://datatracker.ietf.org/doc/html/rfc8446/#section-5.1">RFC 8446 - 5.1. Record Layer</see>
/// </remarks>
[SuppressMessage("ReSharper", "StructCanBeMadeReadOnly")]
internal class RecordDeserializer : RecordDeserializerBase
{
	#region Protected Structures

	/// <summary>
	/// Helper structure
	/// </summary>
	protected struct RecordPayload
	{
		#region Fields

		// record data
		[SensitiveData]
		public ByteSegment<byte> Data;

		// Record content type
		[SensitiveData]
		public ContentType ContentType;

		// is Record decrypted
		[SensitiveData]
		public bool IsDecrypted;
		#endregion

		#region Constructor

		/// <summary>
		/// RecordPayload structure
		/// </summary>
		/// <param name="plainText"></param>
		/// <param name="contentType"></param>
		/// <param name="isCipherText"></param>
		public RecordPayload(ByteSegment<byte> plainText, ContentType contentType, bool isCipherText) : this()
		{
			// The flag is stored from the third argument as given, so callers pass true only for a
			// payload that went through decryption.
			Data = plainText;
			ContentType = contentType;
			IsDecrypted = isCipherText;
		}

		#endregion
	}
	#endregion

	#region Constructor

	#region Const

	/// <summary>
	/// Error message about exceeded cipher text max size.
	/// </summary>
	public const string MaxCipherTextSizeMessage = "TLS cipher text max size exceeded. The length MUST NOT exceed 2 ^ 14 + 256 bytes.";

	/// <summary>
	/// Error message about exceeded plain text max size.
	/// </summary>
	public const string MaxPlainTextSizeMessage = "TLS plain text max size exceeded. The length MUST NOT exceed 16384 bytes.";

	/// <summary>
	/// Error message about exceeded inner plain text max size.
	/// </summary>
	public const string MaxInnerPlainTextSizeMessage = "TLS inner plain text max size exceeded. The length MUST NOT exceed  2 ^ 14 + 1  bytes.";

	/// <summary>
	/// Error message about clear text made only of padding.
	/// </summary>
	public const string ZeroPaddingMessage = "Clear text contains only zero bytes (padding).";

	/// <summary>
	/// Error message about unknown content type.
	/// </summary>
	public const string UnknownContentTypeMessage = "Unknown record content type.";

	/// <summary>
	/// Error message about empty handshake or alert record.
	/// </summary>
	public const string EmptyHandshakeRecordMessage = "Handshake and alert protocols does not allow empty record.";

	#endregion

	#region Static members

	/// <summary>
	/// Delegates are cached in static fields so the result chain in ReadRecord allocates no new
	/// delegate per record.
	/// </summary>
	private static readonly Callback<RecordPayload, Tls13Result<RecordPayload>> maxPlainTextSizeCheck = new Callback<RecordPayload, Tls13Result<RecordPayload>>(CheckMaxPlainTextSize);

	private static readonly Callback<RecordPayload, Tls13Result<RecordPayload>> contentRulesCheck = new Callback<RecordPayload, Tls13Result<RecordPayload>>(CheckContentTypeAndContentRules);

	private static readonly Func<RecordPayload, RecordHeader, ByteSegment<byte>, ByteSegment<byte>, Tls13Result<DeserializeRecordResult>> createMessage = CreateTlsMessage;

	#endregion

	#region Private members

	private readonly
		Func<ByteSegment<byte>, Optional<AeadDecryptor3>, ReadCounter, ContentType, Tls13Result
			<RecordPayload>>
		parseRecord;

	// bigEndianReader instances
	private readonly BigEndianReaderPool readerPool;
	#endregion


	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="bigEndianReaderPool">BigEndian reader pool.</param>
	public RecordDeserializer(BigEndianReaderPool bigEndianReaderPool)
	{
		if ((bigEndianReaderPool == null ? 0 : 1) == 0) throw new ArgumentNullException(nameof(bigEndianReaderPool));

		// Bound once here so each record does not allocate a delegate for the virtual ParseRecord;
		// overrides are still reached through it.
		parseRecord = ParseRecord;

		readerPool = bigEndianReaderPool;
	}
	#endregion

	#region RecordDeserializerBase

	/// <summary>
	/// Deserializes record form <see href="https://datatracker.ietf.org/doc/html/rfc8446/#section-5.1">RFC 8446 - 5.1. Record Layer</see>.
	/// </summary>
	/// <param name="recordBuffer">Buffer with record data.</param>
	/// <param name="recordHeader">Already read record header.</param>
	/// <param name="cipherKey">Key to decrypt.</param>
	/// <param name="readRecordCounter">Read Record Counter.</param>
	/// <returns></returns>
	public Tls13Result<DeserializeRecordResult> Deserialize(ByteSegment<byte> recordBuffer, Optional<RecordHeader> recordHeader, Optional<AeadDecryptor3> cipherKey, ReadCounter readRecordCounter)
	{
		try
		{
			if (recordBuffer.IsEmpty)
			{
				// An empty buffer yields the default result rather than an Incomplete one, so
				// nothing is decoded and no counter moves.
				return DeserializeRecordResult.Default;
			}

			return ReadRecord(recordBuffer, recordHeader, cipherKey, readRecordCounter);
		}
		catch (Exception e)
		{
			// Any exception becomes an internal_error result; callers never see an exception from
			// this method.
			return Tls13Error.InternalError(e);
		}
	}
	#endregion

	#region Protected functions

	/// <summary>
	/// Helper handler for transformation of record to TLSMessage
	/// </summary>
	/// <param name="recordBuffer"></param>
	/// <param name="cipherKey"></param>
	/// <param name="readRecordCounter"></param>
	/// <param name="contentType"></param>
	/// <returns></returns>
	protected virtual Tls13Result<RecordPayload> ParseRecord(ByteSegment<byte> recordBuffer, Optional<AeadDecryptor3> cipherKey, ReadCounter readRecordCounter, ContentType contentType)
	{
		return cipherKey.HasValue
			? DecryptRecord(recordBuffer, cipherKey.GetValue(), readRecordCounter, contentType)
			: new RecordPayload(recordBuffer, contentType, false)
			;
	}


	/// <summary>
	/// Decrypts the record and removes its padding.
	/// </summary>
	/// <param name="recordBuffer"></param>
	/// <param name="cipherKey"></param>
	/// <param name="readRecordCounter"></param>
	/// <param name="inputContentType"></param>
	/// <returns></returns>
	protected virtual Tls13Result<RecordPayload> DecryptRecord(ByteSegment<byte> recordBuffer, AeadDecryptor2 cipherKey, ReadCounter readRecordCounter, ContentType inputContentType)
	{
		AuthenticationTag tag;
		ContentType contentType;
		Tls13Result<Unit> contentTypeRes;
		ByteSegment<byte> cipherText;

		// A two-byte alert is passed through as plaintext even when a key is set, since a
		// protected record is at least one content-type byte plus the tag.
		if (inputContentType == ContentType.Alert && recordBuffer.Count == 2)
		{
			return new RecordPayload(recordBuffer, inputContentType, false);
		}

		if (inputContentType == ContentType.ChangeCipherSpec)
		{
			// In particular, the recipient MUST NOT
			// test any fields but type before decrypting.
			return new RecordPayload(recordBuffer, inputContentType, false);
		}

		// The additional data is the outer record header rebuilt from the ciphertext length, which
		// includes the tag.
		var aad = RecordWriter.WriteHeader(recordBuffer.Count, inputContentType, cipherKey.HeaderBuffer());

		tag = new AuthenticationTag(
			recordBuffer.Slice(recordBuffer.Count - (int)cipherKey.TagLength), cipherKey.TagLength);

		// The nonce is derived from the IV and the read sequence number, so the counter must match
		// the number of records already decrypted.
		AeadCipherHelper.TransformIv(cipherKey.Iv, cipherKey.NonceCopy, readRecordCounter.Value);

		cipherText = recordBuffer.Slice(0, recordBuffer.Count - (int)cipherKey.TagLength);

		// Decryption runs in place on a copy, leaving the caller's buffer unchanged. The copy is
		// leased from the shared pool; the channel returns it once the payload is consumed.
		var resultBufferLease = new ByteSegment<byte>(System.Buffers.ArrayPool<byte>.Shared.Rent(cipherText.Count), 0, cipherText.Count);
		cipherText.CopyTo(resultBufferLease);

		try
		{
			cipherKey.Decrypt(resultBufferLease, resultBufferLease, cipherKey.NonceCopy, tag, aad);
		}
		catch (Exception e)
		{
			// In particular, the
			// receiver MUST NOT
			// send a response if
			// verification fails.
			ExceptionHelper2.HandleException(e);

			// A failed tag check is reported as bad_record_mac and no plaintext is returned.
			return Tls13Error.BadRecordMac(e);
		}

		// 16385 is 2^14 bytes of content plus the one inner content-type byte.
		if (resultBufferLease.Count > 16385)
		{
			return Tls13Error.RecordOverflow($"{nameof(RecordDeserializer)}/{nameof(DecryptRecord)} - {MaxInnerPlainTextSizeMessage}");
		}

		// Padding is trailing zeros; scanning from the end finds the real content-type byte, which
		// is the last non-zero byte.
		int lastNonZeroIndex;
		for (lastNonZeroIndex = resultBufferLease.Count - 1; lastNonZeroIndex >= 0; lastNonZeroIndex--)
		{
			if (resultBufferLease[lastNonZeroIndex] != 0)
				break;
		}

		if (lastNonZeroIndex < 0)
		{
			// All-zero plaintext has no content-type byte and is rejected as unexpected_message.
			return Tls13Error.UnexpectedMessage($"{nameof(RecordDeserializer)}/{nameof(DecryptRecord)} - {ZeroPaddingMessage}");
		}

		var innerPlainText = resultBufferLease.Slice(0, lastNonZeroIndex + 1);

		contentType = (ContentType)innerPlainText[innerPlainText.Count - 1];

		contentTypeRes = CheckContentType(contentType);

		if (contentTypeRes.HasError)
		{
			return contentTypeRes.Error;
		}

		// The content-type byte is cut off, so the payload holds only the content.
		return new RecordPayload(innerPlainText.Slice(0, innerPlainText.Count - 1), contentType, true);
	}

	/// <summary>
	/// Helper method to check max length of cipher text.
	/// </summary>
	/// <param name="dataLength"></param>
	/// <returns></returns>
	protected virtual Tls13Result<Unit> CheckMaxCipherTextLength(ushort dataLength)
	{
		if (!RecordHeader.IsValidLength(dataLength))
		{
			return Tls13Error.RecordOverflow($"{nameof(RecordDeserializer)}/{nameof(CheckMaxCipherTextLength)} - {MaxCipherTextSizeMessage}");
		}

		return Unit.Value;
	}

	/// <summary>
	/// Helper method to check content type
	/// </summary>
	/// <param name="contentType"></param>
	/// <returns></returns>
	protected virtual Tls13Result<Unit> CheckContentType(ContentType contentType)
	{
		if (TlsHelpers.IsValidContentType(contentType))
		{
			return Unit.Value;
		}

		return Tls13Error.UnexpectedMessage($"{nameof(RecordDeserializer)}/{nameof(CheckContentType)} - {UnknownContentTypeMessage}");
	}
	#endregion


	#region Functions - Private

	/// <summary>
	/// Reads one record from the buffer and transforms it to TLSMessage
	/// </summary>
	/// <param name="data"></param>
	/// <param name="previousHeader"></param>
	/// <param name="cipherKey"></param>
	/// <param name="readRecordCounter"></param>
	/// <returns></returns>
	private Tls13Result<DeserializeRecordResult> ReadRecord(ByteSegment<byte> data, Optional<RecordHeader> previousHeader, Optional<AeadDecryptor3> cipherKey, ReadCounter readRecordCounter)
	{
		int remainingDataLength = default;
		var recordBuffer = data;

		if (recordBuffer.Count < 5)
		{
			// Fewer than five bytes cannot hold a header; the whole buffer is returned as
			// remaining so the caller can retry with more data.
			return new DeserializeRecordResult(RecordKind.Incomplete, ByteSegment<byte>.Empty, ByteSegment<byte>.Empty, recordBuffer, default(ContentType), null, Optional<RecordHeader>.None, 0);
		}

		RecordHeader recordHeaderOrKey;

		// A header kept from an earlier Incomplete result is reused, so its bytes are not parsed
		// or checked a second time.
		if (previousHeader.IsNone)
		{
			ContentType contentType;
			ProtocolVersion3 version;
			ushort dataLength;

			using (var reader = readerPool.Rent(recordBuffer))
			{
				contentType = (ContentType)reader.ReadByte();

				// The type is checked before the length so an unknown type fails without reading
				// further.
				var readClearTextContentTypeRes = CheckContentType(contentType);

				if (readClearTextContentTypeRes.HasError)
				{
					return readClearTextContentTypeRes.Error;
				}

				version = (ProtocolVersion3)reader.ReadUInt16();

				dataLength = reader.ReadUInt16();
			}

			var readCipherTextMaxSizeRes = CheckMaxCipherTextLength(dataLength);

			if (readCipherTextMaxSizeRes.HasError)
			{
				return readCipherTextMaxSizeRes.Error;
			}

			recordHeaderOrKey = new RecordHeader(contentType, version, dataLength);
		}
		else
		{
			recordHeaderOrKey = previousHeader.GetValue();
		}

		// The five header bytes are skipped whether the header was parsed now or passed in, so the
		// buffer must always start at the header.
		var recordHeaderData = recordBuffer.Slice(5);

		if (recordHeaderData.Count < recordHeaderOrKey.Length)
		{
			// Example: header length 300 with 120 body bytes present gives 180 bytes still needed.
			remainingDataLength = recordHeaderOrKey.Length - recordHeaderData.Count;

			return new DeserializeRecordResult(RecordKind.Incomplete,
				ByteSegment<byte>.Empty,
				ByteSegment<byte>.Empty, recordBuffer,
				recordHeaderOrKey.ContentType,
				null, recordHeaderOrKey,
				remainingDataLength);
		}

		// Bytes after this record belong to the next one and are handed back as remaining data.
		var recordData = recordHeaderData.Slice(recordHeaderOrKey.Length);

		// Order: parse or decrypt, then the 16384-byte plaintext limit, then the empty-fragment
		// rule, then build the result; the first error stops the chain.
		var tlsMessageRes = OutcomeExtensions.BindWithThreeArgs<RecordPayload, RecordHeader, ByteSegment<byte>, ByteSegment<byte>, DeserializeRecordResult>(
			OutcomeExtensions.SelectMany<RecordPayload, RecordPayload>(
				OutcomeExtensions.SelectMany<RecordPayload, RecordPayload>(
					parseRecord(recordHeaderData.Slice(0, recordHeaderOrKey.Length), cipherKey, readRecordCounter, recordHeaderOrKey.ContentType),
					maxPlainTextSizeCheck),
				contentRulesCheck),
			createMessage,
			recordHeaderOrKey,
			recordData,
			recordBuffer);

		// ChangeCipherSpec records are not protected, so they do not consume a sequence number.
		if (tlsMessageRes.HasValue && tlsMessageRes.Value.ContentType != ContentType.ChangeCipherSpec)
		{
			readRecordCounter.Increment();
		}

		if (tlsMessageRes.HasError && !recordData.IsEmpty)
		{
			// On error the following bytes are attached to the error so the caller can still see
			// them.
			tlsMessageRes = tlsMessageRes.Error.WithData(recordData);
		}

		return tlsMessageRes;
	}


	/// <summary>
	/// Helper method to create <see cref="DeserializeRecordResult"/>
	/// </summary>
	/// <param name="payload"></param>
	/// <param name="header"></param>
	/// <param name="remainingData"></param>
	/// <param name="recordData"></param>
	/// <returns></returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static Tls13Result<DeserializeRecordResult> CreateTlsMessage(RecordPayload payload, RecordHeader header, ByteSegment<byte> remainingData, ByteSegment<byte> recordData)
		=> new DeserializeRecordResult(RecordKind.Complete, recordData.Slice(0, 5 + header.Length), payload.Data, remainingData,
			payload.ContentType, payload.IsDecrypted, header, 0);

	/// <summary>
	/// checkContentTypeAndContentRules
	/// </summary>
	/// <param name="payload"></param>
	/// <returns></returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static Tls13Result<RecordPayload> CheckContentTypeAndContentRules(RecordPayload payload)
	{
		if (payload.Data.IsEmpty)
		{
			if (payload.ContentType == ContentType.Handshake || payload.ContentType == ContentType.Alert)
			{
				// A record containing an empty fragment of type alert or handshake MUST
				// be treated as a fatal unexpected_message error.

				return Tls13Error.UnexpectedMessage(
					$"{nameof(RecordDeserializer)}/checkContentTypeAndContentRules - {EmptyHandshakeRecordMessage}");
			}
		}

		// Zero-length fragments of Application data MAY be sent as they are potentially useful as a 
		// traffic analysis countermeasure
		return payload;
	}

	/// <summary>
	/// Helper method to check max length of plain text.
	/// </summary>
	/// <param name="payload"></param>
	/// <returns></returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static Tls13Result<RecordPayload> CheckMaxPlainTextSize(RecordPayload payload)
	{
		// 16384 is 2^14, the largest plaintext fragment allowed.
		if (payload.Data.Count > 16384)
		{
			return Tls13Error.RecordOverflow($"{nameof(RecordDeserializer)}/checkMaxPlainTextSize - {MaxPlainTextSizeMessage}");
		}

		return payload;
	}

	#endregion
}
