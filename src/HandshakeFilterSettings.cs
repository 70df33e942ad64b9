using System;

/// <summary>
/// The handshake messages an endpoint may receive from its peer (RFC 8446, 4): a client gets the
/// server's messages and a server gets the client's.
/// </summary>
internal sealed class HandshakeFilterSettings
{
	private static readonly HandshakeFilterSettings Client = new HandshakeFilterSettings(EndPointRole.Client, new[]
	{
		HandshakeType2.HelloRequest,
		HandshakeType2.ServerHello,
		HandshakeType2.EncryptedExtensions,
		HandshakeType2.CertificateRequest,
		HandshakeType2.Certificate,
		HandshakeType2.CertificateVerify,
		HandshakeType2.Finished,
		HandshakeType2.NewSessionTicket,
		HandshakeType2.KeyUpdate,
	});

	private static readonly HandshakeFilterSettings Server = new HandshakeFilterSettings(EndPointRole.Server, new[]
	{
		HandshakeType2.ClientHello,
		HandshakeType2.EndOfEarlyData,
		HandshakeType2.Certificate,
		HandshakeType2.CertificateVerify,
		HandshakeType2.Finished,
		HandshakeType2.KeyUpdate,
	});

	private readonly HandshakeType2[] _incoming;

	private HandshakeFilterSettings(EndPointRole role, HandshakeType2[] incoming)
	{
		Role = role;
		_incoming = incoming;
	}

	public EndPointRole Role { get; }

	/// <summary>
	/// The engine's own pseudo messages (111 to 119) never come from the wire and always pass.
	/// </summary>
	public bool AcceptsIncoming(HandshakeType2 messageType) =>
		(messageType >= HandshakeType2.PseudoClientStartHandshake && messageType <= HandshakeType2.Alert) || Array.IndexOf(_incoming, messageType) >= 0;

	public static HandshakeFilterSettings ForRole(EndPointRole role)
	{
		switch (role)
		{
			case EndPointRole.Client:
				return Client;
			case EndPointRole.Server:
				return Server;
			default:
				throw new ArgumentOutOfRangeException(nameof(role));
		}
	}
}
