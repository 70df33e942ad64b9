/*
 * Represents an issuer name and a serial number as a two-part sequence. The decoder's children are
 * routed by explicit tag: 0 goes to the issuer collection and 1 to the serial value. Finish
 * rejects input missing either part, and Save writes them back in that order.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Holds the issuer and serial number of a certificate encoded in ASN.1 DER.
/// </summary>
/// <exclude />
internal class IssuerSerial : IAsn1Node {
    private ValueCollection2 _issuer;
    private Asn1Value _serialNumber;

    public IssuerSerial() { }

    public ValueCollection2 Issuer => _issuer;
    /// <summary>
    /// The field starts null, so reading this before a serial number has been decoded throws a
    /// NullReferenceException.
    /// </summary>
    public byte[] SerialNumber => _serialNumber.Value;

    void IAsn1Node.Begin(Asn1Type enclosedBy, bool explicit_, int explicitTag) =>
        Asn1Encoder.ValidateSequence(Asn1Type.Sequence, enclosedBy, explicit_);

    IAsn1Node IAsn1Node.CreateNode(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        switch (explicitTag) {
            case 0:
                _issuer = new ValueCollection2();
                return _issuer;
            case 1:
                _serialNumber = new Asn1Value();
                return _serialNumber;
        }

        return null;
    }

    void IAsn1Node.GrowNode(byte[] node, int nodeIndex, int nodeLength) { }
    void IAsn1Node.Finish() {
        if (_issuer == null) throw new CryptographicException(
            "IssuerSerial does not contain an issuer."
        );

        if (_serialNumber == null) throw new CryptographicException(
            "IssuerSerial does not contain a serial number."
        );
    }

    void IAsn1Node.Save(Asn1Writer encoder) => encoder.Join(
        Asn1Type.Sequence,
        new IAsn1Node[] { _issuer, _serialNumber }
    );
}
