namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Private key file format.
	/// </summary>
	public enum PrivateKeyFormat
	{
		/// <summary>PKCS#8 in PEM form (base64 with a header line).</summary>
		Base64Pkcs8 = 0,
		/// <summary>PKCS#8 in DER form.</summary>
		RawPkcs8 = 1,
		/// <summary>PuTTY key file, version 2.</summary>
		Putty = 2,
		/// <summary>PuTTY key file, version 3.</summary>
		PPK3 = 3,
		/// <summary>Legacy OpenSSH (PEM) key.</summary>
		OpenSsh = 4,
		/// <summary>New OpenSSH key format.</summary>
		NewOpenSsh = 5,
	}
}
