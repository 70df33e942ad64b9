using System;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Represents a <b>MessageImprint</b> block used in TSP requests.
/// </summary>
internal class MessageImprint : IAsn1Node
{
    private AlgorithmIdentifier _hashAlgorithm;
    private Asn1OctetString _hash;

    /// <summary>
    /// Gets the <see cref="Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier"/> object stored in this hash.
    /// </summary>
    public AlgorithmIdentifier Algorithm => _hashAlgorithm;

    /// <summary>
    /// Gets id of the hash algorithm.
    /// </summary>
    public HashingAlgorithmId HashAlgorithm => _hashAlgorithm.GetHashingAlgorithmId(true);

    /// <summary>
    /// Raw data of the hash.
    /// </summary>
    internal byte[] HashBytes => _hash.omr;

    /// <summary>
    /// Gets a copy of the hash data.
    /// </summary>
    public byte[] GetHashCopy() => (byte[])_hash.omr.Clone();

    /// <summary>
    /// Children are created up front because CreateNode hands back these same instances by
    /// position: 0 the algorithm, 1 the hash. Finish checks nothing, so an incomplete block keeps
    /// empty children.
    /// </summary>
    internal MessageImprint()
    {
        _hashAlgorithm = new AlgorithmIdentifier();
        _hash = new Asn1OctetString();
    }

    /// <summary>
    /// The hash is not checked against the algorithm's output length, so the caller must pass a
    /// digest made with that algorithm.
    /// </summary>
    internal MessageImprint(HashingAlgorithmId algorithm, byte[] hash)
    {
        if (hash == null)
            throw new ArgumentNullException("hash");
        // A null result means the digest algorithm has no identifier here. It is reported as an
        // out-of-range argument.
        _hashAlgorithm = AlgorithmIdentifier.FromDigestAlgorithm(algorithm, false);
        if (_hashAlgorithm == null)
            throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException("algorithm", algorithm, "Unsupported hash algorithm.");
        _hash = new Asn1OctetString(hash, true);
    }

    void IAsn1Node.Begin(Asn1Type type, bool constructed, int depth)
    {
        Asn1Encoder.vja(Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int depth)
    {
        switch (depth)
        {
            case 0:
                return _hashAlgorithm;

            case 1:
                return _hash;
        }
        return null;
    }

    void IAsn1Node.GrowNode(byte[] data, int offset, int count) { }

    void IAsn1Node.Finish() { }

    void IAsn1Node.Save(Asn1Writer writer)
    {
        // Algorithm first, then hash. The encoded order must match the read order used by
        // CreateNode.
        IAsn1Node[] temp = new IAsn1Node[] { _hashAlgorithm, _hash };
        writer.tsn(temp);
    }
}
