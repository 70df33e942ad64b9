/*
 * Builds the send step that writes outgoing TLS records to a channel and logs them. CreateHandler
 * returns a delegate whose first call picks the path. When FeatureFlags2.EnableKeyUpdate is set
 * and an AeadCipher can be obtained from the channel, bytes go through that cipher; otherwise they
 * go straight to the channel. The chosen method then replaces the captured handler, so later calls
 * skip the lookup and use the context the caller passes, which each send method hands back in its
 * OutputBatch. Every call is wrapped in WaitAsync with the operation's Timeout and Token.
 */
using System;
using System.Threading.Tasks;
using Rebex;

internal static class HandshakeMessageHandler
{
	internal struct HandshakeContext
	{
		[SensitiveData]
		public IAsyncReadWriter SendChannel;

		[SensitiveData]
		public IScopedLogger Logger;

		[SensitiveData]
		public AeadCipher Cipher;

		[SensitiveData]
		public bool IsEnabled;

		/// <summary>
		/// Log and channel are required, but cipher may be null, which is what the plain path
		/// receives. IsEnabled is true only for instances built here, since a default struct leaves
		/// it false.
		/// </summary>
		public HandshakeContext(IScopedLogger log, IAsyncReadWriter sendChannel, AeadCipher cipher)
		{
			bool flag = log == null;
			if (flag)
			{
				throw new ArgumentNullException("log");
			}
			bool flag2 = sendChannel == null;
			if (flag2)
			{
				throw new ArgumentNullException("sendChannel");
			}
			this.Logger = log;
			this.SendChannel = sendChannel;
			this.IsEnabled = true;
			this.Cipher = cipher;
		}
	}

	public static Func<SendOperation, HandshakeMessageHandler.HandshakeContext, IContext, Task<OutputBatch<HandshakeMessageHandler.HandshakeContext, HandshakeMessage4>>> CreateHandler(IAsyncReadWriter sendChannel, IScopedLogger logger)
	{
		bool flag = sendChannel == null;
		if (flag)
		{
			throw new ArgumentNullException("sendChannel");
		}
		bool flag2 = logger == null;
		if (flag2)
		{
			throw new ArgumentNullException("logger");
		}
		// Declared as null first so the lambda below can overwrite the variable it is stored in.
		Func<SendOperation, HandshakeMessageHandler.HandshakeContext, IContext, Task<OutputBatch<HandshakeMessageHandler.HandshakeContext, HandshakeMessage4>>> handler = null;
		handler = (SendOperation state, HandshakeMessageHandler.HandshakeContext context, IContext record) =>
		{
			AeadCipher cipher = null;
			bool enabled = FeatureFlags2.EnableKeyUpdate;
			if (enabled)
			{
				// The resolver's As<AeadCipher> is tried first, with a direct cast of the channel
				// as the fallback. With the flag off, cipher stays null and the plain path is
				// chosen.
				IObjectResolver resolver = sendChannel as IObjectResolver;
				bool flag3 = resolver != null;
				if (flag3)
				{
					cipher = resolver.As<AeadCipher>();
				}
				bool flag4 = cipher == null;
				if (flag4)
				{
					cipher = sendChannel as AeadCipher;
				}
			}
			handler = ((cipher == null) ? new Func<SendOperation, HandshakeMessageHandler.HandshakeContext, IContext, Task<OutputBatch<HandshakeMessageHandler.HandshakeContext, HandshakeMessage4>>>(HandshakeMessageHandler.SendPlainAsync) : new Func<SendOperation, HandshakeMessageHandler.HandshakeContext, IContext, Task<OutputBatch<HandshakeMessageHandler.HandshakeContext, HandshakeMessage4>>>(HandshakeMessageHandler.SendEncryptedAsync));
			HandshakeMessageHandler.HandshakeContext handshakeContext = new HandshakeMessageHandler.HandshakeContext(logger, sendChannel, cipher);
			return handler(state, handshakeContext, record);
		};
		return (SendOperation state, HandshakeMessageHandler.HandshakeContext context, IContext record) => handler(state, context, record).WaitAsync(state.Timeout, state.Token);
	}

