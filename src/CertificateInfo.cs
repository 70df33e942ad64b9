using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// An X.509 certificate, optionally with its private key. The certificate itself is held by a
/// <see cref="X509Certificate2"/>; a private key loaded from elsewhere is kept beside it.
/// </summary>
public partial class CertificateInfo : IAsn1Node, IDisposable
{
	private const string OidServerAuthentication = "1.3.6.1.5.5.7.3.1";

	private X509Certificate2 _certificate;
	[SensitiveData]
	private AsymmetricPrivateKey _privateKey;
	private Asn1Sequence _incoming;

	/// <summary>
	/// Creates an empty certificate to be read by the ASN.1 decoder.
	/// </summary>
	internal CertificateInfo()
	{
	}

	/// <summary>
	/// Reads a DER or PEM encoded certificate.
	/// </summary>
	public CertificateInfo(byte[] data)
	{
		if (data == null)
			throw new ArgumentNullException("data");
		_certificate = LoadX509(data);
	}

	/// <summary>
	/// Wraps a .NET certificate (with its private key, if it has one).
	/// </summary>
	public CertificateInfo(X509Certificate2 certificate)
	{
		if (certificate == null)
			throw new ArgumentNullException("certificate");
		_certificate = certificate;
	}

	private static X509Certificate2 LoadX509(byte[] data)
	{
		try
		{
			return X509CertificateLoader.LoadCertificate(data);
		}
		catch (CryptographicException ex)
		{
			throw new CertificateException("Unable to load certificate: " + ex.Message, ex);
		}
	}

	private X509Certificate2 Cert
	{
		get
		{
			if (_certificate == null)
				throw new InvalidOperationException("The certificate has not been loaded.");
			return _certificate;
		}
	}

	/// <summary>
	/// The underlying .NET certificate.
	/// </summary>
	internal X509Certificate2 X509Certificate { get { return Cert; } }

	#region Loading

	/// <summary>
	/// Loads a certificate file (DER or PEM).
	/// </summary>
	public static CertificateInfo LoadFromFile(string path)
	{
		if (path == null)
			throw new ArgumentNullException("path");
		return new CertificateInfo(File.ReadAllBytes(path));
	}

	public static CertificateInfo FromFile(string path)
	{
		return LoadFromFile(path);
	}

	/// <summary>
	/// Wraps a certificate from a store; with <paramref name="copy"/> a separate instance is made.
	/// </summary>
	internal static CertificateInfo ParseFromInternal(X509Certificate2 certificate, bool copy)
	{
		if (certificate == null)
			throw new ArgumentNullException("certificate");
		return new CertificateInfo(copy ? new X509Certificate2(certificate) : certificate);
	}

	/// <summary>
	/// Creates a certificate from its raw data and a separately kept private key, which is
	/// dropped when <paramref name="dropPrivateKey"/> is set.
	/// </summary>
	internal static CertificateInfo ParseFromInternal(byte[] rawData, AsymmetricPrivateKey privateKey, bool dropPrivateKey)
	{
		CertificateInfo certificate = new CertificateInfo(rawData);
		if (!dropPrivateKey)
			certificate._privateKey = privateKey;
		return certificate;
	}

	#endregion

	#region Names

	public DistinguishedName GetSubjectName()
	{
		return new DistinguishedName(Cert.SubjectName);
	}

	public DistinguishedName GetSubject()
	{
		return GetSubjectName();
	}

	public DistinguishedName GetIssuerName()
	{
		return new DistinguishedName(Cert.IssuerName);
	}

	public DistinguishedName GetIssuer()
	{
		return GetIssuerName();
	}

	/// <summary>
	/// The subject's common name, or null.
	/// </summary>
	public string GetCommonName()
	{
		return GetSubjectName().GetCommonName();
	}

