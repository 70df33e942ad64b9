/*
 * Encodes and decodes an ESS signing certificate v2 attribute value, which is a sequence holding a
 * list of certID v2 entries. The signer constructor builds a one-entry list from the certificate,
 * its identifier and SHA-256. The internal constructor leaves the list empty so that Decode can
 * fill it through CreateNode at tag 0. Finish rejects input that has no list, and Encode writes
 * the node into a memory stream and returns its bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Holds the value of ESS signing certificate version 2 attribute encoded in ASN.1 DER.
/// </summary>
/// <exclude />
internal class SigningCertificateAttribute : IAsn1Node {
    public const string SigningCertificateAttributeOid = "1.2.840.113549.1.9.16.2.47";
    private EssCertIdV2Collection _certIDs;

    public SigningCertificateAttribute(CertificateInfo signer) {
        if (signer == null) throw new ArgumentNullException(nameof(signer));

        _certIDs = new EssCertIdV2Collection();
        _certIDs.Add(new EssCertIdV2(signer, signer.GetCertificateIdentifier(), HashingAlgorithmId.SHA256));
    }

    internal SigningCertificateAttribute() { }

    internal void Decode(byte[] dataToDecode) {
        Asn1Encoder.Decode(this, dataToDecode);
    }

    public byte[] Encode() {
        MemoryStream memoryStream = new MemoryStream();
        Asn1Writer asn1Writer = new Asn1Writer(memoryStream);
        asn1Writer.Begin();
        asn1Writer.Join(this);
        asn1Writer.End();
        // Flush comes before ToArray so that any output the writer still holds reaches the stream.
        asn1Writer.Flush();
        return memoryStream.ToArray();
    }

    void IAsn1Node.Begin(Asn1Type enclosedBy, bool explicit_, int explicitTag) =>
        Asn1Encoder.ValidateSequence(Asn1Type.Sequence, enclosedBy, explicit_);

    IAsn1Node IAsn1Node.CreateNode(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        if (explicitTag != 0) return null;

        _certIDs = new EssCertIdV2Collection();
        return _certIDs;
    }

    void IAsn1Node.GrowNode(byte[] node, int nodeIndex, int nodeLength) { }
    void IAsn1Node.Finish() {
        if (_certIDs is null) throw new CryptographicException(
            "ESSCertIDv2 does not contain certificate IDs."
        );
    }

    void IAsn1Node.Save(Asn1Writer encoder) =>
        encoder.Join(Asn1Type.Sequence, new IAsn1Node[] { _certIDs });
}
