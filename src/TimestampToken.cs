/*
 * Holds a timestamp token, which is a signed-data structure whose content is an encoded
 * TimeStampInfo. A token comes from one of two places. Decoding bytes checks the content types,
 * parses the info and keeps the raw bytes so they can be written out again. CreateTokenWithOptions
 * builds the info from a request, signs it with the chain's leaf certificate and keeps only the
 * in-memory signed data. Every verify method goes through VerifyCore, which validates the
 * signature, can compare a digest with the imprint, and then checks each signer certificate's
 * usage and its validity at the token's signing time. GetUsageError applies the same usage rules
 * when signing and when verifying.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// Represents a timestamp token
/// </summary>
internal class TimestampToken
{
	#region Fields

	/// <summary>
	/// Only the byte-decoding constructor sets this. WriteTo and GetBytes return these exact bytes
	/// when present instead of re-encoding signedData, so a decoded token round-trips unchanged.
	/// </summary>
	private Asn1Sequence encoded;
	private SignedDataContent signedData;
	private TimeStampInfo info;

	/// <summary>
	/// Created tokens use this as their content type, and the decoding constructor checks the same
	/// identifier written as a string literal.
	/// </summary>
	private static readonly ObjectIdentifier OID_TimestampToken = new ObjectIdentifier("1.2.840.113549.1.9.16.1.4");
	private static readonly ObjectIdentifier OID_Certificate = new ObjectIdentifier("1.2.840.113549.1.9.16.2.12");
	private static readonly ObjectIdentifier OID_ESSCertIDv2 = new ObjectIdentifier("1.2.840.113549.1.9.16.2.47"); //RFC 5816

	#endregion

	#region Properties

	/// <summary>
	/// Gets the information about the timestamp.
	/// </summary>
	public TimeStampInfo TokenInfo
	{
		get { return info; }
	}

	/// <summary>
	/// Gets or sets the validator of the signer certificate.
	/// </summary>
	public ICertificateValidator SignerCertificate
	{
		get { return signedData.CertificateValidator; }
		set { signedData.CertificateValidator = value; }
	}

	/// <summary>
	/// Gets the certificates of the signed data.
	/// </summary>
	public SignerCertificateChain SignerCertificates
	{
		get { return signedData.Certificates; }
	}

	/// <summary>
	/// Gets the signers of the signed data.
	/// </summary>
	public SignerCertificateList SignedContent
	{
		get { return signedData.SignerInfos; }
	}

	/// <summary>
	/// Gets or sets which certificates are included in the signed data.
	/// </summary>
	public ValidationResult2 SignatureEncoding
	{
		get { return signedData.CertificateInclusion; }
		set { signedData.CertificateInclusion = value; }
	}

	#endregion

	#region Construction

	private TimestampToken(SignedDataContent signedData, TimeStampInfo info)
	{
		this.signedData = signedData;
		this.info = info;
	}

	/// <summary>
	/// Before Load, the signed data is marked sealed and set to include no certificates. The data
	/// is then rejected unless both the outer content type and the inner content's type equal the
	/// timestamp-token identifier, compared ordinally and ignoring case. The content is parsed into
	/// info only after both checks pass.
	/// </summary>
	internal TimestampToken(byte[] data)
	{
		encoded = new Asn1Sequence(data);
		signedData = new SignedDataContent();
		signedData.IsSealed = true;
		signedData.CertificateInclusion = ValidationResult2.None;
		signedData.Load(data);

		if (!signedData.ContentType.Identifier.Equals("1.2.840.113549.1.9.16.1.4", StringComparison.OrdinalIgnoreCase))
			throw new CryptographicException("Not a Timestamp token.");

		if (signedData.Content == null)
			throw new CryptographicException("Timestamp token has no content.");

		if (!signedData.Content.ContentType.Identifier.Equals("1.2.840.113549.1.9.16.1.4", StringComparison.OrdinalIgnoreCase))
			throw new CryptographicException("Timestamp token has invalid content type.");

		info = new TimeStampInfo(signedData.Content.GetContent());
	}

	/// <summary>
	/// Creates a timestamp token for the given request signed by the given certificate.
	/// </summary>
	public static TimestampToken CreateToken(TimestampRequest request, CertificateInfo signer)
	{
		if (request == null)
			throw new ArgumentNullException(nameof(request));
		if (signer == null)
			throw new ArgumentNullException(nameof(signer));
		// Uses SHA-256 as the signature hash and hands everything else to CreateTokenWithOptions.
		return CreateTokenWithOptions(request, new SigningOptions(signer, HashingAlgorithmId.SHA256));
	}

	/// <summary>
	/// Creates a timestamp token for the given request using the given signing options.
	/// </summary>
	public static TimestampToken CreateTokenWithOptions(TimestampRequest request, SigningOptions options)
	{
		if (request == null)
			throw new ArgumentNullException(nameof(request));
		if (options == null)
			throw new ArgumentNullException(nameof(options));

		CertificateChain chain = options.Chain;
		if (chain == null)
			throw new ArgumentException("Signer certificate is missing.", nameof(options));

		CertificateInfo certificate = chain.LeafCertificate;
		if (certificate == null)
			throw new ArgumentException("Signer certificate is missing.", nameof(options));

		// Usage is checked before anything is signed. Unless IgnoreUsage is set, a certificate
		// that breaks any GetUsageError rule fails at once with a CertificateException.
		if (!options.IgnoreUsage)
		{
			string usageError = GetUsageError(certificate);
			if (usageError != null)
				throw new CertificateException("Signer certificate has invalid usage: " + usageError);
		}

		// A single local time value feeds both the TimeStampInfo and the signer's SigningTime, so
		// the two always match. The serial number is the bytes of a fresh GUID, and the request's
		// policy, imprint and nonce are copied into the info.
		DateTime time = DateTime.Now;
		var info = new TimeStampInfo(request.Policy, request.MessageImprint, Guid.NewGuid().ToByteArray(), time, request.Nonce, certificate.GetSubjectName(), false);

		var signatureOptions = new SignatureOptions
		{
			Format = SignatureFormat.Pkcs,
			HashAlgorithm = options.SignatureHashAlgorithm,
			Mode = options.Mode
		};

		var signer = new SignerInfo(chain, signatureOptions, PaddingMode.Pkcs1);
		// Adds an ESSCertIDv2 signed attribute that binds the leaf certificate to the signature.
		signer.SignedAttributes.Add(new SignerAttribute(OID_ESSCertIDv2, new byte[][] { new SigningCertificateAttribute(certificate).Encode() }));
		signer.SigningTime = time;

		var signedData = new SignedDataContent(new ContentInfo(OID_TimestampToken, info.Encode()))
		{
			Mode = options.Mode,
			SignerInfos = { signer }
		};
		// Signing skips self-verification. Certificate inclusion is set only after signing:
		// SignerCertificate when the request asked for certificates, otherwise None. Sealing comes
		// last.
		signedData.Sign(options.DigestFlags | DigestFailureFlags.SkipVerification);
		signedData.CertificateInclusion = request.CertificateRequired ? ValidationResult2.SignerCertificate : ValidationResult2.None;
		signedData.IsSealed = true;

		return new TimestampToken(signedData, info);
	}

	/// <summary>
	/// Creates a <see cref="TimestampToken"/> object from its DER-encoded form.
	/// </summary>
	/// <param name="data">The DER-encoded <see cref="TimestampToken"/> object.</param>
	/// <returns>A new <see cref="TimestampToken"/> object.</returns>
	public static TimestampToken FromBytes(byte[] data)
	{
		return new TimestampToken(data);
	}

	#endregion

	#region Methods

	/// <summary>
	/// Writes the encoded token to the given stream.
	/// </summary>
	public void WriteTo(Stream output)
	{
		if (output == null)
			throw new ArgumentNullException(nameof(output));

		// A decoded token writes its stored bytes. A created token has no stored encoding, so
		// signedData is serialized instead.
		if (encoded != null && encoded.Content != null && encoded.Content.Length != 0)
		{
			output.Write(encoded.Content, 0, encoded.Content.Length);
			return;
		}

		signedData.Save(output);
	}

	/// <summary>
	/// Gets the DER-encoded timestamp token.
	/// </summary>
	public byte[] GetBytes()
	{
		// Returns a clone so callers cannot change the stored encoding.
		if (encoded != null && encoded.Content != null && encoded.Content.Length != 0)
			return (byte[])encoded.Content.Clone();

		return signedData.Encode();
	}

	/// <summary> 
	///  Verifies the timestamp against the given message. 
	/// </summary>
	/// <param name="message">The message to check the timestamp against.</param>
	public VerificationResult VerifyMessage(byte[] message, bool verifySignatureOnly = false, ExtensionFlags options = ExtensionFlags.None, ChainEngineMode engine = ChainEngineMode.Default)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message), "Value cannot be null.");

		// The message is hashed with the imprint's own algorithm, so the result can be compared
		// directly with the stored digest.
		byte[] computedHash = HashingAlgorithm.ComputeHash(info.MessageImprint.HashAlgorithm, message);

		return VerifyCore(computedHash, verifySignatureOnly, options, engine);
	}

	/// <summary>
	/// Verifies the timestamp against the given message hash.
	/// </summary>
	public VerificationResult VerifyHash(byte[] hash, bool verifySignatureOnly = false, ExtensionFlags options = ExtensionFlags.None, ChainEngineMode engine = ChainEngineMode.Default)
	{
		if (hash == null)
			throw new ArgumentNullException(nameof(hash), "Value cannot be null.");

		return VerifyCore(hash, verifySignatureOnly, options, engine);
	}

	/// <summary>
	/// Verifies the timestamp without checking the message hash.
	/// </summary>
	public VerificationResult VerifyCurrent(bool verifySignatureOnly = false, ExtensionFlags options = ExtensionFlags.None, ChainEngineMode engine = ChainEngineMode.Default)
	{
		// A null hash makes VerifyCore skip the imprint comparison.
		return VerifyCore(null, verifySignatureOnly, options, engine);
	}

	private VerificationResult VerifyCore(byte[] hash, bool verifySignatureOnly, ExtensionFlags options, ChainEngineMode engine)
	{
		// IgnoreTimeNotValid is always added for Validate, but the flags read below come from the
		// caller's options. So unless the caller set that flag, the loop checks each certificate
		// against info.SigningTime instead. For example, a certificate that expired after the
		// timestamp was issued, but was valid at that time, adds no TimeNotValid.
		VerificationResult result = signedData.Validate(verifySignatureOnly, options | ExtensionFlags.IgnoreTimeNotValid, engine);

		if (hash != null)
		{
			// A digest mismatch adds a failure to the result but does not stop the checks that
			// follow.
			if (!ByteArrayHelper.AreEqual(hash, info.MessageImprint.MessageDigest))
				result.AddFailure(SignatureFailureFlags.SignatureNotValid);
		}

		// With verifySignatureOnly, the usage and time checks are skipped entirely.
		if (verifySignatureOnly)
			return result;

		bool ignoreUsage = (options & ExtensionFlags.IgnoreWrongUsage) != 0;
		bool ignoreTime = (options & ExtensionFlags.IgnoreTimeNotValid) != 0;

		// When both flags are set, neither per-signer check would do anything, so the loop is
		// skipped.
		if (ignoreTime && ignoreUsage)
			return result;

		foreach (SignerInfo signer in signedData.SignerInfos)
		{
			if (!ignoreUsage && signer.Certificate != null)
			{
				if (GetUsageError(signer.Certificate) != null)
					result.AddStatus(ValidationStatus.WrongUsage);
			}

			if (!ignoreTime && signer.Certificates != null)
			{
				foreach (CertificateInfo certificate in signer.Certificates)
				{
					if (!certificate.IsTimeValid(info.SigningTime))
						result.AddStatus(ValidationStatus.TimeNotValid);
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Returns the message for the first rule the certificate breaks, in this order: the
	/// DigitalSignature key usage, presence of the Extended Key Usage extension, its critical flag,
	/// then the timestamping purpose. Null means every rule passed.
	/// </summary>
	private static string GetUsageError(CertificateInfo certificate)
	{
		// Tests bit 128 of the key usage, the bit the message names as DigitalSignature.
		if (((int)certificate.GetKeyUsage() & 128) == 0)
			return "Key Usage must include DigitalSignature.";

		CertificateExtension extension = certificate.FindExtension("2.5.29.37");
		if (extension == null)
			return "Extended Key Usage extension missing.";

		if (!extension.Critical)
			return "Extended Key Usage extension must be critical.";

		string[] usages = certificate.GetEnhancedUsage();
		// A null usage array counts as lacking the timestamping purpose.
		if (usages == null || Array.IndexOf(usages, "1.3.6.1.5.5.7.3.8") < 0)
			return "Extended Key Usage extension must contain 1.3.6.1.5.5.7.3.8 OID (id-kp-timeStamping).";

		return null;
	}

	#endregion
}
