/*
 * Collects the entries of an ASN.1 SET as sequences and exposes each entry's encoded bytes. During
 * decoding, every child the decoder asks for becomes a new sequence appended to the list. Entries
 * can also be added directly, then read back by index or copied out in their stored order.
 */
using System;
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Holds a set of encoded attribute values in ASN.1 DER.
/// </summary>
/// <exclude />
internal class AttributeSet : Asn1CollectionBase, IAsn1Node {
    private readonly List<Asn1Sequence> _entries;

    internal AttributeSet() : base(Asn1Type.Set, new List<Asn1Sequence>()) {
        _entries = (List<Asn1Sequence>)InnerList;
    }

    IAsn1Node IAsn1Node.CreateNode(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        Asn1Sequence entry = new Asn1Sequence();
        _entries.Add(entry);
        return entry;
    }

    internal void AddEntry(Asn1Sequence entry) => _entries.Add(entry);

    public byte[] this[int index] => _entries[index].Data;

    public void CopyValuesTo(byte[][] array, int index) {
        if (array == null) throw new ArgumentNullException(nameof(array));
        if (index < 0) throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException(nameof(index), index, "Invalid index.");
        // The target must have room for every entry from index onward; with 3 entries and index 2,
        // the array needs a length of at least 5.
        if (index + _entries.Count > array.Length) throw new ArgumentException("Not enough space in the array.", nameof(index));

        for (int i = 0; i < _entries.Count; i++) {
            array[index] = _entries[i].Data;
            index++;
        }
    }
}
