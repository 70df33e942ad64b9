/*
 * Produces and checks the TLS 1.3 Certificate and CertificateVerify pieces of a handshake for one
 * endpoint. Outgoing chains become lists of X.509 entries, and incoming entries are parsed back
 * into a CertificateChain. Signing and verifying share the same steps: pick a scheme from the
 * certificate's key, prefix the transcript hash with the role's context bytes, and map the scheme
 * to format, hash and padding options for the certificate's own Sign or Verify. A single _disposed
 * flag guards most public members, and several virtual members only throw until a derived class
 * overrides them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;
using Rebex.Net.Tls13.CryptoServices;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using SignatureFormat = Rebex.Security.Cryptography.SignatureFormat;

/// <summary>
/// TLS 1.3 signature services.
/// </summary>
internal class TlsCertificateVerify : IHandshakeMessage, CertificateSigner2, IDisposable
{
	/// <summary>
	/// Messages for the exceptions thrown below; ErrorRequiresImplementation is used by the base
	/// versions of the members that a derived class has to supply.
	/// </summary>
	private const string ErrorSignatureUnspecified = "No signature specified.";
	private const string ErrorTranscriptHashUnspecified = "No transcript hash specified.";
	private const string ErrorNoPrivateKey = "The certificate has no associated private key.";
	private const string ErrorUnknownKeyAlgorithm = "The certificate has unknown key algorithm.";
	private const string ErrorCertificateChainNotParseable = "Cannot parse specified certificate chain.";
	private const string ErrorRequiresImplementation = "Specific implementation required.";
	private const string ErrorNoAlgorithmMatch = "Server and client have no common signature algorithm for CertificateVerify.";

	/// <summary>
	/// Dotted OIDs compared as plain strings with values read from certificates: four key-algorithm
	/// OIDs (RsaPss and Ed25519 are also matched as signature OIDs), eight signature-algorithm
	/// OIDs, then six named-curve OIDs.
	/// </summary>
	private const string OidEcPublicKey = "1.2.840.10045.2.1";
	private const string OidRsaEncryption = "1.2.840.113549.1.1.1";
	private const string OidRsaPss = "1.2.840.113549.1.1.10";
	private const string OidEd25519 = "1.3.101.112";
	private const string OidEcdsaWithSha1 = "1.2.840.10045.4.1";
	private const string OidEcdsaWithSha256 = "1.2.840.10045.4.3.2";
	private const string OidEcdsaWithSha384 = "1.2.840.10045.4.3.3";
	private const string OidEcdsaWithSha512 = "1.2.840.10045.4.3.4";
	private const string OidRsaWithSha1 = "1.2.840.113549.1.1.5";
	private const string OidRsaWithSha256 = "1.2.840.113549.1.1.11";
	private const string OidRsaWithSha384 = "1.2.840.113549.1.1.12";
	private const string OidRsaWithSha512 = "1.2.840.113549.1.1.13";
	private const string OidNistP256 = "1.2.840.10045.3.1.7";
	private const string OidNistP384 = "1.3.132.0.34";
	private const string OidNistP521 = "1.3.132.0.35";
	private const string OidBrainpoolP256r1 = "1.3.36.3.3.2.8.1.1.7";
	private const string OidBrainpoolP384r1 = "1.3.36.3.3.2.8.1.1.11";
	private const string OidBrainpoolP512r1 = "1.3.36.3.3.2.8.1.1.13";

	/// <summary>
	/// Set once by Dispose; ThrowIfDisposed reads it at the start of most public members.
	/// </summary>
	private bool _disposed;

	/// <summary>
	/// The list IsSupportedSignatureAlgorithm searches; PKCS#1 and SHA-1 schemes are absent, so the
	/// method reports false for them even though the mapping helpers below accept them.
	/// </summary>
	private static readonly SignatureScheme3[] SupportedSignatures =
	{
		SignatureScheme3.EcdsaSecp256R1Sha256,
		SignatureScheme3.EcdsaSecp384R1Sha384,
		SignatureScheme3.EcdsaSecp521R1Sha512,
		SignatureScheme3.EcdsaBrainpoolP256R1Tls13WithSha256,
		SignatureScheme3.EcdsaBrainpoolP384R1Tls13WithSha384,
		SignatureScheme3.EcdsaBrainpoolP512R1Tls13WithSha512,
		SignatureScheme3.RsaPssRsaeSha256,
		SignatureScheme3.RsaPssRsaeSha384,
		SignatureScheme3.RsaPssRsaeSha512,
		SignatureScheme3.RsaPssPssSha256,
		SignatureScheme3.RsaPssPssSha384,
		SignatureScheme3.RsaPssPssSha512,
		SignatureScheme3.Ed25519,
		SignatureScheme3.Ed448,
	};

	/// <summary>
	/// Returned for keys with the plain rsaEncryption OID, SHA-256 first; because
	/// SignTranscriptHash keeps this order when intersecting, SHA-256 wins whenever the peer allows
	/// it.
	/// </summary>
	private static readonly SignatureScheme3[] RsaPssRsaeAlgorithms =
	{
		SignatureScheme3.RsaPssRsaeSha256,
		SignatureScheme3.RsaPssRsaeSha384,
		SignatureScheme3.RsaPssRsaeSha512,
	};

	private static readonly SignatureScheme3[] RsaPssPssAlgorithms =
	{
		SignatureScheme3.RsaPssPssSha256,
		SignatureScheme3.RsaPssPssSha384,
		SignatureScheme3.RsaPssPssSha512,
	};

	/// <summary>
	/// One-element lists, one per supported curve or Ed25519, so that GetAllowedSignatureAlgorithms
	/// can return a shared array instead of allocating; callers must not write into them.
	/// </summary>
	private static readonly SignatureScheme3[] EcdsaSecp256R1Algorithms = { SignatureScheme3.EcdsaSecp256R1Sha256 };
	private static readonly SignatureScheme3[] EcdsaSecp384R1Algorithms = { SignatureScheme3.EcdsaSecp384R1Sha384 };
	private static readonly SignatureScheme3[] EcdsaSecp521R1Algorithms = { SignatureScheme3.EcdsaSecp521R1Sha512 };
	private static readonly SignatureScheme3[] BrainpoolP256R1Algorithms = { SignatureScheme3.EcdsaBrainpoolP256R1Tls13WithSha256 };
	private static readonly SignatureScheme3[] BrainpoolP384R1Algorithms = { SignatureScheme3.EcdsaBrainpoolP384R1Tls13WithSha384 };
	private static readonly SignatureScheme3[] BrainpoolP512R1Algorithms = { SignatureScheme3.EcdsaBrainpoolP512R1Tls13WithSha512 };
	private static readonly SignatureScheme3[] Ed25519Algorithms = { SignatureScheme3.Ed25519 };

	/// <summary>
	/// Holds a single element left at the enum's default value; GetAllowedSignatureAlgorithms
	/// returns it for unrecognized EC curves and, when only verifying, for RSA-PSS and unknown
	/// keys.
	/// </summary>
	public static readonly SignatureScheme3[] RsaAlgorithms = new SignatureScheme3[1];

	/// <summary>
	/// TLS 1.3 CertificateVerify prefix: 64 space bytes, the context text and a zero byte, 98 bytes
	/// in all; the server and client texts differ, so a signature made for one role does not verify
	/// as the other.
	/// </summary>
	private static readonly byte[] CertificateVerifyContextServer =
		Encoding.ASCII.GetBytes(new string(' ', 64) + "TLS 1.3, server CertificateVerify\0");

	private static readonly byte[] CertificateVerifyContextClient =
		Encoding.ASCII.GetBytes(new string(' ', 64) + "TLS 1.3, client CertificateVerify\0");

	/// <summary>
	/// Builds a Certificate message containing a <see cref="CertificateEntry"/> list with the specified certificate chain.
	/// </summary>
	/// <param name="chain">The certificate chain to send.</param>
	/// <param name="chainMode">Specifies what certificates to add.</param>
	/// <param name="role">The communication's endpoint role.</param>
	/// <param name="certificateRequestContext">The certificate request context; must be empty for the server.</param>
	public virtual CertificateMessage2 BuildCertificateMessage(
		CertificateChain chain,
		CertificateChainMode chainMode,
		EndPointRole role,
		ByteSegment<byte> certificateRequestContext)
	{
		// Only the role decides which request-context check applies; the chain itself is checked
		// by BuildCertificateChain.
		ThrowIfDisposed();

		switch (role)
		{
			case EndPointRole.Client:
				break;

			case EndPointRole.Server:
				// A server sends its Certificate with an empty request context, so a non-empty one
				// is rejected before any entries are built.
				if (!certificateRequestContext.IsEmpty)
					throw new ArgumentException(nameof(certificateRequestContext));
				break;

			// Any enum value other than Client or Server lands here.
			default:
				throw new ArgumentOutOfRangeException(nameof(role));
		}

		var entryList = BuildCertificateChain(chain, chainMode);

		// The message gets a Copy() of the entry list, not the list BuildCertificateChain
		// returned.
		return new CertificateMessage2(certificateRequestContext, entryList.Copy());
	}

	/// <summary>
	/// Builds a single-chain certificate entry list.
	/// </summary>
	/// <param name="chain">Certificate chain to send.</param>
	/// <param name="chainMode">Specifies what certificates to add (whether they are leaf/all/...).</param>
	/// <returns>The certificate entry list.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="chain"/> equals <see langword="null"/>.</exception>
	public virtual ByteSegment<CertificateEntry> BuildCertificateChain(
		CertificateChain chain,
		CertificateChainMode chainMode)
	{
		ThrowIfDisposed();

		if (chain == null)
			throw new ArgumentNullException(nameof(chain));

		// A chain without a leaf cannot be sent in any mode, so this is checked before the mode is
		// looked at.
		if (chain.Leaf == null)
			throw new Tls13SemanticException("Chain doesn't contain Leaf certificate.");

		// How many certificates to take from index 0 upward. With ExcludeRoot, a 3-certificate
		// chain that has a Root gives 2, a chain without a Root gives all of them, and a lone root
		// gives Math.Max(1, 0) = 1. RequireRoot throws when there is no Root.
		var maxChain = chainMode switch
		{
			CertificateChainMode.ExcludeRoot => chain.Root == null ? chain.Count : Math.Max(1, chain.Count - 1),
			CertificateChainMode.LeafOnly => 1,
			CertificateChainMode.AllCertificates => chain.Count,
			CertificateChainMode.RequireRoot =>
				chain.Root == null
					? throw new Tls13SemanticException("Chain doesn't contain Root certificate.")
					: chain.Count,
			_ => throw new ArgumentOutOfRangeException(nameof(chainMode)),
		};
		var array = new CertificateEntry[maxChain];
		// Entries are added through a set created over the array, in chain index order; the array
		// itself is what the method returns.
		var entries = CollectionFactory.CreateSetFrom<CertificateEntry>(array);
		for (int i = 0; i < maxChain; i++)
		{
			entries.Add(CreateCertificateEntry(chain[i]));
		}

		return array;
	}

	/// <summary>
	/// Builds a certificate entry list of all certificates in the chain.
	/// </summary>
	/// <param name="chain">Certificate chain to send.</param>
	public virtual ByteSegment<CertificateEntry> BuildCertificateChain(CertificateChain chain)
	{
		// Sends every certificate in the chain, root included if there is one.
		return BuildCertificateChain(chain, CertificateChainMode.AllCertificates);
	}

	/// <summary>
	/// Computes a signature of the transcript hash using the specified certificate.
	/// </summary>
	/// <param name="cert">The certificate.</param>
	/// <param name="allowedSignatureAlgorithms">Signature algorithms allowed by the peer.</param>
	/// <param name="transcriptHash">Hash to sign.</param>
	/// <param name="role">The communication's endpoint role.</param>
	/// <returns>The signature and the algorithm used.</returns>
	public virtual TranscriptHashSignatureAlgorithmPair SignTranscriptHash(
		CertificateInfo cert,
		IEnumerable<SignatureScheme3> allowedSignatureAlgorithms,
		ByteSegment<byte> transcriptHash,
		EndPointRole role)
	{
		ThrowIfDisposed();

		if (cert == null)
			throw new ArgumentNullException(nameof(cert));

		// An empty hash is rejected before the private-key check, so it surfaces as a semantic
		// error even when the certificate has no private key.
		if (transcriptHash.IsEmpty)
			throw new Tls13SemanticException(ErrorTranscriptHashUnspecified);

		if (!cert.HasPrivateKey())
			throw new Tls13SemanticException(ErrorNoPrivateKey);

		// Ensure both self and remote computer supports the certificate's signature algorithm.
		var signatureAlgorithm =
			GetAllowedSignatureAlgorithms(cert, true).Intersect(allowedSignatureAlgorithms).FirstOrDefault();
		// FirstOrDefault gives the enum default when nothing matched, so that value stands for no
		// common scheme.
		if (signatureAlgorithm == default)
			throw new Tls13SemanticException(ErrorNoAlgorithmMatch);

		byte[] context;
		// The signer uses its own role's context, and the peer checks it with the same text.
		switch (role)
		{
			case EndPointRole.Client:
				context = CertificateVerifyContextClient;
				break;

			case EndPointRole.Server:
				context = CertificateVerifyContextServer;
				break;

			default: // Compiler require "default" case
				throw new ArgumentOutOfRangeException(nameof(role));
		}

		// Signed data is context followed by hash; with a 32-byte SHA-256 transcript hash this is
		// 98 + 32 = 130 bytes. The two copies fill disjoint ranges, so their order does not
		// matter.
		var tsHash = new byte[context.Length + transcriptHash.Length];
		Buffer.BlockCopy(transcriptHash.Array, transcriptHash.Offset, tsHash, context.Length, transcriptHash.Length);
		Buffer.BlockCopy(context, 0, tsHash, 0, context.Length);

		// All three options come from the chosen scheme; a scheme outside the mapping switches
		// throws here rather than producing a signature.
		var spec = new SignatureOptions
		{
			Format = ToSignatureFormat(signatureAlgorithm),
			HashAlgorithm = ToHashingAlgorithmId(signatureAlgorithm),
			PaddingScheme = ToPaddingScheme(signatureAlgorithm),
		};

		return new TranscriptHashSignatureAlgorithmPair(cert.Sign(tsHash, spec), signatureAlgorithm);
	}

	/// <summary>
	/// Builds a certificate chain from a list of <see cref="CertificateEntry"/> objects.
	/// </summary>
	/// <param name="certificateEntries">Certificate entry list to process.</param>
	/// <returns>The certificate chain, or none if the list is empty or a certificate cannot be loaded.</returns>
	/// <exception cref="Tls13SyntaxException">Parsing certificates failed.</exception>
	public virtual Optional<CertificateChain> ParseCertificateEntries(ByteSegment<CertificateEntry> certificateEntries)
	{
		ThrowIfDisposed();

		// An empty list means the peer sent no certificate, which is reported as None rather than
		// as an error.
		if (certificateEntries.IsEmpty)
			return Optional<CertificateChain>.None;

		var chain = new CertificateChain();
		foreach (CertificateEntry certEntry in certificateEntries)
		{
			// Only X.509 entries are accepted. Raw public keys raise a handshake exception
			// carrying a fatal unsupported_certificate alert, and any other type raises
			// ArgumentOutOfRangeException.
			if (certEntry.Type != CertificateType.X509)
			{
				if (certEntry.Type == CertificateType.RawPublicKey)
				{
					throw CreateTls13NotSupportedException("Raw public key format is not supported.",
						AlertDescription.UnsupportedCertificate);
				}

				throw new ArgumentOutOfRangeException($"{nameof(CertificateEntry)}.{nameof(CertificateEntry.Type)}");
			}

			try
			{
				// Entries are appended in received order, so index 0 of the chain is the first
				// entry sent.
				chain.Add(new CertificateInfo(certEntry.CertificateData.ToArray()));
			}
			catch (CertificateException)
			{
				return Optional<CertificateChain>.None;
			}
			catch (Exception e)
			{
				throw new Tls13SyntaxException(ErrorCertificateChainNotParseable, e);
			}
		}

		return chain;
	}

	/// <summary>
	/// Verifies whether a signature in CertificateVerify is valid.
	/// </summary>
	/// <param name="cert">The peer's certificate.</param>
	/// <param name="signature">The received signature.</param>
	/// <param name="signatureAlgorithm">The signature algorithm to use.</param>
	/// <param name="transcriptHash">The transcript hash over transmission.</param>
	/// <param name="role">The communication's endpoint role.</param>
	/// <returns>Validity of the signature.</returns>
	public virtual bool VerifyTranscriptHash(
		CertificateInfo cert,
		ByteSegment<byte> signature,
		SignatureScheme3 signatureAlgorithm,
		ByteSegment<byte> transcriptHash,
		EndPointRole role)
	{
		ThrowIfDisposed();

		if (cert == null)
			throw new ArgumentNullException(nameof(cert));

		if (signature.IsEmpty)
			throw new Tls13SemanticException(ErrorSignatureUnspecified);

		if (transcriptHash.IsEmpty)
			throw new Tls13SemanticException(ErrorTranscriptHashUnspecified);

		// Verify the remote supports the certificate's algorithm.
		var matchedAlgorithm = GetAllowedSignatureAlgorithms(cert, false).Any(x => x == signatureAlgorithm);
		if (!matchedAlgorithm)
			return false;

		byte[] context;
		// The roles are crossed: a client checks the server's signature and a server checks the
		// client's, so each uses the peer's context text.
		switch (role)
		{
			case EndPointRole.Client:
				context = CertificateVerifyContextServer;
				break;

			case EndPointRole.Server:
				context = CertificateVerifyContextClient;
				break;

			default: // Compiler require "default" case
				throw new ArgumentOutOfRangeException(nameof(role));
		}

		// Rebuilds exactly the bytes SignTranscriptHash signs, context first and then the hash.
		var tsHash = new byte[context.Length + transcriptHash.Length];
		Buffer.BlockCopy(transcriptHash.Array, transcriptHash.Offset, tsHash, context.Length, transcriptHash.Length);
		Buffer.BlockCopy(context, 0, tsHash, 0, context.Length);

		var spec = new SignatureOptions
		{
			Format = ToSignatureFormat(signatureAlgorithm),
			HashAlgorithm = ToHashingAlgorithmId(signatureAlgorithm),
			PaddingScheme = ToPaddingScheme(signatureAlgorithm),
		};

		// The signature is copied out of its segment because Verify takes a whole array.
		return cert.Verify(tsHash, signature.ToArray(), spec);
	}

	/// <summary>
	/// Base version throws InvalidOperationException after the disposal check; a derived class
	/// supplies the behaviour.
	/// </summary>
	public virtual Optional<CertificateChain> ParseCertificateList(ByteSegment<DistinguishedName> certificateAuthorities)
	{
		ThrowIfDisposed();
		throw new InvalidOperationException(ErrorRequiresImplementation);
	}

	/// <param name="certificateChains">Certificate chains to choose from.</param>
	/// <param name="allowedCertificateSignatures">Signature algorithms allowed by the peer.</param>
	/// <param name="localAllowedCertificateSignatures">Signature algorithms used by self.</param>
	public virtual Optional<CertificateChain> BuildChainFromCertificates(
		ByteSegment<CertificateChain> certificateChains,
		ByteSegment<SignatureScheme3> allowedCertificateSignatures,
		ByteSegment<SignatureScheme3> localAllowedCertificateSignatures)
	{
		// Throws InvalidOperationException unless a derived class overrides it.
		ThrowIfDisposed();
		throw new InvalidOperationException(ErrorRequiresImplementation);
	}

	/// <summary>
	/// Validates the server's certificate chain.
	/// </summary>
	/// <param name="certificateChain">Certificate chain to validate.</param>
	/// <param name="serverName">Server name requested by the user.</param>
	/// <returns>The chain validation acceptance state.</returns>
	public virtual TlsCertificateAcceptance ValidateServerCertificate(CertificateChain certificateChain, ServerName2 serverName)
	{
		// No validation happens in the base version; it throws InvalidOperationException after the
		// disposal check.
		ThrowIfDisposed();
		throw new InvalidOperationException(ErrorRequiresImplementation);
	}

	public virtual ByteSegment<DistinguishedName> GetCertificateRequestExtensions(ServerName2 serverName)
	{
		// Throws InvalidOperationException unless overridden.
		ThrowIfDisposed();
		throw new InvalidOperationException(ErrorRequiresImplementation);
	}

	public virtual bool IsSupportedSignatureAlgorithm(SignatureScheme3 signatureAlgorithm)
	{
		// Plain membership test in SupportedSignatures; it does not call ThrowIfDisposed, so it
		// still answers after disposal.
		return SupportedSignatures.Any(e => e == signatureAlgorithm);
	}

	public virtual bool HasSignatureAlgorithm(CertificateChain chain, SignatureScheme3 signatureAlgorithm)
	{
		// Looks at the leaf's key only and requests signing algorithms, so a leaf with an RSA-PSS
		// or unknown key throws instead of returning false. A null chain throws
		// NullReferenceException.
		return GetAllowedSignatureAlgorithms(chain.Leaf, true).Any(e => e == signatureAlgorithm);
	}

	public void Dispose()
	{
		// A second call returns here, so the Dispose(bool) override runs at most once.
		if (_disposed)
			return;

		Dispose(true);
		_disposed = true;
	}

	/// <summary>
	/// Override point for derived classes; this base version holds nothing to release.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
	}

	protected void ThrowIfDisposed()
	{
		// Guard called at the start of most public members; after Dispose they throw through
		// ExceptionHelper2.
		if (_disposed)
			ExceptionHelper2.ThrowDisposed(GetType());
	}

	private static SignatureFormat ToSignatureFormat(SignatureScheme3 algorithm)
	{
		// Maps a scheme to the signature encoding passed to Sign and Verify; Ed25519 alone gets
		// Raw, and Ed448 and unlisted values throw.
		switch (algorithm)
		{
			case SignatureScheme3.RsaPkcs1Sha256:
			case SignatureScheme3.RsaPkcs1Sha384:
			case SignatureScheme3.RsaPkcs1Sha512:
			case SignatureScheme3.RsaPkcs1Sha1:
			case SignatureScheme3.EcdsaSecp256R1Sha256:
			case SignatureScheme3.EcdsaSecp384R1Sha384:
			case SignatureScheme3.EcdsaSecp521R1Sha512:
			case SignatureScheme3.EcdsaSha1:
			// TLS1.3 naming
			case SignatureScheme3.EcdsaBrainpoolP256R1Tls13WithSha256:
			case SignatureScheme3.EcdsaBrainpoolP384R1Tls13WithSha384:
			case SignatureScheme3.EcdsaBrainpoolP512R1Tls13WithSha512:
				return SignatureFormat.Pkcs;
			case SignatureScheme3.RsaPssRsaeSha256:
			case SignatureScheme3.RsaPssRsaeSha384:
			case SignatureScheme3.RsaPssPssSha256:
			case SignatureScheme3.RsaPssPssSha384:
			case SignatureScheme3.RsaPssRsaeSha512:
			case SignatureScheme3.RsaPssPssSha512:
				return SignatureFormat.Pkcs;

			case SignatureScheme3.Ed25519:
				return SignatureFormat.Raw;

			case SignatureScheme3.Ed448:
				throw CreateTls13NotSupportedException("ED448 algorithm is not supported.");

			default:
				throw new ArgumentOutOfRangeException(nameof(algorithm));
		}
	}

	private static SignaturePaddingScheme ToPaddingScheme(SignatureScheme3 algorithm)
	{
		// ECDSA and Ed25519 schemes get the Default padding; the RSA schemes listed here map to
		// Pss. Ed448 and unlisted values throw.
		switch (algorithm)
		{
			case SignatureScheme3.EcdsaSecp256R1Sha256:
			case SignatureScheme3.EcdsaSecp384R1Sha384:
			case SignatureScheme3.EcdsaSecp521R1Sha512:
			case SignatureScheme3.EcdsaSha1:
			// TLS1.3 naming
			case SignatureScheme3.EcdsaBrainpoolP256R1Tls13WithSha256:
			case SignatureScheme3.EcdsaBrainpoolP384R1Tls13WithSha384:
			case SignatureScheme3.EcdsaBrainpoolP512R1Tls13WithSha512:
				return SignaturePaddingScheme.Default;

			case SignatureScheme3.RsaPkcs1Sha256:
			case SignatureScheme3.RsaPkcs1Sha384:
			case SignatureScheme3.RsaPkcs1Sha512:
			case SignatureScheme3.RsaPkcs1Sha1:
			case SignatureScheme3.RsaPssRsaeSha256:
			case SignatureScheme3.RsaPssRsaeSha384:
			case SignatureScheme3.RsaPssPssSha256:
			case SignatureScheme3.RsaPssPssSha384:
			case SignatureScheme3.RsaPssRsaeSha512:
			case SignatureScheme3.RsaPssPssSha512:
				return SignaturePaddingScheme.Pss;

			case SignatureScheme3.Ed25519:
				return SignaturePaddingScheme.Default;

			case SignatureScheme3.Ed448:
				throw CreateTls13NotSupportedException("ED448 algorithm is not supported.");

			default:
				throw new ArgumentOutOfRangeException(nameof(algorithm));
		}
	}

	private static HashingAlgorithmId ToHashingAlgorithmId(SignatureScheme3 algorithm)
	{
		// Maps each scheme to its digest, where the scheme name fixes it; Ed25519 is mapped to
		// SHA-512, and Ed448 or unlisted values throw.
		switch (algorithm)
		{
			case SignatureScheme3.RsaPkcs1Sha256:
			case SignatureScheme3.RsaPssRsaeSha256:
			case SignatureScheme3.RsaPssPssSha256:
			case SignatureScheme3.EcdsaSecp256R1Sha256:
			case SignatureScheme3.EcdsaBrainpoolP256R1Tls13WithSha256:
				return HashingAlgorithmId.SHA256;

			case SignatureScheme3.RsaPkcs1Sha1:
			case SignatureScheme3.EcdsaSha1:
				return HashingAlgorithmId.SHA1;

			case SignatureScheme3.RsaPkcs1Sha384:
			case SignatureScheme3.RsaPssRsaeSha384:
			case SignatureScheme3.RsaPssPssSha384:
			case SignatureScheme3.EcdsaSecp384R1Sha384:
			case SignatureScheme3.EcdsaBrainpoolP384R1Tls13WithSha384:
				return HashingAlgorithmId.SHA384;

			case SignatureScheme3.RsaPkcs1Sha512:
			case SignatureScheme3.RsaPssRsaeSha512:
			case SignatureScheme3.RsaPssPssSha512:
			case SignatureScheme3.EcdsaBrainpoolP512R1Tls13WithSha512:
			case SignatureScheme3.EcdsaSecp521R1Sha512:
				return HashingAlgorithmId.SHA512;

			case SignatureScheme3.Ed25519:
				return HashingAlgorithmId.SHA512;

			case SignatureScheme3.Ed448:
				throw CreateTls13NotSupportedException("ED448 algorithm is not supported.");

			default:
				throw new ArgumentOutOfRangeException(nameof(algorithm));
		}
	}

	private static CertificateEntry CreateCertificateEntry(CertificateInfo cert)
	{
		// Each entry carries only the raw DER bytes of the certificate, with empty extensions and
		// an empty key segment.
		return new CertificateEntry(
			CertificateType.X509,
			ByteSegment<byte>.Empty,
			cert.GetRawCertData(),
			ExtensionCollection.Empty);
	}

	/// <summary>
	/// Handshake failures with no specific alert send a fatal handshake_failure.
	/// </summary>
	private static Tls13HandshakeException CreateTls13NotSupportedException(string message)
		=> CreateTls13NotSupportedException(message, AlertDescription.HandshakeFailure);

	private static Tls13HandshakeException CreateTls13NotSupportedException(string message,
		AlertDescription alert)
		=> new Tls13HandshakeException(message, new Alert(AlertLevel2.Fatal, alert));

	private static string GetKeyAlgorithmOid(CertificateInfo cert)
		=> cert.GetKeyAlgorithmIdentifier().Oid.Value;

	/// <summary>
	/// Both curve helpers pass the identifier to Algorithms.GetCurveOid;
	/// GetCertificateSignatureAlgorithm treats a null result as no curve found.
	/// </summary>
	private static string GetKeyCurveOid(CertificateInfo cert)
		=> Algorithms.GetCurveOid(cert.GetKeyAlgorithmIdentifier());

	private static string GetSignatureAlgorithmOid(CertificateInfo cert)
		=> cert.GetSignatureAlgorithmIdentifier().Oid.Value;

	private static string GetSignatureCurveOid(CertificateInfo cert)
		=> Algorithms.GetCurveOid(cert.GetSignatureAlgorithmIdentifier());

	/// <summary>
	/// Gets the signature algorithms allowed for this certificate's key.
	/// </summary>
	/// <param name="cert">Certificate requiring a signature algorithm.</param>
	/// <param name="isAlgorithmForSigning">Whether the algorithm is to be used for signing (creating) signatures.</param>
	protected static SignatureScheme3[] GetAllowedSignatureAlgorithms(CertificateInfo cert, bool isAlgorithmForSigning)
	{
		// The key's algorithm OID decides the scheme family; for EC keys the curve OID then picks
		// the single matching scheme.
		string certKeyOid = GetKeyAlgorithmOid(cert);

		switch (certKeyOid)
		{
			case OidEcPublicKey:
			{
				switch (GetKeyCurveOid(cert))
				{
					case OidNistP256:
						return EcdsaSecp256R1Algorithms;
					case OidNistP384:
						return EcdsaSecp384R1Algorithms;
					case OidNistP521:
						return EcdsaSecp521R1Algorithms;
					case OidBrainpoolP256r1:
						return BrainpoolP256R1Algorithms;
					case OidBrainpoolP384r1:
						return BrainpoolP384R1Algorithms;
					case OidBrainpoolP512r1:
						return BrainpoolP512R1Algorithms;
					// An unrecognized curve returns RsaAlgorithms for signing and verifying alike,
					// without throwing.
					default:
						return RsaAlgorithms;
				}
			}

			case OidRsaEncryption:
				return RsaPssRsaeAlgorithms;

			case OidRsaPss:
			{
				// RSA-PSS keys cannot sign here, so signing throws with a fatal handshake_failure
				// alert, while verification falls back to RsaAlgorithms.
				if (isAlgorithmForSigning)
					throw CreateTls13NotSupportedException("Certificate has RSASSA-PSS key, which is not supported yet.");
				else
					return RsaAlgorithms;
			}

			case OidEd25519:
				return Ed25519Algorithms;

			default:
			{
				// Unknown key types follow the same split: an exception when signing,
				// RsaAlgorithms when verifying.
				if (isAlgorithmForSigning)
					throw CreateTls13NotSupportedException(ErrorUnknownKeyAlgorithm);
				else
					return RsaAlgorithms;
			}
		}
	}

	/// <summary>
	/// Determines the signature algorithm the certificate at the given index was signed with.
	/// </summary>
	/// <param name="chain">Certificate chain containing the certificate and its issuers.</param>
	/// <param name="certIdx">Index of the certificate which is currently being processed.</param>
	public static SignatureScheme3 GetCertificateSignatureAlgorithm(CertificateChain chain, int certIdx)
	{
		// The issuer is taken to be the next certificate in the chain, or the certificate itself
		// when it is self-signed. The last non-self-signed certificate has no issuer, so
		// signingCert stays null.
		CertificateInfo current = chain[certIdx];

		CertificateInfo signingCert;
		if (current.SelfSigned)
			signingCert = current;
		else if (certIdx + 1 < chain.Count)
			signingCert = chain[certIdx + 1];
		else
			signingCert = null;

		string sigAlgOid = GetSignatureAlgorithmOid(current);
		// With no signature OID there is nothing to map, so None is returned before the issuer is
		// looked at.
		if (sigAlgOid is null)
			return SignatureScheme3.None;

		switch (sigAlgOid)
		{
			case OidEd25519:
				return SignatureScheme3.Ed25519;

			case OidEcdsaWithSha1:
				return SignatureScheme3.EcdsaSha1;

			// According to the RSA Technical Note v2.2 sect. 3.1
			case OidRsaWithSha1:
				return SignatureScheme3.RsaPkcs1Sha1;
			case OidRsaWithSha256:
				return SignatureScheme3.RsaPkcs1Sha256;
			case OidRsaWithSha384:
				return SignatureScheme3.RsaPkcs1Sha384;
			case OidRsaWithSha512:
				return SignatureScheme3.RsaPkcs1Sha512;

			case OidEcdsaWithSha256:
			case OidEcdsaWithSha384:
			case OidEcdsaWithSha512:
			{
				// The ECDSA signature OIDs name only the hash, so the curve comes from the
				// signature identifier if present, otherwise from the issuer's key. With
				// OidEcdsaWithSha384 and a P-256 issuer key the result is EcdsaSecp256R1Sha256,
				// because the curve alone decides. With no curve from either source the result is
				// None.
				string curveOid = GetSignatureCurveOid(current);
				if (curveOid is null && signingCert is not null)
					curveOid = GetKeyCurveOid(signingCert);

				return curveOid switch
				{
					OidNistP256 => SignatureScheme3.EcdsaSecp256R1Sha256,
					OidNistP384 => SignatureScheme3.EcdsaSecp384R1Sha384,
					OidNistP521 => SignatureScheme3.EcdsaSecp521R1Sha512,
					OidBrainpoolP256r1 => SignatureScheme3.EcdsaBrainpoolP256R1Tls13WithSha256,
					OidBrainpoolP384r1 => SignatureScheme3.EcdsaBrainpoolP384R1Tls13WithSha384,
					OidBrainpoolP512r1 => SignatureScheme3.EcdsaBrainpoolP512R1Tls13WithSha512,
					_ => SignatureScheme3.None,
				};
			}

			case OidRsaPss:
			{
				// An RSA-PSS signature counts as PSS-PSS only when the issuer's own key has the
				// RSA-PSS OID; a missing issuer or an rsaEncryption key gives the RSAE variants.
				// In both cases the hash must be SHA-256, SHA-384 or SHA-512, otherwise None.
				bool signedByPssKey = signingCert is not null && GetKeyAlgorithmOid(signingCert) == OidRsaPss;
				SignatureHashAlgorithm sigHashAlgorithm = current.GetSignatureHashAlgorithm();

				if (signedByPssKey)
				{
					return sigHashAlgorithm switch
					{
						SignatureHashAlgorithm.SHA256 => SignatureScheme3.RsaPssPssSha256,
						SignatureHashAlgorithm.SHA384 => SignatureScheme3.RsaPssPssSha384,
						SignatureHashAlgorithm.SHA512 => SignatureScheme3.RsaPssPssSha512,
						_ => SignatureScheme3.None,
					};
				}

				return sigHashAlgorithm switch
				{
					SignatureHashAlgorithm.SHA256 => SignatureScheme3.RsaPssRsaeSha256,
					SignatureHashAlgorithm.SHA384 => SignatureScheme3.RsaPssRsaeSha384,
					SignatureHashAlgorithm.SHA512 => SignatureScheme3.RsaPssRsaeSha512,
					_ => SignatureScheme3.None,
				};
			}

			// Signature OIDs not listed above yield None instead of throwing.
			default:
				return SignatureScheme3.None;
		}
	}

	protected static bool IsSha1Algorithm(SignatureScheme3 algorithm)
	{
		// True only for the two SHA-1 schemes; every other value, None included, returns false.
		switch (algorithm)
		{
			case SignatureScheme3.RsaPkcs1Sha1:
			case SignatureScheme3.EcdsaSha1:
				return true;

			default:
				return false;
		}
	}
}
