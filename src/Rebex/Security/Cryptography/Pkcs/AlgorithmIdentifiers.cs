/*
 * Collects algorithm identifiers parsed from an ASN.1 SET, adding a new empty entry for each child
 * node.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
    internal class AlgorithmIdentifiers : Asn1Collection<AlgorithmIdentifier>, IAsn1Node
    {
        public AlgorithmIdentifiers()
            : base(Asn1.Asn1Type.Set)
        {
        }

        IAsn1Node IAsn1Node.CreateNode(Asn1.Asn1Type tag, bool constructed, int start)
        {
            AlgorithmIdentifier identifier = new AlgorithmIdentifier();
            // The entry is stored before it is returned, so the parser fills it in place; tag and
            // position are ignored.
            Items.Add(identifier);
            return identifier;
        }
    }
}
