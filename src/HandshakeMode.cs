/// <summary>
/// Which side of the handshake a socket plays.
/// </summary>
internal enum HandshakeMode
{
	Client = 0,
	Server = 1,
}
