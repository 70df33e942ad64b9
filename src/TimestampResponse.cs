using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// A response from a Time Stamp Authority (TSA).
/// </summary>
internal class TimestampResponse : IAsn1Node
{
	#region Fields
	private PkiStatusInfo status;
	private Asn1Sequence tokenSequence;
	private TimestampToken token;
	#endregion

	#region Properties

	internal PkiStatusInfo Response
	{
		get { return status; }
	}

	/// <summary>
	/// Gets the status of the response.
	/// </summary>
	public PkiStatus StatusCode
	{
		get { return status.Status; }
	}

	/// <summary>
	/// Gets the status text of the response.
	/// </summary>
	public string StatusText
	{
		get { return status.StatusText; }
	}

	/// <summary>
	/// Gets the timestamp token contained in the response.
	/// </summary>
	public TimestampToken Token
	{
		get { return token; }
	}

	/// <summary>
	/// Gets the information about the timestamp.
	/// </summary>
	public TimeStampInfo TokenInfo
	{
		get
		{
			if (token != null)
				return token.TokenInfo;
			return null;
		}
	}

	#endregion

	#region Methods

	/// <summary>
	/// Verifies the response against the request that was sent to TSA.
	/// </summary>
	public VerificationResult VerifyRequest(TimestampRequest request, bool verifySignatureOnly = false, ExtensionFlags options = ExtensionFlags.None, ChainEngineMode engine = ChainEngineMode.Default)
	{
		if (request == null)
			throw new ArgumentNullException(nameof(request), "Value cannot be null.");

		// Mismatch against the request gives a failed result rather than an exception; EnsureValid
		// is the throwing variant.
		if (ValidateImpl(request) != null)
			return new VerificationResult(SignatureFailureFlags.SignatureNotValid);

		// The request's own digest is used, so the token is checked against the hash that was
		// actually submitted.
		return token.VerifyHash(request.MessageImprint.MessageDigest, verifySignatureOnly, options, engine);
	}

	/// <summary>
	/// Verifies the response against the signature of the given signer.
	/// </summary>
	public VerificationResult VerifySignature(SignerInfo signature, bool verifySignatureOnly = false, ExtensionFlags options = ExtensionFlags.None, ChainEngineMode engine = ChainEngineMode.Default)
	{
		if (signature == null)
			throw new ArgumentNullException(nameof(signature), "Value cannot be null.");

		if (signature.Signature == null)
			throw new ArgumentException("Signature not available.", nameof(signature));

		if (!IsValid())
			return new VerificationResult(SignatureFailureFlags.SignatureNotValid);

		return token.VerifyMessage(signature.Signature, verifySignatureOnly, options, engine);
	}

	/// <summary>
	/// Verifies the response against the given message.
	/// </summary>
	public VerificationResult VerifyMessage(byte[] message, bool verifySignatureOnly = false, ExtensionFlags options = ExtensionFlags.None, ChainEngineMode engine = ChainEngineMode.Default)
	{
		if (message == null)
			throw new ArgumentNullException(nameof(message), "Value cannot be null.");

		if (!IsValid())
			return new VerificationResult(SignatureFailureFlags.SignatureNotValid);

		return token.VerifyMessage(message, verifySignatureOnly, options, engine);
	}

	/// <summary>
	/// Verifies the response against the given message hash.
	/// </summary>
	public VerificationResult VerifyHash(byte[] hash, bool verifySignatureOnly = false, ExtensionFlags options = ExtensionFlags.None, ChainEngineMode engine = ChainEngineMode.Default)
	{
		if (hash == null)
			throw new ArgumentNullException(nameof(hash), "Value cannot be null.");

		if (!IsValid())
			return new VerificationResult(SignatureFailureFlags.SignatureNotValid);

		return token.VerifyHash(hash, verifySignatureOnly, options, engine);
	}

	/// <summary>
	/// Verifies the embedded timestamp token.
	/// </summary>
	public VerificationResult VerifyEmbedded(bool verifySignatureOnly = false, ExtensionFlags options = ExtensionFlags.None, ChainEngineMode engine = ChainEngineMode.Default)
	{
		if (!IsValid())
			return new VerificationResult(SignatureFailureFlags.SignatureNotValid);

		return token.VerifyCurrent(verifySignatureOnly, options, engine);
	}

	internal void EnsureValid(TimestampRequest request)
	{
		string error = ValidateImpl(request);
		if (error != null)
			throw new CryptographicException(error);
	}

	/// <summary>
	/// Passing null limits validation to status, token and version, without request matching.
	/// </summary>
	private bool IsValid()
	{
		return ValidateImpl(null) == null;
	}