	/// <summary>
	/// DNS names and IP addresses of the subject alternative name extension; an empty array when
	/// there is none.
	/// </summary>
	public string[] GetAlternativeNames()
	{
		List<string> names = new List<string>();
		foreach (X509Extension extension in Cert.Extensions)
		{
			X509SubjectAlternativeNameExtension san = extension as X509SubjectAlternativeNameExtension;
			if (san == null)
				continue;
			foreach (string dns in san.EnumerateDnsNames())
				names.Add(dns);
			foreach (IPAddress address in san.EnumerateIPAddresses())
				names.Add(address.ToString());
		}
		return names.ToArray();
	}

	public string[] GetSubjectAlternativeNames()
	{
		return GetAlternativeNames();
	}

	/// <summary>
	/// The common name followed by the alternative names.
	/// </summary>
	public string[] GetSubjectNames()
	{
		List<string> names = new List<string>();
		string cn = GetCommonName();
		if (cn != null)
			names.Add(cn);
		foreach (string name in GetAlternativeNames())
		{
			if (!names.Contains(name))
				names.Add(name);
		}
		return names.ToArray();
	}

	/// <summary>
	/// Whether the certificate was issued for the host name (by its alternative names, or its
	/// common name when it has none).
	/// </summary>
	public bool MatchesHostname(string hostName)
	{
		return Cert.MatchesHostname(hostName, true, true);
	}

	public string FriendlyName
	{
		get { return Cert.FriendlyName ?? ""; }
	}

	/// <summary>
	/// SHA-1 thumbprint in upper-case hex.
	/// </summary>
	public string Thumbprint
	{
		get { return Cert.Thumbprint; }
	}

	/// <summary>
	/// Whether subject and issuer are the same name.
	/// </summary>
	public bool SelfSigned
	{
		get { return Asn1Value.ArraysEqual(Cert.SubjectName.RawData, Cert.IssuerName.RawData); }
	}

	#endregion

	#region Validity

	public DateTime GetEffectiveDate() { return Cert.NotBefore; }
	public DateTime GetExpirationDate() { return Cert.NotAfter; }
	public DateTime GetValidFrom() { return Cert.NotBefore; }
	public DateTime GetValidTo() { return Cert.NotAfter; }
	public DateTime GetNotBefore() { return Cert.NotBefore; }
	public DateTime GetNotAfter() { return Cert.NotAfter; }

	/// <summary>
	/// Whether the certificate chains to a root trusted by the system (revocation not checked).
	/// </summary>
	public bool IsTrusted()
	{
		using (X509Chain chain = new X509Chain())
		{
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
			chain.ChainPolicy.DisableCertificateDownloads = true;
			return chain.Build(Cert);
		}
	}

	#endregion

	#region Data and extensions

	public byte[] GetRawData() { return Cert.RawData; }
	public byte[] GetRawCertData() { return Cert.RawData; }

	/// <summary>
	/// The serial number, big-endian as it is encoded.
	/// </summary>
	public byte[] GetSerialNumber()
	{
		return Cert.SerialNumberBytes.ToArray();
	}

	/// <summary>
	/// The subject key identifier, or null.
	/// </summary>
	public byte[] GetSubjectKeyId()
	{
		foreach (X509Extension extension in Cert.Extensions)
		{
			X509SubjectKeyIdentifierExtension ski = extension as X509SubjectKeyIdentifierExtension;
			if (ski != null)
				return ski.SubjectKeyIdentifierBytes.ToArray();
		}
		return null;
	}

	/// <summary>
	/// The key identifier of the authority key identifier extension, or null.
	/// </summary>
	public byte[] GetAuthorityKeyId()
	{
		foreach (X509Extension extension in Cert.Extensions)
		{
			X509AuthorityKeyIdentifierExtension aki = extension as X509AuthorityKeyIdentifierExtension;
			if (aki != null && aki.KeyIdentifier.HasValue)
				return aki.KeyIdentifier.Value.ToArray();
		}
		return null;
	}

