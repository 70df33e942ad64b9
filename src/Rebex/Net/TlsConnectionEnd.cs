namespace Rebex.Net
{
	/// <summary>
	/// The side of a TLS connection.
	/// </summary>
	public enum TlsConnectionEnd
	{
		Client = 0,
		Server = 1,
	}
}
