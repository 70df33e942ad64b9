/*
 * Converts ProtocolVersion3 values to two other version enums through fixed lookup tables filled
 * once in the static constructor, and folds certain version values into Tls13. Both tables hold
 * the same five keys, None through Tls12, and lookups use the dictionary indexer, so any value
 * outside those keys throws KeyNotFoundException.
 */
using System.Collections.Generic;
using Rebex.Net;

// ReSharper disable once CheckNamespace
internal static class TlsVersionMap
{
    private static readonly Dictionary<ProtocolVersion3, TlsVersion> tlsVersions;
    private static readonly Dictionary<ProtocolVersion3, TlsProtocolVersion> protocolVersions;

    public static TlsVersion ToTlsVersion(this ProtocolVersion3 version) => TlsVersionMap.tlsVersions[version];

    public static TlsProtocolVersion ToSuite(this ProtocolVersion3 version) => TlsVersionMap.protocolVersions[version];

    /// <summary>
    /// Returns Tls13 when TlsHelpers.IsTls1Version accepts the value and every bit of the mask
    /// 0x7F00 (32512) is set in it; all other values come back unchanged.
    /// </summary>
    public static ProtocolVersion3 NormalizeVersion(this ProtocolVersion3 version) => !TlsHelpers.IsTls1Version(version) || ((int) version & 32512) != 32512 ? version : ProtocolVersion3.Tls13;

    static TlsVersionMap()
    {
        TlsVersionMap.tlsVersions = new Dictionary<ProtocolVersion3, TlsVersion>
        {
            {ProtocolVersion3.None, TlsVersion.None},
            {ProtocolVersion3.Ssl30, TlsVersion.SSL30},
            {ProtocolVersion3.Tls10, TlsVersion.TLS10},
            {ProtocolVersion3.Tls11, TlsVersion.TLS11},
            {ProtocolVersion3.Tls12, TlsVersion.TLS12}
        };

        TlsVersionMap.protocolVersions = new Dictionary<ProtocolVersion3, TlsProtocolVersion>
        {
            {ProtocolVersion3.None, TlsProtocolVersion.None},
            {ProtocolVersion3.Ssl30, TlsProtocolVersion.Ssl30},
            {ProtocolVersion3.Tls10, TlsProtocolVersion.Tls10},
            {ProtocolVersion3.Tls11, TlsProtocolVersion.Tls11},
            {ProtocolVersion3.Tls12, TlsProtocolVersion.Tls12}
        };
    }
}