	/// <summary>
	/// The OIDs of the extended key usage extension, or null when the certificate has none.
	/// </summary>
	public string[] GetExtendedKeyUsages()
	{
		foreach (X509Extension extension in Cert.Extensions)
		{
			X509EnhancedKeyUsageExtension eku = extension as X509EnhancedKeyUsageExtension;
			if (eku == null)
				continue;
			List<string> oids = new List<string>();
			foreach (Oid oid in eku.EnhancedKeyUsages)
				oids.Add(oid.Value);
			return oids.ToArray();
		}
		return null;
	}

	public string[] GetEnhancedUsage()
	{
		return GetExtendedKeyUsages();
	}

	/// <summary>
	/// The certificate's extensions.
	/// </summary>
	public CertificateExtension[] Extensions
	{
		get
		{
			List<CertificateExtension> result = new List<CertificateExtension>();
			foreach (X509Extension extension in Cert.Extensions)
				result.Add(new CertificateExtension(extension.Oid.Value, extension.Critical, extension.RawData));
			return result.ToArray();
		}
	}

	/// <summary>
	/// The URIs of the authority information access extension, or null when there is none.
	/// </summary>
	public List<string> GetAuthorityInfoAccess()
	{
		X509Extension extension = Cert.Extensions["1.3.6.1.5.5.7.1.1"];
		if (extension == null)
			return null;

		// SEQUENCE OF AccessDescription { accessMethod OID, accessLocation GeneralName }
		List<string> result = new List<string>();
		foreach (Asn1Element description in Asn1Element.Parse(extension.RawData).Children)
		{
			if (description.Count > 1 && description[1].ContextTag == 6)
				result.Add(Encoding.ASCII.GetString(description[1].Content));
		}
		return result;
	}

