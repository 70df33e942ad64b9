/// <summary>
/// Owns one key-schedule stage: the active and inactive AEAD encryptor and decryptor, the traffic
/// secrets, a record counter, the role, schedule type, hashing algorithm, cipher suite and an
/// optional next stage. Every property getter throws once the state is disposed. Dispose releases
/// the secrets, the record counter and both inactive ciphers. It also releases the active encryptor
/// and decryptor unless DetachEncryptor or DetachDecryptor was called first, which leaves them to
/// another holder. CreateView returns a wrapper that forwards reads and detach calls to this
/// instance but whose Dispose does nothing, so the state can be shared without letting the receiver
/// free it.
/// </summary>
internal sealed class TrafficKeyState : TrafficKeyStateBase
{
	#region fields

	private readonly Rebex.Net.Tls13.StandardCipherSuite _cipherSuite;

	[SensitiveData]
	private Optional<AeadDecryptor3> _decryptor;

	[SensitiveData]
	private Optional<AeadEncryptor3> _encryptor;

	private readonly EndPointRole _endPointRole;

	private readonly Rebex.Security.Cryptography.HashingAlgorithmId _hashingAlgorithmId;

	[SensitiveData]
	private Optional<AeadDecryptor3> _inactiveDecryptor;

	[SensitiveData]
	private Optional<AeadEncryptor3> _inactiveEncryptor;

	private readonly RecordCounter _recordCounter;
	private readonly Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType _scheduleType;
	private readonly TrafficSecrets _secrets;

	[SensitiveData]
	private Optional<TrafficKeyStateBase> _nextSchedule;

	private bool _ownsEncryptor;

	private bool _ownsDecryptor;

	#endregion

	/// <summary>
	/// Convenience overload with no inactive ciphers and a null next schedule.
	/// </summary>
	public TrafficKeyState(EndPointRole endPointRole, Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType type,
		Optional<AeadEncryptor3> encryptor, Optional<AeadDecryptor3> decryptor, TrafficSecrets keyScheduleSecrets,
		Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId,
		Rebex.Net.Tls13.StandardCipherSuite cipherSuite, RecordCounter recordCounter = null)
		: this(endPointRole, type, encryptor, decryptor, Optional<AeadEncryptor3>.Empty, Optional<AeadDecryptor3>.Empty, keyScheduleSecrets,
			hashingAlgorithmId, cipherSuite, (TrafficKeyStateBase)null, recordCounter)
	{
	}

	public TrafficKeyState(EndPointRole endPointRole, Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType type,
		Optional<AeadEncryptor3> encryptor, Optional<AeadDecryptor3> decryptor,
		Optional<AeadEncryptor3> inactiveEncryptor, Optional<AeadDecryptor3> inactiveDecryptor, TrafficSecrets secrets,
		Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId,
		Rebex.Net.Tls13.StandardCipherSuite cipherSuite, Optional<TrafficKeyStateBase> nextSchedule, RecordCounter recordCounter = null)
	{
		// Only secrets and type are validated; the ciphers, role, algorithm and suite are stored
		// as given.
		if (secrets == null)
			throw new System.ArgumentNullException(nameof(secrets));
		if (type == Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType.Unknown)
			throw new System.ArgumentException(nameof(type));

		_endPointRole = endPointRole;
		_scheduleType = type;
		_secrets = secrets;
		_decryptor = decryptor;
		_encryptor = encryptor;
		_hashingAlgorithmId = hashingAlgorithmId;
		_cipherSuite = cipherSuite;
		_inactiveDecryptor = inactiveDecryptor;
		_inactiveEncryptor = inactiveEncryptor;
		_nextSchedule = nextSchedule;
		// When no counter is supplied, a fresh one is created. A counter passed in is still
		// disposed by this state in ReleaseResources.
		if (recordCounter == null)
		{
			recordCounter = new RecordCounter();
		}

		_recordCounter = recordCounter;
		IsDisposed = false;
		// Both active ciphers start out owned; the detach methods clear these flags before Dispose
		// runs.
		_ownsDecryptor = _ownsEncryptor = true;
	}

	public override Optional<AeadEncryptor3> Encryptor
	{
		get
		{
			ThrowIfDisposed();
			return _encryptor;
		}
	}

	public override Optional<AeadDecryptor3> Decryptor
	{
		get
		{
			ThrowIfDisposed();
			return _decryptor;
		}
	}

	public override Optional<AeadEncryptor3> InactiveEncryptor
	{
		get
		{
			ThrowIfDisposed();
			return _inactiveEncryptor;
		}
	}

	public override Optional<AeadDecryptor3> InactiveDecryptor
	{
		get
		{
			ThrowIfDisposed();
			return _inactiveDecryptor;
		}
	}

	public override bool HasEncryptor
	{
		get
		{
			ThrowIfDisposed();
			// This goes through the Encryptor property, so disposal is checked again, with the
			// same outcome.
			return Encryptor.HasValue;
		}
	}

	public override bool HasDecryptor
	{
		get
		{
			ThrowIfDisposed();
			return Decryptor.HasValue;
		}
	}

	public override Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType ScheduleType
	{
		get
		{
			ThrowIfDisposed();
			return _scheduleType;
		}
	}

