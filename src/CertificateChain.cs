/*
 * Holds certificates leaf first and owns them: disposing the chain disposes each one. Build asks
 * X509Chain for a certificate's issuers; the loaders read PKCS#12, PKCS#7 or certificate files and
 * hand them to Order, which picks a leaf and follows issuer names. Validate runs X509Chain against
 * the system's roots, turns its status flags into ValidationStatus bits, adds a hostname check and
 * then clears the bits the options ignore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;

/// <summary>
/// A certificate chain: the leaf (end-entity) certificate first, then its issuers towards the
/// root.
/// </summary>
public class CertificateChain : IDisposable, IEnumerable<CertificateInfo>
{
	/// <summary>
	/// Extended key usage OIDs for TLS server and client authentication, required by Validate when
	/// the matching option is set.
	/// </summary>
	private const string OidServerAuthentication = "1.3.6.1.5.5.7.3.1";
	private const string OidClientAuthentication = "1.3.6.1.5.5.7.3.2";

	private readonly List<CertificateInfo> _certificates;

	public CertificateChain()
	{
		_certificates = new List<CertificateInfo>();
	}

	/// <summary>
	/// The array is copied into a new list, so later changes to it do not reach the chain.
	/// </summary>
	public CertificateChain(params CertificateInfo[] certificates)
	{
		if (certificates == null)
			throw new ArgumentNullException("certificates");
		_certificates = new List<CertificateInfo>(certificates);
	}

	public CertificateChain(IEnumerable<CertificateInfo> certificates)
	{
		if (certificates == null)
			throw new ArgumentNullException("certificates");
		_certificates = new List<CertificateInfo>(certificates);
	}

	public int Count { get { return _certificates.Count; } }

	public CertificateInfo this[int index] { get { return _certificates[index]; } }

	public void Add(CertificateInfo certificate)
	{
		if (certificate == null)
			throw new ArgumentNullException("certificate");
		_certificates.Add(certificate);
	}

	/// <summary>
	/// The end-entity certificate, or null for an empty chain.
	/// </summary>
	public CertificateInfo LeafCertificate { get { return _certificates.Count > 0 ? _certificates[0] : null; } }

	public CertificateInfo Leaf { get { return LeafCertificate; } }

	public CertificateInfo Info { get { return LeafCertificate; } }

	internal CertificateInfo gsz { get { return LeafCertificate; } }

	/// <summary>
	/// The last certificate when it is self-signed (a root), otherwise null.
	/// </summary>
	public CertificateInfo RootCertificate
	{
		get
		{
			if (_certificates.Count == 0)
				return null;
			CertificateInfo last = _certificates[_certificates.Count - 1];
			// A chain that stops at an intermediate, such as one built without finding its root,
			// has no root here.
			return last.SelfSigned ? last : null;
		}
	}

	public CertificateInfo Root { get { return RootCertificate; } }

	/// <summary>
	/// A copy whose certificates are copies too, so disposing either chain leaves the other usable.
	/// </summary>
	public CertificateChain Clone()
	{
		// ConvertAll builds a new list from each certificate's Clone, so the copy shares neither
		// list nor certificate objects with the original.
		return new CertificateChain(_certificates.ConvertAll(certificate => certificate.Clone()));
	}

	public IEnumerator<CertificateInfo> GetEnumerator()
	{
		return _certificates.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public void Dispose()
	{
		// Every certificate is disposed and the list emptied, so a second Dispose does nothing and
		// the chain then reads as empty.
		foreach (CertificateInfo certificate in _certificates)
			certificate.Dispose();
		_certificates.Clear();
	}

	#region Building

	public static ChainEngineMode GetDefaultEngineMode()
	{
		return ChainEngineMode.Default;
	}

	/// <summary>
	/// Builds the chain of the certificate from the system stores.
	/// </summary>
	public static CertificateChain BuildFrom(CertificateInfo certificate)
	{
		// No extra source, so issuers come only from the system stores.
		return Build(certificate, null, GetDefaultEngineMode());
	}

	/// <summary>
	/// Builds the chain of the certificate from the source's certificates and the system stores.
	/// The leaf keeps the instance given (with its private key).
	/// </summary>
	internal static CertificateChain Build(CertificateInfo certificate, CertificateSource source, ChainEngineMode mode)
	{
		if (certificate == null)
			throw new ArgumentNullException("certificate");

		CertificateChain result = new CertificateChain();
		// The given instance goes in first so the leaf keeps its private key; only issuers are
		// taken from X509Chain.
		result.Add(certificate);

		using (X509Chain chain = new X509Chain())
		{
			// Building only gathers issuers: revocation is not checked, verification errors are
			// ignored and nothing is downloaded, so the result depends on local stores and the
			// source alone.
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
			chain.ChainPolicy.DisableCertificateDownloads = true;
			if (source != null)
			{
				foreach (CertificateInfo extra in source.GetCertificates(AccessFlags.All))
					chain.ChainPolicy.ExtraStore.Add(extra.X509Certificate);
			}

			// Build's return value is not looked at, so an untrusted or partial chain still yields
			// whatever elements were found.
			chain.Build(certificate.X509Certificate);
			// Element 0 is the leaf already added; each issuer is loaded afresh from its raw
			// bytes, so the result keeps its own instances after the X509Chain is disposed.
			for (int i = 1; i < chain.ChainElements.Count; i++)
				result.Add(new CertificateInfo(X509CertificateLoader.LoadCertificate(chain.ChainElements[i].Certificate.RawData)));
		}

		return result;
	}

	/// <summary>
	/// Orders certificates into a chain starting at the leaf: the certificate with a private
	/// key if there is one, else the one that issued no other.
	/// </summary>
	private static CertificateChain Order(List<CertificateInfo> certificates)
	{
		// An empty input throws rather than giving an empty chain.
		if (certificates.Count == 0)
			throw new CertificateException("No certificate found.");

		CertificateInfo leaf = null;
		// The first certificate with a private key becomes the leaf.
		foreach (CertificateInfo c in certificates)
		{
			if (c.HasPrivateKey())
			{
				leaf = c;
				break;
			}
		}
		if (leaf == null)
		{
			foreach (CertificateInfo c in certificates)
			{
				bool issuesAnother = false;
				foreach (CertificateInfo other in certificates)
				{
					if (other != c && !other.SelfSigned && other.GetIssuerName().Equals(c.GetSubjectName()))
						issuesAnother = true;
				}
				if (!issuesAnother)
				{
					leaf = c;
					break;
				}
			}
		}
		// When every certificate issues another, as in a cycle of names, the first one is used.
		if (leaf == null)
			leaf = certificates[0];

		CertificateChain result = new CertificateChain();
		List<CertificateInfo> rest = new List<CertificateInfo>(certificates);
		CertificateInfo current = leaf;
		// Each step moves to a certificate whose subject equals the current issuer; removing each
		// one from rest means none is used twice, so a name cycle ends when no candidate is left.
		while (current != null)
		{
			result.Add(current);
			rest.Remove(current);
			// A self-signed certificate is taken as the root and ends the walk.
			if (current.SelfSigned)
				break;
			CertificateInfo next = null;
			foreach (CertificateInfo c in rest)
			{
				// Issuers are matched by name alone; among several certificates with the same
				// subject, the first in the list wins.
				if (c.GetSubjectName().Equals(current.GetIssuerName()))
				{
					next = c;
					break;
				}
			}
			current = next;
		}

		// certificates that are not part of the chain are dropped
		foreach (CertificateInfo c in rest)
			c.Dispose();
		return result;
	}

	/// <summary>
	/// Exportable maps straight through; Persist adds PersistKeySet only on Windows and is dropped
	/// elsewhere.
	/// </summary>
	private static X509KeyStorageFlags ToStorageFlags(KeyUsageFlags options)
	{
		X509KeyStorageFlags flags = X509KeyStorageFlags.DefaultKeySet;
		if ((options & KeyUsageFlags.Exportable) != 0)
			flags |= X509KeyStorageFlags.Exportable;
		if ((options & KeyUsageFlags.Persist) != 0 && OperatingSystem.IsWindows())
			flags |= X509KeyStorageFlags.PersistKeySet;
		return flags;
	}

	/// <summary>
	/// Loads a PKCS#12 (.pfx/.p12) file.
	/// </summary>
	public static CertificateChain LoadPfx(string path, string password, KeyUsageFlags options)
	{
		if (path == null)
			throw new ArgumentNullException("path");
		// Every certificate in the file is loaded with these key storage flags; ordering then puts
		// the first one holding a private key at the front.
		X509Certificate2Collection collection = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, password, ToStorageFlags(options));
		List<CertificateInfo> certificates = new List<CertificateInfo>();
		foreach (X509Certificate2 c in collection)
			certificates.Add(new CertificateInfo(c));
		return Order(certificates);
	}

	/// <summary>
	/// Loads a PKCS#7 (.p7b) certificate bundle, DER or PEM.
	/// </summary>
	public static CertificateChain LoadPkcs7(string path)
	{
		if (path == null)
			throw new ArgumentNullException("path");
		byte[] data = File.ReadAllBytes(path);
		// Only a file of printable ASCII is tried as PEM; binary data goes straight to the content
		// type check.
		string text = TryGetText(data);
		if (text != null && text.Contains("-----BEGIN PKCS7-----"))
		{
			// The Base64 body lies between the BEGIN and END markers; line breaks are removed
			// before decoding, and a missing END marker throws.
			int start = text.IndexOf("-----BEGIN PKCS7-----", StringComparison.Ordinal) + "-----BEGIN PKCS7-----".Length;
			int end = text.IndexOf("-----END PKCS7-----", start, StringComparison.Ordinal);
			if (end < 0)
				throw new CertificateException("Invalid PKCS#7 file.");
			data = Convert.FromBase64String(text.Substring(start, end - start).Replace("\r", "").Replace("\n", "").Trim());
		}

		// PEM and DER input both arrive here, so anything that is not PKCS#7 once decoded is
		// refused.
		if (X509Certificate2.GetCertContentType(data) != X509ContentType.Pkcs7)
			throw new CertificateException("Not a PKCS#7 file.");

		X509Certificate2Collection collection = new X509Certificate2Collection();
		collection.Import(data);
		List<CertificateInfo> certificates = new List<CertificateInfo>();
		foreach (X509Certificate2 c in collection)
			certificates.Add(new CertificateInfo(c));
		return Order(certificates);
	}

	/// <summary>
	/// Loads a certificate file: DER, or PEM with one or more certificates.
	/// </summary>
	public static CertificateChain LoadCertificates(string path)
	{
		if (path == null)
			throw new ArgumentNullException("path");
		byte[] data = File.ReadAllBytes(path);
		string text = TryGetText(data);
		List<CertificateInfo> certificates = new List<CertificateInfo>();
		// PEM text may hold several CERTIFICATE blocks, all imported; any other content is loaded
		// as a single DER certificate.
		if (text != null && text.Contains("-----BEGIN CERTIFICATE-----"))
		{
			X509Certificate2Collection collection = new X509Certificate2Collection();
			collection.ImportFromPem(text);
			foreach (X509Certificate2 c in collection)
				certificates.Add(new CertificateInfo(c));
		}
		else
		{
			certificates.Add(new CertificateInfo(X509CertificateLoader.LoadCertificate(data)));
		}
		return Order(certificates);
	}

	private static string TryGetText(byte[] data)
	{
		// Bytes 9 to 13 and 32 to 126 are allowed and anything else means binary: a file starting
		// 0x30 0x82 returns null at 0x82, which is above 126.
		for (int i = 0; i < data.Length; i++)
		{
			byte b = data[i];
			if (b < 9 || (b > 13 && b < 32) || b > 126)
				return null;
		}
		return System.Text.Encoding.ASCII.GetString(data);
	}

	#endregion

	#region Validation

	public CertificateValidationResult Validate(ExtensionFlags options)
	{
		return Validate(null, options, GetDefaultEngineMode());
	}

	public CertificateValidationResult Validate(string serverName, ExtensionFlags options)
	{
		return Validate(serverName, options, GetDefaultEngineMode());
	}

	/// <summary>
	/// Validates the chain against the system's trusted roots; with a server name the leaf must
	/// be issued for it.
	/// </summary>
	public CertificateValidationResult Validate(string serverName, ExtensionFlags options, ChainEngineMode mode)
	{
		// An empty chain is reported as incomplete without calling X509Chain.
		if (_certificates.Count == 0)
			return new CertificateValidationResult(ValidationStatus.IncompleteChain);

		ValidationStatus status = 0;
		using (X509Chain chain = new X509Chain())
		{
			X509ChainPolicy policy = chain.ChainPolicy;
			// Revocation is checked online unless the option skips it, for every certificate but
			// the root, waiting up to 15 seconds for retrieval.
			policy.RevocationMode = (options & ExtensionFlags.SkipRevocationCheck) != 0 ? X509RevocationMode.NoCheck : X509RevocationMode.Online;
			policy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
			policy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
			// Certificates after the leaf help build the path but are not trusted for being here;
			// trust still comes from the system's roots.
			for (int i = 1; i < _certificates.Count; i++)
				policy.ExtraStore.Add(_certificates[i].X509Certificate);
			// Each requested usage adds an OID the chain must be valid for; a mismatch comes back
			// as NotValidForUsage, which maps to WrongUsage.
			if ((options & ExtensionFlags.ServerAuthentication) != 0)
				policy.ApplicationPolicy.Add(new Oid(OidServerAuthentication));
			if ((options & ExtensionFlags.ClientAuthentication) != 0)
				policy.ApplicationPolicy.Add(new Oid(OidClientAuthentication));

			chain.Build(LeafCertificate.X509Certificate);
			foreach (X509ChainStatus s in chain.ChainStatus)
				status |= ToValidationStatus(s.Status);
		}

		// The hostname test runs only with a non-empty server name and adds CnNotMatch when the
		// leaf does not match.
		if (!string.IsNullOrEmpty(serverName) && !LeafCertificate.MatchesHostname(serverName))
			status |= ValidationStatus.CnNotMatch;

		// The ignore options clear bits after all checks, so they cover chain and hostname results
		// alike: a self-signed certificate checked with AllowUnknownCa loses RootNotTrusted and,
		// with nothing else set, is valid.
		if ((options & ExtensionFlags.IgnoreTimeNotValid) != 0)
			status &= ~ValidationStatus.TimeNotValid;
		if ((options & ExtensionFlags.IgnoreCnNotMatch) != 0)
			status &= ~ValidationStatus.CnNotMatch;
		if ((options & ExtensionFlags.IgnoreWrongUsage) != 0)
			status &= ~ValidationStatus.WrongUsage;
		if ((options & ExtensionFlags.AllowUnknownCa) != 0)
			status &= ~(ValidationStatus.RootNotTrusted | ValidationStatus.IncompleteChain);
		// Revoked itself is never cleared here; only the unknown and offline revocation bits are.
		if ((options & ExtensionFlags.SkipRevocationCheck) != 0)
			status &= ~(ValidationStatus.UnknownRev | ValidationStatus.OfflineRev);

		return new CertificateValidationResult(status);
	}

	/// <summary>
	/// Several X509 flags fold into one bit, and flags with no mapping add nothing: NotTimeValid
	/// plus UntrustedRoot gives TimeNotValid plus RootNotTrusted.
	/// </summary>
	private static ValidationStatus ToValidationStatus(X509ChainStatusFlags flags)
	{
		ValidationStatus status = 0;
		if ((flags & (X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested)) != 0)
			status |= ValidationStatus.TimeNotValid;
		if ((flags & X509ChainStatusFlags.Revoked) != 0)
			status |= ValidationStatus.Revoked;
		if ((flags & X509ChainStatusFlags.NotSignatureValid) != 0)
			status |= ValidationStatus.SignatureNotValid;
		if ((flags & (X509ChainStatusFlags.NotValidForUsage | X509ChainStatusFlags.InvalidBasicConstraints | X509ChainStatusFlags.CtlNotValidForUsage)) != 0)
			status |= ValidationStatus.WrongUsage;
		if ((flags & X509ChainStatusFlags.UntrustedRoot) != 0)
			status |= ValidationStatus.RootNotTrusted;
		if ((flags & X509ChainStatusFlags.PartialChain) != 0)
			status |= ValidationStatus.IncompleteChain;
		if ((flags & X509ChainStatusFlags.RevocationStatusUnknown) != 0)
			status |= ValidationStatus.UnknownRev;
		if ((flags & X509ChainStatusFlags.OfflineRevocation) != 0)
			status |= ValidationStatus.OfflineRev;
		if ((flags & (X509ChainStatusFlags.HasNotSupportedCriticalExtension | X509ChainStatusFlags.InvalidExtension | X509ChainStatusFlags.Cyclic)) != 0)
			status |= ValidationStatus.Malformed;
		if ((flags & (X509ChainStatusFlags.InvalidNameConstraints | X509ChainStatusFlags.HasNotSupportedNameConstraint | X509ChainStatusFlags.HasNotDefinedNameConstraint | X509ChainStatusFlags.HasNotPermittedNameConstraint | X509ChainStatusFlags.HasExcludedNameConstraint | X509ChainStatusFlags.InvalidPolicyConstraints | X509ChainStatusFlags.NoIssuanceChainPolicy)) != 0)
			status |= ValidationStatus.UnknownError;
		return status;
	}

	#endregion
}

/// <summary>
/// The outcome of a certificate chain validation.
/// </summary>
public class CertificateValidationResult
{
	private readonly ValidationStatus _status;

	public CertificateValidationResult(ValidationStatus status)
	{
		_status = status;
	}

	public ValidationStatus ValidationStatus { get { return _status; } }

	public ValidationStatus Status { get { return _status; } }

	/// <summary>
	/// The status as a number, e.g. for "0x00000020".
	/// </summary>
	public long ValidationStatusVector { get { return (long)_status; } }

	public long ErrorCode { get { return ValidationStatusVector; } }

	/// <summary>
	/// Any bit at all, UnknownError included, makes the result invalid.
	/// </summary>
	public bool IsValid { get { return _status == 0; } }

	public bool Ok { get { return IsValid; } }

	public override string ToString()
	{
		return IsValid ? "Valid" : _status.ToString();
	}
}
