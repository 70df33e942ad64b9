/*
 * Reads exactly one TLS record per call from a receive channel into a 16640-byte array rented from
 * the shared pool: first the 5-byte header, then as many body bytes as the header announces. On
 * its first call, CreateReceiver chooses between two readers. One reads through an AeadCipher
 * obtained from the channel, which is possible only when FeatureFlags2.EnableKeyUpdate is set; the
 * other uses plain ReadAsync. Every call is bounded by the session's Timeout and Token. The
 * ReceiveContext returned with each record records whether the header version has already been
 * checked, and ShouldContinueReceiving decides from the session whether another record must be
 * read.
 */
using System;
using System.Buffers;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;

internal static class TlsReceiveSupport
{
	private const string TlsDataKey = "TlsData";

	public static Func<HandshakeSession, ReceiveContext, IContext, Task<OutputBatch<ReceiveContext, Tls13Result<ByteSegment<byte>>>>> CreateReceiver(IAsyncReader receiveChannel)
	{
		if (receiveChannel == default) throw new ArgumentNullException(nameof(receiveChannel));

		// Starts null and is replaced by the first invocation below; the outer delegate captures
		// the variable, not its value, so later calls go straight to the chosen reader.
		Func<HandshakeSession, ReceiveContext, IContext, Task<OutputBatch<ReceiveContext, Tls13Result<ByteSegment<byte>>>>> readHandshakeMethod = null!;

		readHandshakeMethod = delegate (HandshakeSession tlsConnectionState, ReceiveContext gtt, IContext tlsReadContext)
		{
			AeadCipher? handshakeReader = null;

			// chooses the right implementation based on the type of the receive channel
			if (FeatureFlags2.EnableKeyUpdate)
			{
				handshakeReader = (receiveChannel as IObjectResolver)?.As<AeadCipher>() ?? receiveChannel as AeadCipher;
			}

			if (handshakeReader == null)
				readHandshakeMethod = ReceiveFromChannelAsync;
			else
				readHandshakeMethod = ReceiveFromReaderAsync;

			// The first call ignores the incoming context and starts from a fresh one with
			// EarlyData false, so the first record's header version is checked.
			ReceiveContext readHandshakeState = new(receiveChannel, handshakeReader, false);
			return readHandshakeMethod(tlsConnectionState, readHandshakeState, tlsReadContext);
		};

		return delegate (HandshakeSession tlsConnectionState, ReceiveContext gtt, IContext tlsReadContext)
		{
			return readHandshakeMethod(tlsConnectionState, gtt, tlsReadContext).WaitAsync(tlsConnectionState.Timeout, tlsConnectionState.Token);
		};
	}

	internal struct ReceiveContext
	{
		/// <summary>
		/// Set only by the constructor; the default instance returned when the channel closes has
		/// it false.
		/// </summary>
		[SensitiveData] public bool IsInitialized;
		[SensitiveData] public AeadCipher? Session;
		[SensitiveData] public IAsyncReader? ReceiveChannel;
		[SensitiveData] public bool EarlyData;

		public ReceiveContext(IAsyncReader receiveChannel, AeadCipher? handshakeReader, bool clientHelloSniMissing)
		{
			if (receiveChannel == default) throw new ArgumentNullException(nameof(receiveChannel));
			IsInitialized = true;
			Session = handshakeReader;
			ReceiveChannel = receiveChannel;
			EarlyData = clientHelloSniMissing;
		}
	}

	// - waits until it can return the next whole TLS record (with the TLS record header)
	// - leaves the exact number of bytes in the underlying stream
	private static async Task<OutputBatch<ReceiveContext, Tls13Result<ByteSegment<byte>>>> ReceiveFromReaderAsync(HandshakeSession tlsConnectionState, ReceiveContext gtt, IContext tlsReadContext)
	{
		// Bytes still wanted for the current part: 5 for the header, then the body length taken
		// from it.
		int rstRawLength = 5;
		bool readingHeader = true;
		var rendRaw = ArrayExtensions.AsSpan(ArrayPool<byte>.Shared.Rent(16640), 0, 16640);
		int rstRawLengthRead = 0;
		var rstRaw = rendRaw.ogd(0, rstRawLength);
		var handshakeReader = gtt.Session!;

		// reads the record header first, then the rest of the record
		while (rstRawLength > 0)
		{
			int rcwBytesReceived = await handshakeReader.BeginReceive(rstRaw);
			// Zero bytes means the channel closed; an error is returned with a default context
			// instead of a partial record.
			if (rcwBytesReceived == 0)
			{
				var closedError = new Tls13Error(OptionalFactory.ons<Alert>(), (Optional<Exception>)new Tls13ReceiveChannelClosedException(), true);
				return DeferredExtensions.CreatePair(default(ReceiveContext), OutcomeExtensions.CastFailure<ByteSegment<byte>>(closedError));
			}

			rstRaw = rstRaw.ogc(rcwBytesReceived);
			rstRawLengthRead += rcwBytesReceived;
			// Partial reads shrink the remaining count and the loop asks again, so the record is
			// assembled from however many reads the channel needs.
			rstRawLength -= rcwBytesReceived;

			// record header found, reading rest of the record
			if (readingHeader && rstRawLength == 0)
			{
				readingHeader = false;

				// Only the first header is version-checked: the new context has EarlyData true, so
				// a caller that passes it back skips this check on later records.
				if (!gtt.EarlyData)
				{
					gtt = new ReceiveContext(gtt.ReceiveChannel!, gtt.Session, true);
					// Bytes 1 and 2 form the record version big-endian; a version that
					// IsTls1Version rejects yields a ProtocolVersion error together with the
					// updated context.
					if (!TlsHelpers.IsTls1Version((ProtocolVersion3)(ushort)(rendRaw[1] << 8 | rendRaw[2])))
					{
						var rpdDefectiveMessage = CreateProtocolVersionError(rendRaw);
						return DeferredExtensions.CreatePair(gtt, rpdDefectiveMessage);
					}
				}
				// Header bytes 3 and 4 are the big-endian body length, e.g. 0x01 0x00 gives 256,
				// so the loop reads 256 more bytes after offset 5 and returns 261 bytes including
				// the header.
				var length = (ushort)(rendRaw[3] << 8 | rendRaw[4]);
				if (!RecordHeader.IsValidLength(length))
				{
					break;
				}
				rstRawLength = length;
				rstRaw = rendRaw.ogd(rstRawLengthRead, rstRawLength);
			}
		}

		// With PendingIndex at 0, ShouldContinueReceiving decides by HasPayload alone.
		tlsConnectionState.PendingIndex = 0;

		var result = OutcomeExtensions.CastValue(rendRaw.ogd(0, rstRawLengthRead));
		return DeferredExtensions.CreatePair(gtt, result);
	}