	private static async Task<OutputBatch<HandshakeMessageHandler.HandshakeContext, HandshakeMessage4>> SendPlainAsync(SendOperation state, HandshakeMessageHandler.HandshakeContext context, IContext record)
	{
		ByteSegment<byte> data = state.Bytes;
		bool flag = data.otz;
		if (flag)
		{
			DeferredExtensions.CreatePair<HandshakeMessage4, HandshakeMessageHandler.HandshakeContext>(context, state);
		}
		await TimedWriteExtensions.WriteAsync(context.SendChannel, data).ConfigureAwait(false);
		HandshakeMessageHandler.LogSent(context.Logger, state);
		return DeferredExtensions.CreatePair<HandshakeMessage4, HandshakeMessageHandler.HandshakeContext>(context, state);
	}

	private static async Task<OutputBatch<HandshakeMessageHandler.HandshakeContext, HandshakeMessage4>> SendEncryptedAsync(SendOperation state, HandshakeMessageHandler.HandshakeContext context, IContext record)
	{
		ByteSegment<byte> data = state.Bytes;
		bool flag = data.otz;
		if (flag)
		{
			DeferredExtensions.CreatePair<HandshakeMessage4, HandshakeMessageHandler.HandshakeContext>(context, state);
		}
		AeadCipher cipher = context.Cipher;
		// BeginSend may report fewer bytes than it was given, so the loop below resends the rest
		// until the running total reaches state.Bytes.otu.
		ResultAwaiter<int> awaiter = cipher.BeginSend(data).GetAwaiter();
		// Awaits only when the result is not ready yet, and otherwise reads it at once.
		bool flag2 = !awaiter.IsSignaled;
		if (flag2)
		{
			await awaiter;
		}
		int bytesWritten = awaiter.GetResult();
		while (bytesWritten < state.Bytes.otu)
		{
			data = state.Bytes.ogc(bytesWritten);
			awaiter = cipher.BeginSend(data).GetAwaiter();
			flag2 = !awaiter.IsSignaled;
			if (flag2)
			{
				await awaiter;
			}
			// The previous total is kept because bytesWritten is overwritten with this call's
			// count. For example, with otu 100 and a first report of 60, the next send covers
			// ogc(60), and a report of 40 brings the total to 100.
			int num = bytesWritten;
			bytesWritten = awaiter.GetResult();
			bytesWritten += num;
		}
		HandshakeMessageHandler.LogSent(context.Logger, state);
		return DeferredExtensions.CreatePair<HandshakeMessage4, HandshakeMessageHandler.HandshakeContext>(context, state);
	}

	private static void LogSent(IScopedLogger log, SendOperation state)
	{
		// Nothing is logged unless nro reports Debug for this logger. Only ChangeCipherSpec, Alert
		// and Handshake records produce a message; other content types are silent.
		bool flag = !LogWriter.nro(log, LogLevel.Debug);
		if (!flag)
		{
			ContentType contentType = state.Header;
			Optional<object> payload;
			switch (contentType)
			{
			case ContentType.ChangeCipherSpec:
				log.wrx(LogLevel.Debug, "TLS", "CipherSpec:ChangeCipherSpec was sent.");
				break;
			case ContentType.Alert:
			{
				payload = state.Payload;
				Alert alert = payload.jst(null) as Alert;
				bool flag2 = alert != null;
				if (flag2)
				{
					bool flag3 = LogWriter.nro(log, LogLevel.Debug);
					if (flag3)
					{
						LogWriter.nrr(log, LogLevel.Debug, "TLS", "Alert:{0} was sent.", alert.xsr());
					}
				}
				else
				{
					log.wrx(LogLevel.Debug, "TLS", "Alert:Alert was sent.");
				}
				break;
			}
			case ContentType.Handshake:
			{
				payload = state.Payload;
				HandshakeState2 handshakeState = payload.jst(null) as HandshakeState2;
				bool flag4 = handshakeState != null;
				if (flag4)
				{
					bool flag5 = LogWriter.nro(log, LogLevel.Debug);
					if (flag5)
					{
						LogWriter.nrr(log, LogLevel.Debug, "TLS", "HandshakeMessage:{0} was sent.", handshakeState.Label);
					}
				}
				else
				{
					log.wrx(LogLevel.Debug, "TLS", "HandshakeMessage:HandshakeMessage was sent.");
				}
				break;
			}
			}
		}
	}
}
