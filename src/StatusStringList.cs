/*
 * Collects status strings as a sequence of Challenge items, adding one new empty item for each
 * decoded element.
 */
using Rebex.Security.Cryptography.Asn1;

internal class StatusStringList : Asn1Collection<Challenge>, IAsn1Node
{
    internal StatusStringList() : base(Asn1Type.Sequence)
    {
    }

    IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int index)
    {
        Challenge item = new Challenge();
        Items.Add(item);
        return item;
    }
}
