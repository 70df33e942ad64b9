using System;

/// <summary>
/// Data of RequestTarget.ClientHelloReceived: the server name the client asked for (SNI), and the
/// certificates the handler selects for it.
/// </summary>
internal class ClientHelloEventArgs : EventArgs
{
	internal ClientHelloEventArgs(string serverName)
	{
		ServerName = serverName;
	}

	/// <summary>
	/// The server name of the SNI extension, or null when the client sent none.
	/// </summary>
	public string ServerName { get; private set; }

	internal CertificateChain[] SelectedCertificates { get; private set; }

	/// <summary>
	/// Makes the server present one of these certificates (the first one that suits the negotiated
	/// key exchange) instead of its default one.
	/// </summary>
	public void SelectCertificates(CertificateChain[] certificates)
	{
		if (certificates == null)
			throw new ArgumentNullException("certificates");

		SelectedCertificates = certificates;
	}
}
