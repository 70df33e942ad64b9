using System;

namespace Rebex.Net
{
    /// <summary>
    /// TLS cipher suites.
    /// </summary>
    [Flags]
    public enum TlsCipherSuite : long
    {
        /// <summary>
        /// No TLS cipher suite.
        /// </summary>
        None = 0,

        /// <summary>
        /// RSA_EXPORT_WITH_RC4_40_MD5 cipher suite.
        /// </summary>
        RSA_EXPORT_WITH_RC4_40_MD5 = 1,

        /// <summary>
        /// RSA_WITH_RC4_128_MD5 cipher suite.
        /// </summary>
        RSA_WITH_RC4_128_MD5 = 2,

        /// <summary>
        /// RSA_WITH_RC4_128_SHA cipher suite.
        /// </summary>
        RSA_WITH_RC4_128_SHA = 4,

        /// <summary>
        /// RSA_EXPORT_WITH_RC2_CBC_40_MD5 cipher suite.
        /// </summary>
        RSA_EXPORT_WITH_RC2_CBC_40_MD5 = 8,

        /// <summary>
        /// RSA_EXPORT_WITH_DES40_CBC_SHA cipher suite.
        /// </summary>
        RSA_EXPORT_WITH_DES40_CBC_SHA = 16,

        /// <summary>
        /// RSA_WITH_DES_CBC_SHA cipher suite.
        /// </summary>
        RSA_WITH_DES_CBC_SHA = 32,

        /// <summary>
        /// RSA_WITH_3DES_EDE_CBC_SHA cipher suite.
        /// </summary>
        RSA_WITH_3DES_EDE_CBC_SHA = 64,

        /// <summary>
        /// RSA_EXPORT1024_WITH_DES_CBC_SHA cipher suite.
        /// </summary>
        RSA_EXPORT1024_WITH_DES_CBC_SHA = 128,

        /// <summary>
        /// RSA_EXPORT1024_WITH_RC4_56_SHA cipher suite.
        /// </summary>
        RSA_EXPORT1024_WITH_RC4_56_SHA = 256,

        /// <summary>
        /// RSA_WITH_AES_128_CBC_SHA cipher suite.
        /// </summary>
        RSA_WITH_AES_128_CBC_SHA = 512,

        /// <summary>
        /// RSA_WITH_AES_256_CBC_SHA cipher suite.
        /// </summary>
        RSA_WITH_AES_256_CBC_SHA = 1024,

        /// <summary>
        /// DHE_DSS_EXPORT_WITH_DES40_CBC_SHA cipher suite.
        /// </summary>
        DHE_DSS_EXPORT_WITH_DES40_CBC_SHA = 2048,

        /// <summary>
        /// DHE_DSS_WITH_DES_CBC_SHA cipher suite.
        /// </summary>
        DHE_DSS_WITH_DES_CBC_SHA = 4096,

        /// <summary>
        /// DHE_DSS_WITH_3DES_EDE_CBC_SHA cipher suite.
        /// </summary>
        DHE_DSS_WITH_3DES_EDE_CBC_SHA = 8192,

        /// <summary>
        /// DHE_DSS_WITH_AES_128_CBC_SHA cipher suite.
        /// </summary>
        DHE_DSS_WITH_AES_128_CBC_SHA = 16384,

        /// <summary>
        /// DHE_DSS_WITH_AES_256_CBC_SHA cipher suite.
        /// </summary>
        DHE_DSS_WITH_AES_256_CBC_SHA = 32768,

        /// <summary>
        /// DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA cipher suite.
        /// </summary>
        DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA = 65536,

        /// <summary>
        /// DHE_DSS_EXPORT1024_WITH_RC4_56_SHA cipher suite.
        /// </summary>
        DHE_DSS_EXPORT1024_WITH_RC4_56_SHA = 131072,

        /// <summary>
        /// DHE_DSS_WITH_RC4_128_SHA cipher suite.
        /// </summary>
        DHE_DSS_WITH_RC4_128_SHA = 262144,

        /// <summary>
        /// DHE_RSA_EXPORT_WITH_DES40_CBC_SHA cipher suite.
        /// </summary>
        DHE_RSA_EXPORT_WITH_DES40_CBC_SHA = 524288,

        /// <summary>
        /// DHE_RSA_WITH_DES_CBC_SHA cipher suite.
        /// </summary>
        DHE_RSA_WITH_DES_CBC_SHA = 1048576,

