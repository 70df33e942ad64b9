using Rebex;
using Rebex.Net.Tls13.HandshakeProtocol;
using Rebex.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

/// <summary>
/// HandshakeConnectionState base class.
/// </summary>
internal abstract class HandshakeConnectionState : Certificate2, IDisposable, IEquatable<HandshakeConnectionState>
{
	private readonly EndPointRole role;
	private readonly HandshakeContext3 stateFactory;
	private readonly MessageSerializer serializer;
	private readonly StateId stateId;
	private bool disposed = false;
	private Optional<HashService> transcriptHash;
	private Optional<Certificate2> previousState;
	private long random;
	private readonly HandshakeContext2 context;

	/// <summary>
	/// Creates a new transferred connection state.
	/// </summary>
	/// <param name="handshakeConnectionStateFactory">Handshake connection state factory.</param>
	/// <param name="messageSerializer">Message serializer.</param>
	/// <param name="transferMe">A state to be transferred back to client.</param>
	/// <param name="state">The current state.</param>
	protected HandshakeConnectionState(HandshakeContext3 handshakeConnectionStateFactory, MessageSerializer messageSerializer, HandshakeConnectionState transferMe, StateId state) : this(handshakeConnectionStateFactory, messageSerializer, transferMe.EndPointRole, state, transferMe.Transcript, transferMe.HandshakeRandom, (Optional<HandshakeConnectionState>)transferMe)
	{
	}

	/// <summary>
	/// Creates a new HanshakeConnectionState - constructor for immutable properties.
	/// </summary>
	/// <param name="handshakeConnectionStateFactory">Handshake connection state factory.</param>
	/// <param name="messageSerializer">Message serializer.</param>
	/// <param name="endPointRole">EndPoint role.</param>
	/// <param name="state">The handshake state.</param>
	/// <param name="transcript">Handshake transcript.</param>
	/// <param name="handshakeRandom">Handshake random.</param>
	/// <param name="transferMe">The connection state to be transferred back to client.</param>
	private HandshakeConnectionState(HandshakeContext3 handshakeConnectionStateFactory, MessageSerializer messageSerializer, EndPointRole endPointRole, StateId state, Optional<HashService> transcript, long handshakeRandom, Optional<HandshakeConnectionState> transferMe)
	{
		if (handshakeConnectionStateFactory == null)
			throw new ArgumentNullException(nameof(handshakeConnectionStateFactory));
		if (messageSerializer == null)
			throw new ArgumentNullException(nameof(messageSerializer));
		if (endPointRole == EndPointRole.None)
			throw new ArgumentException(nameof(endPointRole));
		if (state == StateId.None)
			throw new ArgumentException(nameof(state));
		stateFactory = handshakeConnectionStateFactory;
		serializer = messageSerializer;
		role = endPointRole;
		stateId = state;
		transcriptHash = transcript;
		random = handshakeRandom;
		// A transferred state shares the same context object, not a copy. Changes to messages, key
		// schedules or the state stack through either state are seen by both, and disposing one
		// disposes the shared contents.
		if (transferMe.HasValue)
		{
			var transferred = transferMe.GetValue();
			previousState = new Optional<Certificate2>(transferred);
			context = transferred.context;
		} else
		{
			previousState = OptionalFactory.None<Certificate2>();
			// A fresh context starts empty, with IsClient set, so incoming messages are recorded
			// until ValidateRequirements clears the flag.
			context = new HandshakeContext2
			{
				Parameters = null,
				Transcript = new SynchronizedList<PskTicketWithKeySchedule>(),
				WriteCipher = Optional<CertificateChain>.None,
				Inbound = Optional<ClientHelloMessage2>.None,
				Outbound = Optional<ClientHelloMessage2>.None,
				Certificates = Optional<SessionTicket>.None,
				ReadCipher = Optional<CertificateChain>.None,
				Suite = null,
				ReadChecksums = Optional<ServerHelloMessage2>.None,
				WriteChecksums = Optional<ServerHelloMessage2>.None,
				IsClient = true,
				Sequence = 0,
				StateStack = new Stack<Certificate2>(),
				PendingLevel = null,
				KeyEntries = new List<MessageRef>(),
				KeySchedules = new Dictionary<Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType, TrafficKeyStateBase>(),
				Keys = default(Optional<TrafficKeyStateBase>)
			};
		}
	}

