/*
 * Models an OCSP response as a status plus optional response bytes. It is built either from a
 * signer and single responses, or by copying encoded bytes into an Asn1Encoder that calls back
 * into the IAsn1Node methods. Decoding creates the status and response-bytes nodes by tag, and
 * Finish turns the decoded enumeration into the public status. ValidateSignature then chooses
 * whose signature must cover the basic response: the first embedded certificate when it passes
 * every delegate check, otherwise the issuer.
 */
using Rebex;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

internal class OcspResponse : IAsn1Node
{
	private OcspResponseStatus m_onlineRevocationSourcesStatus;
	private Asn1Enumerated m_responseStatus;
	private ResponseBytes m_responseBytes;

	public OcspResponseStatus Status
	{
		get { return m_onlineRevocationSourcesStatus; }
	}

	public OcspResponseStatus OcspStatus
	{
		get { return m_onlineRevocationSourcesStatus; }
	}

	internal BasicOcspResponse BasicResponse
	{
		get
		{
			if (m_responseBytes == null)
				return null;

			return m_responseBytes.Response;
		}
	}

	internal ResponderIdentifier ResponderId
	{
		get
		{
			if (BasicResponse == null)
				return null;

			return BasicResponse.ResponderId;
		}
	}

	internal OcspResponse()
	{
	}

	internal OcspResponse(OcspResponseStatus onlineRevocationSourcesStatus, BasicOcspResponse response)
	{
		// A successful response must carry a basic response, while other statuses may have one or
		// not. The encoded status node is created here, so Save has a value to write.
		if (onlineRevocationSourcesStatus == OcspResponseStatus.Success && response == null)
			throw new ArgumentException("OcspResponse cannot be null if OcspResponseStatus.Success was specified.", "response");

		m_onlineRevocationSourcesStatus = onlineRevocationSourcesStatus;
		m_responseStatus = new Asn1Enumerated((int)onlineRevocationSourcesStatus);

		if (response != null)
			m_responseBytes = new ResponseBytes(response);
	}

	internal OcspResponse(OcspResponseStatus onlineRevocationSourcesStatus)
	{
		m_onlineRevocationSourcesStatus = onlineRevocationSourcesStatus;
	}

	public OcspResponse(
		OcspResponseStatus onlineRevocationSourcesStatus,
		CertificateInfo signer,
		DateTime responseTime,
		OcspSingleResponses responses,
		params OcspExtension[] extensions)
		: this(onlineRevocationSourcesStatus,
			  CreateBasicResponse(
					signer,
					responseTime,
					responses,
					extensions)
		)
	{
	}

	private static BasicOcspResponse CreateBasicResponse(
		CertificateInfo signer,
		DateTime responseTime,
		OcspSingleResponses responses,
		OcspExtension[] extensions)
	{
		// The signer certificate signs through a SHA-1 SignatureProvider and also supplies its
		// subject name to the basic response.
		return new BasicOcspResponse(
			new SignatureProvider(signer, SignatureHashAlgorithm.SHA1),
			signer.GetSubjectName(),
			responseTime,
			responses,
			extensions);
	}

