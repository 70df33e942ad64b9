/*
 * Converts elliptic-curve and X25519 keys between a binary key blob and other forms: ASN.1-encoded
 * private keys (through Asn1Encoder and Asn1Writer), uncompressed curve points, and raw X25519 key
 * pairs. Every blob starts with an 8-byte header: a 32-bit algorithm tag, one key-size byte and
 * three zero bytes. Fixed fields of key-size bytes each follow the header. Tags are either
 * generic, which isBlobForGenericAlg recognizes and which carry no extra low byte, or flagged,
 * whose low byte must equal what GetSecretAgreementFlagFromKeySize returns for the key size and
 * kind. The tag tables built once in the static constructor are shared by the tag extension
 * methods and by the converters.
 */
using System;
using System.Collections.Generic;
using Rebex.Security.Cryptography.Cng;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

internal static class EcKeyBlobConverter
{
    /// <summary>
    /// Builds every tag table and the shared exception factory once, before any member runs, so the
    /// extension methods can index the maps directly.
    /// </summary>
    static EcKeyBlobConverter()
    {
        // Tags treated as generic: a blob led by one of these skips the low-byte flag check, and
        // in ConvertPrivateBlobToStandardKey it is given a Brainpool curve OID.
        _genericTags = new List<BCryptAsymmetricAlgorithmTag>
        {
            BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag,
            BCryptAsymmetricAlgorithmTag.GenericPublicDSATag,
            BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag,
            BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag,
            BCryptAsymmetricAlgorithmTag.GenericDsaTag,
            BCryptAsymmetricAlgorithmTag.GenericECDHTag
        };

        // Tags IsDsaTag accepts: the generic DSA tag, its public and private variants, and the
        // concrete DsaTag.
        _dsaTags = new List<BCryptAsymmetricAlgorithmTag>
        {
            BCryptAsymmetricAlgorithmTag.GenericDsaTag,
            BCryptAsymmetricAlgorithmTag.DsaTag,
            BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag,
            BCryptAsymmetricAlgorithmTag.GenericPublicDSATag
        };

        // Tags IsDHTag accepts: the generic ECDH tag, its public and private variants, and the
        // concrete DiffieHellmanTag.
        _dhTags = new List<BCryptAsymmetricAlgorithmTag>
        {
            BCryptAsymmetricAlgorithmTag.GenericECDHTag,
            BCryptAsymmetricAlgorithmTag.DiffieHellmanTag,
            BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag,
            BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag,
        };

        // Collapses the public and private generic variants onto their base generic tag. None,
        // DsaTag, DiffieHellmanTag and the two base generic tags map to themselves.
        _concreteToGenericTagsMap = new Dictionary<BCryptAsymmetricAlgorithmTag, BCryptAsymmetricAlgorithmTag>
        {
            { BCryptAsymmetricAlgorithmTag.None, BCryptAsymmetricAlgorithmTag.None },
            { BCryptAsymmetricAlgorithmTag.GenericDsaTag, BCryptAsymmetricAlgorithmTag.GenericDsaTag },
            { BCryptAsymmetricAlgorithmTag.GenericECDHTag, BCryptAsymmetricAlgorithmTag.GenericECDHTag },
            { BCryptAsymmetricAlgorithmTag.GenericPublicDSATag, BCryptAsymmetricAlgorithmTag.GenericDsaTag },
            { BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag, BCryptAsymmetricAlgorithmTag.GenericDsaTag },
            { BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag, BCryptAsymmetricAlgorithmTag.GenericECDHTag },
            { BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag, BCryptAsymmetricAlgorithmTag.GenericECDHTag },
            { BCryptAsymmetricAlgorithmTag.DiffieHellmanTag, BCryptAsymmetricAlgorithmTag.DiffieHellmanTag },
            { BCryptAsymmetricAlgorithmTag.DsaTag, BCryptAsymmetricAlgorithmTag.DsaTag }
        };
        // Swaps the DSA and ECDH families while keeping the kind, for example GenericPrivateDSATag
        // becomes GenericPrivateECDHTag and back again; None stays None.
        _complementTagsMap = new Dictionary<BCryptAsymmetricAlgorithmTag, BCryptAsymmetricAlgorithmTag>()
        {
            {BCryptAsymmetricAlgorithmTag.None, BCryptAsymmetricAlgorithmTag.None },
            {BCryptAsymmetricAlgorithmTag.GenericDsaTag, BCryptAsymmetricAlgorithmTag.GenericECDHTag},
            {BCryptAsymmetricAlgorithmTag.GenericECDHTag, BCryptAsymmetricAlgorithmTag.GenericDsaTag},
            {BCryptAsymmetricAlgorithmTag.GenericPublicDSATag, BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag},
            {BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag, BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag},
            {BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag, BCryptAsymmetricAlgorithmTag.GenericPublicDSATag},
            {BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag, BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag},
            {BCryptAsymmetricAlgorithmTag.DiffieHellmanTag, BCryptAsymmetricAlgorithmTag.DsaTag},
            {BCryptAsymmetricAlgorithmTag.DsaTag, BCryptAsymmetricAlgorithmTag.DiffieHellmanTag}
        };

        // Maps each tag to its private variant; tags that are already private, None, DsaTag and
        // DiffieHellmanTag come back unchanged.
        _privateKeyTagsMap = new Dictionary<BCryptAsymmetricAlgorithmTag, BCryptAsymmetricAlgorithmTag>
        {
            { BCryptAsymmetricAlgorithmTag.None, BCryptAsymmetricAlgorithmTag.None },
            { BCryptAsymmetricAlgorithmTag.GenericDsaTag, BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag },
            { BCryptAsymmetricAlgorithmTag.GenericECDHTag, BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag },
            { BCryptAsymmetricAlgorithmTag.GenericPublicDSATag, BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag },
            { BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag, BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag },
            { BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag, BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag },
            { BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag, BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag },
            { BCryptAsymmetricAlgorithmTag.DiffieHellmanTag, BCryptAsymmetricAlgorithmTag.DiffieHellmanTag },
            { BCryptAsymmetricAlgorithmTag.DsaTag, BCryptAsymmetricAlgorithmTag.DsaTag }
        };

        // Mirror of the private map: generic tags move to their public variant, and None, DsaTag
        // and DiffieHellmanTag come back unchanged.
        _publicKeyTagsMap = new Dictionary<BCryptAsymmetricAlgorithmTag, BCryptAsymmetricAlgorithmTag>
        {
            { BCryptAsymmetricAlgorithmTag.None, BCryptAsymmetricAlgorithmTag.None },
            { BCryptAsymmetricAlgorithmTag.GenericDsaTag, BCryptAsymmetricAlgorithmTag.GenericPublicDSATag },
            { BCryptAsymmetricAlgorithmTag.GenericECDHTag, BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag },
            { BCryptAsymmetricAlgorithmTag.GenericPublicDSATag, BCryptAsymmetricAlgorithmTag.GenericPublicDSATag },
            { BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag, BCryptAsymmetricAlgorithmTag.GenericPublicDSATag },
            { BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag, BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag },
            { BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag, BCryptAsymmetricAlgorithmTag.GenericPublicECDHTag },
            { BCryptAsymmetricAlgorithmTag.DiffieHellmanTag, BCryptAsymmetricAlgorithmTag.DiffieHellmanTag },
            { BCryptAsymmetricAlgorithmTag.DsaTag, BCryptAsymmetricAlgorithmTag.DsaTag }
        };

        // The same factory is passed to every SkipBytes call, so both X25519 parsing paths supply
        // the same message.
        _createUnexpectedBlobException = () => new CryptographicException("Unexpected EC key blob data.");
    }

