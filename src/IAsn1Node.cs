/// <summary>
/// A node of an ASN.1 structure, built by the decoder (<see cref="Rebex.Security.Cryptography.Asn1.Asn1Encoder"/>) and written by
/// <see cref="Rebex.Security.Cryptography.Asn1.Asn1Writer"/>.
/// </summary>
internal interface IAsn1Node
{
    /// <summary>
    /// Begin, CreateNode and GrowNode build the tree in stream order; Finish closes the node before
    /// Save writes it.
    /// </summary>
    void Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int position);

    IAsn1Node CreateNode(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int position);

    void GrowNode(byte[] buffer, int offset, int count);

    void Finish();

    void Save(Rebex.Security.Cryptography.Asn1.Asn1Writer output);
}