	/// <summary>
	/// Creates a HandshakeConnectionState with no predefined parent state.
	/// </summary>
	protected HandshakeConnectionState(HandshakeContext3 handshakeConnectionStateFactory, MessageSerializer messageSerializer, EndPointRole endPointRole, StateId state, long handshakeRandom, Optional<HashService> transcript)
	: this(handshakeConnectionStateFactory, messageSerializer, endPointRole, state, transcript, handshakeRandom, Optional<HandshakeConnectionState>.None)
	{
	}

	#region Properties

	/// <summary>
	/// Setting a new transcript hash first replays every recorded non-pseudo message, up to the
	/// second Finished, into it, so it matches what the old hash had absorbed. The value must hold
	/// a hash, because it is read before it is stored.
	/// </summary>
	public Optional<HashService> Transcript
	{
		get => transcriptHash;
		protected set
		{
			var hash = value.GetValue();
			using (var enumerator = EnumerateMessages().GetEnumerator())
				while (enumerator.MoveNext())
				{
					var message = enumerator.Current;
					hash.AppendData(message.Payload);
				}
			transcriptHash = value;
		}
	}

	public IScopedLogger Logger
	{
		// Falls back to a no-op logger, so callers never need a null check.
		get
		{
			var log = context.Log;
			if (log == null)
				log = NullScopedLogger.Instance;
			return log;
		}
		internal set => context.Log = value;
	}

	public SynchronizedList<PskTicketWithKeySchedule> PendingExtensions => HandshakeState.Transcript;

	public ClientHelloMessage ConnectionOptions
	{
		get => HandshakeState.Suite;
		set => HandshakeState.Suite = value;
	}

	public Optional<ClientHelloMessage2> FirstClientHello => HandshakeState.Inbound;

	public Optional<ClientHelloMessage2> LatestClientHello => HandshakeState.Outbound;

	/// <summary>
	/// Server hello message as an object.
	/// </summary>
	public Optional<ServerHelloMessage2> ServerHello => HandshakeState.ReadChecksums;

	public Optional<ServerHelloMessage2> HelloRetryRequest => HandshakeState.WriteChecksums;

	protected HandshakeContext3 StateFactory => stateFactory;

	protected bool IsEnabled => HandshakeState.Suite.Enabled;
	#endregion