    private static List<BCryptAsymmetricAlgorithmTag> _genericTags;
    private static List<BCryptAsymmetricAlgorithmTag> _dsaTags;
    private static List<BCryptAsymmetricAlgorithmTag> _dhTags;

    private static Dictionary<BCryptAsymmetricAlgorithmTag, BCryptAsymmetricAlgorithmTag> _privateKeyTagsMap;
    private static Dictionary<BCryptAsymmetricAlgorithmTag, BCryptAsymmetricAlgorithmTag> _publicKeyTagsMap;
    private static Dictionary<BCryptAsymmetricAlgorithmTag, BCryptAsymmetricAlgorithmTag> _concreteToGenericTagsMap;
    private static Dictionary<BCryptAsymmetricAlgorithmTag, BCryptAsymmetricAlgorithmTag> _complementTagsMap;

    private static Func<Exception> _createUnexpectedBlobException;

    /// <summary>
    /// These are Dictionary indexer lookups, so any tag not listed in the matching map throws
    /// KeyNotFoundException rather than returning None.
    /// </summary>
    public static BCryptAsymmetricAlgorithmTag ToComplementTag(this BCryptAsymmetricAlgorithmTag tag) => _complementTagsMap[tag];
    public static BCryptAsymmetricAlgorithmTag ToGenericTag(this BCryptAsymmetricAlgorithmTag tag) => _concreteToGenericTagsMap[tag];
    /// <summary>
    /// Linear Contains over four-entry lists; GenericDsaTag counts as DSA and GenericECDHTag counts
    /// as DH.
    /// </summary>
    public static bool IsDsaTag(this BCryptAsymmetricAlgorithmTag tag) => _dsaTags.Contains(tag);
    public static bool IsDHTag(this BCryptAsymmetricAlgorithmTag tag) => _dhTags.Contains(tag);
    public static BCryptAsymmetricAlgorithmTag ToPrivateKeyTag(this BCryptAsymmetricAlgorithmTag tag) => _privateKeyTagsMap[tag];
    public static BCryptAsymmetricAlgorithmTag ToPublicKeyTag(this BCryptAsymmetricAlgorithmTag tag) => _publicKeyTagsMap[tag];