	void IAsn1Node.Begin(Asn1Type type, bool isConstructed, int length)
	{
		Asn1Encoder.IsBegin(Asn1Type.Sequence, type, isConstructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		switch (tag)
		{
			case 0:
				m_responseStatus = new Asn1Enumerated();
				return m_responseStatus;

			case 65536:
				m_responseBytes = new ResponseBytes();
				return new NodeAdapter(m_responseBytes, 0);

			default:
				return null;
		}
	}

	void IAsn1Node.Finish()
	{
		if (m_responseStatus == null)
			throw new CryptographicException("OcspResponseStatus not found in OcspResponse.");

		m_onlineRevocationSourcesStatus = (OcspResponseStatus)m_responseStatus.Value.GetValueOrDefault(-1);

		// A missing decoded value becomes -1 instead of throwing, and response bytes are demanded
		// only when the status is Success.
		if (m_onlineRevocationSourcesStatus != OcspResponseStatus.Success)
			return;

		if (m_responseBytes == null)
			throw new CryptographicException("ResponseBytes not found in OcspResponse.");
	}

	void IAsn1Node.GrowNode(byte[] chunk, int offset, int length)
	{
		// ignore
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		if (m_responseBytes == null)
		{
			writer.Add(m_responseStatus);
			return;
		}

		writer.Add(m_responseStatus, new NodeAdapter(m_responseBytes, 0));
	}

	public byte[] Encode()
	{
		return Asn1Writer.GetBytes(this);
	}

	internal static OcspResponse Load(Stream response, IScopedLogger logger = null)
	{
		return Parse(response, logger);
	}

	internal static OcspResponse Parse(Stream response, IScopedLogger logger = null)
	{
		try
		{
			var ocspResponse = new OcspResponse();
			// The whole stream is copied into the decoder inside a using block. A
			// CryptographicException from this, such as those Finish throws, is logged when a
			// logger is given and yields null; other exception types propagate.
			using (var decoder = new Asn1Encoder(ocspResponse))
				response.CopyTo(decoder);

			return ocspResponse;
		}
		catch (CryptographicException ex)
		{
			if (logger != null) LogWriter.Write(logger, LogLevel.Error, "OCSP", "Unable to parse OCSP response: {0}", ex);
			return null;
		}
	}

	internal ValidationStatus ValidateSignature(CertificateInfo issuer, DateTime? validateAt, bool checkEffectiveDate, IScopedLogger logger)
	{
		if (logger == null)
			logger = LogWriter2.Empty;

		// A signature algorithm whose hashing id comes back as 0 is reported as unsupported before
		// any certificate is examined.
		if (BasicResponse.SignatureAlgorithm.GetHashingAlgorithmId(false) == 0)
			return ValidationStatus.UnsupportedSignatureAlgorithm;

		var certificates = BasicResponse.Certificates;
		if (certificates != null && certificates.Count > 0)
		{
			ValidationStatus status = 0;

			var delegateSigner = certificates[0];

			// extended key usage?
			var extendedKeyUsages = delegateSigner.GetEnhancedUsage();
			// The delegate must carry the OCSP-signing usage named in the log message and be
			// issued by the issuer's subject name; failing either check falls through to the
			// issuer check.
			if (extendedKeyUsages == null || Array.IndexOf(extendedKeyUsages, "1.3.6.1.5.5.7.3.9") < 0)
			{
				logger.Write(LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - no OcspSigning key usage.");
			}
			// check whether it is issued by the same "authority"
			else if (!delegateSigner.GetIssuerName().Equals(issuer.GetSubjectName()))
			{
				logger.Write(LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - not issued by same authority.");
			}
			else
			{
				bool signerTrusted;
				// With exactly one certificate, or when the second has the issuer's own public
				// key, the delegate's signature is checked against the issuer; otherwise the whole
				// embedded list is validated as a chain.
				if (certificates.Count != 1 && !ByteArrayHelper.AreEqual(issuer.GetPublicKey(), certificates[1].GetPublicKey()))
				{
					var chainToOcspSigner = new CertificateChain(certificates.ToArray()).Validate(ExtensionFlags.Default);
					signerTrusted = chainToOcspSigner.IsValid;
					if (!signerTrusted)
						LogWriter.Write(logger, LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - chain is not valid (0x{0:X8} - {1}).", chainToOcspSigner.ErrorCode, chainToOcspSigner.Status);
				}
				else
				{
					signerTrusted = delegateSigner.VerifySignature(issuer);
					if (!signerTrusted)
						logger.Write(LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - certificate signature is not valid.");
				}

				if (signerTrusted)
				{
					// Both branches only log: with or without the 'ocsp-nocheck' extension, no
					// revocation check of the delegate is made here.
					var hasNoCheck = delegateSigner.Extensions.Any(e => e.Oid == "1.3.6.1.5.5.7.48.1.5");
					if (hasNoCheck)
						logger.Write(LogLevel.Debug, "OCSP", "Skipping revocation check of delegated OCSP signer (due to 'ocsp-nocheck' extension).");
					else
					{
						var at = delegateSigner.GetAuthorityInfoAccess();
						var cd = delegateSigner.GetCrlDistributionPoints();

						var atCount = at != null ? at.Count.ToString() : "<null>";
						var cdCount = cd != null ? cd.Count.ToString() : "<null>";

						LogWriter.Write(logger, LogLevel.Debug, "OCSP",
							"Skipping revocation check of delegated OCSP signer ('ocsp-nocheck' extension not found). Issued with AuthorityInfoAccess: {0}, CRL points: {1}.",
							atCount,
							cdCount
						);
					}

					// Once the delegate's signature over the response holds, the issuer is not
					// tried. The result is 0, or TimeNotValid when the rounded time falls before
					// the rounded effective date (if checkEffectiveDate) or after the rounded
					// expiration.
					if (BasicResponse.VerifySignature(delegateSigner))
					{
						if (validateAt.HasValue)
						{
							var validationTime = ArgumentValidator.Round(validateAt.Value);
							if (checkEffectiveDate && validationTime < ArgumentValidator.Round(delegateSigner.GetEffectiveDate()))
								status |= ValidationStatus.TimeNotValid;
							if (validationTime > ArgumentValidator.Round(delegateSigner.GetExpirationDate()))
								status |= ValidationStatus.TimeNotValid;
						}
						return status;
					}
					else
						logger.Write(LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - response signature is not valid.");
				}
			}
		}

		// no delegated signer was accepted, response must be signed by the issuer
		if (BasicResponse.VerifySignature(issuer))
			return 0;

		// Reached when no delegate was accepted and the issuer's signature fails too; the issuer
		// path never checks validity dates.
		return ValidationStatus.SignatureNotValid;
	}
}