	// - leaves the exact number of bytes in the underlying stream
	private static async Task<OutputBatch<ReceiveContext, Tls13Result<ByteSegment<byte>>>> ReceiveFromChannelAsync(HandshakeSession tlsConnectionState, ReceiveContext gtt, IContext tlsReadContext)
	{
		int rstRawLength = 5;
		bool readingHeader = true;
		var rendRaw = ArrayExtensions.AsSpan(ArrayPool<byte>.Shared.Rent(16640), 0, 16640);
		int rstRawLengthRead = 0;
		var rstRaw = rendRaw.ogd(0, rstRawLength);
		var receiveChannel = gtt.ReceiveChannel!;

		// reads the record header first, then the rest of the record
		while (rstRawLength > 0)
		{
			// Same loop as ReceiveFromReaderAsync, but reading straight from the channel with
			// ConfigureAwait(false).
			int rcwBytesReceived = await receiveChannel.ReadAsync(rstRaw).ConfigureAwait(false);
			if (rcwBytesReceived == 0)
			{
				var closedError = new Tls13Error(OptionalFactory.ons<Alert>(), (Optional<Exception>)new Tls13ReceiveChannelClosedException(), true);
				return DeferredExtensions.CreatePair(default(ReceiveContext), OutcomeExtensions.CastFailure<ByteSegment<byte>>(closedError));
			}

			rstRaw = rstRaw.ogc(rcwBytesReceived);
			rstRawLengthRead += rcwBytesReceived;
			rstRawLength -= rcwBytesReceived;

			// record header found, reading rest of the record
			if (readingHeader && rstRawLength == 0)
			{
				readingHeader = false;

				if (!gtt.EarlyData)
				{
					gtt = new ReceiveContext(gtt.ReceiveChannel!, gtt.Session, true);
					if (!TlsHelpers.IsTls1Version((ProtocolVersion3)(ushort)(rendRaw[1] << 8 | rendRaw[2])))
					{
						var rpdDefectiveMessage = CreateProtocolVersionError(rendRaw);
						return DeferredExtensions.CreatePair(gtt, rpdDefectiveMessage);
					}
				}
				var length = (ushort)(rendRaw[3] << 8 | rendRaw[4]);
				if (!RecordHeader.IsValidLength(length))
				{
					break;
				}
				rstRawLength = length;
				rstRaw = rendRaw.ogd(rstRawLengthRead, rstRawLength);
			}
		}

		tlsConnectionState.PendingIndex = 0;

		var result = OutcomeExtensions.CastValue(rendRaw.ogd(0, rstRawLengthRead));
		return DeferredExtensions.CreatePair(gtt, result);
	}

	/// <summary>
	/// Reading stops after an error and goes on while bytes are pending, or until a payload is available.
	/// </summary>
	public static bool ShouldContinueReceiving(Tls13Result<HandshakeSession> readTask, IContext readContext)
	{
		if (readTask.HasError)
			return false;

		if (readTask.Value.PendingIndex > 0)
			return true;

		return !readTask.Value.HasPayload;
	}

	private static Tls13Result<ByteSegment<byte>> CreateProtocolVersionError(ByteSegment<byte> rstRaw)
	{
		// The first four header bytes are decoded as text and stored in the inner exception's Data
		// under TlsDataKey, so the error keeps the rejected header.
		string seq = TextEncodings.dqp.GetString(rstRaw.ogg(), 0, 4);
		var error = Tls13Error
			.FromMessageAndDescription(AlertDescription.ProtocolVersion.ToString(), AlertDescription.ProtocolVersion, null);
		error.InnerException.jsv(ex => ((TlsException)ex).Data[TlsDataKey] = seq, () => { });
		return (Tls13Result<ByteSegment<byte>>)error;
	}
}
