using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Provides means for creating a PKCS#10 certification request formatted as defined in RFC 2986.
/// </summary>
internal class Pkcs10CertificationRequest : IAsn1Node
{
    private Asn1Sequence _info;
    private AlgorithmIdentifier _signatureAlgorithm;
    private SignatureValue _signature;
    private CertificationRequestInfo _requestInfo;
    private ExtensionSet _extensions;

    /// <summary>
    /// Initializes a new instance of the <see cref="Pkcs10CertificationRequest"/> class with the specified subject and public key.
    /// </summary>
    /// <param name="subjectName">A <see cref="DistinguishedName"/> that represents the subject name of the certification request,
    /// which will appear in the certificate signed by this request.</param>
    /// <param name="publicKey"><b>PublicKeyInfo</b> value that represents the public key of the subject (owner of the certificate).
    /// This key will appear in the certificate signed by this request.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="subjectName"/> or <paramref name="publicKey"/> is a null reference.</exception>
    public Pkcs10CertificationRequest(DistinguishedName subjectName, PublicKeyInfo publicKey)
    {
        if (subjectName == null)
            throw new ArgumentNullException("subject");
        if (publicKey == null)
            throw new ArgumentNullException("publicKey");
        _requestInfo = new CertificationRequestInfo();
        _requestInfo.Subject = subjectName;
        _requestInfo.PublicKey = publicKey;
        _subjectName = subjectName;
        _extensions = new ExtensionSet();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Pkcs10CertificationRequest"/> class by reading the binary data from the specified data.
    /// </summary>
    /// <param name="request">An array of bytes containing the encoded data, the first byte of the array must be byte 48 (ASN.1 sequence).
    /// In addition to this, the data can have "--- NEW CERTIFICATE REQUEST ---" headers (and footers respectively) and be
    /// Base64 encoded.</param>
    /// <exception cref="System.ArgumentNullException">
    /// <para><paramref name="request"/> is a null reference (<b>Nothing</b> in Visual Basic).</para>
    /// </exception>
    /// <exception cref="System.ArgumentException">
    /// <para><paramref name="request"/> is an empty array.</para>
    /// </exception>
    /// <exception cref="System.Security.Cryptography.CryptographicException">
    /// <para>The given data was not properly formatted.</para>
    /// </exception>
    public Pkcs10CertificationRequest(byte[] request)
    {
        if (request == null)
            throw new ArgumentNullException("request");
        if (request.Length == 0)
            throw new ArgumentException("No data.", "request");

        // A DER request always begins with the SEQUENCE tag 0x30 (48), so any other first byte is
        // taken as PEM text and decoded before parsing.
        if (request[0] != 48)
            request = DecodePem(request);
        Asn1Encoder.Deserialize(this, request);
    }

    private static byte[] DecodePem(byte[] request)
    {
        string s = null, footer = null;

        byte c;
        for (int i = 0; i < request.Length; i++)
        {
            c = request[i];
            // Any byte of 127 or above rejects the input before ASCII decoding, so non-ASCII data
            // fails here with the format error rather than being silently mangled.
            if (c >= 127)
                throw new CryptographicException("Invalid certification request format.");
        }

        s = TextEncodings.Ascii.GetString(request, 0, request.Length);

        // The legacy "NEW CERTIFICATE REQUEST" label is rewritten to the standard one so a single
        // header and footer check covers both forms.
        s = s.Replace("NEW CERTIFICATE REQUEST", "CERTIFICATE REQUEST");

        // Trailing NUL padding is stripped before the whitespace trim, so a buffer padded with
        // zeros still ends with the footer.
        s = s.TrimEnd('\0').Trim();

        bool hasHeader = s.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", StringComparison.Ordinal);
        if (!hasHeader)
            throw new CryptographicException("Invalid certification request format.");

        footer = "-----END CERTIFICATE REQUEST-----";

        if (!s.EndsWith(footer, StringComparison.Ordinal))
            throw new CryptographicException("Invalid certification request format.");

        // remove header and footer
        s = s.Substring("-----BEGIN CERTIFICATE REQUEST-----".Length,
            s.Length - "-----BEGIN CERTIFICATE REQUEST-----".Length - footer.Length);

        try
        {
            return Convert.FromBase64String(s);
        }
        catch (FormatException fe)
        {
            throw new CryptographicException("Invalid Base-64 encoding of a certification request.", fe);
        }
    }


    private void CheckSigned()
    {
        if (_signature == null)
            throw new InvalidOperationException("The request has not been signed yet.");
    }


    /// <summary>
    /// Saves the certification request to the specified file in Base64 format within a PEM header and footer.
    /// </summary>
    /// <param name="filePath">The destination file path where the certification request will be saved.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="filePath"/> is a null reference (<b>Nothing</b> in Visual Basic).</exception>
    /// <exception cref="System.InvalidOperationException">The request has not yet been signed.</exception>
    public void Save(string filePath)
    {
        if (filePath == null)
            throw new ArgumentNullException("filePath");

        CheckSigned();

        using (var stream = FileHelper.CreateFile(filePath))
            Save(stream);
    }


    /// <summary>
    /// Saves the certification request to the specified destination stream in Base64 format within a PEM header and footer.
    /// </summary>
    /// <param name="stream">The stream to which to save the certification request.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="stream"/> is a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</exception>
    /// <exception cref="System.InvalidOperationException">The request has not yet been signed.</exception>
    public void Save(Stream stream)
    {
        if (stream == null)
            throw new ArgumentNullException("stream");

        byte[] encodedRequest = GetDer();

        using (StreamWriter sw = new StreamWriter(new FilterCloseWrapperStream(stream, true)))
        {
            sw.WriteLine("-----BEGIN CERTIFICATE REQUEST-----");
            Base64Spacer.WriteLines(sw, encodedRequest);
            sw.WriteLine("-----END CERTIFICATE REQUEST-----");
        }
    }

    /// <summary>
    /// Gets a value indicating whether the signature of this object is valid or not.
    /// It does not check the subject name of the request.
    /// </summary>
    /// <returns> <b>true</b> if the signature on this request verifies correctly.
    /// <b>false</b> if the signature is not valid.</returns>
    public bool IsSignatureValid() => IsSignatureValid(null);

    /// <summary>
    /// Gets a value indicating whether the signature of this object is valid or not.
    /// </summary>
    /// <param name="subjectName">The subject name the request is expected to contain
    /// or null if no such check should be performed.</param>
    /// <returns> <b>true</b> if the signature on this request verifies correctly against the public key of the request
    /// and the subject name of the request matches <paramref name="subjectName"/> (if specified).
    /// <b>false</b> otherwise.</returns>
    public bool IsSignatureValid(DistinguishedName subjectName)
    {
        // An unsigned request has no signature to check, so this throws instead of returning
        // false.
        if (_signature == null)
            throw new InvalidOperationException("The request has not been signed yet.");

        AsymmetricKeyAlgorithm alg = new AsymmetricKeyAlgorithm();

        try
        {
            alg.ImportKey(_requestInfo.PublicKey);
            // The signature is checked over the exact bytes captured in _info, not a
            // re-serialization of _requestInfo, so a parsed request verifies against the encoding
            // it arrived with.
            if (!alg.VerifyMessage(_info.Data, _signature.Value, GetSignatureParameters(alg.Algorithm)))
                return false;
        }
        finally
        {
            alg.Dispose();
        }

        // Subjects are compared by their string forms, so two names that render the same text
        // count as equal.
        if (subjectName == null || _requestInfo.Subject.ToString() == subjectName.ToString())
            return true;

        return false;
    }


    /// <summary>
    /// Signs the request using the specified <paramref name="privateKey"/>.
    /// </summary>
    /// <param name="privateKey">An <b>AsymmetricPrivateKey</b> object containing the private key to sign the request with.</param>
    /// <param name="signatureHashAlgorithm">Hash algorithm which specifies the format of the resulting signature and
    /// the hash function used to hash the message being signed.</param>
    public void Sign(AsymmetricPrivateKey privateKey, SignatureHashAlgorithm signatureHashAlgorithm)
    {
        if (privateKey == null)
            throw new ArgumentNullException("privateKey");
        // Signing twice would add a second extension-request attribute and replace the signature,
        // so a signed request is frozen.
        if (_signature != null)
            throw new InvalidOperationException("The request has already been signed.");

        AsymmetricKeyAlgorithm alg = new AsymmetricKeyAlgorithm();
        try
        {
            alg.ImportKey(privateKey);
            // The algorithm identifier must be set before Sign(alg), because
            // GetSignatureParameters reads the hash from it.
            _signatureAlgorithm = alg.GetSignatureAlgorithmIdentifier(signatureHashAlgorithm);
            Sign(alg);
        }
        finally
        {
            alg.Dispose();
        }
    }

    /// <summary>
    /// Signs the request using the specified asymmetric <paramref name="algorithm"/>.
    /// </summary>
    /// <param name="algorithm">An <b>AsymmetricKeyAlgorithm</b> object containing the algorithm to sign the request with.</param>
    /// <param name="signatureHashAlgorithm">Hash algorithm which specifies the format of the resulting signature and
    /// the hash function used to hash the message being signed.</param>
    public void Sign(AsymmetricKeyAlgorithm algorithm, SignatureHashAlgorithm signatureHashAlgorithm)
    {
        if (algorithm == null)
            throw new ArgumentNullException("algorithm");
        if (_signature != null)
            throw new InvalidOperationException("The request has already been signed.");

        _signatureAlgorithm = algorithm.GetSignatureAlgorithmIdentifier(signatureHashAlgorithm);

        Sign(algorithm);
    }

    /// <summary>
    /// Signs the request using the specified asymmetric <paramref name="algorithm"/>.
    /// </summary>
    /// <param name="algorithm">An <b>System.Security.Cryptography.AsymmetricAlgorithm</b> object containing the algorithm to sign the request with.</param>
    /// <param name="signatureHashAlgorithm">Hash algorithm which specifies the format of the resulting signature and
    /// the hash function used to hash the message being signed, or <b>Default</b>.</param>
    public void Sign(AsymmetricAlgorithm algorithm, SignatureHashAlgorithm signatureHashAlgorithm)
    {
        if (algorithm == null)
            throw new ArgumentNullException("algorithm");
        if (_signature != null)
            throw new InvalidOperationException("The request has already been signed.");

        // The wrapper is disposed in the finally block below; the false flag passed here is kept
        // unchanged.
        AsymmetricKeyAlgorithm alg = AsymmetricKeyAlgorithm.CreateFrom(algorithm, false);
        try
        {
            _signatureAlgorithm = alg.GetSignatureAlgorithmIdentifier(signatureHashAlgorithm);
            Sign(alg);
        }
        finally
        {
            alg.Dispose();
        }
    }


    private void Sign(AsymmetricKeyAlgorithm alg)
    {
        // Requested extensions are carried as a single PKCS#9 extensionRequest attribute
        // (1.2.840.113549.1.9.14); with no extensions, no attribute is added.
        if (_extensions.Count > 0)
        {
            byte[] extensionRequest = Asn1Writer.Serialize(_extensions);
            _requestInfo.Attributes.Add(new SignerAttribute((ObjectIdentifier)"1.2.840.113549.1.9.14", new byte[][] { extensionRequest }));
        }

        // Extensions and attributes become read-only before serialization, so the signed bytes
        // cannot drift from the exposed collections.
        _extensions.MakeReadOnly();
        _requestInfo.Attributes.MakeReadOnly();

        byte[] message = Asn1Writer.Serialize(_requestInfo);

        // The serialized info is kept so GetDer writes and IsSignatureValid checks the very bytes
        // that were signed.
        _info = new Asn1Sequence(message);

        SignatureOptions parameters = GetSignatureParameters(alg.Algorithm);

        byte[] sigValue = alg.SignMessage(message, parameters);

        // The trailing 0 is the count of unused bits in the BIT STRING that holds the signature.
        _signature = new SignatureValue(sigValue, 0);
    }

    private SignatureOptions GetSignatureParameters(AsymmetricKeyAlgorithmId algId)
    {
        SignatureOptions parameters = new SignatureOptions();
        // The hash comes from the signature algorithm identifier, so signing and verifying both
        // derive it from the same source.
        parameters.HashAlgorithm = _signatureAlgorithm.GetHashingAlgorithmId(true);

        if (algId == AsymmetricKeyAlgorithmId.ECDsa)
        {
            // ECDSA signatures use the encoding selected by SignatureFormat.Pkcs; other key types
            // keep the default options.
            parameters.Encoding = SignatureFormat.Pkcs;
        }

        return parameters;
    }


    /// <summary>
    /// Gets the public key of this instance.
    /// </summary>
    public PublicKeyInfo PublicKey
    {
        get { return _requestInfo.PublicKey; }
    }


    /// <summary>
    /// This field is set in the constructor and, for a parsed request, in Finish from a clone of
    /// the parsed subject.
    /// </summary>
    private DistinguishedName _subjectName;
    /// <summary>
    /// Gets the subject name of this instance.
    /// </summary>
    public DistinguishedName SubjectName
    {
        get { return _subjectName; }
    }


    /// <summary>
    /// Gets the DNS names and IP addresses requested in the subject alternative name extension.
    /// </summary>
    /// <returns>The requested names, or null if there are none.</returns>
    public string[] GetSubjectAlternativeNames()
    {
        CertificateExtension extension = null;
        for (int i = 0; i < _extensions.Count; i++)
        {
            if (_extensions[i].Oid == "2.5.29.17")
            {
                extension = _extensions[i];
                break;
            }
        }

        if (extension == null)
            return null;

        ValueCollection2 names = new ValueCollection2();
        Asn1Encoder.Deserialize(names, extension.RawData);

        List<string> result = new List<string>();

        foreach (string dnsName in names.GetValues(ValueKeys.DnsName))
            result.Add(dnsName);

        foreach (IPAddress address in names.GetIPAddresses())
            result.Add(address.ToString());

        // Only DNS names and IP addresses are collected; an extension that holds only other name
        // kinds still yields null.
        if (result.Count == 0)
            return null;

        return result.ToArray();
    }


    /// <summary>
    /// Gets the attributes of the request.
    /// </summary>
    /// <value>An object containing the attributes of a certification request.</value>
    public SignerAttributeCollection Attributes
    {
        get { return _requestInfo.Attributes; }
    }


    /// <summary>
    /// Gets the extensions requested for the certificate.
    /// </summary>
    public ExtensionSet Extensions
    {
        get { return _extensions; }
    }


    /// <summary>
    /// Gets a bytes representation of the DER encoded object.
    /// </summary>
    public byte[] GetDer()
    {
        // There is no encoding until Sign has produced _info and _signature, so unsigned requests
        // throw.
        CheckSigned();

        return Asn1Writer.Serialize(this);
    }

    // ASN1 code
    void IAsn1Node.Begin(Asn1Type asn1type, bool constructed, int level)
    {
        Asn1Encoder.Expect(Asn1Type.Sequence, asn1type, constructed);
    }
    IAsn1Node IAsn1Node.CreateNode(Asn1Type asn1type, bool constructed, int index)
    {
        // Children arrive in the order certificationRequestInfo, signatureAlgorithm, signature;
        // any further child is ignored.
        switch (index)
        {
            case 0:
                _info = new Asn1Sequence();
                return _info;
            case 1:
                _signatureAlgorithm = new AlgorithmIdentifier();
                return _signatureAlgorithm;
            case 2:
                _signature = new SignatureValue();
                return _signature;

            default:
                return null;
        }
    }
    void IAsn1Node.GrowNode(byte[] data, int index, int length)
    {
    }
    void IAsn1Node.Finish()
    {
        if (_info == null)
            throw new CryptographicException("Certificate request info not found in certification request.");
        if (_signatureAlgorithm == null)
            throw new CryptographicException("Signature algorithm not found in certification request.");
        if (_signature == null)
            throw new CryptographicException("Signature not found in certification request.");

        // The info bytes are parsed in a second pass so that _info keeps the raw signed encoding
        // for verification.
        _requestInfo = new CertificationRequestInfo();

        Asn1Encoder.Deserialize(_requestInfo, _info.Data);

        _subjectName = _requestInfo.Subject.Clone();

        foreach (SignerAttribute attr in _requestInfo.Attributes)
        {
            // If the extensionRequest attribute appears more than once, the last one with values
            // wins; parsed extensions are read-only.
            if (attr.AttributeType.Identifier == "1.2.840.113549.1.9.14" && attr.Values.Count != 0)
            {
                _extensions = new ExtensionSet(attr.Values[0]);
                _extensions.MakeReadOnly();
            }
        }

        // A request with no extensionRequest attribute still exposes an empty, writable set rather
        // than null.
        if (_extensions == null)
            _extensions = new ExtensionSet();
    }
    void IAsn1Node.Save(Asn1Writer writer)
    {
        writer.WriteSequence(new IAsn1Node[] { _info, _signatureAlgorithm, _signature });
    }
}