    #region Common functions

    /// <summary>
    /// Only the first four bytes are read, as the tag; the rest of the blob is not looked at.
    /// </summary>
    public static bool IsGenericKeyBlob(byte[] blob) => isBlobForGenericAlg((BCryptAsymmetricAlgorithmTag)new PacketWriter(blob).ReadInt32());

    private static bool isBlobForGenericAlg(BCryptAsymmetricAlgorithmTag tag) => _genericTags.Contains(tag);

    #endregion

    #region PrivateKey

    /// <summary>
    /// Writes the header, then three key-size fields: the public key (or zeros when null), a zero
    /// field, and the raw private key. This is the layout ParseEcPrivateKeyBlob reads back.
    /// </summary>
    public static byte[] ConvertX25519KeyPairToPrivateKeyBlob(byte[] privateKey, byte[] publicKey, BCryptAsymmetricAlgorithmTag useTag, int byteKeySize)
    {
        // The argument is replaced by the rawKey of X25519.Private, so the size check below
        // applies to that raw form, not to the bytes passed in.
        privateKey = X25519.Private(privateKey).rawKey;
        // One zero-filled buffer fills the public field when none is given, and it always fills
        // the second field.
        var emptyCoordinate = new byte[byteKeySize];
        if (publicKey == null)
            publicKey = emptyCoordinate;
        else
            if (publicKey.Length != byteKeySize)
            throw new CryptographicException("Unsupported public key size.");

        if (privateKey.Length != byteKeySize)
            throw new CryptographicException("Unsupported private key size.");

        var writer = new PacketWriter();
        // The tag is written as passed; unlike the EC converters, no low-byte flag is ORed in for
        // X25519 blobs.
        writer.WriteInt32((int)useTag);
        writer.WriteByte((byte)privateKey.Length);
        writer.WriteByte(0);
        writer.WriteByte(0);
        writer.WriteByte(0);
        writer.WriteData(publicKey);
        writer.WriteData(emptyCoordinate);
        // For byteKeySize 32 the result is 8 + 3 * 32 = 104 bytes.
        writer.WriteData(privateKey);
        return writer.ToArray();
    }

