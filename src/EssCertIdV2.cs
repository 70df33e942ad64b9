/*
 * Models a sequence of ESS certID v2 entries for decoding and re-encoding. The collection creates
 * and appends a fresh entry each time the decoder reaches a child. Each entry routes its children
 * by explicit tag: 0 goes to a hash algorithm identifier, 1 to a hash octet string and 2 to an
 * issuer-serial node. Finish rejects an entry that lacks any of these parts, and Save writes all
 * three back as one sequence in tag order.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Holds the list of ESS certID version 2 values encoded in ASN.1 DER.
/// </summary>
/// <exclude />
internal class EssCertIdV2Collection : Asn1Collection<EssCertIdV2>, IAsn1Node {
    public EssCertIdV2Collection() : base(Asn1Type.Sequence) { }

    IAsn1Node IAsn1Node.CreateNode(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        EssCertIdV2 essCertIDv2 = new EssCertIdV2();
        Items.Add(essCertIDv2);
        return essCertIDv2;
    }
}

/// <summary>
/// Holds the value of ESS certID version 2 encoded in ASN.1 DER.
/// </summary>
/// <exclude />
internal class EssCertIdV2 : IAsn1Node {
    private AlgorithmIdentifier _hashAlgorithm;
    private Asn1OctetString _certificateSHA256;
    private IssuerSerial _issuerAndSerial;

    public EssCertIdV2() { }

    void IAsn1Node.Begin(Asn1Type enclosedBy, bool explicit_, int explicitTag) =>
        Asn1Encoder.ValidateSequence(Asn1Type.Sequence, enclosedBy, explicit_);

    IAsn1Node IAsn1Node.CreateNode(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        switch (explicitTag) {
            case 0:
                _hashAlgorithm = new AlgorithmIdentifier();
                return _hashAlgorithm;
            case 1:
                _certificateSHA256 = new Asn1OctetString();
                return _certificateSHA256;
            case 2:
                _issuerAndSerial = new IssuerSerial();
                return _issuerAndSerial;
        }

        // A tag other than 0, 1 or 2 returns null, so that child gets no node from this entry.
        return null;
    }

    void IAsn1Node.GrowNode(byte[] node, int nodeIndex, int nodeLength) { }
    void IAsn1Node.Finish() {
        AlgorithmIdentifier hashAlgorithm = _hashAlgorithm;
        // Each check raises CryptographicException, so a decoded entry is accepted only if it
        // carried tags 0, 1 and 2.
        if (hashAlgorithm == null) throw new CryptographicException(
            "ESSCertIDv2 does not contain a hash algorithm."
        );

        if (_certificateSHA256 == null) throw new CryptographicException(
            "ESSCertIDv2 does not contain a hash."
        );

        if (_issuerAndSerial is null) throw new CryptographicException(
            "ESSCertIDv2 does not contain an issuer serial."
        );
    }

    void IAsn1Node.Save(Asn1Writer encoder) => encoder.Join(
        Asn1Type.Sequence,
        new IAsn1Node[] { _hashAlgorithm, _certificateSHA256, _issuerAndSerial }
    );
}