	/// <summary>
	/// Validates the current <see cref="TimestampResponse" /> object. 
	/// </summary>
	/// <param name="request">The request that was send to TSA.</param>
	/// <returns>Error description or null if there is none.</returns>
	private string ValidateImpl(TimestampRequest request)
	{
		// A response counts as usable when granted, granted with modifications, or a revocation
		// warning that still carries a token; any other status fails here before the token is
		// read.
		if (Response.Status != PkiStatus.Granted && Response.Status != PkiStatus.GrantedWithMods &&
			(Response.Status != PkiStatus.RevocationWarning || Token == null))
			return StringFormatter.Format("TSA response status indicates error: {0}", Response.ToString());

		if (Token == null)
			return "TSA response does not contain TimestampToken.";

		if (TokenInfo == null)
			return "TSA response does not contain TimestampTokenInfo.";

		if (TokenInfo.Version != 1)
			return StringFormatter.Format("Unsupported TSA response version ({0}).", TokenInfo.Version);

		// With no request, only status, token presence and version are checked; the
		// request-matching rules below are skipped.
		if (request == null)
			return null;

		// A nonce is compared only when the request sent one, so a token nonce on a nonce-less
		// request is accepted.
		if (request.Nonce != null)
		{
			if (TokenInfo.Nonce == null)
				return "TSA response does not contain Nonce.";

			if (!ByteArrayHelper.AreEqual(request.Nonce, TokenInfo.Nonce))
				return "TSA response contains unexpected Nonce.";
		}

		if (request.Policy != null)
		{
			if (request.Policy.Identifier != TokenInfo.Policy.Identifier)
				return "TSA response contains unexpected Policy.";
		}

		// Both the digest bytes and the hash algorithm OID must match; equal bytes under a
		// different algorithm are rejected.
		if (!ByteArrayHelper.AreEqual(request.MessageImprint.MessageDigest, TokenInfo.MessageImprint.MessageDigest) ||
			request.MessageImprint.Algorithm.Oid.Identifier != TokenInfo.MessageImprint.Algorithm.Oid.Identifier)
		{
			return "TSA response contains unexpected MessageImprint.";
		}

		return null;
	}

	#endregion

	#region Construction

	private TimestampResponse()
	{
		status = new PkiStatusInfo();
	}

	private TimestampResponse(PkiStatusInfo status, TimestampToken token)
	{
		this.status = status;
		// Only the token's encoding is kept; the token object itself is rebuilt from these bytes
		// in Finish when decoding, so a response built here has a null Token until re-read.
		if (token != null)
			tokenSequence = new Asn1Sequence(token.GetBytes());
	}

	/// <summary>
	/// Creates a <see cref="TimestampResponse"/> object by decoding the TSA response.
	/// </summary>
	/// <param name="response">The TSA response.</param>
	/// <returns>The decoded <see cref="TimestampResponse"/> object.</returns>
	public static TimestampResponse FromBytes(byte[] response)
	{
		var asn = new TimestampResponse();
		Asn1Encoder.Decode(asn, response);
		return asn;
	}

	/// <summary>
	/// Creates a <see cref="TimestampResponse"/> object by decoding the TSA response.
	/// </summary>
	/// <param name="response">The TSA response.</param>
	/// <returns>The decoded <see cref="TimestampResponse"/> object.</returns>
	public static TimestampResponse FromStream(Stream response)
	{
		var asn = new TimestampResponse();
		using (var wrapper = new Asn1Encoder(asn))
		{
			response.CopyTo(wrapper);
		}
		return asn;
	}

	/// <summary>
	/// Creates a granted <see cref="TimestampResponse"/> containing the given token.
	/// </summary>
	public static TimestampResponse FromSigningToken(TimestampToken token)
	{
		if (token == null)
			throw new ArgumentNullException(nameof(token), "Value cannot be null.");
		return new TimestampResponse(new PkiStatusInfo(PkiStatus.Granted, null), token);
	}

	/// <summary>
	/// Creates a rejecting <see cref="TimestampResponse"/> with the given status text.
	/// </summary>
	public static TimestampResponse FromErrorText(string text)
	{
		return new TimestampResponse(new PkiStatusInfo(PkiStatus.Rejection, text), null);
	}

	/// <summary>
	/// Writes the encoded response to the given stream.
	/// </summary>
	public void WriteTo(Stream output)
	{
		if (output == null)
			throw new ArgumentNullException(nameof(output));
		var writer = new Asn1Writer(output);
		writer.Serialize(this);
		writer.Flush();
	}

	/// <summary>
	/// Gets the encoded response.
	/// </summary>
	public byte[] ToBytes()
	{
		return Asn1Writer.Encode(this);
	}

	#endregion
	#region Serialization

	void IAsn1Node.Begin(Asn1Type type, bool isConstructed, int length)
	{
		Asn1Encoder.Begin(Asn1Type.Sequence, type, isConstructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int length)
	{
		// The length argument is used as the child index: 0 is the status, 1 is the optional
		// token; further children are ignored.
		switch (length)
		{
			case 0:
			{
				return status;
			}
			case 1:
			{
				var x = tokenSequence;
				if (x == null)
				{
					// Created lazily so a response without a token leaves tokenSequence null.
					tokenSequence = x = new Asn1Sequence();
				}
				return x;
			}
			default:
			{
				return null;
			}
		}
	}

	void IAsn1Node.GrowNode(byte[] sequenceContent, int offset, int count)
	{
	}

	/// <summary>
	/// The token is parsed only after the whole sequence is decoded, and only when a second element
	/// with content was present.
	/// </summary>
	void IAsn1Node.Finish()
	{
		var sequence = tokenSequence;
		if (sequence?.Content != null)
		{
			token = new TimestampToken(sequence.Content);
		}
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		List<IAsn1Node> subnodes = new List<IAsn1Node>();

		subnodes.Add(status);

		var sequence = tokenSequence;
		// The token element is written only when it has content, so rejection responses encode
		// just the status.
		if (sequence?.Content != null)
		{
			subnodes.Add(sequence);
		}

		writer.BeginSequence();
		writer.Write(subnodes);
		writer.EndSequence();
	}

	#endregion
}
