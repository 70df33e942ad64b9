using System;
using System.Collections.Generic;
using System.IO;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Represents a TSP request.
/// </summary>
internal class TimestampRequest : IAsn1Node
{
    private Asn1Value _version;
    private MessageImprint _messageImprint;
    private Asn1Codec _policy;
    private Asn1Value _nonce;
    private Asn1Boolean _requestCertificate;
    private ExtensionSet _extensions;

    /// <summary>
    /// Version of the request.
    /// </summary>
    public int Version => _version.gal();

    /// <summary>
    /// Gets the imprint of the hashed data.
    /// </summary>
    public MessageImprint MessageImprint => _messageImprint;

    /// <summary>
    /// Policy requested from the TSA.
    /// </summary>
    public ObjectIdentifier PolicyId
    {
        get
        {
            if (_policy != null)
                return _policy.jqc;
            return null;
        }
    }

    /// <summary>
    /// Gets the nonce of the request.
    /// </summary>
    internal byte[] Nonce
    {
        get
        {
            if (_nonce != null)
                return _nonce.omr;
            return null;
        }
    }

    /// <summary>
    /// Gets a copy of the nonce of the request.
    /// </summary>
    /// <returns></returns>
    public byte[] GetNonceCopy()
    {
        if (_nonce != null)
            return (byte[])_nonce.omr.Clone();
        return null;
    }

    /// <summary>
    /// True if TSA certificates are requested in the response, otherwise false.
    /// </summary>
    public bool RequestCertificate
    {
        get
        {
            if (_requestCertificate != null)
                return _requestCertificate.rdw();
            return false;
        }
    }

    /// <summary>
    /// Initializes TSP request object.
    /// </summary>
    /// <param name="hash"></param>
    /// <param name="hashAlgorithm"></param>
    /// <param name="policy"></param>
    /// <param name="requestCert"></param>
    public TimestampRequest(byte[] hash, HashingAlgorithmId hashAlgorithm, string policy = null, bool requestCert = true)
    {
        // Requests built here always carry version 1.
        _version = new Asn1Value(1);
        _messageImprint = new MessageImprint(hashAlgorithm, hash);
        // Eight random bytes read as a big-endian integer. First byte 0x00 becomes 0x01 and 0x80
        // becomes 0x01. 0xFE becomes 0x7F. Both masks touch separate bits, so their order does not
        // change the result.
        _nonce = new Asn1Value(CryptoSettings.vqb(8));
        _nonce.omr[0] |= 1; // The first byte must not be zero, so the integer encoding stays minimal.
        _nonce.omr[0] &= 127; // Nor negative, so it must start with a zero bit.
        // Without a policy the element is left out of the encoding and PolicyId returns null.
        if (policy != null)
            _policy = new Asn1Codec(policy);
        _requestCertificate = new Asn1Boolean(requestCert);
    }

    /// <summary>
    /// Initializes TSP request object.
    /// </summary>
    /// <param name="signerInfo"></param>
    /// <param name="hashAlgorithm"></param>
    /// <param name="policy"></param>
    /// <param name="requestCert"></param>
    public TimestampRequest(SignerInfo signerInfo, HashingAlgorithmId hashAlgorithm, string policy = null, bool requestCert = true)
        : this(GetSignatureHash(signerInfo, hashAlgorithm), hashAlgorithm, policy, requestCert)
    {
    }

    /// <summary>
    /// Hashes the signature value rather than the signed content, so the stamp covers that
    /// signature. The same algorithm is used for the digest and for the imprint, so the two agree.
    /// </summary>
    private static byte[] GetSignatureHash(SignerInfo signerInfo, HashingAlgorithmId hashAlgorithm)
    {
        if (signerInfo == null)
            throw new ArgumentNullException("signerInfo");
        byte[] signature = signerInfo.rla;
        if (signature == null)
            throw new System.InvalidOperationException("SignerInfo does not contain a signature yet.");
        return HashingAlgorithm.ComputeHash(hashAlgorithm, signature);
    }

    /// <summary>
    /// Used only for parsing. Optional parts stay null unless read, so Nonce and PolicyId return
    /// null and RequestCertificate returns false when absent.
    /// </summary>
    private TimestampRequest()
    {
        _version = new Asn1Value();
        _messageImprint = new MessageImprint();
    }

    public static TimestampRequest ParseBytes(byte[] data)
    {
        TimestampRequest result = new TimestampRequest();
        Asn1Encoder.vix(result, data);
        return result;
    }

    public static TimestampRequest ParseStream(Stream input)
    {
        TimestampRequest result = new TimestampRequest();
        Asn1Encoder reader = new Asn1Encoder(result);
        // Disposing the reader sits in finally so it runs even if copying throws.
        try
        {
            input.CopyTo(reader);
        }
        finally
        {
            if (reader != null)
                reader.Dispose();
        }
        return result;
    }

    /// <summary>
    /// Writes the request in DER format to specified stream.
    /// </summary>
    /// <param name="output"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public void WriteTo(Stream output)
    {
        if (output == null)
            throw new ArgumentNullException("output");
        Asn1Writer writer = new Asn1Writer(output);
        writer.tsp(this);
        writer.tsh();
    }

    /// <summary>
    /// Returns the request in DER format.
    /// </summary>
    public byte[] Encode() => Asn1Writer.tsv(this);

    void IAsn1Node.Begin(Asn1Type type, bool constructed, int depth)
    {
        Asn1Encoder.vja(Asn1Type.Sequence, type, constructed);
    }

    /// <summary>
    /// Version and imprint are matched by position, and 65536 pairs with the [0] extensions
    /// wrapper. The remaining optional elements are told apart by their universal type, since each
    /// has a distinct one. A repeated element of the same type reuses the existing node.
    /// </summary>
    IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int depth)
    {
        switch (depth)
        {
            case 0:
                return _version;
            case 1:
                return _messageImprint;
            case 65536:
                _extensions = new ExtensionSet();
                return new TaggedNode(_extensions, 0, Asn1Type.Sequence);
            default:
                if (type == Asn1Type.Integer)
                {
                    if (_nonce == null)
                        _nonce = new Asn1Value();
                    return _nonce;
                }
                if (type == Asn1Type.Oid)
                {
                    if (_policy == null)
                        _policy = new Asn1Codec();
                    return _policy;
                }
                if (type == Asn1Type.Boolean)
                {
                    if (_requestCertificate == null)
                        _requestCertificate = new Asn1Boolean();
                    return _requestCertificate;
                }
                break;
        }
        return null;
    }

    void IAsn1Node.GrowNode(byte[] data, int offset, int count) { }

    void IAsn1Node.Finish()
    {
    }

    /// <summary>
    /// Fields are written in the structure's fixed order. Optional ones are skipped when null, so
    /// parsing and re-encoding omits whatever was absent.
    /// </summary>
    void IAsn1Node.Save(Asn1Writer writer)
    {
        List<IAsn1Node> array = new List<IAsn1Node>();
        array.Add(_version);
        array.Add(_messageImprint);
        if (_policy != null)
            array.Add(_policy);
        if (_nonce != null)
            array.Add(_nonce);
        if (_requestCertificate != null)
            array.Add(_requestCertificate);
        if (_extensions != null)
            array.Add(new TaggedNode(_extensions, 0, Asn1Type.Sequence));
        writer.tsj();
        writer.tsm(array);
        writer.tsk();
    }
}
