/// <summary>
/// Records a session for later resumption: its connection id, an optional older socket id, a
/// certificate pair, server names, a hashing algorithm and an optional selected PSK ticket. The
/// constructor validates its inputs and then stores them through private setters, so the object is
/// read-only afterwards. SessionId is derived from the connection id alone, and equality and
/// hashing look only at SessionId. Two sessions with the same connection id therefore compare equal
/// even when all their other fields differ.
/// </summary>
internal class ResumableSession : System.IEquatable<ResumableSession>
{
	public const string SessionIdFormat = "##{0}-{1}##";

	private int? _oldTlsSocketId;
	private string _sessionId;
	private long _connectionId;
	private StorePair _certificatePair;
	private OneOrMany<ServerName2> _serverNames;
	private Rebex.Security.Cryptography.HashingAlgorithmId _hashingAlgorithmId;
	private Optional<SessionTicket> _selectedPskTicket;

	public ResumableSession(long connectionId, int? oldTlsSocketId,
		EndPointRole endPointRole, StorePair certificatePair,
		OneOrMany<ServerName2> serverNames,
		Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId,
		Optional<SessionTicket> selectedPskTicket)
	{
		if (certificatePair == null) throw new System.ArgumentNullException(nameof(certificatePair));
		// Every server name must be valid, and an empty collection passes. The using block
		// disposes the enumerator even when a name throws.
		using (var enumerator = serverNames.CreateEnumerator())
		{
			while (enumerator.MoveNext())
			{
				ServerName2 originalSessionServerNames = enumerator.Current;
				if (!originalSessionServerNames.IsValid)
					throw new System.ArgumentException(nameof(originalSessionServerNames));
			}
		}
		// The role is checked here and is not stored; it only decides which validation applies.
		if (endPointRole == EndPointRole.None) throw new System.ArgumentException(nameof(endPointRole));
		// A server session needs certificatePair.Second to be present, while a client session may
		// leave it absent.
		if (endPointRole == EndPointRole.Server && !certificatePair.Second.IsPresent)
			throw new System.ArgumentException(nameof(certificatePair));

		ConnectionId = connectionId;
		// The role is not part of the id, so a client session and a server session with connection
		// id 7 both get the same SessionId.
		SessionId = StringFormatter.FormatValues(SessionIdFormat, "TLS 1.3", ConnectionId);
		OldTlsSocketId = oldTlsSocketId;
		CertificatePair = certificatePair;
		ServerNames = serverNames;
		HashingAlgorithmId = hashingAlgorithmId;
		SelectedPskTicket = selectedPskTicket;
	}

	public int? OldTlsSocketId
	{
		get => this._oldTlsSocketId;
		private set => this._oldTlsSocketId = value;
	}

	public string SessionId
	{
		get => this._sessionId;
		private set => this._sessionId = value;
	}

	public long ConnectionId
	{
		get => this._connectionId;
		private set => this._connectionId = value;
	}

	public StorePair CertificatePair
	{
		get => this._certificatePair;
		private set => this._certificatePair = value;
	}

	public OneOrMany<ServerName2> ServerNames
	{
		get => this._serverNames;
		private set => this._serverNames = value;
	}

	public Rebex.Security.Cryptography.HashingAlgorithmId HashingAlgorithmId
	{
		get => this._hashingAlgorithmId;
		private set => this._hashingAlgorithmId = value;
	}

	public Optional<SessionTicket> SelectedPskTicket
	{
		get => this._selectedPskTicket;
		private set => this._selectedPskTicket = value;
	}

	public bool Equals(ResumableSession other)
	{
		if (other == null) return false;
		// Reference identity short-circuits the string comparison.
		if (this == other) return true;
		// The static string.Equals compares ordinally, so ids that differ only in case are
		// unequal.
		return string.Equals(this.SessionId, other.SessionId);
	}

	public override bool Equals(object obj)
	{
		if (obj == null) return false;
		if (this == obj) return true;
		// The runtime types must match exactly, so an instance of a subclass never equals a base
		// instance even when their SessionIds match.
		return obj.GetType() == GetType() && Equals((ResumableSession)obj);
	}

	/// <summary>
	/// Hashes the same field Equals compares, which keeps the two consistent in dictionaries and
	/// sets.
	/// </summary>
	public override int GetHashCode() => this.SessionId.GetHashCode();

	public override string ToString() => StringFormatter.FormatValue("SessionId: {0}", this.SessionId);
}