	public override Rebex.Security.Cryptography.HashingAlgorithmId HashingAlgorithmId
	{
		get
		{
			ThrowIfDisposed();
			return _hashingAlgorithmId;
		}
	}

	public override Rebex.Net.Tls13.StandardCipherSuite CipherSuite
	{
		get
		{
			ThrowIfDisposed();
			return _cipherSuite;
		}
	}

	public override RecordCounter RecordCounter
	{
		get
		{
			ThrowIfDisposed();
			return _recordCounter;
		}
	}

	public override TrafficSecrets KeyScheduleSecrets
	{
		get
		{
			ThrowIfDisposed();
			return _secrets;
		}
	}

	public override EndPointRole EndPointRole
	{
		get
		{
			ThrowIfDisposed();
			return _endPointRole;
		}
	}

	public override Optional<TrafficKeyStateBase> NextSchedule
	{
		get
		{
			ThrowIfDisposed();
			return _nextSchedule;
		}
	}

	public override void Dispose()
	{
		if (IsDisposed)
			return;

		// IsDisposed is set only after release finishes, so if a release step throws, the state is
		// not marked disposed and a later Dispose tries again.
		ReleaseResources(true);
		IsDisposed = true;
	}

	public override TrafficKeyStateBase GetSelf() => this;

	/// <summary>
	/// Only clears ownership: the encryptor stays readable through Encryptor, but Dispose will no
	/// longer release it.
	/// </summary>
	public override void DetachDecryptor() => _ownsDecryptor = false;

	public override void DetachEncryptor() => _ownsEncryptor = false;

	private void ThrowIfDisposed()
	{
		if (IsDisposed)
			ExceptionHelper2.ThrowDisposed(GetType());
	}

	private void ReleaseResources(bool disposing)
	{
		// Only the disposing path releases anything; false returns without touching the fields.
		if (!disposing)
			return;

		// Active ciphers are skipped when detached, while the inactive ciphers, the secrets and
		// the counter are released unconditionally.
		if (_ownsEncryptor)
			_encryptor.Match(delegate(AeadEncryptor3 encryptor) { encryptor.Dispose(); },
				delegate { });

		if (_ownsDecryptor)
			_decryptor.Match(delegate(AeadDecryptor3 decryptor) { decryptor.Dispose(); },
				delegate { });

		_inactiveDecryptor.Match(delegate(AeadDecryptor3 inactiveDecryptor) { inactiveDecryptor.Dispose(); },
			delegate { });
		_inactiveEncryptor.Match(delegate(AeadEncryptor3 inactiveEncryptor) { inactiveEncryptor.Dispose(); },
			delegate { });
		_secrets.Dispose();
		_recordCounter.Dispose();
	}

	/// <summary>
	/// Each call creates a new view over this instance, and disposing a view leaves this state
	/// alive.
	/// </summary>
	internal TrafficKeyStateBase CreateView() => new TrafficKeyStateView(this);

	/// <summary>
	/// Every read goes through the inner state's properties, so a view of a disposed state throws
	/// on access through the inner disposal check.
	/// </summary>
	private class TrafficKeyStateView : TrafficKeyStateBase
	{
		#region fields

		private readonly TrafficKeyStateBase _inner;

		#endregion

		public TrafficKeyStateView(TrafficKeyStateBase inner) => _inner = inner;

		public override Optional<AeadEncryptor3> Encryptor => _inner.Encryptor;

		public override Optional<AeadDecryptor3> Decryptor => _inner.Decryptor;

		public override Optional<AeadEncryptor3> InactiveEncryptor => _inner.InactiveEncryptor;

		public override Optional<AeadDecryptor3> InactiveDecryptor => _inner.InactiveDecryptor;

		public override bool HasEncryptor => _inner.HasEncryptor;

		public override bool HasDecryptor => _inner.HasDecryptor;

		public override Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType ScheduleType => _inner.ScheduleType;

		public override Rebex.Security.Cryptography.HashingAlgorithmId HashingAlgorithmId => _inner.HashingAlgorithmId;

		public override Rebex.Net.Tls13.StandardCipherSuite CipherSuite => _inner.CipherSuite;

		public override RecordCounter RecordCounter => _inner.RecordCounter;

		public override TrafficSecrets KeyScheduleSecrets => _inner.KeyScheduleSecrets;

		public override EndPointRole EndPointRole => _inner.EndPointRole;

		public override Optional<TrafficKeyStateBase> NextSchedule => _inner.NextSchedule;

		/// <summary>
		/// Does nothing and never sets IsDisposed, so the view reports not disposed even after its
		/// inner state has been disposed.
		/// </summary>
		public override void Dispose()
		{
		}

		/// <summary>
		/// Returns the wrapped state rather than the view, so a caller can reach the owning object,
		/// for example to dispose it.
		/// </summary>
		public override TrafficKeyStateBase GetSelf() => _inner;

		/// <summary>
		/// Detaching through a view changes the ownership flags of the inner state.
		/// </summary>
		public override void DetachDecryptor() => _inner.DetachDecryptor();

		public override void DetachEncryptor() => _inner.DetachEncryptor();
	}
}
