/*
 * Keeps a set of signer attributes and adds a new attribute for each child the decoder reaches.
 * Attributes can be found or removed by exact OID string. The string indexer returns the first
 * match or null, while RemoveByOid deletes every match.
 */
using System;
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Holds a set of signer attributes encoded in ASN.1 DER.
/// </summary>
/// <exclude />
internal class ExtensionCollection2 : Asn1Collection<SignerAttribute>, IAsn1Node {
    internal ExtensionCollection2() : base(Asn1Type.Set) { }

    IAsn1Node IAsn1Node.CreateNode(Asn1Type enclosedBy, bool explicit_, int explicitTag) {
        SignerAttribute attribute = new SignerAttribute();
        Items.Add(attribute);
        return attribute;
    }

    public new SignerAttribute this[int index] {
        get => base[index];
        set => base[index] = value;
    }

    public SignerAttribute this[string oid] {
        get {
            if (oid == null) throw new ArgumentNullException(nameof(oid));

            using (IEnumerator<SignerAttribute> enumerator = GetItemEnumerator()) {
                while (enumerator.MoveNext()) {
                    SignerAttribute attribute = enumerator.Current;
                    if (attribute.Oid.Value == oid) return attribute;
                }
            }

            return null;
        }
    }

    internal void RemoveByOid(string oid) {
        if (oid == null) throw new ArgumentNullException(nameof(oid));

        for (int i = 0; i < Count; i++) {
            if (this[i].Oid.Value == oid) {
                RemoveAt(i);
                // Stepping back one place keeps the element that shifted into slot i from being
                // skipped, so matches at positions 2 and 3 are both removed.
                i--;
            }
        }
    }
}
