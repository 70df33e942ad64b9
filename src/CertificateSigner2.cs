/*
 * Declares the certificate operations one TLS 1.3 handshake needs on either end: building and
 * parsing Certificate entries, choosing a local chain, signing and checking the transcript hash,
 * and checking the peer's chain. The EndPointRole argument tells signing and verifying which side
 * is acting, and the Optional results let parsing and chain selection report that nothing fits.
 */
using System;
using System.Collections.Generic;

using Rebex.Net;
using Rebex.Net.Tls13.CryptoServices;
using Rebex.Security.Certificates;

/// <summary>
/// Certificate services of the TLS 1.3 handshake: selects the local certificate, builds the
/// Certificate entries, signs and verifies CertificateVerify and validates the peer's chain.
/// </summary>
internal interface CertificateSigner2 : IDisposable
{
	ByteSegment<CertificateEntry> BuildCertificateChain(CertificateChain chain);

	TranscriptHashSignatureAlgorithmPair SignTranscriptHash(CertificateInfo cert, IEnumerable<SignatureScheme3> allowedSignatureAlgorithms, ByteSegment<byte> transcriptHash, EndPointRole role);

	Optional<CertificateChain> ParseCertificateEntries(ByteSegment<CertificateEntry> certificateEntries);

	bool VerifyTranscriptHash(CertificateInfo cert, ByteSegment<byte> signature, SignatureScheme3 signatureAlgorithm, ByteSegment<byte> transcriptHash, EndPointRole role);

	Optional<CertificateChain> ParseCertificateList(ByteSegment<DistinguishedName> certificateAuthorities);

	/// <summary>
	/// Takes the peer's allowed signature schemes and the local ones, so a chain can be checked
	/// against both lists.
	/// </summary>
	Optional<CertificateChain> BuildChainFromCertificates(ByteSegment<CertificateChain> certificateChains, ByteSegment<SignatureScheme3> allowedCertificateSignatures, ByteSegment<SignatureScheme3> localAllowedCertificateSignatures);

	TlsCertificateAcceptance ValidateServerCertificate(CertificateChain certificateChain, ServerName2 serverName);

	bool IsSupportedSignatureAlgorithm(SignatureScheme3 signatureAlgorithm);

	bool HasSignatureAlgorithm(CertificateChain chain, SignatureScheme3 signatureAlgorithm);
}