    /// <summary>
    /// Accepts only the two generic private tags; any other leading tag, including DsaTag and
    /// DiffieHellmanTag, throws "Unsupported EC private key blob."
    /// </summary>
    public static void ParseEcPrivateKeyBlob(byte[] blob, out byte[] publicKey, out byte[] privateKey)
    {
        var parser = new PacketWriter(blob);
        switch ((BCryptAsymmetricAlgorithmTag)parser.ReadInt32())
        {
            case BCryptAsymmetricAlgorithmTag.GenericPrivateDSATag:
            case BCryptAsymmetricAlgorithmTag.GenericPrivateECDHTag:
                {
                    var keySize = parser.ReadByte();
                    parser.ReadBytes(3);
                    {
                        // Header plus three fields, for example keySize 32 gives 104. A blob with
                        // missing or extra bytes is rejected before any field is read.
                        var expectedBlobSize = 8 + keySize * 3;

                        if (blob.Length != expectedBlobSize)
                            throw new CryptographicException("Unexpected EC key blob length.");

                        // The public key is read from the first field after the header, then one
                        // field is skipped, and the private key is taken from the third, as
                        // ConvertX25519KeyPairToPrivateKeyBlob writes them.
                        publicKey = new byte[keySize];
                        parser.ReadByteArray(publicKey, 0, keySize);
                        parser.SkipBytes(keySize, _createUnexpectedBlobException);

                        privateKey = new byte[keySize];
                        parser.ReadByteArray(privateKey, 0, keySize);

                        // The returned public key is what GetX509Key produces, while privateKey
                        // stays the raw third field.
                        publicKey = new X25519(publicKey).GetX509Key();

                        break;
                    }
                }

            default:
                throw new CryptographicException("Unsupported EC private key blob.");
        }
    }

    /// <summary>
    /// Decodes an ASN.1 private key, then writes a blob with the header, X and Y of the
    /// uncompressed point (or zeros), and the raw private scalar.
    /// </summary>
    public static byte[] ConvertStandardPrivateKeyToPrivateKeyBlob(byte[] privateKey, BCryptAsymmetricAlgorithmTag useTag, int byteKeySize)
    {
        var parameters = new CngKeyNameHelper();
        Asn1Encoder.DecodePrivateKey(parameters, privateKey);

        {
            var rawPrivateKey = parameters.PrivateKey.rawKey;
            var keySize = rawPrivateKey.Length;

            // This runs before the size check, so a non-generic tag with a key size other than 32,
            // 48 or 66 throws "Invalid EC key size." here first. For a 48-byte key the flag is 4 +
            // 0x30 = 0x34.
            var addSecretAgreementFlag = isBlobForGenericAlg(useTag) ? (byte)0 : GetSecretAgreementFlagFromKeySize(keySize, true);

            if (keySize != byteKeySize)
                throw new CryptographicException("Unsupported EC key size.");

            byte[] publicKey = null;
            // The public key is optional; when present it must be an uncompressed point of 1 + 2n
            // bytes, for example 65 bytes for n = 32.
            if (parameters.PublicKey != null)
            {
                publicKey = parameters.PublicKey.Value;

                if (publicKey.Length == 0)
                    throw new CryptographicException("Invalid EC public key.");
                if (publicKey[0] != 0x04 /* uncompressed point */)
                    throw new CryptographicException("Unsupported EC key.");
                if (publicKey.Length != rawPrivateKey.Length * 2 + 1)
                    throw new CryptographicException("Unexpected EC public key size.");
            }

            var writer = new PacketWriter();
            // ORing the flag fills the tag's low byte; generic tags get 0 and are written as
            // passed.
            writer.WriteInt32((int)useTag | addSecretAgreementFlag);
            writer.WriteByte((byte)rawPrivateKey.Length);
            writer.WriteByte(0);
            writer.WriteByte(0);
            writer.WriteByte(0);
            if (publicKey != null)
            {
                // Skips the leading 0x04 so only X and Y, 2n bytes, go into the blob.
                writer.WriteByteArray(publicKey, 1, publicKey.Length - 1);
            }
            else
            {
                // Zeros keep the blob at 8 + 3n bytes, so the scalar always sits at the same
                // offset.
                writer.WriteFill(0, byteKeySize * 2);
            }
            writer.WriteData(rawPrivateKey);
            return writer.ToArray();
        }
    }

