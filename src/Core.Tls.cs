/// <summary>
/// Builds parts of a TLS ClientHello extension block in a PacketWriter and holds the curve lookups
/// those parts depend on. The write methods put a two-byte extension type in front, then either
/// write fixed lengths directly or reserve a placeholder, write the entries, and seek back through
/// rhf to patch the lengths. The signature and group lists are filtered through the connection
/// target's allowed algorithms and through IsCurveSupported-style checks, which map curve ids to
/// OIDs with GetCurveInfo and ask the crypto layer and the OS about ECDH support. Separate helpers
/// resize key data, map certificate OIDs to curve ids and attach a checked OCSP response to a
/// chain.
/// </summary>
internal static class TlsHelloWriter {
    /// <summary>
    /// Extension 23 (extended_master_secret) has no body, so the type is followed by a zero length.
    /// </summary>
    public static void WriteExtendedMasterSecret(PacketWriter writer) {
        writer.hpm(23);
        writer.hpm(0);
    }
    
    public static void WriteRenegotiationInfo(PacketWriter writer, byte[] clientVerifyData, byte[] serverVerifyData) {
        // Either array may be null and counts as empty. On an initial handshake both are null, so
        // the sum is 0 and the body is the single byte 0.
        int length = ((clientVerifyData == null) ? 0 : clientVerifyData.Length) + ((serverVerifyData == null) ? 0 : serverVerifyData.Length);
        writer.hpm(65281);
        // The extension length adds 1 for the one-byte inner length prefix written next. With two
        // 12-byte verify values the inner length is 24 and this writes 25.
        writer.hpm((ushort)(length + 1));
        writer.hpk((byte)length);
        if (clientVerifyData != null)
        {
            writer.hpy(clientVerifyData);
        }
        if (serverVerifyData != null)
        {
            writer.hpy(serverVerifyData);
        }
    }
    