        /// <summary>
        /// DHE_RSA_WITH_3DES_EDE_CBC_SHA cipher suite.
        /// </summary>
        DHE_RSA_WITH_3DES_EDE_CBC_SHA = 2097152,

        /// <summary>
        /// DHE_RSA_WITH_AES_128_CBC_SHA cipher suite.
        /// </summary>
        DHE_RSA_WITH_AES_128_CBC_SHA = 4194304,

        /// <summary>
        /// DHE_RSA_WITH_AES_256_CBC_SHA cipher suite.
        /// </summary>
        DHE_RSA_WITH_AES_256_CBC_SHA = 8388608,

        /// <summary>
        /// RSA_WITH_AES_128_CBC_SHA256 cipher suite.
        /// </summary>
        RSA_WITH_AES_128_CBC_SHA256 = 16777216,

        /// <summary>
        /// RSA_WITH_AES_256_CBC_SHA256 cipher suite.
        /// </summary>
        RSA_WITH_AES_256_CBC_SHA256 = 33554432,

        /// <summary>
        /// DHE_DSS_WITH_AES_128_CBC_SHA256 cipher suite.
        /// </summary>
        DHE_DSS_WITH_AES_128_CBC_SHA256 = 67108864,

        /// <summary>
        /// DHE_RSA_WITH_AES_128_CBC_SHA256 cipher suite.
        /// </summary>
        DHE_RSA_WITH_AES_128_CBC_SHA256 = 134217728,

        /// <summary>
        /// DHE_DSS_WITH_AES_256_CBC_SHA256 cipher suite.
        /// </summary>
        DHE_DSS_WITH_AES_256_CBC_SHA256 = 268435456,

        /// <summary>
        /// DHE_RSA_WITH_AES_256_CBC_SHA256 cipher suite.
        /// </summary>
        DHE_RSA_WITH_AES_256_CBC_SHA256 = 536870912,

        /// <summary>
        /// ECDHE_RSA_WITH_AES_128_CBC_SHA cipher suite.
        /// </summary>
        ECDHE_RSA_WITH_AES_128_CBC_SHA = 1073741824,

        /// <summary>
        /// ECDHE_RSA_WITH_AES_256_CBC_SHA cipher suite.
        /// </summary>
        ECDHE_RSA_WITH_AES_256_CBC_SHA = 2147483648,

        /// <summary>
        /// ECDHE_RSA_WITH_AES_128_CBC_SHA256 cipher suite.
        /// </summary>
        ECDHE_RSA_WITH_AES_128_CBC_SHA256 = 4294967296,

        /// <summary>
        /// ECDHE_RSA_WITH_AES_256_CBC_SHA384 cipher suite.
        /// </summary>
        ECDHE_RSA_WITH_AES_256_CBC_SHA384 = 8589934592,

        /// <summary>
        /// ECDHE_RSA_WITH_3DES_EDE_CBC_SHA cipher suite.
        /// </summary>
        ECDHE_RSA_WITH_3DES_EDE_CBC_SHA = 17179869184,

        /// <summary>
        /// ECDHE_RSA_WITH_RC4_128_SHA cipher suite.
        /// </summary>
        ECDHE_RSA_WITH_RC4_128_SHA = 34359738368,

        /// <summary>
        /// ECDHE_ECDSA_WITH_AES_128_CBC_SHA cipher suite.
        /// </summary>
        ECDHE_ECDSA_WITH_AES_128_CBC_SHA = 68719476736,

        /// <summary>
        /// ECDHE_ECDSA_WITH_AES_256_CBC_SHA cipher suite.
        /// </summary>
        ECDHE_ECDSA_WITH_AES_256_CBC_SHA = 137438953472,

        /// <summary>
        /// ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 cipher suite.
        /// </summary>
        ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 = 274877906944,

        /// <summary>
        /// ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 cipher suite.
        /// </summary>
        ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 = 549755813888,

        /// <summary>
        /// ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA cipher suite.
        /// </summary>
        ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA = 1099511627776,

        /// <summary>
        /// ECDHE_ECDSA_WITH_RC4_128_SHA cipher suite.
        /// </summary>
        ECDHE_ECDSA_WITH_RC4_128_SHA = 2199023255552,

        /// <summary>
        /// RSA_WITH_AES_128_GCM_SHA256 cipher suite.
        /// </summary>
        RSA_WITH_AES_128_GCM_SHA256 = 4398046511104,