    /// <summary>
    /// Rebuilds the uncompressed point and the scalar from a private blob and encodes them with a
    /// curve OID chosen from the size byte.
    /// </summary>
    public static byte[] ConvertPrivateBlobToStandardKey(byte[] blob)
    {
        var parser = new PacketWriter(blob);
        var useTag = (BCryptAsymmetricAlgorithmTag)parser.ReadInt32();
        var keySize = parser.ReadByte();
        parser.ReadBytes(3);

        // Generic blobs carry no flag and take Brainpool OIDs; every other tag must belong to the
        // DsaTag or DiffieHellmanTag family.
        var canUseCurve = !isBlobForGenericAlg(useTag);

        byte[] publicKey, privateKey;
        string curveOid;
        if (canUseCurve)
        {
            // Masking off the low byte compares only the family. The low byte must then equal the
            // private flag, for example keySize 32 requires 0x32.
            switch ((BCryptAsymmetricAlgorithmTag)(((uint)useTag) & 0xFFFFFF00))
            {
                case BCryptAsymmetricAlgorithmTag.DsaTag:
                case BCryptAsymmetricAlgorithmTag.DiffieHellmanTag:
                    var flag = GetSecretAgreementFlagFromKeySize(keySize, true);

                    if (((uint)useTag & 0xFF) != flag)
                        throw new CryptographicException("Unsupported EC private key blob.");
                    curveOid = getCurveOidFromKeySize(keySize);
                    break;

                default:
                    throw new CryptographicException("Unsupported EC private key blob.");
            }
        }
        else
        {
            // This path accepts 32, 48 or 64-byte keys, while the flagged path accepts 32, 48 or
            // 66.
            curveOid = getBrainpoolCurveOidFromKeySize(keySize);
        }

        {
            publicKey = new byte[1 + keySize * 2];
            publicKey[0] = 0x04 /* uncompressed point */;
            // Reads 2n bytes of X and Y into the array after the prefix byte, giving 0x04 || X ||
            // Y.
            parser.ReadByteArray(publicKey, 1, keySize * 2);

            privateKey = new byte[keySize];
            parser.ReadByteArray(privateKey, 0, keySize);

            // Any bytes left after the scalar mean the size byte does not fit the blob, so the
            // blob is rejected.
            if (parser.Position != parser.Length)
                throw new CryptographicException("Unexpected EC private key blob data.");

            return Asn1Writer.WritePrivateKey(new CngKeyNameHelper(privateKey, publicKey, (ObjectIdentifier)curveOid));
        }
    }
    #endregion

    #region PublicKey

    /// <summary>
    /// Writes a public blob. For EC points the size comes from the point and X and Y follow the
    /// header; for X25519 the raw key is followed by a zero field of byteKeySize.
    /// </summary>
    public static byte[] ConvertRawPublicKeyToPublicKeyBlob(byte[] publicKey, BCryptAsymmetricAlgorithmTag useTag, int byteKeySize, bool x25519)
    {
        int keySize;
        byte addSecretAgreementFlag;
        if (x25519)
        {
            // X25519 keys take their size from the array length and never get a flag, whatever tag
            // is passed.
            keySize = publicKey.Length;
            addSecretAgreementFlag = 0;
        }
        else
        {
            // The flag uses the public values, for example n = 66 gives 5 + 0x30 = 0x35.
            keySize = EcKeyHelper.GetKeySizeFromPoint(publicKey);

            addSecretAgreementFlag = isBlobForGenericAlg(useTag) ? (byte)0 : GetSecretAgreementFlagFromKeySize(keySize, false);
        }

        if (keySize != byteKeySize)
            throw new CryptographicException("Unsupported EC key size.");

        var writer = new PacketWriter();
        writer.WriteInt32((int)useTag | addSecretAgreementFlag);
        writer.WriteByte((byte)keySize);
        writer.WriteByte(0);
        writer.WriteByte(0);
        writer.WriteByte(0);
        if (!x25519)
            writer.WriteByteArray(publicKey, 1, publicKey.Length - 1);
        else
        {
            writer.WriteData(publicKey);
            // For n = 32 the X25519 public blob is 8 + 32 + 32 = 72 bytes.
            writer.WriteData(new byte[byteKeySize]);
        }
        return writer.ToArray();
    }

