/*
 * Holds a certificate with its raw encoding, public key blob and a separate private key. It can be
 * matched by either byte form, turned back into a CertificateInfo, or reloaded as a new
 * X509Certificate2 from the raw bytes.
 */
using Rebex.Security.Cryptography.Asn1;
using System.Security.Cryptography.X509Certificates;

internal struct CertificateSource2
{
	private readonly X509Certificate2 _certificate;
	private readonly AsymmetricPrivateKey _privateKey;
	private readonly byte[] _rawData;
	private readonly byte[] _publicKey;

	public CertificateSource2(
		X509Certificate2 certificate,
		AsymmetricPrivateKey privateKey)
	{
		_certificate = certificate;
		_rawData = _certificate.GetRawCertData();
		_publicKey = X509CertificateExtensions.GetPublicKeyBlob(_certificate);
		_privateKey = privateKey;
	}

	public CertificateInfo ToNode(CertificateSource source)
	{
		// One branch parses from the held X509Certificate2 and disposes its private key only when
		// cleanup is on, fallback is off and the source keeps no private keys; the other parses
		// from raw bytes with the held key.
		if (!ArgumentValidator.IsUnsupported)
		{
			var localCert = CertificateInfo.ParseFromInternal(_certificate, false);
			if (ArgumentValidator.IsKeyCleanupEnabled && !ArgumentValidator.IsFallbackEnabled && !source.KeepPrivateKeys)
			{
				localCert.DisposePrivateKey();
			}
			return localCert;
		}
		else
		{
			return CertificateInfo.ParseFromInternal(_rawData, _privateKey, !source.KeepPrivateKeys);
		}
	}

	public X509Certificate2 ToX509Certificate()
	{
		return CertificateLoader.LoadCertificate(this._rawData);
	}

	public bool MatchesPublicKey(byte[] bytes)
	{
		return Asn1Value.ArraysEqual(bytes, _publicKey);
	}

	public bool MatchesRawData(byte[] bytes)
	{
		return Asn1Value.ArraysEqual(bytes, _rawData);
	}

	public byte[] GetRawData()
	{
		return _rawData;
	}
}