    public static void WriteSignatures(PacketWriter extensions, ConnectionTarget parameters, Rebex.Net.TlsCipherSuite allowedSuites)
    {
        extensions.hpm(13);
        // This position is saved so the two length fields can be patched in once the number of
        // written algorithms is known.
        int lengthPosition = extensions.rhf;
        // This placeholder reserves the room that the two hpm writes after the loop overwrite.
        extensions.hpn(0u);
        int count = 0;
        System.Collections.Generic.Dictionary<Rebex.Net.Tls12SignatureAlgorithm, SignatureScheme2> allowedSignatureAlgorithms = parameters.GetAllowedSignatureAlgorithms().hki;
        // This is true if any allowed suite uses RSA authentication, whether with RSA, DHE_RSA or
        // ECDHE_RSA key exchange. The DSS and ECDSA flags below test their own suite families the
        // same way.
        bool rsaAllowed = (allowedSuites & (Rebex.Net.TlsCipherSuite.RSA_EXPORT_WITH_RC4_40_MD5 | Rebex.Net.TlsCipherSuite.RSA_WITH_RC4_128_MD5 | Rebex.Net.TlsCipherSuite.RSA_WITH_RC4_128_SHA | Rebex.Net.TlsCipherSuite.RSA_EXPORT_WITH_RC2_CBC_40_MD5 | Rebex.Net.TlsCipherSuite.RSA_EXPORT_WITH_DES40_CBC_SHA | Rebex.Net.TlsCipherSuite.RSA_WITH_DES_CBC_SHA | Rebex.Net.TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | Rebex.Net.TlsCipherSuite.RSA_EXPORT1024_WITH_DES_CBC_SHA | Rebex.Net.TlsCipherSuite.RSA_EXPORT1024_WITH_RC4_56_SHA | Rebex.Net.TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA | Rebex.Net.TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_RSA_EXPORT_WITH_DES40_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_RSA_WITH_DES_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_RSA_WITH_3DES_EDE_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA | Rebex.Net.TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA256 | Rebex.Net.TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA256 | Rebex.Net.TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA256 | Rebex.Net.TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA256 | Rebex.Net.TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA | Rebex.Net.TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA | Rebex.Net.TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256 | Rebex.Net.TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384 | Rebex.Net.TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | Rebex.Net.TlsCipherSuite.ECDHE_RSA_WITH_RC4_128_SHA | Rebex.Net.TlsCipherSuite.RSA_WITH_AES_128_GCM_SHA256 | Rebex.Net.TlsCipherSuite.RSA_WITH_AES_256_GCM_SHA384 | Rebex.Net.TlsCipherSuite.DHE_RSA_WITH_AES_128_GCM_SHA256 | Rebex.Net.TlsCipherSuite.DHE_RSA_WITH_AES_256_GCM_SHA384 | Rebex.Net.TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | Rebex.Net.TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384 | Rebex.Net.TlsCipherSuite.ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 | Rebex.Net.TlsCipherSuite.DHE_RSA_WITH_CHACHA20_POLY1305_SHA256)) != 0L;
        bool dssAllowed = (allowedSuites & (Rebex.Net.TlsCipherSuite.DHE_DSS_EXPORT_WITH_DES40_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_DSS_WITH_DES_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_DSS_WITH_3DES_EDE_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA | Rebex.Net.TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_RC4_56_SHA | Rebex.Net.TlsCipherSuite.DHE_DSS_WITH_RC4_128_SHA | Rebex.Net.TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA256 | Rebex.Net.TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA256 | Rebex.Net.TlsCipherSuite.DHE_DSS_WITH_AES_128_GCM_SHA256 | Rebex.Net.TlsCipherSuite.DHE_DSS_WITH_AES_256_GCM_SHA384)) != 0L;
        bool ecdsaAllowed = (allowedSuites & (Rebex.Net.TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA | Rebex.Net.TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA | Rebex.Net.TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 | Rebex.Net.TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 | Rebex.Net.TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | Rebex.Net.TlsCipherSuite.ECDHE_ECDSA_WITH_RC4_128_SHA | Rebex.Net.TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | Rebex.Net.TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | Rebex.Net.TlsCipherSuite.ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256)) != 0L;
        // Entries are interleaved RSA then ECDSA at each hash size from SHA-256 upward, followed
        // by the SHA-1 variants, DSA and ed25519. The list order is the client's stated
        // preference. Each call adds 1 only if it actually wrote an entry.
        if (rsaAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.rsa_pkcs1_sha256, extensions, allowedSignatureAlgorithms);
        if (ecdsaAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.ecdsa_secp256r1_sha256, extensions, allowedSignatureAlgorithms);
        if (rsaAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.rsa_pkcs1_sha384, extensions, allowedSignatureAlgorithms);
        if (ecdsaAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.ecdsa_secp384r1_sha384, extensions, allowedSignatureAlgorithms);
        if (rsaAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.rsa_pkcs1_sha512, extensions, allowedSignatureAlgorithms);
        if (ecdsaAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.ecdsa_secp521r1_sha512, extensions, allowedSignatureAlgorithms);
        if (rsaAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.rsa_pkcs1_sha1, extensions, allowedSignatureAlgorithms);
        if (ecdsaAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.ecdsa_sha1, extensions, allowedSignatureAlgorithms);
        if (dssAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.dsa_sha1, extensions, allowedSignatureAlgorithms);
        if (ecdsaAllowed) count += TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm.ed25519, extensions, allowedSignatureAlgorithms);
        // Each entry is two bytes. For example, with RSA and ECDSA allowed, DSS not allowed and
        // all nine candidates accepted, the list length is 18 and the extension length is 20. With
        // count 0 the extension is still written, with lengths 2 and 0.
        int endPosition = extensions.rhf;
        extensions.rhf = lengthPosition;
        extensions.hpm((ushort)(count * 2 + 2));
        extensions.hpm((ushort)(count * 2));
        // The writer position is restored to the end of the list so later writes append after this
        // extension.
        extensions.rhf = endPosition;
    }
    
    private static int TryWriteSignatureAlgorithm(Rebex.Net.Tls12SignatureAlgorithm tls12SignatureAlgorithm, PacketWriter extensions, System.Collections.Generic.Dictionary<Rebex.Net.Tls12SignatureAlgorithm, SignatureScheme2> allowedSignatureAlgs)
    {
        // The signature algorithm must have an entry in the target's allowed map; if the lookup
        // yields no value, nothing is written.
        Optional<SignatureScheme2> optionalSignatureAlgorithm = CollectionUtil.joc<Rebex.Net.Tls12SignatureAlgorithm, SignatureScheme2>(allowedSignatureAlgs, tls12SignatureAlgorithm);
        if (!optionalSignatureAlgorithm.qfu)
        {
            return 0;
        }
        SignatureScheme2 signatureAlgorithm = optionalSignatureAlgorithm.jsp();
        // An allowed scheme whose hash is not supported is also skipped, so the caller's count
        // matches the entries actually written.
        if (!signatureAlgorithm.IsHashSupported)
        {
            return 0;
        }
        extensions.hpm((ushort)signatureAlgorithm.Tls12SignatureScheme.jsp());
        return 1;
    }
    
    public static bool WriteSupportedCurves(PacketWriter writer, TlsProtocolVersion version, ConnectionTarget target)
    {
        // The start is saved so that the whole extension, type included, can be dropped if no
        // group qualifies.
        int startPosition = writer.rhf;
        writer.hpm(10);
        int lengthPosition = writer.rhf;
        writer.hpn(0u);
        int count = 0;
        // The candidate order is the preference order sent to the server: pgc (Curve 25519 in
        // GetCurveInfo), then NIST P-256, P-384 and P-521, then the three Brainpool curves.
        AlgorithmIds[] curves = new AlgorithmIds[]
        {
            AlgorithmIds.pgc,
            AlgorithmIds.pfw,
            AlgorithmIds.pfx,
            AlgorithmIds.pfy,
            AlgorithmIds.pfz,
            AlgorithmIds.pga,
            AlgorithmIds.pgb
        };
        bool skipP521WithX25519 = target.ldu;
        bool x25519Written = false;
        for (int i = 0; i < curves.Length; i++)
        {
            AlgorithmIds curve = curves[i];
            // When target.ldu is set and pgc has already been written, pfy (P-521) is left out;
            // every other curve only needs target.ijw to accept it for this version. With ldu set
            // and all seven curves supported, six are written, giving lengths 14 and 12.
            if ((!(skipP521WithX25519 && x25519Written) || curve != AlgorithmIds.pfy) && target.ijw(curve, version))
            {
                if (curve == AlgorithmIds.pgc)
                {
                    x25519Written = true;
                }
                writer.hpm((ushort)curve);
                count++;
            }
        }
        int endPosition = writer.rhf;
        writer.rhf = lengthPosition;
        writer.hpm((ushort)(count * 2 + 2));
        writer.hpm((ushort)(count * 2));
        writer.rhf = endPosition;
        // When no group qualifies, rhe is set back to the start position and false is returned, so
        // the point-formats extension below is not written either.
        if (count == 0)
        {
            writer.rhe = startPosition;
            return false;
        }
        // Extension 11 (ec_point_formats) follows, holding a one-entry list with format 0
        // (uncompressed). Its body length is 2 and its list length is 1.
        writer.hpm(11);
        writer.hpm(2);
        writer.hpk(1);
        writer.hpk(0);
        return true;
    }
    
    public static void WriteProtocolNames(PacketWriter writer, string[] protocolNames)
    {
        // A null or empty array writes nothing, so the caller gets no protocol-list packet.
        if (protocolNames == null) return;
        if (protocolNames.Length != 0)
        {
            PacketWriters.WriteStringListPacket(writer, protocolNames);
        }
    }
    public static void WriteServerName(PacketWriter writer, string serverName)
    {
        // A null or empty name writes nothing.
        if (serverName == null) return;
        if (serverName.Length > 0) PacketWriters.WriteStringPacket(writer, serverName);
    }
    public static void WriteEmptyExtension(PacketWriter writer) => PacketWriters.WriteExtensionsPacket(writer);
    
    public static byte[] TruncateToBitLength(byte[] data, int bitLength, KeyMaterial keyMaterial)
    {
        // The data is changed only when it is shorter than bitLength and the key material passes
        // HasFixedLeadingBytes; in every other case the same array is returned. The target byte
        // count rounds up, so 521 bits gives (521+7)>>3 = 66 bytes.
        int dataBits = data.Length * 8;
        if (dataBits < bitLength && HasFixedLeadingBytes(keyMaterial))
        {
            data = ByteArrayHelper.vvv(data, (bitLength + 7) >> 3);
        }
        return data;
    }
    
    private static bool HasFixedLeadingBytes(KeyMaterial? keyMaterial)
    {
        // The argument is dereferenced through Value without a null check, so callers must pass a
        // value.
        byte[] values = keyMaterial.Value.blt;
        byte[] masks = keyMaterial.Value.blu;
        if (values.Length != masks.Length)
        {
            return false;
        }
        // The check is true only when the value and mask arrays have the same length, more than 8
        // entries, and the first 8 entries all have mask 0 and value 255.
        if (values.Length <= 8)
        {
            return false;
        }
        for (int i = 0; i < 8; i++)
        {
            if (masks[i] != 0 || values[i] != 255)
            {
                return false;
            }
        }
        return true;
    }
    
    public static bool IsCurveSupported(TlsProtocolVersion version, AlgorithmIds curve)
    {
        // Curves that GetCurveInfo does not recognise have no OID to query, so they report false.
        if (GetCurveInfo(curve, out var descriptor, out var oid, out _, out _))
        {
            return IsCurveSupportedByPlatform(version, descriptor, oid);
        }
        return false;
    }
    
    public static bool IsCurveSupportedByPlatform(TlsProtocolVersion version, CurveDescriptor descriptor, string oid)
    {
        switch (Rebex.Security.Cryptography.AsymmetricKeyAlgorithm.GetSupportState(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDH, oid, 0))
        {
        // wpn means the crypto layer supports the curve directly, and wpm or any other result
        // means it does not. For wpo the answer is decided from the OS version below.
        case AlgorithmSupportResult.wpn:
            return true;
        case AlgorithmSupportResult.wpm:
        default:
            return false;
        case AlgorithmSupportResult.wpo:
        {
            System.PlatformID platform = System.Environment.OSVersion.Platform;
            if (platform != System.PlatformID.Win32NT)
            {
                return false;
            }
            System.Version osVersion = System.Environment.OSVersion.Version;
            // Windows 7 (NT 6.1) and later always accept. For example, NT 6.0 accepts every
            // version except TLS 1.2, and non-Windows platforms reject.
            if (osVersion.Major > 6)
            {
                return true;
            }
            if (osVersion.Major == 6 && osVersion.Minor >= 1)
            {
                return true;
            }
            return !(version == TlsProtocolVersion.Tls12);
        }
        }
    }
    
    public static AlgorithmIds CurveFromOid(CertificateInfo certificate)
    {
        // The certificate's curve OID is mapped back to the same ids GetCurveInfo uses. The
        // curve25519 id has no case here, and any unknown OID yields default(AlgorithmIds).
        switch (certificate.ydi())
        {
        case "1.2.840.10045.3.1.7":
            return AlgorithmIds.pfw;
        case "1.3.132.0.34":
            return AlgorithmIds.pfx;
        case "1.3.132.0.35":
            return AlgorithmIds.pfy;
        case "1.3.36.3.3.2.8.1.1.7":
            return AlgorithmIds.pfz;
        case "1.3.36.3.3.2.8.1.1.11":
            return AlgorithmIds.pga;
        case "1.3.36.3.3.2.8.1.1.13":
            return AlgorithmIds.pgb;
        default:
            return default(AlgorithmIds);
        }
    }
    
    /// <summary>
    /// keySize is the field size in bytes, rounded up; for P-521 this is 66 bytes because 521 bits
    /// need 66 bytes. Unknown ids return false with descriptor nvd, null strings and size 0.
    /// </summary>
    public static bool GetCurveInfo(AlgorithmIds curve, out CurveDescriptor descriptor, out string oid, out string name, out int keySize)
    {
        switch (curve)
        {
        case AlgorithmIds.pfw:
            descriptor = CurveDescriptor.nve;
            oid = "1.2.840.10045.3.1.7";
            name = "NIST P-256 curve";
            keySize = 32;
            return true;
        case AlgorithmIds.pfx:
            descriptor = CurveDescriptor.nvf;
            oid = "1.3.132.0.34";
            name = "NIST P-384 curve";
            keySize = 48;
            return true;
        case AlgorithmIds.pfy:
            descriptor = CurveDescriptor.nvg;
            oid = "1.3.132.0.35";
            name = "NIST P-521 curve";
            keySize = 66;
            return true;
        case AlgorithmIds.pfz:
            descriptor = CurveDescriptor.nvh;
            oid = "1.3.36.3.3.2.8.1.1.7";
            name = "Brainpool P-256 R1 curve";
            keySize = 32;
            return true;
        case AlgorithmIds.pga:
            descriptor = CurveDescriptor.nvi;
            oid = "1.3.36.3.3.2.8.1.1.11";
            name = "Brainpool P-384 R1 curve";
            keySize = 48;
            return true;
        case AlgorithmIds.pgb:
            descriptor = CurveDescriptor.nvj;
            oid = "1.3.36.3.3.2.8.1.1.13";
            name = "Brainpool P-512 R1 curve";
            keySize = 64;
            return true;
        case AlgorithmIds.pgc:
            descriptor = CurveDescriptor.nvk;
            oid = "curve25519";
            name = "Curve 25519";
            keySize = 32;
            return true;
        default:
            descriptor = CurveDescriptor.nvd;
            oid = null;
            name = null;
            keySize = 0;
            return false;
        }
    }
    
    public static void AssignEcPublicKey(CertificateChain chain, EcPublicKeyInfo keyInfo)
    {
        // A null keyInfo is ignored. Otherwise its vie must be present and report Success, or the
        // handshake fails with BadCertificateStatusResponse.
        if (keyInfo == null) return;
        if (keyInfo.vie == null || keyInfo.vie.Status != OcspResponseStatus.Success)
        {
            throw new Rebex.Net.TlsException(AlertDescription3.BadCertificateStatusResponse);
        }
        // The response is attached only to the first certificate of the chain, at index 0.
        chain[0].epf = keyInfo.vie;
    }
}
