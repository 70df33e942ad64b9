/*
 * A receive request that collects the deserialized TLS records and next-state entries produced
 * while reading, along with the decryptor and record counter taken from an optional key state.
 * Initialize sets up the base request with ReadLimitReached and copies the key material. It clears
 * and reuses the two lists if they already exist, so an instance from Create can be reinitialized.
 * OnStart empties both lists, and OnReset always ends by calling Start. The session passes itself
 * to a channel as IHandshakeState. An instance from Create has null lists until Initialize runs.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#endregion

internal class HandshakeSession : DataRequest, IHandshakeState, HandshakeMessage4
{
	/// <summary>
	/// Filled through AddMessage and read by Count, AllCompleted, HasData, LastPayload and
	/// HasPayload.
	/// </summary>
	private List<DeserializeRecordResult> _messages;
	/// <summary>
	/// Exposed only through IHandshakeState.Records and cleared by both Initialize and OnStart.
	/// </summary>
	private List<NextState> _records;
	private Optional<AeadDecryptor3> _keyMaterial;
	private ReadCounter _secretState;
	private int? _pendingIndex;
	private bool _usesHandshakeKeys;
	/// <summary>
	/// Answer for HasPayload only while no records have been added.
	/// </summary>
	private bool _hasPayload;
	private Continuation<HandshakeSession> _continuation;

	/// <summary>
	/// Passes ReadLimitReached to the base and then runs Initialize, which repeats the
	/// eight-argument Initialize with the same values and stores a null continuation.
	/// </summary>
	public HandshakeSession(ByteSegment<byte> data, int length, long offset, Optional<TrafficKeyStateBase> keyState, CompletionSource<int> completion, CancellationToken cancellationToken,
	           CancellationTokenSource cancellationSource, int limit, bool hasPayload) : base(HandshakeRoles.ReadLimitReached, data, completion, length, offset, cancellationToken, cancellationSource, limit) =>
		Initialize(data, length, offset, keyState, completion, cancellationToken, cancellationSource, limit, hasPayload, null);

	/// <summary>
	/// Leaves both lists null; Initialize must run before any member that touches _messages.
	/// </summary>
	protected HandshakeSession()
	{
	}

	public Optional<AeadDecryptor3> KeyMaterial
	{
		get => _keyMaterial;
		private set => _keyMaterial = value;
	}

	public ReadCounter SecretState
	{
		get => _secretState;
		private set => _secretState = value;
	}

	public int? PendingIndex
	{
		get => _pendingIndex;
		set => _pendingIndex = value;
	}

	public IEnumerable<DeserializeRecordResult> Messages => _messages;
	public int Count => _messages.Count;

	/// <summary>
	/// An empty session counts as not completed, because the Count check runs before All, which
	/// would return true on an empty list.
	/// </summary>
	public bool AllCompleted => _messages.Count != 0 && _messages.All(record => record.RecordKind == RecordKind.Complete);

	/// <summary>
	/// A record counts as data when its FragmentStart is non-empty, or else when its Fragment is
	/// non-empty.
	/// </summary>
	public bool HasData => _messages.Any(record =>
	{
		ByteSegment<byte> content = record.FragmentStart;
		if (content.Count <= 0)
			content = record.Fragment;

		return content.Count > 0;
	});

	public bool UsesHandshakeKeys
	{
		get => _usesHandshakeKeys;
		private set => _usesHandshakeKeys = value;
	}

	public void AddMessage(DeserializeRecordResult message) => _messages.Add(message);

	/// <summary>
	/// PendingIndex 3 returns 3, while a PendingIndex of null, 0 or -1 returns the fallback.
	/// </summary>
	public int ResolveIndex(int fallback)
	{
		if (PendingIndex.HasValue && PendingIndex.Value > 0)
			return PendingIndex.Value;

		return fallback;
	}

	public void Initialize(ByteSegment<byte> data, int length, long offset, Optional<TrafficKeyStateBase> keyState, CompletionSource<int> completion, CancellationToken cancellationToken,
	                CancellationTokenSource cancellationSource, int limit, bool hasPayload, Continuation<HandshakeSession> continuation)
	{
		Initialize(HandshakeRoles.ReadLimitReached, data, completion, length, offset, cancellationToken, cancellationSource, limit);

		if (keyState.HasValue)
		{
			TrafficKeyStateBase state = keyState.GetValue();
			KeyMaterial = state.Decryptor;
			SecretState = state.RecordCounter;
			// True only when the key state belongs to the server endpoint and uses the Handshake
			// or HandshakeLimited schedule; a client key state always gives false.
			UsesHandshakeKeys =
				state.EndPointRole == EndPointRole.Server && (state.ScheduleType == Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType.Handshake ||
				                       state.ScheduleType == Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType.HandshakeLimited);
		}
		else
		{
			// Without key state there is no decryptor, the counter is RecordCounter.Null, and
			// UsesHandshakeKeys is false.
			KeyMaterial = Optional<AeadDecryptor3>.None;
			SecretState = RecordCounter.Null;
			UsesHandshakeKeys = false;
		}

		if (_messages != null)
			_messages.Clear(); // reset lists if we're restoring into an existing object
		else
			_messages = new List<DeserializeRecordResult>(8);

		if (_records != null)
			_records.Clear();
		else
			_records = new List<NextState>(8);

		// Cleared so a value from an earlier use does not reach ResolveIndex.
		PendingIndex = null;

		_continuation = continuation;
		_hasPayload = hasPayload;
	}

	protected override void OnStart()
	{
		_messages.Clear();
		_records.Clear();
	}

	protected override void OnReset()
	{
		try
		{
			// Start runs in finally, so the session restarts on the early return below and also
			// when a release throws.
			if (FeatureFlags2.EnableStrictMode)
			{
#pragma warning disable CS0162
				int count = Count;
				bool allCompleted = AllCompleted;
				if (allCompleted || count == 0)
					return;

				var first = _messages.First();

				// When the only record is not a Handshake record, its fragment buffer is released
				// before the restart.
				if (count == 1 && first.ContentType != ContentType.Handshake)
					BufferReleaseExtensions.Release(first.Fragment);
			}
#pragma warning restore CS0162
		}
		finally
		{
			Start();
		}
	}

	/// <summary>
	/// Hands the channel this session typed as IHandshakeState, which selects the SendAsync
	/// overload for handshake state.
	/// </summary>
	Task HandshakeMessage4.Accept(IChannel2 channel) => channel.SendAsync((IHandshakeState)this);

	DataRequest IHandshakeState.Request => this;

	/// <summary>
	/// Gives ContentType.None when no records have been added.
	/// </summary>
	ContentType IHandshakeState.LastRecordType => _messages.LastOrDefault()?.ContentType ?? ContentType.None;

	HandshakeSession IHandshakeState.Session => this;

	bool IHandshakeState.IsCompleted => AllCompleted;

	/// <summary>
	/// Throws on an empty session because of Last(). Returns the record's payload (Remainder) only
	/// when the last record is ApplicationData and complete; otherwise it is empty.
	/// </summary>
	public ByteSegment<byte> LastPayload => _messages.Last().ContentType == ContentType.ApplicationData
		? _messages.Last().RecordKind == RecordKind.Complete
			? _messages.Last().Remainder
			: ByteSegment<byte>.Empty
		: ByteSegment<byte>.Empty;

	List<NextState> IHandshakeState.Records => _records;

	/// <summary>
	/// With records present, reports whether the last record's FragmentStart is non-empty;
	/// otherwise it returns the constructor's hasPayload flag.
	/// </summary>
	public bool HasPayload => _messages.Count == 0 ? _hasPayload : !_messages[_messages.Count - 1].FragmentStart.IsEmpty;

	public static HandshakeSession Create()
	{
		return new HandshakeSession();
	}
}