	/// <summary>
	/// Each overload rejects null directly. Any exception from a handler is turned into an
	/// InternalError result instead of propagating.
	/// </summary>
	public Tls13Result<NextState> ProcessMessage(ClientStartHandshakeMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(ServerHandshakeStartMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(KeyUpdateMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}

	}

	public Tls13Result<NextState> ProcessMessage(CertificateRequestMessage2 message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(CertificateMessage2 message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(CertificateVerifyMessage2 message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(ServerHelloMessage2 message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(EncryptedExtensionsMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(FinishedMessage2 message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(SessionTicketMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(ClientHelloMessage2 message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(EndOfEarlyDataMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(ClientDisconnectedMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(ServerNegotiatedParams message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(EntryStatePseudoMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(InitKeyUpdatePseudoMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	public Tls13Result<NextState> ProcessMessage(SessionTicketPseudoMessage message)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message));
		try
		{
			return DispatchMessage(message);
		} catch (Exception i)
		{
			return Tls13Error.InternalError(i);
		}
	}

	/// <summary>
	/// Obtains a KeySchedule for a given KeyScheduleType.
	/// </summary>
	/// <param name="keyScheduleType">KeyScheduleType to get.</param>
	/// <returns>A KeyScheduleType.</returns>
	public virtual Optional<TrafficKeyStateBase> GetKeySchedule(Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType keyScheduleType) => CollectionUtil.GetValueOrNone(HandshakeState.KeySchedules, keyScheduleType);

	/// <summary>
	/// Removes a KeySchedule for a given KeyScheduleType.
	/// </summary>
	/// <param name="keyScheduleType">KeyScheduleType to remove.</param>
	/// <returns>A removed KeyScheduleType.</returns>
	public virtual Optional<TrafficKeyStateBase> RemoveKeySchedule(Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType keyScheduleType)
	{
		Optional<TrafficKeyStateBase> removed = GetKeySchedule(keyScheduleType);
		HandshakeState.KeySchedules.Remove(keyScheduleType);
		return removed;
	}

	/// <summary>
	/// Clears all the key schedulers and sets a master_secret back to an "empty" value.
	/// </summary>
	public void ClearKeySchedules()
	{
		// Every schedule is disposed before the dictionary is cleared. Clearing inside the loop
		// would break the enumeration.
		foreach (var entry in HandshakeState.KeySchedules)
			entry.Value.Dispose();
		HandshakeState.KeySchedules.Clear();
		// Only the reference is reset. The schedule it pointed to was already disposed in the loop
		// above.
		ActiveKeySchedule = default(Optional<TrafficKeyStateBase>);
	}

	/// <summary>
	/// A disposal failure is logged, not thrown. The finally block still marks the state disposed,
	/// so a second call does nothing even after a failed first attempt.
	/// </summary>
	public void Dispose()
	{
		if (disposed)
			return;

		try
		{
			Dispose(true);
		} catch (Exception e)
		{
			LogWriter.Write(Logger, Rebex.LogLevel.Verbose, "TLS", "HandshakeConnectionState - Exception while disposing: {0}", e);
		} finally
		{
			// The logger is dropped only after the failure has been logged through it.
			context.Log = null;
			disposed = true;
		}
	}

	/// <summary>
	/// Determines whether the specified object is equal to the current object.
	/// </summary>
	/// <param name="other">The object to compare with the current object.</param>
	public bool Equals(HandshakeConnectionState other)
	{
		if (other == null)
			return false;
		if (ReferenceEquals(this, other))
			return true;

		// Two states are equal when their state id and handshake random match. GetHashCode uses
		// the same two fields to stay consistent with this.
		if (stateId == other.stateId)
			return random == other.random;

		return false;
	}

	public Optional<TrafficKeyStateBase> ActiveKeySchedule
	{
		get => HandshakeState.Keys;
		// Storing a schedule also registers it under its own type. The old entry is removed first
		// because Dictionary.Add throws on a duplicate key. The removed schedule is not disposed
		// here.
		protected set
		{
			HandshakeState.Keys = value;
			if (!HandshakeState.Keys.HasValue)
				return;
			var keySchedule = HandshakeState.Keys.GetValue();
			// Replaces any schedule of the same type so the active one is always the one in the
			// dictionary.
			RemoveKeySchedule(keySchedule.ScheduleType);
			HandshakeState.KeySchedules.Add(keySchedule.ScheduleType, keySchedule);
		}
	}

	#region IHandshakeState Members

	public long HandshakeRandom
	{
		get => random;
		protected set
		{
			// The random can be set only once, while it is still -1, and only to a value of zero
			// or more. A second assignment throws.
			if (random != -1L)
				throw new InvalidOperationException();
			if (value < 0)
				throw new ArgumentException(nameof(value));
			random = value;
		}
	}

	public int? MaxFragmentLength
	{
		get => context.PendingLevel;
		protected set => context.PendingLevel = value;
	}

	public IEnumerable<Certificate2> StateHistory => context.StateStack;

	public Optional<Certificate2> PreviousState => previousState;

	public IEnumerable<HandshakeMessage3> Messages => HandshakeState.KeyEntries.Select(entry => entry.Message.GetValue());

	public EndPointRole EndPointRole => role;

	public StateId StateId => stateId;

	public MessageSerializer MessageSerializer => serializer;

	public Optional<SessionTicket> Credentials
	{
		get => HandshakeState.Certificates;
		set => HandshakeState.Certificates = value;
	}

	public Optional<CertificateChain> LocalSecret
	{
		get => HandshakeState.ReadCipher;
		protected set => HandshakeState.ReadCipher = value;
	}

	public Optional<CertificateChain> RemoteSecret
	{
		get => HandshakeState.WriteCipher;
		protected set => HandshakeState.WriteCipher = value;
	}

	public ResumableSession Context
	{
		// Built lazily on first access from whatever state is present at that moment, and cached
		// in the context.
		get
		{
			var session = HandshakeState.Parameters;
			if (session == null)
				session = CreateResumableSession();
			return session;
		}
	}

	public virtual IEnumerable<TMessage> GetMessages<TMessage>() where TMessage : HandshakeMessage3 => Messages.OfType<TMessage>();

	/// <summary>
	/// Gets a handshake message with specified type.
	/// </summary>
	/// <param name="handshakeType">Handhake type to get.</param>
	/// <returns>A handshake message with specified type.</returns>
	public virtual Optional<TMessage> GetMessage<TMessage>(HandshakeType2 handshakeType) where TMessage : HandshakeMessage3
	{
		// The lookup relies on MessageRef equality matching by handshake type, so it returns the
		// first recorded message of that type. The cast yields null when the stored message is of
		// a different class.
		var index = HandshakeState.KeyEntries.IndexOf(new MessageRef(handshakeType));
		if (index == -1)
			return Optional<TMessage>.None;
		var m = HandshakeState.KeyEntries[index].Message;
		return m.GetValue() as TMessage;
	}
	#endregion

	#region Object Members


	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;
		if (ReferenceEquals(this, obj))
			return true;
		// Requires the exact runtime type, so subclasses with the same id and random are never
		// equal to each other.
		if (obj.GetType() == GetType())
			return Equals((HandshakeConnectionState)obj);
		return false;
	}

	/// <summary>
	/// Multiplying by the prime 397 before the XOR spreads the state ids. For example, id 2 with a
	/// random hash of 5 gives 794 ^ 5 = 799.
	/// </summary>
	public override int GetHashCode() => ((int)stateId * 397) ^ (random.GetHashCode());

	#endregion

	#region Object 
	public override string ToString() => StringFormatter.Format("StateId: {0}", stateId);

	/// <summary>
	/// Appends specified handshake into the handshake transcript.
	/// </summary>
	/// <param name="handshakeMessage">Handshake message to append.</param>
	/// <returns>A handshake message.</returns>
	public virtual Tls13Result<HandshakeMessage3> HandleMessage(HandshakeMessage3 handshakeMessage)
	{
		if (handshakeMessage == null)
			throw new ArgumentNullException(nameof(handshakeMessage));
		// Pseudo messages never enter the transcript hash. Nothing is hashed once two Finished
		// messages have been counted, which marks the handshake as done.
		if (!handshakeMessage.IsPseudoMessage && !IsHandshakeFinished())
		{
			if (transcriptHash.HasValue)
				transcriptHash.GetValue().AppendData(handshakeMessage.Payload);
			// The sequence counts Finished messages. IsHandshakeFinished treats 2 (one per side)
			// as complete.
			if (handshakeMessage.Header.MessageType == HandshakeType2.Finished)
				context.Sequence++;
		}
		// Once IsClient is false, messages are neither sorted into the hello slots nor recorded in
		// KeyEntries. GetMessage and EnumerateMessages then see nothing new.
		if (!HandshakeState.IsClient)
			return handshakeMessage;
		switch (handshakeMessage.Header.MessageType)
		{
			case HandshakeType2.ClientHello:
				var clientHello = (ClientHelloMessage2)handshakeMessage;
				HandshakeState.Outbound = clientHello;
				// The first ClientHello is kept for good. The latest one is replaced, for example
				// after a HelloRetryRequest, when a second ClientHello follows.
				if (HandshakeState.Inbound.IsEmpty)
					HandshakeState.Inbound = clientHello;
				break;
			case HandshakeType2.ServerHello:
				var serverHello = (ServerHelloMessage2)handshakeMessage;
				// A retry request and the real ServerHello share the ServerHello type, so the flag
				// decides which slot receives it.
				if (serverHello.IsRetryRequest)
					HandshakeState.WriteChecksums = serverHello;
				else
					HandshakeState.ReadChecksums = serverHello;
				break;
		}
		HandshakeState.KeyEntries.Add(new MessageRef(handshakeMessage));
		return handshakeMessage;
	}

	/// <summary>
	/// Serializes the handshake message and stores the result as its raw payload.
	/// </summary>
	/// <param name="handshakeMessage">Handshake message to serialize.</param>
	/// <returns>The serialized handshake message.</returns>
	public virtual Tls13Result<HandshakeMessage3> SerializeMessage(HandshakeMessage3 handshakeMessage)
	{
		ByteSegment<byte> rawPayload;
		rawPayload = MessageSerializer.Serialize(handshakeMessage);
		handshakeMessage.RawPayload = rawPayload;
		return handshakeMessage;
	}

	/// <summary>
	/// Calls compile away outside DEBUG builds, so release builds do not check for disposal.
	/// </summary>
	[Conditional("DEBUG")]
	protected virtual void CheckNotDisposed()
	{
		if (disposed)
			ExceptionHelper2.ThrowDisposed(GetType());
	}

	/// <summary>
	/// Clears IsClient only for the listed role and flag pairs, which stops further message
	/// recording. Every other combination returns false and leaves the flag unchanged.
	/// </summary>
	protected virtual Tls13Result<bool> ValidateRequirements()
	{
		switch (EndPointRole)
		{
			case EndPointRole.Client when FeatureFlags2.EnableHelloRetry:
			case EndPointRole.Server when FeatureFlags2.EnablePostHandshakeAuth:
				HandshakeState.IsClient = false;
				break;
			default:
				return (Tls13Result<bool>)false;
		}

		return (Tls13Result<bool>)true;
	}

	/// <summary>
	/// Handles client disconnection.
	/// </summary>
	/// <param name="message">ClientDisconnected message.</param>
	/// <returns>Next connection state.</returns>
	protected virtual Tls13Result<NextState> DispatchMessage(ClientDisconnectedMessage message) => StateId == StateId.Closed ? new NextState(this) : new NextState(StateFactory.CreateNextState(this, StateId.Closed, Profile));

	// ------------------------------------- Default handshake message handlers --------------------------------

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(CertificateRequestMessage2 message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(CertificateMessage2 message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(CertificateVerifyMessage2 message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(ServerHelloMessage2 message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(FinishedMessage2 message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(SessionTicketMessage message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(ClientHelloMessage2 message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(EndOfEarlyDataMessage message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(ClientStartHandshakeMessage message) => Tls13Error.InternalError(Optional<Exception>.None);

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(KeyUpdateMessage message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(ServerNegotiatedParams message) => Tls13Error.InternalError(Optional<Exception>.None);

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(EncryptedExtensionsMessage message) => Tls13Error.UnexpectedMessage(TlsHelpers.GetHandshakeTypeName(message.Header.MessageType));

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(ServerHandshakeStartMessage message) => Tls13Error.InternalError(Optional<Exception>.None);

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(InitKeyUpdatePseudoMessage message) => Tls13Error.InternalError(Optional<Exception>.None);

	/// <summary>
	/// Pushes this state onto the state stack and moves to the state carried by the message.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(EntryStatePseudoMessage message) => OutcomeExtensions.BindThenMap<Unit, NextState, NextState>(PushState(this), unit => HandleEntryState(message), (unit, next) => next);

	/// <summary>
	/// Returns an error when an unexpected message is received in this handshake state.
	/// </summary>
	protected virtual Tls13Result<NextState> DispatchMessage(SessionTicketPseudoMessage message) => Tls13Error.InternalError(Optional<Exception>.None);

	private Tls13Result<NextState> HandleEntryState(EntryStatePseudoMessage message)
	{
		var newState = message.NewState;
		if (newState.HasValue)
			return newState.GetValue();
		return new NextState(this);
	}
	#endregion

	/// <summary>
	/// Checks that every extension of the second collection is also present in the first one.
	/// </summary>
	/// <param name="supported">Supported extensions.</param>
	/// <param name="offered">Offered extensions.</param>
	/// <returns>An error naming an unsupported extension, if any.</returns>
	protected Tls13Result<Unit> SelectMatchingKey(IExtensionCollection supported, IExtensionCollection offered)
	{
		// Every offered extension is checked. If several are unsupported, the error names the last
		// one found.
		HandshakeExtension unsupported = null;
		foreach (var extension in offered.Extensions)
			if (!supported.Contains(extension.ExtensionType))
				unsupported = extension;
		if (unsupported == null)
			return Unit.Value;
		return Tls13Error.UnsupportedExtension(TlsHelpers.GetExtensionTypeName(unsupported.ExtensionType));
	}

	/// <summary>
	/// Without negotiated suite options, the shared provider set is used.
	/// </summary>
	protected ProviderSet Profile => HandshakeState.Suite != null ? HandshakeState.Suite.Providers : ProviderSet.Shared;

	#region accessories
	internal HandshakeContext2 HandshakeState => context;
	#endregion
	#region Methods

	/// <summary>
	/// Pushes a connection state onto the state stack.
	/// </summary>
	/// <param name="connectionState">Connection state to push.</param>
	protected virtual Tls13Result<Unit> PushState(Certificate2 connectionState)
	{
		if (connectionState == null)
			throw new ArgumentNullException(nameof(connectionState));
		context.StateStack.Push(connectionState);
		return Unit.Value;
	}

	/// <summary>
	/// Releases unmanaged resources and performs other cleanup operations before the
	/// <see cref="HandshakeConnectionState"/> is reclaimed by garbage colloector.
	/// </summary>
	/// <param name="disposing"><c>true</c> to relase both managed and unmanaged resources; <c>false</c>, for unlmanaged resources only.</param>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing)
			return;

		// Releases, in order: the transcript hash, both certificate chains, the key schedules, the
		// recorded messages, the state history and the suite. Because the context may be shared
		// with transferred states, these are released for them too.
		if (transcriptHash.HasValue)
		{
			var hash = transcriptHash.GetValue();
			hash.Dispose();
		}

		if (HandshakeState.ReadCipher.HasValue)
			HandshakeState.ReadCipher.GetValue().Dispose();
		if (HandshakeState.WriteCipher.HasValue)
			HandshakeState.WriteCipher.GetValue().Dispose();
		DisposeKeySchedules();
		ReleaseMessages();
		ClearStateHistory();
		HandshakeState.Suite.Dispose();
	}

	/// <summary>
	/// Prepares the handshake when the end point role and feature flags allow it.
	/// </summary>
	/// <returns>Continue decision.</returns>
	protected virtual Tls13Result<bool> PrepareHandshake()
	{
		// Returns false before touching anything when the role and flag pair is not allowed.
		switch (EndPointRole)
		{
			case EndPointRole.Client when FeatureFlags2.EnableHelloRetry:
			case EndPointRole.Server when FeatureFlags2.EnablePostHandshakeAuth:
				break;
			default:
				return (Tls13Result<bool>)false;
		}

		// The session is captured before messages and history are released, because the server
		// side reads NegotiatedParams from the recorded messages.
		CreateResumableSession();
		ReleaseMessages();
		ClearStateHistory();
		return ValidateRequirements();
	}

	/// <summary>
	/// Yields only real messages in recording order and stops right after the second Finished.
	/// Later post-handshake messages are never replayed into a transcript.
	/// </summary>
	protected IEnumerable<HandshakeMessage3> EnumerateMessages()
	{
		int finishedCount = 0;
		foreach (var entry in context.KeyEntries)
		{
			var message = entry.Message.GetValue();
			if (!message.IsPseudoMessage)
				yield return message;
			if (message.Header.MessageType == HandshakeType2.Finished)
				finishedCount++;
			if (finishedCount == 2)
				yield break;
		}
		// Reached only when the loop ends before a second Finished. The counted Finished messages
		// are then stored as the sequence.
		context.Sequence = finishedCount;
	}

	/// <summary>
	/// Needs a transcript hash. On the server it also needs a recorded NegotiatedParams message,
	/// and on the client a latest ClientHello.
	/// </summary>
	private ResumableSession CreateResumableSession()
	{
		var isClient = EndPointRole == EndPointRole.Client;
		// Local chains are kept on both sides (a server session needs its own, see
		// ResumableSession). The chains are cloned so the session outlives disposal of the
		// state's own chains.
		var localChains = MaybeExtensions.Map<CertificateChain, CertificateChain>(LocalSecret, chain => chain.Clone());
		// Without a server name extension, the session gets an empty name list.
		OneOrMany<ServerName2> serverNames = ByteSegment<ServerName2>.Empty;
		if (isClient)
		{
			var latestHello = LatestClientHello;
			var serverNameExtension = latestHello.GetValue().Find(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName);
			if (serverNameExtension.HasValue)
				serverNames = serverNameExtension.GetValue().AsType<ServerNameListExtension>().ServerNames;
		} else
		{
			var negotiated = this.GetMessage<ServerNegotiatedParams>(HandshakeType2.NegotiatedParams);
			var sniExtension = negotiated.GetValue().SniExtension;
			if (sniExtension.HasValue)
				serverNames = sniExtension.GetValue().ServerNames;
		}
		var hashingAlgorithm = transcriptHash.GetValue().HashingAlgorithmId;
		var remoteChains = MaybeExtensions.Map<CertificateChain, CertificateChain>(RemoteSecret, chain => chain.Clone());
		var storePair = new StorePair(remoteChains, localChains);
		HandshakeState.Parameters = new ResumableSession(HandshakeRandom, MaxFragmentLength, EndPointRole, storePair, serverNames, hashingAlgorithm, Credentials);
		return HandshakeState.Parameters;
	}

	private bool IsHandshakeFinished() => context.Sequence == 2;

	private void DisposeKeySchedules()
	{
		foreach (var entry in HandshakeState.KeySchedules)
			entry.Value.GetSelf().Dispose();
		HandshakeState.KeySchedules.Clear();
	}

	private void ClearStateHistory()
	{
		context.StateStack.Clear();
		// Also drops the link to the transferred previous state, along with the shared stack.
		previousState = Optional<Certificate2>.None;
	}

	private void ReleaseMessages()
	{
		//Frees memory.
		foreach (var entry in HandshakeState.KeyEntries)
			entry.Message.GetValue().Dispose();
		HandshakeState.KeyEntries.Clear();
	}
	#endregion
}
