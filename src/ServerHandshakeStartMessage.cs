using System;

/// <summary>
/// Pseudo message that starts the server side of the handshake, holding the client hello it
/// answers.
/// </summary>
internal class ServerHandshakeStartMessage : HandshakeMessage3
{
	private const string ServerHandshakeStartName = "ServerHandshakeStart";

	private readonly ClientHelloMessage _settings;

	public ClientHelloMessage Settings
	{
		get
		{
			EnsureNotDisposed();
			return _settings;
		}
	}

	public ServerHandshakeStartMessage(ClientHelloMessage handshakeSettings)
	{
		if (handshakeSettings == null)
		{
			throw new ArgumentNullException("handshakeSettings");
		}
		_settings = handshakeSettings;
	}

	public override string GetName()
	{
		EnsureNotDisposed();
		return "ServerHandshakeStart";
	}

	public override bool IsPseudoMessage
	{
		get
		{
			EnsureNotDisposed();
			return true;
		}
	}

	/// <summary>
	/// True when the target asks the client for a certificate, whether or not it requires one; false
	/// when no target is set.
	/// </summary>
	public virtual bool HasCompatibleKeyShare()
	{
		EnsureNotDisposed();
		return Settings.Target.Match((ConnectionTarget target) => target.Versions == TlsVersionSet.Tls12AndTls13 || target.Versions == TlsVersionSet.Tls13Only, () => false);
	}

	/// <summary>
	/// Stricter than HasCompatibleKeyShare: only a target that requires a client certificate counts.
	/// </summary>
	public virtual bool HasSelectedKeyShare()
	{
		EnsureNotDisposed();
		return Settings.Target.Match((ConnectionTarget target) => target.Versions == TlsVersionSet.Tls13Only, () => false);
	}

	protected override int GetBodyLength()
	{
		return 0;
	}

	protected override HandshakeType2 GetMessageType()
	{
		return HandshakeType2.ServerHandshakeStartPseudo;
	}

	protected override Tls13Result<NextState> Accept(Certificate2 visitor)
	{
		return visitor.ProcessMessage(this);
	}

	/// <summary>
	/// Does not dispose the held client hello and does not call the base Dispose.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
	}
}
