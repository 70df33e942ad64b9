/// <summary>
/// Holds the five secrets of one key-schedule stage: base, client, server, handshake and
/// application. The constructor requires only the base and client secrets to be valid and stores
/// the other three as given. Every getter throws after Dispose. Dispose resets each field to its
/// default value once and returns early on later calls. TrafficKeyState disposes its instance from
/// ReleaseResources, so anything read from it through a key state is unavailable after that state
/// is disposed.
/// </summary>
internal sealed class TrafficSecrets : System.IDisposable
{
	private BinderSecret _handshakeSecret;
	private ResumptionSecret _applicationSecret;
	private bool _disposed;
	private BaseSecret _baseSecret;
	private ClientSecret _clientSecret;
	private ServerSecret _serverSecret;

	public TrafficSecrets(BaseSecret baseSecret, ClientSecret clientSecret, ServerSecret serverSecret, BinderSecret handshakeSecret, ResumptionSecret applicationSecret)
	{
		if (!baseSecret.IsValid)
			throw new System.ArgumentException(nameof(baseSecret));
		if (!clientSecret.IsValid)
			throw new System.ArgumentException(nameof(clientSecret));

		_baseSecret = baseSecret;
		_clientSecret = clientSecret;
		_serverSecret = serverSecret;
		_handshakeSecret = handshakeSecret;
		_applicationSecret = applicationSecret;
	}

	public BaseSecret BaseSecret
	{
		get
		{
			ThrowIfDisposed();
			return _baseSecret;
		}
	}

	public ClientSecret ClientSecret
	{
		get
		{
			ThrowIfDisposed();
			return _clientSecret;
		}
	}

	public ServerSecret ServerSecret
	{
		get
		{
			ThrowIfDisposed();
			return _serverSecret;
		}
	}

	public BinderSecret HandshakeSecret
	{
		get
		{
			ThrowIfDisposed();
			return _handshakeSecret;
		}
	}

	public ResumptionSecret ApplicationSecret
	{
		get
		{
			ThrowIfDisposed();
			return _applicationSecret;
		}
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		_baseSecret = default;
		_handshakeSecret = default;
		_clientSecret = default;
		_applicationSecret = default;
		_serverSecret = default;
		_disposed = true;
	}

	private void ThrowIfDisposed()
	{
		if (_disposed)
			ExceptionHelper2.ThrowDisposed(GetType());
	}
}