	/// <summary>
	/// The URIs of the CRL distribution points extension, or null when there is none.
	/// </summary>
	public List<string> GetCrlDistributionPoints()
	{
		X509Extension extension = Cert.Extensions["2.5.29.31"];
		if (extension == null)
			return null;

		// SEQUENCE OF DistributionPoint { distributionPoint [0] { fullName [0] GeneralNames } ... }
		List<string> result = new List<string>();
		foreach (Asn1Element point in Asn1Element.Parse(extension.RawData).Children)
		{
			foreach (Asn1Element field in point.Children)
			{
				if (field.ContextTag != 0)
					continue;
				foreach (Asn1Element name in field.Children)
				{
					if (name.ContextTag != 0)
						continue;
					foreach (Asn1Element generalName in name.Children)
					{
						if (generalName.ContextTag == 6)
							result.Add(Encoding.ASCII.GetString(generalName.Content));
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Finds an extension by OID; null when absent.
	/// </summary>
	public CertificateExtension FindExtension(string oid)
	{
		foreach (X509Extension extension in Cert.Extensions)
		{
			if (extension.Oid != null && extension.Oid.Value == oid)
				return new CertificateExtension(oid, extension.Critical, extension.RawData);
		}
		return null;
	}

	#endregion

	#region Keys

	/// <summary>
	/// The subject public key info.
	/// </summary>
	public PublicKeyInfo GetPublicKeyInfo()
	{
		return new PublicKeyInfo(Cert.PublicKey.ExportSubjectPublicKeyInfo());
	}

	/// <summary>
	/// The public key bytes (the content of the subject public key bit string).
	/// </summary>
	public byte[] GetPublicKey()
	{
		return Cert.GetPublicKey();
	}

	public AlgorithmIdentifier GetKeyAlgorithmIdentifier()
	{
		return GetPublicKeyInfo().KeyAlgorithm;
	}

	/// <summary>
	/// The curve OID of an EC key, or null.
	/// </summary>
	internal string GetKeyCurveOid()
	{
		byte[] parameters = GetKeyAlgorithmIdentifier().Parameters;
		if (parameters == null || parameters.Length < 2 || parameters[0] != (byte)Asn1Type.Oid)
			return null;
		return Asn1Codec.jaq(parameters).ObjectIdentifier.Identifier;
	}

	public AlgorithmIdentifier GetSignatureAlgorithmIdentifier()
	{
		Asn1Element certificate = Asn1Element.Parse(Cert.RawData);
		return AlgorithmIdentifier.Parse(certificate[1].GetEncoded());
	}

	/// <summary>
	/// The hash algorithm of the certificate's signature.
	/// </summary>
	public SignatureHashAlgorithm GetSignatureHashAlgorithm()
	{
		AlgorithmIdentifier algorithm = GetSignatureAlgorithmIdentifier();
		switch (algorithm.Oid.Value)
		{
			case "1.2.840.113549.1.1.3": return SignatureHashAlgorithm.MD4;
			case "1.2.840.113549.1.1.4": return SignatureHashAlgorithm.MD5;
			case "1.2.840.113549.1.1.5":
			case "1.3.14.3.2.29":
			case "1.2.840.10045.4.1":
			case "1.2.840.10040.4.3": return SignatureHashAlgorithm.SHA1;
			case "1.2.840.113549.1.1.14":
			case "1.2.840.10045.4.3.1":
			case "2.16.840.1.101.3.4.3.1": return SignatureHashAlgorithm.SHA224;
			case "1.2.840.113549.1.1.11":
			case "1.2.840.10045.4.3.2":
			case "2.16.840.1.101.3.4.3.2": return SignatureHashAlgorithm.SHA256;
			case "1.2.840.113549.1.1.12":
			case "1.2.840.10045.4.3.3": return SignatureHashAlgorithm.SHA384;
			case "1.2.840.113549.1.1.13":
			case "1.2.840.10045.4.3.4":
			case "1.3.101.112": return SignatureHashAlgorithm.SHA512;
			case "1.2.840.113549.1.1.10": return GetPssHashAlgorithm(algorithm.Parameters);
			default: return SignatureHashAlgorithm.Unsupported;
		}
	}

	/// <summary>
	/// RSASSA-PSS-params: SEQUENCE { [0] hashAlgorithm DEFAULT sha1, ... }.
	/// </summary>
	private static SignatureHashAlgorithm GetPssHashAlgorithm(byte[] parameters)
	{
		if (parameters == null)
			return SignatureHashAlgorithm.SHA1;
		Asn1Element pss = Asn1Element.Parse(parameters);
		foreach (Asn1Element item in pss.Children)
		{
			if (item.ContextTag != 0 || item.Count == 0)
				continue;
			switch (item[0][0].OidValue)
			{
				case "1.3.14.3.2.26": return SignatureHashAlgorithm.SHA1;
				case "2.16.840.1.101.3.4.2.4": return SignatureHashAlgorithm.SHA224;
				case "2.16.840.1.101.3.4.2.1": return SignatureHashAlgorithm.SHA256;
				case "2.16.840.1.101.3.4.2.2": return SignatureHashAlgorithm.SHA384;
				case "2.16.840.1.101.3.4.2.3": return SignatureHashAlgorithm.SHA512;
				default: return SignatureHashAlgorithm.Unsupported;
			}
		}
		return SignatureHashAlgorithm.SHA1;
	}

	/// <summary>
	/// The public key algorithm.
	/// </summary>
	public KeyAlgorithm KeyAlgorithm
	{
		get
		{
			switch (Cert.PublicKey.Oid.Value)
			{
				case "1.2.840.113549.1.1.1":
				case "1.2.840.113549.1.1.10":
					return KeyAlgorithm.RSA;
				case "1.2.840.10040.4.1":
					return KeyAlgorithm.DSA;
				case "1.2.840.10045.2.1":
					return KeyAlgorithm.ECDsa;
				case "1.3.101.112":
					return KeyAlgorithm.ED25519;
				default:
					return KeyAlgorithm.Unsupported;
			}
		}
	}

	/// <summary>
	/// The key size in bits.
	/// </summary>
	public int GetKeyBitCount()
	{
		switch (KeyAlgorithm)
		{
			case KeyAlgorithm.RSA:
				using (RSA rsa = Cert.GetRSAPublicKey())
					return rsa.KeySize;
			case KeyAlgorithm.DSA:
				using (DSA dsa = Cert.GetDSAPublicKey())
					return dsa.KeySize;
			case KeyAlgorithm.ECDsa:
				using (ECDsa ec = Cert.GetECDsaPublicKey())
					return ec.KeySize;
			case KeyAlgorithm.ED25519:
				return 256;
			default:
				return Cert.GetPublicKey().Length * 8;
		}
	}

	/// <summary>
	/// Whether a private key is attached or the certificate carries one.
	/// </summary>
	public bool HasPrivateKey()
	{
		return _privateKey != null || (_certificate != null && _certificate.HasPrivateKey);
	}

	/// <summary>
	/// Attaches a private key loaded separately.
	/// </summary>
	public void AttachPrivateKey(AsymmetricPrivateKey privateKey, bool permanent)
	{
		if (privateKey == null)
			throw new ArgumentNullException("privateKey");
		_privateKey = privateKey;
	}

	public void AssociatePrivateKey(AsymmetricPrivateKey privateKey)
	{
		AttachPrivateKey(privateKey, false);
	}

	/// <summary>
	/// Returns the private key (an attached one, or the one the certificate carries), or null.
	/// </summary>
	public AsymmetricPrivateKey GetPrivateKey()
	{
		if (_privateKey != null)
			return _privateKey;
		if (_certificate == null || !_certificate.HasPrivateKey)
			return null;

		byte[] pkcs8;
		switch (KeyAlgorithm)
		{
			case KeyAlgorithm.RSA:
				using (RSA rsa = _certificate.GetRSAPrivateKey())
					pkcs8 = ExportPkcs8(rsa);
				break;
			case KeyAlgorithm.ECDsa:
				using (ECDsa ec = _certificate.GetECDsaPrivateKey())
					pkcs8 = ExportPkcs8(ec);
				break;
			case KeyAlgorithm.DSA:
				using (DSA dsa = _certificate.GetDSAPrivateKey())
					pkcs8 = ExportPkcs8(dsa);
				break;
			default:
				throw new CryptographicException("Unsupported private key algorithm.");
		}

		AsymmetricPrivateKey key = new AsymmetricPrivateKey();
		key.ImportFromPrivateKeyInfo(pkcs8, null);
		_privateKey = key;
		return key;
	}

	/// <summary>
	/// Exports a key as PKCS#8; a key that only allows encrypted export goes through a
	/// temporary password.
	/// </summary>
	private static byte[] ExportPkcs8(AsymmetricAlgorithm key)
	{
		try
		{
			return key.ExportPkcs8PrivateKey();
		}
		catch (CryptographicException)
		{
			string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
			PbeParameters pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1);
			byte[] encrypted = key.ExportEncryptedPkcs8PrivateKey(password, pbe);
			AsymmetricPrivateKey temp = new AsymmetricPrivateKey();
			temp.ImportFromPrivateKeyInfo(encrypted, password);
			return temp.GetPrivateKeyInfo();
		}
	}

	/// <summary>
	/// Forgets the private key.
	/// </summary>
	public void DisposePrivateKey()
	{
		_privateKey = null;
		if (_certificate != null && _certificate.HasPrivateKey)
		{
			X509Certificate2 old = _certificate;
			_certificate = X509CertificateLoader.LoadCertificate(old.RawData);
			old.Dispose();
		}
	}

	/// <summary>
	/// A .NET certificate with the private key attached, for PKCS#12 export and the platform TLS
	/// stack.
	/// </summary>
	internal X509Certificate2 GetX509CertificateWithKey()
	{
		if (Cert.HasPrivateKey || _privateKey == null)
			return Cert;

		byte[] pkcs8 = _privateKey.GetPrivateKeyInfo();
		switch (KeyAlgorithm)
		{
			case KeyAlgorithm.RSA:
				using (RSA rsa = RSA.Create())
				{
					rsa.ImportPkcs8PrivateKey(pkcs8, out _);
					return Cert.CopyWithPrivateKey(rsa);
				}
			case KeyAlgorithm.ECDsa:
				using (ECDsa ec = ECDsa.Create())
				{
					ec.ImportPkcs8PrivateKey(pkcs8, out _);
					return Cert.CopyWithPrivateKey(ec);
				}
			case KeyAlgorithm.DSA:
				using (DSA dsa = DSA.Create())
				{
					dsa.ImportPkcs8PrivateKey(pkcs8, out _);
					return Cert.CopyWithPrivateKey(dsa);
				}
			default:
				throw new CryptographicException("The private key of a " + KeyAlgorithm + " certificate cannot be stored in PKCS#12.");
		}
	}

	#endregion

	#region Saving

	/// <summary>
	/// Saves the certificate: <see cref="HashKind.Cert"/> writes it in PEM,
	/// <see cref="HashKind.Pfx"/> writes PKCS#12 with the private key, protected by the password.
	/// </summary>
	public void Save(string path, HashKind format, string password = null)
	{
		if (path == null)
			throw new ArgumentNullException("path");

		switch (format)
		{
			case HashKind.Cert:
				File.WriteAllText(path, new string(PemEncoding.Write("CERTIFICATE", Cert.RawData)) + "\n", Encoding.ASCII);
				break;
			case HashKind.Pfx:
				X509Certificate2 withKey = GetX509CertificateWithKey();
				try
				{
					File.WriteAllBytes(path, withKey.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password ?? ""));
				}
				finally
				{
					if (!ReferenceEquals(withKey, _certificate))
						withKey.Dispose();
				}
				break;
			default:
				throw new ArgumentOutOfRangeException("format");
		}
	}

	#endregion

	/// <summary>
	/// A source holding just this certificate, for chain building.
	/// </summary>
	internal CertificateSource CreateSource()
	{
		return new CertificateSource(new CertificateInfo[] { this });
	}

	#region Short names

	internal byte[] ydw() { return GetRawData(); }
	internal string ydi() { return GetKeyCurveOid(); }
	internal string eph { get { return Thumbprint; } }
	internal string ydg() { return GetSubjectName().ToString(); }
	internal DateTime ydu() { return GetEffectiveDate(); }
	internal DateTime ydt() { return GetExpirationDate(); }
	internal DistinguishedName ydd() { return GetIssuerName(); }
	internal string yde() { return GetIssuerName().ToString(); }

	#endregion

	/// <summary>
	/// A copy with its own handle to the .NET certificate, sharing the private key.
	/// </summary>
	internal CertificateInfo Clone()
	{
		return new CertificateInfo(new X509Certificate2(Cert)) { _privateKey = _privateKey };
	}

	public override string ToString()
	{
		return _certificate == null ? "" : GetSubjectName().ToString();
	}

	public void Dispose()
	{
		_privateKey = null;
		if (_certificate != null)
			_certificate.Dispose();
	}

	#region IAsn1Node

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
	{
		Asn1Encoder.CheckExpected(Asn1Type.Sequence, type, constructed);
		_incoming = new Asn1Sequence();
		((IAsn1Node)_incoming).Begin(type, constructed, position);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
	{
		return null;
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
		((IAsn1Node)_incoming).GrowNode(buffer, offset, count);
	}

	void IAsn1Node.Finish()
	{
		((IAsn1Node)_incoming).Finish();
		_certificate = LoadX509(_incoming.Data);
		_incoming = null;
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		writer.WriteRaw(Cert.RawData);
	}

	#endregion
}