        /// <summary>
        /// RSA_WITH_AES_256_GCM_SHA384 cipher suite.
        /// </summary>
        RSA_WITH_AES_256_GCM_SHA384 = 8796093022208,

        /// <summary>
        /// DHE_RSA_WITH_AES_128_GCM_SHA256 cipher suite.
        /// </summary>
        DHE_RSA_WITH_AES_128_GCM_SHA256 = 17592186044416,

        /// <summary>
        /// DHE_RSA_WITH_AES_256_GCM_SHA384 cipher suite.
        /// </summary>
        DHE_RSA_WITH_AES_256_GCM_SHA384 = 35184372088832,

        /// <summary>
        /// DHE_DSS_WITH_AES_128_GCM_SHA256 cipher suite.
        /// </summary>
        DHE_DSS_WITH_AES_128_GCM_SHA256 = 70368744177664,

        /// <summary>
        /// DHE_DSS_WITH_AES_256_GCM_SHA384 cipher suite.
        /// </summary>
        DHE_DSS_WITH_AES_256_GCM_SHA384 = 140737488355328,

        /// <summary>
        /// ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 cipher suite.
        /// </summary>
        ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 = 281474976710656,

        /// <summary>
        /// ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 cipher suite.
        /// </summary>
        ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 = 562949953421312,

        /// <summary>
        /// ECDHE_RSA_WITH_AES_128_GCM_SHA256 cipher suite.
        /// </summary>
        ECDHE_RSA_WITH_AES_128_GCM_SHA256 = 1125899906842624,

        /// <summary>
        /// ECDHE_RSA_WITH_AES_256_GCM_SHA384 cipher suite.
        /// </summary>
        ECDHE_RSA_WITH_AES_256_GCM_SHA384 = 2251799813685248,

        /// <summary>
        /// ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 cipher suite.
        /// </summary>
        ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 = 4503599627370496,

        /// <summary>
        /// ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 cipher suite.
        /// </summary>
        ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 = 288230376151711744,

        /// <summary>
        /// DHE_RSA_WITH_CHACHA20_POLY1305_SHA256 cipher suite.
        /// </summary>
        DHE_RSA_WITH_CHACHA20_POLY1305_SHA256 = 576460752303423488,

        /// <summary>
        /// DH_anon_WITH_RC4_128_MD5 cipher suite.
        /// </summary>
        DH_anon_WITH_RC4_128_MD5 = 4611686018427387904,

        /// <summary>
        /// DH_anon_WITH_3DES_EDE_CBC_SHA cipher suite.
        /// </summary>
        DH_anon_WITH_3DES_EDE_CBC_SHA = 2305843009213693952,

        /// <summary>
        /// DH_anon_WITH_DES_CBC_SHA cipher suite.
        /// </summary>
        DH_anon_WITH_DES_CBC_SHA = 1152921504606846976,

        /// <summary>
        /// DH_anon_WITH_AES_256_CBC_SHA256 cipher suite.
        /// </summary>
        DH_anon_WITH_AES_256_CBC_SHA256 = 144115188075855872,

        /// <summary>
        /// DH_anon_WITH_AES_128_CBC_SHA256 cipher suite.
        /// </summary>
        DH_anon_WITH_AES_128_CBC_SHA256 = 36028797018963968,

        /// <summary>
        /// DH_anon_WITH_AES_128_CBC_SHA cipher suite.
        /// </summary>
        DH_anon_WITH_AES_128_CBC_SHA = 18014398509481984,

        /// <summary>
        /// DH_anon_WITH_AES_256_CBC_SHA cipher suite.
        /// </summary>
        DH_anon_WITH_AES_256_CBC_SHA = 9007199254740992,

        /// <summary>
        /// Common cipher suites.
        /// </summary>
        Common = 296969503948932608,

        /// <summary>
        /// Fast cipher suites.
        /// </summary>
        Fast = 4236156359147520,

        /// <summary>
        /// Secure cipher suites.
        /// </summary>
        Secure = 873483661670875136,

        /// <summary>
        /// Weak cipher suites.
        /// </summary>
        Weak = 212432653968960,

        /// <summary>
        /// Vulnerable cipher suites.
        /// </summary>
        Vulnerable = 2233385032127,

        /// <summary>
        /// Anonymous cipher suites.
        /// </summary>
        Anonymous = 8277616115106971648,

        /// <summary>
        /// All cipher suites.
        /// </summary>
        All = 873698327709876223,
    }
}
