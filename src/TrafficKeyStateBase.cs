/// <summary>
/// Abstract contract shared by the owning key state and its non-owning view: read-only access to
/// ciphers, secrets, counter and stage parameters, plus Dispose, GetSelf and the two detach calls.
/// IsDisposed can be read by anyone but set only by subclasses. Its field belongs to each instance,
/// so a view and its inner state track disposal separately.
/// </summary>
internal abstract class TrafficKeyStateBase : System.IDisposable
{
	private bool _isDisposed;

	public abstract Optional<AeadEncryptor3> Encryptor { get; }

	public abstract Optional<AeadDecryptor3> Decryptor { get; }

	public abstract Optional<AeadEncryptor3> InactiveEncryptor { get; }

	public abstract Optional<AeadDecryptor3> InactiveDecryptor { get; }

	public abstract bool HasEncryptor { get; }

	public abstract bool HasDecryptor { get; }

	public abstract Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType ScheduleType { get; }

	public abstract Rebex.Security.Cryptography.HashingAlgorithmId HashingAlgorithmId { get; }

	public abstract Rebex.Net.Tls13.StandardCipherSuite CipherSuite { get; }

	public abstract RecordCounter RecordCounter { get; }

	public abstract TrafficSecrets KeyScheduleSecrets { get; }

	public abstract EndPointRole EndPointRole { get; }

	public abstract Optional<TrafficKeyStateBase> NextSchedule { get; }

	public bool IsDisposed
	{
		get => _isDisposed;
		protected set => _isDisposed = value;
	}

	public abstract void Dispose();

	public abstract TrafficKeyStateBase GetSelf();

	public abstract void DetachDecryptor();

	public abstract void DetachEncryptor();
}