    /// <summary>
    /// Reads a public blob back. The x25519 argument must match the one used when writing, because
    /// the blob does not record it.
    /// </summary>
    public static byte[] ConvertPublicKeyBlobToRaw(byte[] blob, bool x25519)
    {
        var parser = new PacketWriter(blob);
        var useTag = (BCryptAsymmetricAlgorithmTag)parser.ReadInt32();
        var keySize = parser.ReadByte();
        parser.ReadBytes(3);

        var canUseCurve = !isBlobForGenericAlg(useTag);

        if (canUseCurve)
        {
            switch ((BCryptAsymmetricAlgorithmTag)(((uint)useTag) & 0xFFFFFF00))
            {
                case BCryptAsymmetricAlgorithmTag.DsaTag:
                case BCryptAsymmetricAlgorithmTag.DiffieHellmanTag:
                    // Public flags use the odd values, for example keySize 48 requires the low
                    // byte 0x33.
                    var flag = GetSecretAgreementFlagFromKeySize(keySize, false);
                    if (((uint)useTag & 0xFF) != flag)
                        throw new CryptographicException("Unsupported EC public key blob.");
                    break;

                default:
                    throw new CryptographicException("Unsupported EC public key blob.");
            }
        }

        {
            byte[] publicKey;
            if (x25519)
            {
                publicKey = new byte[keySize];
                parser.ReadByteArray(publicKey, 0, keySize);
                // The second field is skipped and its content is not checked.
                parser.SkipBytes(keySize, _createUnexpectedBlobException);
            }
            else
            {
                // EC keys come back as 0x04 || X || Y, 2n + 1 bytes.
                publicKey = new byte[keySize * 2 + 1];
                publicKey[0] = 0x04 /* uncompressed point */;
                parser.ReadByteArray(publicKey, 1, keySize * 2);
            }

            // Trailing bytes after the expected fields cause the blob to be rejected.
            if (parser.Position != parser.Length)
                throw new CryptographicException("Unexpected EC public key blob data.");

            return publicKey;
        }
    }
    #endregion

    /// <summary>
    /// Maps key size and key kind to a tag low byte: sizes 32, 48 and 66 give 1, 3 and 5 for public
    /// keys and 2, 4 and 6 for private keys, each plus 0x30. Any other size throws.
    /// </summary>
    private static byte GetSecretAgreementFlagFromKeySize(int keySize, bool isPrivateKey)
    {
        byte remainder = 0;
        if (!isPrivateKey)
        {
            if (keySize == 32)
            {
                remainder = 1;
            }
            else if (keySize == 48)
            {
                remainder = 3;
            }
            else if (keySize == 66)
            {
                remainder = 5;
            }
            else
            {
                throw new CryptographicException("Invalid EC key size.");
            }
        }
        else
        {
            if (keySize == 32)
            {
                remainder = 2;
            }
            else if (keySize == 48)
            {
                remainder = 4;
            }
            else if (keySize == 66)
            {
                remainder = 6;
            }
            else
            {
                throw new CryptographicException("Invalid EC key size.");
            }
        }

        // For example a 32-byte public key gives 0x31 and a 32-byte private key gives 0x32.
        return (byte)(remainder + 0x30);
    }

    #region helper

    /// <summary>
    /// Called only for generic private blobs. It accepts 64, a size the flag function rejects.
    /// </summary>
    private static string getBrainpoolCurveOidFromKeySize(int keySize)
    {
        switch (keySize)
        {
            case 32: //brainpoolP256r1
                return "1.3.36.3.3.2.8.1.1.7";
            case 48: //brainpoolP384r1
                return "1.3.36.3.3.2.8.1.1.11";
            case 64: //brainpoolP512r1
                return "1.3.36.3.3.2.8.1.1.13";

            default:
                throw new CryptographicException("Invalid EC key size.");
        }
    }

    /// <summary>
    /// Called only for flagged private blobs, after GetSecretAgreementFlagFromKeySize has already
    /// accepted the same size, so the default case is reached only for sizes that already failed
    /// there.
    /// </summary>
    private static string getCurveOidFromKeySize(int keySize)
    {
        switch (keySize)
        {
            case 32: //nistP256
                return "1.2.840.10045.3.1.7";
            case 48: //nistP384
                return "1.3.132.0.34";
            case 66: //nistP521
                return "1.3.132.0.35";

            default:
                throw new CryptographicException("Invalid EC key size.");
        }
    }

    #endregion
}
