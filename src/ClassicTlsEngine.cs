/*
 * Runs one end of a TLS 1.0–1.2 connection over an ITransport2. Handshake sends control to
 * RunClient or RunServer, which build messages with Writer, parse them with Reader, and add each
 * message to _transcript in wire order before the ChangeCipherSpec and Finished exchange. Key
 * material flows from the two randoms and the pre-master secret through ComputeMasterSecret and
 * DeriveKeys into two RecordCipher objects, which WriteChangeCipherSpec and ReadChangeCipherSpec
 * install for writing and reading. All traffic goes through ReadRecord and WriteRecords; reads
 * first drain bytes handed over in PendingReceived. After Handshake returns, Send, Receive and
 * Close use the same record layer, with _writeLock around writes and _readLock around Receive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// The TLS 1.0-1.2 engine both cores run: the handshake from ClientHello to Finished for the
/// client and the server end (RSA, DHE and ECDHE key exchange, RSA and ECDSA signatures, extended
/// master secret, client certificates) and the record layer (HMAC with AES/3DES CBC, AES-GCM,
/// ChaCha20-Poly1305) over the core's transport.
/// </summary>
internal sealed class ClassicTlsEngine
{
	#region constants

	/// <summary>
	/// Record content types, the first byte of every record header; ReadRecord refuses any other
	/// value, so these four are the only record kinds the engine handles.
	/// </summary>
	private const byte ContentChangeCipherSpec = 20;
	private const byte ContentAlert = 21;
	private const byte ContentHandshake = 22;
	private const byte ContentApplicationData = 23;

	/// <summary>
	/// Handshake message types, the first byte of each message header; HelloRequest is never sent,
	/// only skipped by ReadHandshakeAny on the client.
	/// </summary>
	private const byte HelloRequest = 0;
	private const byte ClientHello = 1;
	private const byte ServerHello = 2;
	private const byte Certificate = 11;
	private const byte ServerKeyExchange = 12;
	private const byte CertificateRequest = 13;
	private const byte ServerHelloDone = 14;
	private const byte CertificateVerify = 15;
	private const byte ClientKeyExchange = 16;
	private const byte Finished = 20;

	/// <summary>
	/// Extension type numbers; ParseClientHello and ParseServerHello skip every other type without
	/// looking at its data.
	/// </summary>
	private const int ExtServerName = 0;
	private const int ExtSupportedGroups = 10;
	private const int ExtEcPointFormats = 11;
	private const int ExtSignatureAlgorithms = 13;
	private const int ExtExtendedMasterSecret = 23;
	private const int ExtRenegotiationInfo = 0xff01;

	/// <summary>
	/// The largest plaintext per record: WriteRecords cuts data into fragments of at most this
	/// size, and ReadRecord accepts bodies up to 2048 bytes longer to leave room for an IV, MAC,
	/// padding or tag.
	/// </summary>
	private const int MaxFragment = 16384;

	/// <summary>The signature schemes offered and accepted in TLS 1.2, in order of preference.</summary>
	private static readonly ushort[] SignatureSchemes =
	{
		0x0804, 0x0805, 0x0806, // rsa_pss_rsae_sha256/384/512
		0x0401, 0x0501, 0x0601, // rsa_pkcs1_sha256/384/512
		0x0403, 0x0503, 0x0603, // ecdsa_secp256r1_sha256, secp384r1_sha384, secp521r1_sha512
		0x0201, 0x0203,         // rsa_pkcs1_sha1, ecdsa_sha1
	};

	#endregion

	#region cipher suites

	/// <summary>
	/// The suite's key exchange; RunClient and RunServer branch on it, and the client also requires
	/// an EC certificate key exactly when it is EcdheEcdsa.
	/// </summary>
	private enum KeyExchange { Rsa, DheRsa, EcdheRsa, EcdheEcdsa }

	/// <summary>
	/// AesGcm and ChaCha20Poly1305 are the AEAD ciphers (see Suite.IsAead); the other two use
	/// MAC-then-encrypt CBC in RecordCipher.
	/// </summary>
	private enum BulkCipher { AesCbc, TripleDesCbc, AesGcm, ChaCha20Poly1305 }

	/// <summary>
	/// One row of the suite table; its derived properties size the key block in DeriveKeys and
	/// select the branch RecordCipher takes for each record.
	/// </summary>
	private sealed class Suite
	{
		/// <summary>
		/// The two-byte code sent in ClientHello and ServerHello and matched against them.
		/// </summary>
		public ushort Id;
		/// <summary>
		/// The TlsCipherSuite bit that IsSuiteAllowed tests against AllowedSuites; its name also
		/// serves as SuiteName and in the log line.
		/// </summary>
		public TlsCipherSuite Flag;
		public KeyExchange KeyExchange;
		public BulkCipher Cipher;
		/// <summary>
		/// Key length in bytes: 16 or 32 for AES and ChaCha20, 24 for 3DES.
		/// </summary>
		public int KeyLength;
		public SignatureHashAlgorithm Mac; // Unsupported for AEAD suites
		/// <summary>
		/// Used only at TLS 1.2; below it PrfHash and TranscriptHash use MD5 with SHA-1 whatever
		/// this says.
		/// </summary>
		public SignatureHashAlgorithm PrfHash; // for TLS 1.2
		/// <summary>
		/// Set for suites defined only for TLS 1.2 (GCM, ChaCha20 and the SHA-256/384 MACs);
		/// IsSuiteAllowed drops them at lower versions.
		/// </summary>
		public bool Tls12Only;

		public bool IsAead => Cipher == BulkCipher.AesGcm || Cipher == BulkCipher.ChaCha20Poly1305;

		/// <summary>
		/// HMAC output size in bytes; 0 for AEAD suites, whose Mac is Unsupported, so DeriveKeys
		/// then takes no MAC keys from the key block.
		/// </summary>
		public int MacLength => Mac == SignatureHashAlgorithm.SHA1 ? 20 : Mac == SignatureHashAlgorithm.SHA256 ? 32 : Mac == SignatureHashAlgorithm.SHA384 ? 48 : 0;

		/// <summary>
		/// Only CBC uses it as a block size, but FixedIvLength falls back to it for CBC suites.
		/// </summary>
		public int BlockSize => Cipher == BulkCipher.TripleDesCbc ? 8 : 16;

		/// <summary>
		/// The IV bytes taken from the key block per direction: the 4-byte GCM salt, the 12-byte
		/// ChaCha20 nonce base, or one block for CBC, which is the first chained IV in TLS 1.0 and
		/// unused in TLS 1.1+, where each record carries its own IV.
		/// </summary>
		public int FixedIvLength => Cipher == BulkCipher.AesGcm ? 4 : Cipher == BulkCipher.ChaCha20Poly1305 ? 12 : BlockSize;

		public string Name => Flag.ToString();
	}

	/// <summary>
	/// Short factory for the table below; the last argument sets Tls12Only.
	/// </summary>
	private static Suite S(ushort id, TlsCipherSuite flag, KeyExchange kx, BulkCipher cipher, int keyLength, SignatureHashAlgorithm mac, SignatureHashAlgorithm prf, bool tls12)
	{
		return new Suite { Id = id, Flag = flag, KeyExchange = kx, Cipher = cipher, KeyLength = keyLength, Mac = mac, PrfHash = prf, Tls12Only = tls12 };
	}

	/// <summary>
	/// Short names for the table; NoMac marks the AEAD rows.
	/// </summary>
	private const SignatureHashAlgorithm NoMac = SignatureHashAlgorithm.Unsupported;
	private const SignatureHashAlgorithm Sha1 = SignatureHashAlgorithm.SHA1;
	private const SignatureHashAlgorithm Sha256 = SignatureHashAlgorithm.SHA256;
	private const SignatureHashAlgorithm Sha384 = SignatureHashAlgorithm.SHA384;

	/// <summary>
	/// The suites the engine runs, in the server's order of preference. Suites the enum lists
	/// but that are not here (RC4, DES, export, DSS, anonymous) are never offered or accepted.
	/// </summary>
	private static readonly Suite[] Suites =
	{
		S(0xC02B, TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256, KeyExchange.EcdheEcdsa, BulkCipher.AesGcm, 16, NoMac, Sha256, true),
		S(0xC02C, TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384, KeyExchange.EcdheEcdsa, BulkCipher.AesGcm, 32, NoMac, Sha384, true),
		S(0xCCA9, TlsCipherSuite.ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256, KeyExchange.EcdheEcdsa, BulkCipher.ChaCha20Poly1305, 32, NoMac, Sha256, true),
		S(0xC02F, TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256, KeyExchange.EcdheRsa, BulkCipher.AesGcm, 16, NoMac, Sha256, true),
		S(0xC030, TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384, KeyExchange.EcdheRsa, BulkCipher.AesGcm, 32, NoMac, Sha384, true),
		S(0xCCA8, TlsCipherSuite.ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256, KeyExchange.EcdheRsa, BulkCipher.ChaCha20Poly1305, 32, NoMac, Sha256, true),
		S(0x009E, TlsCipherSuite.DHE_RSA_WITH_AES_128_GCM_SHA256, KeyExchange.DheRsa, BulkCipher.AesGcm, 16, NoMac, Sha256, true),
		S(0x009F, TlsCipherSuite.DHE_RSA_WITH_AES_256_GCM_SHA384, KeyExchange.DheRsa, BulkCipher.AesGcm, 32, NoMac, Sha384, true),
		S(0xCCAA, TlsCipherSuite.DHE_RSA_WITH_CHACHA20_POLY1305_SHA256, KeyExchange.DheRsa, BulkCipher.ChaCha20Poly1305, 32, NoMac, Sha256, true),
		S(0xC023, TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256, KeyExchange.EcdheEcdsa, BulkCipher.AesCbc, 16, Sha256, Sha256, true),
		S(0xC024, TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384, KeyExchange.EcdheEcdsa, BulkCipher.AesCbc, 32, Sha384, Sha384, true),
		S(0xC027, TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256, KeyExchange.EcdheRsa, BulkCipher.AesCbc, 16, Sha256, Sha256, true),
		S(0xC028, TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384, KeyExchange.EcdheRsa, BulkCipher.AesCbc, 32, Sha384, Sha384, true),
		S(0x0067, TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA256, KeyExchange.DheRsa, BulkCipher.AesCbc, 16, Sha256, Sha256, true),
		S(0x006B, TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA256, KeyExchange.DheRsa, BulkCipher.AesCbc, 32, Sha256, Sha256, true),
		S(0xC009, TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA, KeyExchange.EcdheEcdsa, BulkCipher.AesCbc, 16, Sha1, Sha256, false),
		S(0xC00A, TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA, KeyExchange.EcdheEcdsa, BulkCipher.AesCbc, 32, Sha1, Sha256, false),
		S(0xC013, TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA, KeyExchange.EcdheRsa, BulkCipher.AesCbc, 16, Sha1, Sha256, false),
		S(0xC014, TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA, KeyExchange.EcdheRsa, BulkCipher.AesCbc, 32, Sha1, Sha256, false),
		S(0x0033, TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA, KeyExchange.DheRsa, BulkCipher.AesCbc, 16, Sha1, Sha256, false),
		S(0x0039, TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA, KeyExchange.DheRsa, BulkCipher.AesCbc, 32, Sha1, Sha256, false),
		S(0x009C, TlsCipherSuite.RSA_WITH_AES_128_GCM_SHA256, KeyExchange.Rsa, BulkCipher.AesGcm, 16, NoMac, Sha256, true),
		S(0x009D, TlsCipherSuite.RSA_WITH_AES_256_GCM_SHA384, KeyExchange.Rsa, BulkCipher.AesGcm, 32, NoMac, Sha384, true),
		S(0x003C, TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA256, KeyExchange.Rsa, BulkCipher.AesCbc, 16, Sha256, Sha256, true),
		S(0x003D, TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA256, KeyExchange.Rsa, BulkCipher.AesCbc, 32, Sha256, Sha256, true),
		S(0x002F, TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA, KeyExchange.Rsa, BulkCipher.AesCbc, 16, Sha1, Sha256, false),
		S(0x0035, TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA, KeyExchange.Rsa, BulkCipher.AesCbc, 32, Sha1, Sha256, false),
		S(0xC012, TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA, KeyExchange.EcdheRsa, BulkCipher.TripleDesCbc, 24, Sha1, Sha256, false),
		S(0xC008, TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA, KeyExchange.EcdheEcdsa, BulkCipher.TripleDesCbc, 24, Sha1, Sha256, false),
		S(0x0016, TlsCipherSuite.DHE_RSA_WITH_3DES_EDE_CBC_SHA, KeyExchange.DheRsa, BulkCipher.TripleDesCbc, 24, Sha1, Sha256, false),
		S(0x000A, TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA, KeyExchange.Rsa, BulkCipher.TripleDesCbc, 24, Sha1, Sha256, false),
	};

	/// <summary>
	/// The named-group number of X25519, handled apart from GetCurve because its keys and agreement
	/// come from Curve25519 rather than the platform ECDiffieHellman.
	/// </summary>
	private const int X25519Group = 29;

	/// <summary>X25519 (through the code's Curve25519) or a curve of the platform.</summary>
	private static bool IsSupportedGroup(int group) => group == X25519Group || GetCurve(group) != null;

	/// <summary>The named curves the platform runs (secp256r1, secp384r1, secp521r1, brainpool).</summary>
	private static ECCurve? GetCurve(int group)
	{
		// Any number not listed, X25519 included, gives null, which IsSupportedGroup accepts only
		// for X25519Group.
		switch (group)
		{
			case 23: return ECCurve.NamedCurves.nistP256;
			case 24: return ECCurve.NamedCurves.nistP384;
			case 25: return ECCurve.NamedCurves.nistP521;
			case 26: return ECCurve.NamedCurves.brainpoolP256r1;
			case 27: return ECCurve.NamedCurves.brainpoolP384r1;
			case 28: return ECCurve.NamedCurves.brainpoolP512r1;
			default: return null;
		}
	}

	#endregion

	#region settings

	/// <summary>
	/// Every record is read from and written to this transport once PendingReceived is used up.
	/// </summary>
	private readonly ITransport2 _transport;
	/// <summary>
	/// Chooses RunServer or RunClient, and also decides whether HelloRequest is skipped (client),
	/// whether a new ClientHello draws no_renegotiation (server), and which wording a refused
	/// certificate gets.
	/// </summary>
	private readonly bool _isServer;

	public ClassicTlsEngine(ITransport2 transport, bool isServer)
	{
		_transport = transport;
		_isServer = isServer;
		// Defaults: TLS 1.2 only, and the groups X25519, secp256r1, secp384r1 and secp521r1 in
		// that order of preference.
		AllowedVersions = TlsVersion.TLS12;
		Groups = new[] { X25519Group, 23, 24, 25 };
	}

	/// <summary>
	/// Flags tested by IsVersionAllowed; only TLS10, TLS11 and TLS12 count, and if none is set
	/// MaxVersion and MinVersion throw protocol_version.
	/// </summary>
	public TlsVersion AllowedVersions { get; set; }

	/// <summary>None means the engine's defaults (the secure suites, plus the common ones below TLS 1.2).</summary>
	public TlsCipherSuite AllowedSuites { get; set; }

	/// <summary>The smallest finite-field group in bits; the server uses the RFC 7919 group of that size.</summary>
	public int DhKeySize { get; set; }

	/// <summary>The curves offered (client) or accepted (server), by TLS named-group number.</summary>
	public int[] Groups { get; set; }

	/// <summary>
	/// When set, a handshake in which the peer does not offer (server side) or echo (client side)
	/// the extended master secret extension fails with handshake_failure.
	/// </summary>
	public bool RequireEms { get; set; }

	/// <summary>The name sent in SNI (client).</summary>
	public string ServerName { get; set; }

	/// <summary>The certificates the server may present.</summary>
	public CertificateChain[] Certificates { get; set; }

	/// <summary>Server: called with the SNI name once the ClientHello has been read; returns the certificates to choose from.</summary>
	public Func<string, CertificateChain[]> ClientHelloReceived { get; set; }

	/// <summary>Checks the peer's chain; returns null to accept or an alert to refuse.</summary>
	public Func<CertificateChain, AlertDescription3?> ValidatePeer { get; set; }

	/// <summary>Server: ask the client for a certificate.</summary>
	public bool RequestClientCertificate { get; set; }

	/// <summary>Client: gives the chain to present when the server asks for one (null: none).</summary>
	public Func<CertificateChain> ClientCertificate { get; set; }

	/// <summary>A ClientHello already read (server) or sent (client) by another core, and the bytes received after it.</summary>
	public byte[] PendingClientHello { get; set; }

	/// <summary>
	/// Handshake looks at its first bytes: a record header means whole records, which ReadExact
	/// drains before the transport; anything else is taken as handshake message bytes and goes
	/// straight into _handshakeBuffer.
	/// </summary>
	public byte[] PendingReceived { get; set; }

	/// <summary>
	/// Receives one line after a successful handshake naming the version, suite and whether EMS is
	/// in use.
	/// </summary>
	public Action<string> Log { get; set; }

	#endregion

	#region state

	/// <summary>
	/// Set only at the end of a successful Handshake; HandleAlert, GetCipher and Close all behave
	/// differently before it.
	/// </summary>
	public bool IsSecure { get; private set; }

	/// <summary>
	/// Set by ParseServerHello or RunServer; the PRF, transcript hash, signatures and key
	/// derivation all read it, so it must be set before any of them runs.
	/// </summary>
	public TlsProtocolVersion Version { get; private set; }

	public TlsCipherSuite SuiteFlag => _suite != null ? _suite.Flag : TlsCipherSuite.None;

	public ushort SuiteId => _suite != null ? _suite.Id : (ushort)0;

	public string SuiteName => _suite?.Name;

	public bool IsEcdhe => _suite != null && (_suite.KeyExchange == KeyExchange.EcdheRsa || _suite.KeyExchange == KeyExchange.EcdheEcdsa);

	public bool IsDhe => _suite != null && _suite.KeyExchange == KeyExchange.DheRsa;

	public bool IsAead => _suite != null && _suite.IsAead;

	public int KeyLength => _suite != null ? _suite.KeyLength : 0;

	public int MacLength => _suite != null ? _suite.MacLength : 0;

	/// <summary>
	/// Bits of the key exchange: the DH prime length, the RSA modulus size, 255 for X25519 or the
	/// platform curve's key size.
	/// </summary>
	public int ExchangeKeySize { get; private set; }

	/// <summary>
	/// The negotiated cipher, or TlsCipher.None before the handshake.
	/// </summary>
	public TlsCipher GetCipher()
	{
		// Before Handshake finishes, or after it fails, no cipher is reported even when a suite
		// has been chosen.
		if (_suite == null || !IsSecure)
			return TlsCipher.None;

		// Maps the suite onto the TlsCipher vocabulary; ChaCha20-Poly1305 has no block mode, so
		// its mode is None, and AEAD suites report a block size of 0.
		TlsBulkCipherAlgorithm algorithm = _suite.Cipher == BulkCipher.ChaCha20Poly1305 ? TlsBulkCipherAlgorithm.Chacha20Poly1305 : _suite.Cipher == BulkCipher.TripleDesCbc ? TlsBulkCipherAlgorithm.TripleDES : TlsBulkCipherAlgorithm.AES;
		TlsBulkCipherMode mode = _suite.Cipher == BulkCipher.AesGcm ? TlsBulkCipherMode.GCM : _suite.Cipher == BulkCipher.ChaCha20Poly1305 ? TlsBulkCipherMode.None : TlsBulkCipherMode.CBC;
		TlsMacAlgorithm mac = _suite.Mac == SignatureHashAlgorithm.SHA1 ? TlsMacAlgorithm.SHA1 : _suite.Mac == SignatureHashAlgorithm.SHA256 ? TlsMacAlgorithm.SHA256 : _suite.Mac == SignatureHashAlgorithm.SHA384 ? TlsMacAlgorithm.SHA384 : TlsMacAlgorithm.None;
		TlsKeyExchangeAlgorithm exchange = _suite.KeyExchange == KeyExchange.Rsa ? TlsKeyExchangeAlgorithm.RSA : _suite.KeyExchange == KeyExchange.DheRsa ? TlsKeyExchangeAlgorithm.DHE : TlsKeyExchangeAlgorithm.ECDHE;
		// PrfHash here follows Version, so below TLS 1.2 it reports MD5SHA1 rather than the
		// suite's own hash.
		return new TlsCipher(algorithm, mac, mode, _suite.IsAead ? 0 : _suite.BlockSize, _suite.KeyLength, _suite.KeyLength, _suite.FixedIvLength,
			_suite.MacLength, _suite.MacLength, ExchangeKeySize, Version, exchange, (TlsCipherSuiteId)_suite.Id, PrfHash, false);
	}

	/// <summary>
	/// Server side only: the host name from the client's SNI extension, or null when none came; it
	/// is passed to ClientHelloReceived and acknowledged with an empty server_name extension.
	/// </summary>
	public string RequestedServerName { get; private set; }

	/// <summary>
	/// The chain this end presented: the server's chosen chain, or on the client the chain sent
	/// after a CertificateRequest, which stays null when none was usable.
	/// </summary>
	public CertificateChain LocalChain { get; private set; }

	/// <summary>
	/// The chain the peer sent; on the server it stays null unless RequestClientCertificate is set,
	/// and a non-empty one there requires a CertificateVerify.
	/// </summary>
	public CertificateChain PeerChain { get; private set; }

	/// <summary>
	/// The client sends an empty session ID and stores the server's; the server makes a fresh
	/// random 32 bytes.
	/// </summary>
	public byte[] SessionIdBytes { get; private set; }

	/// <summary>
	/// Null until a suite is chosen; the state properties above return defaults while it is null.
	/// </summary>
	private Suite _suite;
	/// <summary>
	/// Both 32-byte randoms enter the master secret (without EMS), the ServerKeyExchange signature
	/// and the key block, client first except in key expansion.
	/// </summary>
	private byte[] _clientRandom;
	private byte[] _serverRandom;
	/// <summary>
	/// Written by ComputeMasterSecret; DeriveKeys and ComputeFinished derive everything else from
	/// it.
	/// </summary>
	private byte[] _masterSecret;
	/// <summary>
	/// True when both ends agreed on the extended master secret; the master secret then hashes the
	/// transcript through ClientKeyExchange instead of the randoms.
	/// </summary>
	private bool _ems;
	private bool _secureRenegotiation;
	/// <summary>
	/// Every handshake message in wire order, headers included; TranscriptHash, CertificateVerify
	/// and Finished all read it, so each message must be added exactly once and before any later
	/// one.
	/// </summary>
	private readonly MemoryStream _transcript = new MemoryStream();

	/// <summary>
	/// Taken by Receive so one caller at a time consumes records and the buffered application data.
	/// </summary>
	private readonly object _readLock = new object();
	/// <summary>
	/// Taken by WriteRecords and WriteChangeCipherSpec, so records of concurrent writers are not
	/// interleaved and the write cipher changes between records, never within one.
	/// </summary>
	private readonly object _writeLock = new object();
	/// <summary>
	/// Null until ReadChangeCipherSpec installs a cipher; while null, ReadRecord returns record
	/// bodies as received.
	/// </summary>
	private RecordCipher _readCipher;
	/// <summary>
	/// Null until WriteChangeCipherSpec installs a cipher; while null, WriteRecords sends fragments
	/// unprotected.
	/// </summary>
	private RecordCipher _writeCipher;
	/// <summary>
	/// Written into every outgoing record header; it stays TLS 1.0 until a version is chosen, so
	/// the first hello goes out in 1.0 records.
	/// </summary>
	private TlsProtocolVersion _recordVersion = TlsProtocolVersion.Tls10;

	private byte[] _rawPending; // bytes to consume before reading the transport
	/// <summary>
	/// How far _rawPending has been consumed; ReadExact sets _rawPending to null once the offset
	/// reaches its end.
	/// </summary>
	private int _rawPendingOffset;
	/// <summary>
	/// Handshake bytes received but not yet cut into messages; one message can span records and one
	/// record can hold several messages.
	/// </summary>
	private readonly MemoryStream _handshakeBuffer = new MemoryStream();
	/// <summary>
	/// The last application data record's plaintext and how much of it Receive has handed out;
	/// Available is the difference.
	/// </summary>
	private byte[] _appData = new byte[0];
	private int _appDataOffset;
	/// <summary>
	/// Set by a close_notify alert or when the transport ends; Receive then returns 0.
	/// </summary>
	private bool _closeReceived;
	/// <summary>
	/// Makes Close send close_notify at most once.
	/// </summary>
	private bool _closeSent;

	#endregion

	#region handshake

	/// <summary>
	/// Runs the whole handshake on the calling thread and leaves the engine ready for Send and
	/// Receive; on failure it maps the exception to a TlsException, sending an alert where one
	/// applies.
	/// </summary>
	public void Handshake()
	{
		try
		{
			// Bytes another core received: whole records, or handshake messages already taken out of them.
			if (PendingReceived != null && PendingReceived.Length > 0)
			{
				// A record header means raw records, read later through ReadExact; anything else
				// has already been cut out of records and is buffered for ReadHandshakeAny.
				if (IsRecordHeader(PendingReceived, 0))
				{
					_rawPending = PendingReceived;
					_rawPendingOffset = 0;
				}
				else
				{
					_handshakeBuffer.Write(PendingReceived, 0, PendingReceived.Length);
				}
			}
			// A hello passed with its record header is reduced to the bare message, since
			// RunServer and RunClient read its type and fields from offset 0.
			if (PendingClientHello != null && IsRecordHeader(PendingClientHello, 0))
				PendingClientHello = StripRecordHeaders(PendingClientHello);

			if (_isServer)
				RunServer();
			else
				RunClient();

			// Set only after the last Finished check, so HandleAlert still treats close_notify as
			// a handshake failure until here.
			IsSecure = true;
			Log?.Invoke(string.Format("Negotiated {0}, {1}{2}.", TlsCipher.ToString(Version), _suite.Name, _ems ? ", extended master secret" : ""));
		}
		catch (TlsException ex)
		{
			// A local failure carrying an alert is reported to the peer before rethrowing; an
			// alert received from the peer (IsRemote) is not echoed back.
			if (!ex.IsRemote && ex.Alert != null)
				TrySendAlert((byte)ex.Alert.Level, (byte)ex.Alert.Description);
			throw;
		}
		catch (CryptographicException ex)
		{
			// A failing platform crypto operation is reported to the peer as a fatal (level 2)
			// handshake_failure.
			TrySendAlert(2, (byte)AlertDescription3.HandshakeFailure);
			throw new TlsException(AlertDescription3.HandshakeFailure, ex);
		}
		catch (IOException ex)
		{
			// The transport ending mid-handshake becomes a TlsException without any alert being
			// attempted.
			throw new TlsException("The connection was closed during the TLS handshake.", ex);
		}
	}

	/// <summary>
	/// Returns rather than throws, so callers write throw Fail(...), which lets the compiler see
	/// that the path ends.
	/// </summary>
	private static TlsException Fail(AlertDescription3 alert, string message)
	{
		return new TlsException(alert, message);
	}

	/// <summary>
	/// Any other value, SSL 3.0 or TLS 1.3 included, is never allowed.
	/// </summary>
	private bool IsVersionAllowed(TlsProtocolVersion version)
	{
		switch (version)
		{
			case TlsProtocolVersion.Tls10: return (AllowedVersions & TlsVersion.TLS10) != 0;
			case TlsProtocolVersion.Tls11: return (AllowedVersions & TlsVersion.TLS11) != 0;
			case TlsProtocolVersion.Tls12: return (AllowedVersions & TlsVersion.TLS12) != 0;
			default: return false;
		}
	}

	private TlsProtocolVersion MaxVersion()
	{
		// Walks down from TLS 1.2 and returns the first enabled version; for example
		// AllowedVersions TLS10|TLS11 gives Tls11.
		for (TlsProtocolVersion v = TlsProtocolVersion.Tls12; v >= TlsProtocolVersion.Tls10; v--)
		{
			if (IsVersionAllowed(v))
				return v;
		}
		throw new TlsException(AlertDescription3.ProtocolVersion, "No TLS version from 1.0 to 1.2 is enabled.");
	}

	private TlsProtocolVersion MinVersion()
	{
		// The lowest enabled version; IsSuiteAllowed uses it to decide whether the Common suites
		// join the default set.
		for (TlsProtocolVersion v = TlsProtocolVersion.Tls10; v <= TlsProtocolVersion.Tls12; v++)
		{
			if (IsVersionAllowed(v))
				return v;
		}
		throw new TlsException(AlertDescription3.ProtocolVersion, "No TLS version from 1.0 to 1.2 is enabled.");
	}

	/// <summary>
	/// A suite is usable when its version rule holds and its flag is in AllowedSuites; with None,
	/// the Secure set is used, widened by Common when the version or any enabled version is below
	/// 1.2, so TLS11|TLS12 allows the Common suites even in a TLS 1.2 handshake.
	/// </summary>
	private bool IsSuiteAllowed(Suite suite, TlsProtocolVersion version)
	{
		if (suite.Tls12Only && version < TlsProtocolVersion.Tls12)
			return false;

		TlsCipherSuite allowed = AllowedSuites;
		if (allowed == TlsCipherSuite.None)
		{
			allowed = TlsCipherSuite.Secure;
			if (version < TlsProtocolVersion.Tls12 || MinVersion() < TlsProtocolVersion.Tls12)
				allowed |= TlsCipherSuite.Common;
		}
		return (allowed & suite.Flag) != 0;
	}

	/// <summary>
	/// TLS 1.2 uses the suite's hash, TLS 1.0 and 1.1 the combined MD5/SHA-1 PRF; it needs both
	/// _suite and Version set.
	/// </summary>
	private SignatureHashAlgorithm PrfHash => Version >= TlsProtocolVersion.Tls12 ? _suite.PrfHash : SignatureHashAlgorithm.MD5SHA1;

	/// <summary>
	/// Expands secret with label and seed to length bytes: 12 for Finished, the whole key block for
	/// DeriveKeys.
	/// </summary>
	private byte[] Prf(byte[] secret, string label, byte[] seed, int length)
	{
		return new TlsPrfDeriveBytes(PrfHash, secret, label, seed).GetBytes(length);
	}

	/// <summary>
	/// Hashes everything added so far, so the result depends on when it is called: for EMS right
	/// after ClientKeyExchange, for Finished before the peer's Finished joins.
	/// </summary>
	private byte[] TranscriptHash()
	{
		byte[] data = _transcript.ToArray();
		if (Version >= TlsProtocolVersion.Tls12)
			return Hash(_suite.PrfHash, data);
		return Concat(MD5.HashData(data), SHA1.HashData(data));
	}

	/// <summary>
	/// Any value not listed, SHA256 included, falls to SHA-256.
	/// </summary>
	private static byte[] Hash(SignatureHashAlgorithm alg, byte[] data)
	{
		switch (alg)
		{
			case SignatureHashAlgorithm.SHA1: return SHA1.HashData(data);
			case SignatureHashAlgorithm.SHA384: return SHA384.HashData(data);
			case SignatureHashAlgorithm.SHA512: return SHA512.HashData(data);
			case SignatureHashAlgorithm.MD5SHA1: return Concat(MD5.HashData(data), SHA1.HashData(data));
			default: return SHA256.HashData(data);
		}
	}

	/// <summary>
	/// With EMS the seed is the transcript hash through ClientKeyExchange, so both ends must have
	/// added exactly the same messages by then; without EMS it is the client random followed by the
	/// server random.
	/// </summary>
	private void ComputeMasterSecret(byte[] preMaster)
	{
		// The deriver zeroes the pre-master secret when it is disposed.
		using (var deriver = new LegacyMasterSecretDeriver(preMaster))
		{
			if (_ems)
				_masterSecret = deriver.GetMasterSecret(Version, MasterSecretDeriver.ExtendedMasterSecretLabel, PrfHash, TranscriptHash());
			else
				_masterSecret = deriver.GetMasterSecret(Version, MasterSecretDeriver.MasterSecretLabel, PrfHash, Concat(_clientRandom, _serverRandom));
		}
	}

	/// <summary>
	/// Cuts the key block in the fixed order client MAC, server MAC, client key, server key, client
	/// IV, server IV; for example AES-128-CBC-SHA needs 2 × (20 + 16 + 16) = 104 bytes and
	/// AES-128-GCM 2 × (0 + 16 + 4) = 40 bytes.
	/// </summary>
	private void DeriveKeys(out RecordCipher clientWrite, out RecordCipher serverWrite)
	{
		int macLen = _suite.MacLength;
		int keyLen = _suite.KeyLength;
		int ivLen = _suite.FixedIvLength;
		// Key expansion takes the server random first, the reverse of the master secret seed.
		byte[] block = Prf(_masterSecret, "key expansion", Concat(_serverRandom, _clientRandom), 2 * (macLen + keyLen + ivLen));
		int p = 0;
		byte[] cMac = Slice(block, p, macLen); p += macLen;
		byte[] sMac = Slice(block, p, macLen); p += macLen;
		byte[] cKey = Slice(block, p, keyLen); p += keyLen;
		byte[] sKey = Slice(block, p, keyLen); p += keyLen;
		byte[] cIv = Slice(block, p, ivLen); p += ivLen;
		byte[] sIv = Slice(block, p, ivLen);
		clientWrite = new RecordCipher(_suite, Version, cMac, cKey, cIv);
		serverWrite = new RecordCipher(_suite, Version, sMac, sKey, sIv);
	}

	/// <summary>
	/// Twelve bytes over the transcript hash at call time; the peer's expected value must be
	/// computed before reading its Finished, because ReadHandshake adds that message to the
	/// transcript.
	/// </summary>
	private byte[] ComputeFinished(bool client)
	{
		return Prf(_masterSecret, client ? "client finished" : "server finished", TranscriptHash(), 12);
	}

	#endregion

	#region client

	/// <summary>
	/// Client flight: ClientHello; ServerHello, Certificate, ServerKeyExchange (except RSA), an
	/// optional CertificateRequest and ServerHelloDone; then Certificate if asked,
	/// ClientKeyExchange, CertificateVerify if a chain was sent, ChangeCipherSpec and Finished;
	/// last the server's ChangeCipherSpec and Finished.
	/// </summary>
	private void RunClient()
	{
		byte[] clientHello;
		if (PendingClientHello != null)
		{
			// Another core sent this hello already; the answer is in the pending bytes.
			clientHello = PendingClientHello;
			// Skips the 4-byte header and the two version bytes to recover the client random of
			// the hello another core sent, which the master secret and signatures need.
			var r = new Reader(clientHello, 4, clientHello.Length - 4);
			r.ReadUInt16();
			_clientRandom = r.ReadBytes(32);
			// Added directly because WriteHandshake, which would add it, is not called for a hello
			// already sent.
			AddTranscript(clientHello);
		}
		else
		{
			clientHello = BuildClientHello();
			WriteHandshake(clientHello);
		}

		byte[] msg = ReadHandshake(ServerHello);
		ParseServerHello(msg);

		msg = ReadHandshake(Certificate);
		PeerChain = ParseCertificateMessage(msg);
		// An empty Certificate message is refused here whether or not a ValidatePeer callback is
		// set.
		if (PeerChain.Count == 0)
			throw Fail(AlertDescription3.BadCertificate, "The server sent no certificate.");
		CheckPeerChain();

		X509Certificate2 serverCert = PeerChain[0].X509Certificate;
		// The OID is the X.509 identifier of an EC public key; ECDHE_ECDSA suites need such a key
		// and every other suite needs a non-EC key.
		bool isEcdsaCert = serverCert.GetKeyAlgorithm() == "1.2.840.10045.2.1";
		if ((_suite.KeyExchange == KeyExchange.EcdheEcdsa) != isEcdsaCert)
			throw Fail(AlertDescription3.UnsupportedCertificate, "The server certificate's key does not suit the cipher suite.");

		byte[] dhP = null, dhG = null, dhYs = null, ecPoint = null;
		int curve = 0;
		if (_suite.KeyExchange != KeyExchange.Rsa)
		{
			msg = ReadHandshake(ServerKeyExchange);
			var r = new Reader(msg, 4, msg.Length - 4);
			// paramsStart and the later Position bound the raw parameter bytes, which the server
			// signed together with both randoms.
			int paramsStart = r.Position;
			if (_suite.KeyExchange == KeyExchange.DheRsa)
			{
				dhP = r.ReadVector16();
				dhG = r.ReadVector16();
				dhYs = r.ReadVector16();
				// Without DhKeySize the client accepts primes of at least 1024 bits; StripZeros
				// keeps leading zero bytes from counting, so a 128-byte prime without one counts
				// as 1024 bits.
				int minBits = DhKeySize > 0 ? DhKeySize : 1024;
				if (StripZeros(dhP).Length * 8 < minBits)
					throw Fail(AlertDescription3.InsufficientSecurity, "The server's Diffie-Hellman group is too small.");
				ExchangeKeySize = StripZeros(dhP).Length * 8;
			}
			else
			{
				// Only curve type 3 (named_curve) is read, and the curve must be one this end can
				// run and also lists in Groups.
				if (r.ReadByte() != 3)
					throw Fail(AlertDescription3.IllegalParameter, "Only named curves are supported.");
				curve = r.ReadUInt16();
				if (!IsSupportedGroup(curve) || Array.IndexOf(Groups, curve) < 0)
					throw Fail(AlertDescription3.IllegalParameter, "The server chose a curve that was not offered.");
				ecPoint = r.ReadVector8();
			}
			byte[] serverParams = Slice(msg, paramsStart, r.Position - paramsStart);
			int scheme = 0;
			// TLS 1.2 puts a two-byte scheme before the signature; earlier versions have none,
			// scheme stays 0 and VerifySignature does not use it.
			if (Version >= TlsProtocolVersion.Tls12)
				scheme = r.ReadUInt16();
			byte[] signature = r.ReadVector16();
			byte[] signed = Concat(_clientRandom, _serverRandom, serverParams);
			if (!VerifySignature(serverCert, scheme, signed, signature))
				throw Fail(AlertDescription3.DecryptError, "The server key exchange signature is not valid.");
			// Added only after the signature checks out, following Certificate in wire order.
			AddTranscript(msg);
		}

		// CertificateRequest is optional, so the next message is read untyped and its type tested
		// here.
		msg = ReadHandshakeAny();
		bool certificateRequested = false;
		ushort[] requestedSchemes = null;
		if (msg[0] == CertificateRequest)
		{
			certificateRequested = true;
			var r = new Reader(msg, 4, msg.Length - 4);
			// The certificate type list is read past and not used.
			r.ReadVector8();
			if (Version >= TlsProtocolVersion.Tls12)
			{
				// The server's accepted schemes, handed to ChooseScheme for CertificateVerify;
				// below TLS 1.2 it stays null.
				byte[] schemes = r.ReadVector16();
				requestedSchemes = new ushort[schemes.Length / 2];
				for (int i = 0; i < requestedSchemes.Length; i++)
					requestedSchemes[i] = (ushort)(schemes[2 * i] << 8 | schemes[2 * i + 1]);
			}
			AddTranscript(msg);
			msg = ReadHandshakeAny();
		}
		if (msg[0] != ServerHelloDone)
			throw Fail(AlertDescription3.UnexpectedMessage, "ServerHelloDone expected.");
		AddTranscript(msg);

		CertificateChain clientChain = null;
		if (certificateRequested)
		{
			// A chain with no certificates or no private key for its leaf counts as none; an empty
			// Certificate message is still sent because the server asked for one.
			clientChain = ClientCertificate?.Invoke();
			if (clientChain != null && (clientChain.Count == 0 || !clientChain[0].HasPrivateKey()))
				clientChain = null;
			WriteHandshake(BuildCertificateMessage(clientChain));
			LocalChain = clientChain;
		}

		// The client's key exchange.
		byte[] preMaster;
		// Body of ClientKeyExchange, filled by the branch that matches the suite's key exchange.
		var ckx = new Writer();
		if (_suite.KeyExchange == KeyExchange.Rsa)
		{
			// Forty-eight random bytes whose first two carry the highest version this client
			// offers, which the server compares with the version from ClientHello after
			// decrypting.
			preMaster = new byte[48];
			RandomNumberGenerator.Fill(preMaster);
			preMaster[0] = 3;
			preMaster[1] = (byte)MaxVersion();
			using (RSA rsa = serverCert.GetRSAPublicKey())
			{
				if (rsa == null)
					throw Fail(AlertDescription3.UnsupportedCertificate, "The server certificate has no RSA key.");
				ExchangeKeySize = rsa.KeySize;
				byte[] encrypted = rsa.Encrypt(preMaster, RSAEncryptionPadding.Pkcs1);
				if (Version == TlsProtocolVersion.Ssl30)
					ckx.Write(encrypted);
				else
					ckx.WriteVector16(encrypted);
			}
		}
		else if (_suite.KeyExchange == KeyExchange.DheRsa)
		{
			// The server's public value must lie in 2..p−2; 1 and p−1 would give a predictable
			// shared secret.
			BigInteger p = ToBig(dhP);
			BigInteger g = ToBig(dhG);
			BigInteger ys = ToBig(dhYs);
			if (ys <= BigInteger.One || ys >= p - BigInteger.One)
				throw Fail(AlertDescription3.IllegalParameter, "The server's Diffie-Hellman value is not valid.");
			// The exponent length follows the prime's byte length, capped at 64 bytes by
			// RandomExponent.
			BigInteger x = RandomExponent(dhP.Length);
			BigInteger yc = BigInteger.ModPow(g, x, p);
			ckx.WriteVector16(FromBig(yc, 0));
			// The leading zero bytes of Z are stripped (RFC 5246 8.1.2).
			preMaster = FromBig(BigInteger.ModPow(ys, x, p), 0);
		}
		else if (curve == X25519Group)
		{
			// A fresh random 32-byte private key; X25519Agree refuses a peer key that is not 32
			// bytes long.
			byte[] privateKey = new byte[32];
			RandomNumberGenerator.Fill(privateKey);
			ckx.WriteVector8(Curve25519.X25519PublicKey(privateKey));
			preMaster = X25519Agree(privateKey, ecPoint);
			ExchangeKeySize = 255;
		}
		else
		{
			// GetCurve cannot give null here, since the ServerKeyExchange check refused any curve
			// that is neither X25519 nor known to GetCurve.
			ECCurve ecCurve = GetCurve(curve).Value;
			using (ECDiffieHellman ecdh = ECDiffieHellman.Create(ecCurve))
			{
				// The public point is sent uncompressed; the raw agreement, the shared
				// x-coordinate, becomes the pre-master secret.
				ckx.WriteVector8(EncodePoint(ecdh.ExportParameters(false).Q));
				using (ECDiffieHellman peer = ImportPoint(ecCurve, ecPoint))
					preMaster = ecdh.DeriveRawSecretAgreement(peer.PublicKey);
				ExchangeKeySize = ecdh.KeySize;
			}
		}
		// The master secret is computed only after ClientKeyExchange joins the transcript, which
		// the EMS seed depends on.
		WriteHandshake(HandshakeMessage(ClientKeyExchange, ckx.ToArray()));
		ComputeMasterSecret(preMaster);

		// CertificateVerify signs the whole transcript so far, ClientHello through
		// ClientKeyExchange.
		if (clientChain != null)
		{
			int scheme = 0;
			if (Version >= TlsProtocolVersion.Tls12)
				scheme = ChooseScheme(clientChain[0].X509Certificate, requestedSchemes);
			byte[] signature = Sign(clientChain[0], scheme, _transcript.ToArray());
			var cv = new Writer();
			if (Version >= TlsProtocolVersion.Tls12)
				cv.WriteUInt16(scheme);
			cv.WriteVector16(signature);
			WriteHandshake(HandshakeMessage(CertificateVerify, cv.ToArray()));
		}

		// The client's write cipher takes effect right after its ChangeCipherSpec, so its Finished
		// is the first protected record it sends.
		DeriveKeys(out RecordCipher clientWrite, out RecordCipher serverWrite);
		WriteChangeCipherSpec(clientWrite);
		WriteHandshake(HandshakeMessage(Finished, ComputeFinished(true)));

		// The server's cipher applies from the next record, so its Finished is decrypted with it.
		ReadChangeCipherSpec(serverWrite);
		byte[] expected = ComputeFinished(false);
		msg = ReadHandshake(Finished);
		// FixedTimeEquals compares the 12-byte body without an early exit; a mismatch ends the
		// handshake with decrypt_error.
		if (!CryptographicOperations.FixedTimeEquals(Slice(msg, 4, msg.Length - 4), expected))
			throw Fail(AlertDescription3.DecryptError, "The server's Finished message is not valid.");
	}

	/// <summary>
	/// Builds ClientHello for the highest enabled version with an empty session ID, null
	/// compression, and extensions for SNI, supported groups, point formats, signature algorithms
	/// (TLS 1.2 only), EMS and renegotiation_info.
	/// </summary>
	private byte[] BuildClientHello()
	{
		TlsProtocolVersion max = MaxVersion();
		_clientRandom = NewRandom();
		var w = new Writer();
		w.WriteUInt16((int)max);
		w.Write(_clientRandom);
		w.WriteVector8(new byte[0]);

		var suites = new Writer();
		foreach (Suite suite in Suites)
		{
			// Suites are filtered against max, so TLS 1.2-only suites are offered whenever 1.2 is
			// enabled even if the server may pick a lower version.
			if (IsSuiteAllowed(suite, max))
				suites.WriteUInt16(suite.Id);
		}
		// TLS_EMPTY_RENEGOTIATION_INFO_SCSV is not needed: the extension is sent.
		w.WriteVector16(suites.ToArray());
		// One compression method, null (0).
		w.WriteVector8(new byte[] { 0 });

		var ext = new Writer();
		// SNI carries host names only, so an IP address sends no server_name extension.
		if (!string.IsNullOrEmpty(ServerName) && !IsIpAddress(ServerName))
		{
			byte[] name = Encoding.ASCII.GetBytes(ServerName);
			var sni = new Writer();
			var list = new Writer();
			// Name type 0 is host_name.
			list.WriteByte(0);
			list.WriteVector16(name);
			sni.WriteVector16(list.ToArray());
			WriteExtension(ext, ExtServerName, sni.ToArray());
		}
		var groups = new Writer();
		foreach (int g in Groups)
		{
			// Groups this code cannot run are left out even if they appear in Groups.
			if (IsSupportedGroup(g))
				groups.WriteUInt16(g);
		}
		WriteExtension(ext, ExtSupportedGroups, Prefix16(groups.ToArray()));
		// One point format, uncompressed (0).
		WriteExtension(ext, ExtEcPointFormats, new byte[] { 1, 0 });
		if (max >= TlsProtocolVersion.Tls12)
		{
			var schemes = new Writer();
			foreach (ushort s in SignatureSchemes)
				schemes.WriteUInt16(s);
			WriteExtension(ext, ExtSignatureAlgorithms, Prefix16(schemes.ToArray()));
		}
		WriteExtension(ext, ExtExtendedMasterSecret, new byte[0]);
		WriteExtension(ext, ExtRenegotiationInfo, new byte[] { 0 });
		w.WriteVector16(ext.ToArray());
		return HandshakeMessage(ClientHello, w.ToArray());
	}

	/// <summary>
	/// Checks each server choice against what the client offered: an enabled version, a known and
	/// allowed suite, null compression and a valid renegotiation_info; it then sets Version, the
	/// record version, _serverRandom and _ems.
	/// </summary>
	private void ParseServerHello(byte[] msg)
	{
		var r = new Reader(msg, 4, msg.Length - 4);
		var version = (TlsProtocolVersion)r.ReadUInt16();
		if (!IsVersionAllowed(version))
			throw Fail(AlertDescription3.ProtocolVersion, string.Format("Server is trying to use {0} protocol that is not enabled at the client.", TlsCipher.ToString(version)));
		Version = version;
		// From here on, records are stamped with the negotiated version.
		_recordVersion = version;
		_serverRandom = r.ReadBytes(32);
		SessionIdBytes = r.ReadVector8();
		ushort id = (ushort)r.ReadUInt16();
		// A suite missing from the table or not allowed at the chosen version is one the client
		// did not offer, and is refused.
		_suite = Array.Find(Suites, s => s.Id == id);
		if (_suite == null || !IsSuiteAllowed(_suite, version))
			throw Fail(AlertDescription3.IllegalParameter, "The server chose a cipher suite that was not offered.");
		if (r.ReadByte() != 0)
			throw Fail(AlertDescription3.IllegalParameter, "The server chose a compression method that was not offered.");
		// The extensions block is optional; unknown types are skipped.
		if (r.Remaining > 0)
		{
			var ext = new Reader(r.ReadVector16());
			while (ext.Remaining > 0)
			{
				int type = ext.ReadUInt16();
				byte[] data = ext.ReadVector16();
				if (type == ExtExtendedMasterSecret)
					_ems = true;
				else if (type == ExtRenegotiationInfo)
				{
					// In a first handshake renegotiation_info must hold an empty
					// renegotiated_connection, encoded as the single byte 0.
					if (data.Length != 1 || data[0] != 0)
						throw Fail(AlertDescription3.HandshakeFailure, "The renegotiation info is not valid.");
					_secureRenegotiation = true;
				}
			}
		}
		if (RequireEms && !_ems)
			throw Fail(AlertDescription3.HandshakeFailure, "The server does not support the extended master secret.");
		AddTranscript(msg);
	}

	#endregion

	#region server

	/// <summary>
	/// Server flight: read ClientHello, choose version, suite, chain and curve, send ServerHello
	/// through ServerHelloDone as one flight, read the client's Certificate if asked,
	/// ClientKeyExchange and CertificateVerify if a chain came, then check the client's Finished
	/// before sending ChangeCipherSpec and its own.
	/// </summary>
	private void RunServer()
	{
		// A hello handed over by another core is used instead of reading one; its type is still
		// checked below.
		byte[] msg = PendingClientHello ?? ReadHandshake(ClientHello);
		if (msg[0] != ClientHello)
			throw Fail(AlertDescription3.UnexpectedMessage, "ClientHello expected.");
		var hello = ParseClientHello(msg);
		AddTranscript(msg);

		// The certificates for the server name asked for.
		CertificateChain[] certificates = Certificates;
		// The callback gets the SNI name, possibly null, and may replace the configured chains;
		// returning null keeps Certificates.
		if (ClientHelloReceived != null)
			certificates = ClientHelloReceived(RequestedServerName) ?? certificates;

		// Takes the client's version capped at 1.2, then steps down to the highest enabled one; a
		// 1.2 client with TLS10|TLS11 enabled gets Tls11, while a 1.1 client against TLS12 alone
		// gets protocol_version.
		TlsProtocolVersion version = hello.Version;
		if (version > TlsProtocolVersion.Tls12)
			version = TlsProtocolVersion.Tls12;
		while (version >= TlsProtocolVersion.Tls10 && !IsVersionAllowed(version))
			version--;
		if (version < TlsProtocolVersion.Tls10)
			throw Fail(AlertDescription3.ProtocolVersion, "Client is trying to use a version of TLS/SSL protocol that is not enabled at the server.");
		Version = version;
		_recordVersion = version;

		CertificateChain rsaChain = FindChain(certificates, false);
		CertificateChain ecdsaChain = FindChain(certificates, true);
		int curve = 0;
		// Picks the first group in this end's order that the client listed; without a
		// supported_groups extension only secp256r1 (23) is assumed, and curve 0 means none, which
		// rules out ECDHE suites.
		foreach (int g in Groups)
		{
			if (IsSupportedGroup(g) && (hello.Groups == null ? g == 23 : Array.IndexOf(hello.Groups, g) >= 0))
			{
				curve = g;
				break;
			}
		}

		// Server preference: the first suite in table order that the client offered, is allowed at
		// the version, has a matching chain and, for ECDHE, a common curve.
		foreach (Suite suite in Suites)
		{
			if (Array.IndexOf(hello.Suites, suite.Id) < 0 || !IsSuiteAllowed(suite, version))
				continue;
			// ECDHE_ECDSA needs an EC chain; every other suite, DHE and plain RSA included, needs
			// an RSA chain.
			if (suite.KeyExchange == KeyExchange.EcdheEcdsa ? ecdsaChain == null : rsaChain == null)
				continue;
			if ((suite.KeyExchange == KeyExchange.EcdheRsa || suite.KeyExchange == KeyExchange.EcdheEcdsa) && curve == 0)
				continue;
			_suite = suite;
			break;
		}
		if (_suite == null)
			throw Fail(AlertDescription3.HandshakeFailure, certificates == null || certificates.Length == 0 ? "No server certificate is available." : "No cipher suite in common with the client.");

		CertificateChain chain = _suite.KeyExchange == KeyExchange.EcdheEcdsa ? ecdsaChain : rsaChain;
		LocalChain = chain;
		_ems = hello.Ems;
		if (RequireEms && !_ems)
			throw Fail(AlertDescription3.HandshakeFailure, "The client does not support the extended master secret.");

		// ServerHello.
		_serverRandom = NewRandom();
		// The session ID is a fresh random 32 bytes.
		SessionIdBytes = NewRandom();
		var w = new Writer();
		w.WriteUInt16((int)Version);
		w.Write(_serverRandom);
		w.WriteVector8(SessionIdBytes);
		w.WriteUInt16(_suite.Id);
		w.WriteByte(0);
		var ext = new Writer();
		// renegotiation_info is echoed when the client sent the extension or the 0x00FF suite
		// value.
		if (hello.SecureRenegotiation)
		{
			_secureRenegotiation = true;
			WriteExtension(ext, ExtRenegotiationInfo, new byte[] { 0 });
		}
		if (_ems)
			WriteExtension(ext, ExtExtendedMasterSecret, new byte[0]);
		// Point formats are echoed only for ECDHE suites and only when the client sent them.
		if (IsEcdhe && hello.HasPointFormats)
			WriteExtension(ext, ExtEcPointFormats, new byte[] { 1, 0 });
		// An empty server_name extension acknowledges that an SNI name was received.
		if (RequestedServerName != null)
			WriteExtension(ext, ExtServerName, new byte[0]);
		// With no extensions the block is left out entirely, length field included.
		if (ext.Length > 0)
			w.WriteVector16(ext.ToArray());
		// With flush false, ServerHello, Certificate, ServerKeyExchange and CertificateRequest
		// collect in _flight and go out together when ServerHelloDone is written with flush true.
		WriteHandshake(HandshakeMessage(ServerHello, w.ToArray()), false);

		WriteHandshake(BuildCertificateMessage(chain), false);

		// ServerKeyExchange.
		BigInteger dhX = BigInteger.Zero, dhP = BigInteger.Zero;
		// Ephemeral secrets kept from ServerKeyExchange until ClientKeyExchange; the finally block
		// below disposes the platform ECDH key on every path.
		ECDiffieHellman ecdh = null;
		ECCurve ecCurve = default(ECCurve);
		byte[] x25519Key = null;
		try
		{
			if (_suite.KeyExchange != KeyExchange.Rsa)
			{
				var p = new Writer();
				if (_suite.KeyExchange == KeyExchange.DheRsa)
				{
					// GetDhGroup sets the group size; the blt bytes of its material are used as
					// the prime and blu as the base, both sent as they are, with ys padded to the
					// prime's length.
					NamedGroup2 group = GetDhGroup();
					KeyMaterial material = KeyGroupUtils.GetKeyMaterial(group);
					byte[] prime = material.blt;
					dhP = ToBig(prime);
					dhX = RandomExponent(prime.Length);
					BigInteger ys = BigInteger.ModPow(ToBig(material.blu), dhX, dhP);
					p.WriteVector16(prime);
					p.WriteVector16(material.blu);
					p.WriteVector16(FromBig(ys, prime.Length));
					ExchangeKeySize = prime.Length * 8;
				}
				else if (curve == X25519Group)
				{
					x25519Key = new byte[32];
					RandomNumberGenerator.Fill(x25519Key);
					p.WriteByte(3);
					p.WriteUInt16(curve);
					p.WriteVector8(Curve25519.X25519PublicKey(x25519Key));
					ExchangeKeySize = 255;
				}
				else
				{
					ecCurve = GetCurve(curve).Value;
					ecdh = ECDiffieHellman.Create(ecCurve);
					p.WriteByte(3);
					p.WriteUInt16(curve);
					p.WriteVector8(EncodePoint(ecdh.ExportParameters(false).Q));
					ExchangeKeySize = ecdh.KeySize;
				}
				byte[] serverParams = p.ToArray();
				// In TLS 1.2 the scheme must suit the key and appear in the client's list; without
				// a signature_algorithms extension ChooseScheme falls back to SHA-1.
				int scheme = Version >= TlsProtocolVersion.Tls12 ? ChooseScheme(chain[0].X509Certificate, hello.Schemes) : 0;
				byte[] signature = Sign(chain[0], scheme, Concat(_clientRandom, _serverRandom, serverParams));
				var ske = new Writer();
				ske.Write(serverParams);
				if (Version >= TlsProtocolVersion.Tls12)
					ske.WriteUInt16(scheme);
				ske.WriteVector16(signature);
				WriteHandshake(HandshakeMessage(ServerKeyExchange, ske.ToArray()), false);
			}

			if (RequestClientCertificate)
			{
				var cr = new Writer();
				cr.WriteVector8(new byte[] { 1, 64 }); // rsa_sign, ecdsa_sign
				if (Version >= TlsProtocolVersion.Tls12)
				{
					var schemes = new Writer();
					foreach (ushort s in SignatureSchemes)
						schemes.WriteUInt16(s);
					cr.WriteVector16(schemes.ToArray());
				}
				// An empty list of acceptable certificate authorities.
				cr.WriteVector16(new byte[0]);
				WriteHandshake(HandshakeMessage(CertificateRequest, cr.ToArray()), false);
			}

			WriteHandshake(HandshakeMessage(ServerHelloDone, new byte[0]), true);

			// Once a certificate was requested, the client's Certificate message must come, even
			// if empty; an empty chain passes unless ValidatePeer refuses it.
			if (RequestClientCertificate)
			{
				msg = ReadHandshake(Certificate);
				PeerChain = ParseCertificateMessage(msg);
				CheckPeerChain();
			}

			msg = ReadHandshake(ClientKeyExchange);
			var r = new Reader(msg, 4, msg.Length - 4);
			byte[] preMaster;
			if (_suite.KeyExchange == KeyExchange.Rsa)
			{
				byte[] encrypted = r.ReadVector16();
				// A random secret is prepared first so any failure below (padding, length or
				// version) silently keeps it; the mismatch then shows only as a failed Finished.
				preMaster = new byte[48];
				RandomNumberGenerator.Fill(preMaster);
				try
				{
					using (RSA rsa = GetRsaPrivateKey(chain[0]))
					{
						ExchangeKeySize = rsa.KeySize;
						byte[] decrypted = rsa.Decrypt(encrypted, RSAEncryptionPadding.Pkcs1);
						// A bad block or version goes on with a random secret (RFC 5246 7.4.7.1).
						if (decrypted.Length == 48 && decrypted[0] == (byte)((int)hello.Version >> 8) && decrypted[1] == (byte)hello.Version)
							preMaster = decrypted;
					}
				}
				catch (CryptographicException)
				{
				}
			}
			else if (_suite.KeyExchange == KeyExchange.DheRsa)
			{
				// The same 2..p−2 range check the client applies to the server's value.
				BigInteger yc = ToBig(r.ReadVector16());
				if (yc <= BigInteger.One || yc >= dhP - BigInteger.One)
					throw Fail(AlertDescription3.IllegalParameter, "The client's Diffie-Hellman value is not valid.");
				preMaster = FromBig(BigInteger.ModPow(yc, dhX, dhP), 0);
			}
			else if (x25519Key != null)
			{
				preMaster = X25519Agree(x25519Key, r.ReadVector8());
			}
			else
			{
				using (ECDiffieHellman peer = ImportPoint(ecCurve, r.ReadVector8()))
					preMaster = ecdh.DeriveRawSecretAgreement(peer.PublicKey);
			}
			AddTranscript(msg);
			ComputeMasterSecret(preMaster);
		}
		finally
		{
			ecdh?.Dispose();
		}

		// A non-empty client chain must be followed by CertificateVerify, signed over the
		// transcript through ClientKeyExchange, which is why signed is taken before the message is
		// read.
		if (PeerChain != null && PeerChain.Count > 0)
		{
			byte[] signed = _transcript.ToArray();
			msg = ReadHandshake(CertificateVerify);
			var r = new Reader(msg, 4, msg.Length - 4);
			int scheme = Version >= TlsProtocolVersion.Tls12 ? r.ReadUInt16() : 0;
			byte[] signature = r.ReadVector16();
			if (!VerifySignature(PeerChain[0].X509Certificate, scheme, signed, signature))
				throw Fail(AlertDescription3.DecryptError, "The client's certificate verify signature is not valid.");
			AddTranscript(msg);
		}

		// The server reads the client's ChangeCipherSpec and Finished first, then sends its own;
		// its Finished covers the client's Finished, which ReadHandshake added.
		DeriveKeys(out RecordCipher clientWrite, out RecordCipher serverWrite);
		ReadChangeCipherSpec(clientWrite);
		byte[] expected = ComputeFinished(true);
		msg = ReadHandshake(Finished);
		if (!CryptographicOperations.FixedTimeEquals(Slice(msg, 4, msg.Length - 4), expected))
			throw Fail(AlertDescription3.DecryptError, "The client's Finished message is not valid.");

		WriteChangeCipherSpec(serverWrite);
		WriteHandshake(HandshakeMessage(Finished, ComputeFinished(false)));
	}

	/// <summary>
	/// What RunServer needs from the ClientHello; a null array means the extension was absent.
	/// </summary>
	private sealed class HelloInfo
	{
		public TlsProtocolVersion Version;
		public ushort[] Suites;
		public int[] Groups;
		public ushort[] Schemes;
		public bool Ems;
		public bool SecureRenegotiation;
		public bool HasPointFormats;
	}

	/// <summary>
	/// Fills HelloInfo and, as side effects, sets _clientRandom and RequestedServerName; the caller
	/// adds the message to the transcript.
	/// </summary>
	private HelloInfo ParseClientHello(byte[] msg)
	{
		var info = new HelloInfo();
		var r = new Reader(msg, 4, msg.Length - 4);
		info.Version = (TlsProtocolVersion)r.ReadUInt16();
		_clientRandom = r.ReadBytes(32);
		// The session ID is read past and not used.
		r.ReadVector8();
		byte[] suites = r.ReadVector16();
		info.Suites = new ushort[suites.Length / 2];
		for (int i = 0; i < info.Suites.Length; i++)
		{
			info.Suites[i] = (ushort)(suites[2 * i] << 8 | suites[2 * i + 1]);
			// 0x00FF in the suite list is the renegotiation SCSV, which counts the same as the
			// extension.
			if (info.Suites[i] == 0x00FF)
				info.SecureRenegotiation = true;
		}
		// Compression methods are read past; the server always answers with null compression.
		r.ReadVector8();
		if (r.Remaining > 0)
		{
			var ext = new Reader(r.ReadVector16());
			while (ext.Remaining > 0)
			{
				int type = ext.ReadUInt16();
				var data = new Reader(ext.ReadVector16());
				switch (type)
				{
					case ExtServerName:
						var list = new Reader(data.ReadVector16());
						while (list.Remaining > 0)
						{
							int nameType = list.ReadByte();
							byte[] name = list.ReadVector16();
							// Only host_name (type 0) entries are kept; when there are several,
							// the last one wins.
							if (nameType == 0)
								RequestedServerName = Encoding.ASCII.GetString(name);
						}
						break;
					case ExtSupportedGroups:
						byte[] groups = data.ReadVector16();
						info.Groups = new int[groups.Length / 2];
						for (int i = 0; i < info.Groups.Length; i++)
							info.Groups[i] = groups[2 * i] << 8 | groups[2 * i + 1];
						break;
					case ExtSignatureAlgorithms:
						byte[] schemes = data.ReadVector16();
						info.Schemes = new ushort[schemes.Length / 2];
						for (int i = 0; i < info.Schemes.Length; i++)
							info.Schemes[i] = (ushort)(schemes[2 * i] << 8 | schemes[2 * i + 1]);
						break;
					case ExtEcPointFormats:
						info.HasPointFormats = true;
						break;
					case ExtExtendedMasterSecret:
						info.Ems = true;
						break;
					case ExtRenegotiationInfo:
						info.SecureRenegotiation = true;
						break;
				}
			}
		}
		return info;
	}

	/// <summary>
	/// The RFC 7919 group the server offers: the smallest one of at least DhKeySize bits (2048 by default).
	/// </summary>
	private NamedGroup2 GetDhGroup()
	{
		// For example DhKeySize 3000 gives ffdhe3072, 0 or below gives ffdhe2048, and anything
		// above 6144 gives ffdhe8192.
		int bits = DhKeySize > 0 ? DhKeySize : 2048;
		if (bits <= 2048) return NamedGroup2.ffdhe2048;
		if (bits <= 3072) return NamedGroup2.ffdhe3072;
		if (bits <= 4096) return NamedGroup2.ffdhe4096;
		if (bits <= 6144) return NamedGroup2.ffdhe6144;
		return NamedGroup2.ffdhe8192;
	}

	/// <summary>
	/// Returns the first chain whose leaf has a private key of the wanted algorithm, or null when
	/// chains is null or none fits.
	/// </summary>
	private static CertificateChain FindChain(CertificateChain[] chains, bool ecdsa)
	{
		if (chains == null)
			return null;
		foreach (CertificateChain chain in chains)
		{
			if (chain == null || chain.Count == 0 || !chain[0].HasPrivateKey())
				continue;
			KeyAlgorithm alg = chain[0].KeyAlgorithm;
			if (ecdsa ? alg == KeyAlgorithm.ECDsa : alg == KeyAlgorithm.RSA)
				return chain;
		}
		return null;
	}

	#endregion

	#region certificates and signatures

	/// <summary>
	/// Each certificate becomes a 3-byte length and its DER bytes, and the whole list takes another
	/// 3-byte length; a null chain gives the empty list a client sends when it has no certificate.
	/// </summary>
	private byte[] BuildCertificateMessage(CertificateChain chain)
	{
		var list = new Writer();
		if (chain != null)
		{
			foreach (CertificateInfo cert in chain)
			{
				byte[] raw = cert.GetRawData();
				list.WriteUInt24(raw.Length);
				list.Write(raw);
			}
		}
		var w = new Writer();
		w.WriteUInt24(list.Length);
		w.Write(list.ToArray());
		return HandshakeMessage(Certificate, w.ToArray());
	}

	/// <summary>
	/// Adds the message to the transcript itself, so callers must not add it again; a certificate
	/// that fails to parse ends the handshake with bad_certificate.
	/// </summary>
	private CertificateChain ParseCertificateMessage(byte[] msg)
	{
		var r = new Reader(msg, 4, msg.Length - 4);
		var list = new Reader(r.ReadBytes(r.ReadUInt24()));
		var chain = new CertificateChain();
		while (list.Remaining > 0)
		{
			byte[] raw = list.ReadBytes(list.ReadUInt24());
			try
			{
				chain.Add(new CertificateInfo(raw));
			}
			catch (CryptographicException ex)
			{
				throw new TlsException(AlertDescription3.BadCertificate, ex);
			}
		}
		AddTranscript(msg);
		return chain;
	}

	/// <summary>
	/// Without a ValidatePeer callback the chain is accepted unchecked; with one, the client needs
	/// a non-empty chain while the server lets an empty client chain reach the callback.
	/// </summary>
	private void CheckPeerChain()
	{
		if (ValidatePeer == null)
			return;
		if (PeerChain.Count == 0 && !_isServer)
			throw Fail(AlertDescription3.BadCertificate, "The server sent no certificate.");
		AlertDescription3? alert = ValidatePeer(PeerChain);
		if (alert.HasValue)
			throw Fail(alert.Value, string.Format(_isServer ? "The client certificate was refused ({0})." : "The server certificate was refused ({0}).", AlertMessage.GetDescriptionName(alert.Value)));
	}

	private static bool IsEcdsaKey(X509Certificate2 cert) => cert.GetKeyAlgorithm() == "1.2.840.10045.2.1";

	/// <summary>
	/// The scheme to sign with in TLS 1.2: the first one of ours the peer listed that suits the key
	/// (SHA-1 when the peer listed none, RFC 5246 7.4.1.4.1).
	/// </summary>
	private static int ChooseScheme(X509Certificate2 cert, ushort[] peerSchemes)
	{
		bool ecdsa = IsEcdsaKey(cert);
		if (peerSchemes == null)
			return ecdsa ? 0x0203 : 0x0201;
		foreach (ushort s in SignatureSchemes)
		{
			if (Array.IndexOf(peerSchemes, s) < 0)
				continue;
			// A low byte of 3 marks the ECDSA schemes; RSA-PSS (low bytes 4 to 6) and PKCS #1 (1)
			// count as RSA; for example an RSA key and a peer listing 0x0401 and 0x0403 gets
			// 0x0401.
			bool schemeEcdsa = (s & 0xff) == 3;
			if (schemeEcdsa == ecdsa)
				return s;
		}
		throw new TlsException(AlertDescription3.HandshakeFailure, "No signature algorithm in common with the peer.");
	}

	/// <summary>
	/// An unknown scheme throws illegal_parameter, so a peer's unexpected scheme fails the
	/// handshake rather than making VerifySignature return false.
	/// </summary>
	private static HashAlgorithmName SchemeHash(int scheme)
	{
		switch (scheme)
		{
			case 0x0201: case 0x0203: return HashAlgorithmName.SHA1;
			case 0x0501: case 0x0503: case 0x0805: return HashAlgorithmName.SHA384;
			case 0x0601: case 0x0603: case 0x0806: return HashAlgorithmName.SHA512;
			case 0x0401: case 0x0403: case 0x0804: return HashAlgorithmName.SHA256;
			default: throw new TlsException(AlertDescription3.IllegalParameter, "The signature algorithm is not supported.");
		}
	}

	private static bool IsPss(int scheme) => scheme >= 0x0804 && scheme <= 0x0806;

	/// <summary>
	/// Prefers the key attached to the certificate, otherwise imports the PKCS #8 key
	/// CertificateInfo holds; the caller disposes the result.
	/// </summary>
	private static RSA GetRsaPrivateKey(CertificateInfo cert)
	{
		RSA rsa = cert.X509Certificate.HasPrivateKey ? cert.X509Certificate.GetRSAPrivateKey() : null;
		if (rsa != null)
			return rsa;
		rsa = RSA.Create();
		rsa.ImportPkcs8PrivateKey(cert.GetPrivateKey().GetPrivateKeyInfo(), out _);
		return rsa;
	}

	private static ECDsa GetEcdsaPrivateKey(CertificateInfo cert)
	{
		ECDsa ec = cert.X509Certificate.HasPrivateKey ? cert.X509Certificate.GetECDsaPrivateKey() : null;
		if (ec != null)
			return ec;
		ec = ECDsa.Create();
		ec.ImportPkcs8PrivateKey(cert.GetPrivateKey().GetPrivateKeyInfo(), out _);
		return ec;
	}

	/// <summary>
	/// Signs in the form of the negotiated version: the scheme's hash in TLS 1.2; below it, RSA over
	/// MD5+SHA-1 without a DigestInfo or ECDSA over SHA-1.
	/// </summary>
	private byte[] Sign(CertificateInfo cert, int scheme, byte[] data)
	{
		if (IsEcdsaKey(cert.X509Certificate))
		{
			using (ECDsa ec = GetEcdsaPrivateKey(cert))
			{
				// Below TLS 1.2 ECDSA signs with SHA-1 and scheme is not used.
				HashAlgorithmName hash = Version >= TlsProtocolVersion.Tls12 ? SchemeHash(scheme) : HashAlgorithmName.SHA1;
				return ec.SignData(data, hash, DSASignatureFormat.Rfc3279DerSequence);
			}
		}

		using (RSA rsa = GetRsaPrivateKey(cert))
		{
			if (Version >= TlsProtocolVersion.Tls12)
				return rsa.SignData(data, SchemeHash(scheme), IsPss(scheme) ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);

			// PKCS #1 type 1 padding around the 36-byte MD5+SHA-1 hash, then the raw private operation.
			byte[] hash = Concat(MD5.HashData(data), SHA1.HashData(data));
			// Exports the private exponent, since this path runs the raw modular exponentiation
			// itself.
			RSAParameters key = rsa.ExportParameters(true);
			int k = key.Modulus.Length;
			byte[] block = new byte[k];
			// Builds 00 01 FF…FF 00 hash, with byte 0 and the separator left 0 from allocation; a
			// 2048-bit key gives k = 256, FF at 2..218, 00 at 219 and the hash at 220..255.
			block[1] = 1;
			for (int i = 2; i < k - hash.Length - 1; i++)
				block[i] = 0xff;
			Buffer.BlockCopy(hash, 0, block, k - hash.Length, hash.Length);
			BigInteger m = ToBig(block);
			BigInteger n = ToBig(key.Modulus);
			BigInteger d = ToBig(key.D);
			// The signature is left-padded to the modulus length.
			return FromBig(BigInteger.ModPow(m, d, n), k);
		}
	}

	/// <summary>
	/// Returns false for a scheme of the wrong key type, a missing RSA key or a malformed RSA
	/// block; an unknown scheme throws from SchemeHash instead.
	/// </summary>
	private bool VerifySignature(X509Certificate2 cert, int scheme, byte[] data, byte[] signature)
	{
		if (IsEcdsaKey(cert))
		{
			using (ECDsa ec = cert.GetECDsaPublicKey())
			{
				HashAlgorithmName hash = Version >= TlsProtocolVersion.Tls12 ? SchemeHash(scheme) : HashAlgorithmName.SHA1;
				// An EC key verifies only ECDSA schemes in TLS 1.2.
				if (Version >= TlsProtocolVersion.Tls12 && (scheme & 0xff) != 3)
					return false;
				return ec.VerifyData(data, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
			}
		}

		using (RSA rsa = cert.GetRSAPublicKey())
		{
			if (rsa == null)
				return false;
			if (Version >= TlsProtocolVersion.Tls12)
			{
				if ((scheme & 0xff) == 3)
					return false;
				return rsa.VerifyData(data, signature, SchemeHash(scheme), IsPss(scheme) ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
			}

			byte[] hash = Concat(MD5.HashData(data), SHA1.HashData(data));
			RSAParameters key = rsa.ExportParameters(false);
			int k = key.Modulus.Length;
			BigInteger s = ToBig(signature);
			BigInteger n = ToBig(key.Modulus);
			// A signature value not below the modulus is refused before exponentiation.
			if (s >= n)
				return false;
			byte[] block = FromBig(BigInteger.ModPow(s, ToBig(key.Exponent), n), k);
			// The recovered block must have exactly the layout Sign builds: 00 01, FF up to the
			// separator 00, then the 36-byte hash.
			if (block[0] != 0 || block[1] != 1 || block[k - hash.Length - 1] != 0)
				return false;
			for (int i = 2; i < k - hash.Length - 1; i++)
			{
				if (block[i] != 0xff)
					return false;
			}
			return CryptographicOperations.FixedTimeEquals(Slice(block, k - hash.Length, hash.Length), hash);
		}
	}

	#endregion

	#region handshake messages

	/// <summary>
	/// Prefixes the type and a 3-byte big-endian body length; a 12-byte Finished body gives the
	/// header 20, 0, 0, 12.
	/// </summary>
	private static byte[] HandshakeMessage(byte type, byte[] body)
	{
		byte[] msg = new byte[4 + body.Length];
		msg[0] = type;
		msg[1] = (byte)(body.Length >> 16);
		msg[2] = (byte)(body.Length >> 8);
		msg[3] = (byte)body.Length;
		Buffer.BlockCopy(body, 0, msg, 4, body.Length);
		return msg;
	}

	private void AddTranscript(byte[] msg)
	{
		_transcript.Write(msg, 0, msg.Length);
	}

	/// <summary>
	/// Messages queued by WriteHandshake with flush false until a flushing call sends them.
	/// </summary>
	private readonly MemoryStream _flight = new MemoryStream();

	/// <summary>
	/// Adds the message to the transcript and sends it; with flush false it waits for the rest of
	/// the flight so several messages share a record.
	/// </summary>
	private void WriteHandshake(byte[] msg, bool flush = true)
	{
		AddTranscript(msg);
		_flight.Write(msg, 0, msg.Length);
		if (flush)
		{
			// The whole flight goes to WriteRecords, which splits it only where it exceeds
			// MaxFragment.
			byte[] flight = _flight.ToArray();
			_flight.SetLength(0);
			WriteRecords(ContentHandshake, flight, 0, flight.Length);
		}
	}

	private byte[] ReadHandshake(byte expectedType)
	{
		byte[] msg = ReadHandshakeAny();
		// Any other type is a protocol error, reported as unexpected_message.
		if (msg[0] != expectedType)
			throw Fail(AlertDescription3.UnexpectedMessage, string.Format("Handshake message {0} expected, {1} received.", expectedType, msg[0]));
		// The peer's Finished joins the transcript here; the other messages are added by their readers.
		if (msg[0] == Finished)
			AddTranscript(msg);
		return msg;
	}

	/// <summary>
	/// The next whole handshake message (header included), from records of any size.
	/// </summary>
	private byte[] ReadHandshakeAny()
	{
		while (true)
		{
			// The buffer is copied on each pass; the bytes after the returned message are written
			// back for the next call.
			byte[] buffered = _handshakeBuffer.ToArray();
			if (buffered.Length >= 4)
			{
				// Body length from the 3-byte header field; the message is complete once 4 +
				// length bytes are buffered.
				int length = buffered[1] << 16 | buffered[2] << 8 | buffered[3];
				if (buffered.Length >= 4 + length)
				{
					_handshakeBuffer.SetLength(0);
					_handshakeBuffer.Write(buffered, 4 + length, buffered.Length - 4 - length);
					byte[] msg = Slice(buffered, 0, 4 + length);
					// The client drops HelloRequest and keeps reading.
					if (msg[0] == HelloRequest && !_isServer)
						continue;
					return msg;
				}
			}

			// Only handshake and alert records are allowed here; a fatal alert or close_notify
			// throws from HandleAlert, a warning is skipped.
			Record record = ReadRecord();
			if (record.Type == ContentHandshake)
				_handshakeBuffer.Write(record.Data, 0, record.Data.Length);
			else if (record.Type == ContentAlert)
				HandleAlert(record.Data);
			else
				throw Fail(AlertDescription3.UnexpectedMessage, "A handshake message was expected.");
		}
	}

	private void WriteChangeCipherSpec(RecordCipher cipher)
	{
		// The ChangeCipherSpec record itself goes out under the old cipher; the new one applies
		// from the next record.
		WriteRecords(ContentChangeCipherSpec, new byte[] { 1 }, 0, 1);
		lock (_writeLock)
			_writeCipher = cipher;
	}

	private void ReadChangeCipherSpec(RecordCipher cipher)
	{
		while (true)
		{
			// Handshake bytes still buffered mean a message came where ChangeCipherSpec must,
			// which is refused.
			if (_handshakeBuffer.Length > 0)
				throw Fail(AlertDescription3.UnexpectedMessage, "ChangeCipherSpec expected.");
			Record record = ReadRecord();
			if (record.Type == ContentAlert)
			{
				HandleAlert(record.Data);
				continue;
			}
			if (record.Type != ContentChangeCipherSpec || record.Data.Length != 1 || record.Data[0] != 1)
				throw Fail(AlertDescription3.UnexpectedMessage, "ChangeCipherSpec expected.");
			// Records after this one are opened with the new cipher, whose sequence starts at 0.
			_readCipher = cipher;
			return;
		}
	}

	#endregion

	#region record layer

	private struct Record
	{
		public byte Type;
		public byte[] Data;
	}

	private void ReadExact(byte[] buffer, int offset, int count)
	{
		// Fills exactly count bytes, from _rawPending first, then the transport; a receive of 0 or
		// less becomes an IOException, which Handshake and Receive translate.
		while (count > 0)
		{
			int n;
			if (_rawPending != null)
			{
				n = Math.Min(count, _rawPending.Length - _rawPendingOffset);
				Buffer.BlockCopy(_rawPending, _rawPendingOffset, buffer, offset, n);
				_rawPendingOffset += n;
				if (_rawPendingOffset >= _rawPending.Length)
					_rawPending = null;
			}
			else
			{
				n = _transport.Receive(buffer, offset, count, SocketFlags.None);
				if (n <= 0)
					throw new IOException("The connection was closed by the peer.");
			}
			offset += n;
			count -= n;
		}
	}

	private Record ReadRecord()
	{
		byte[] header = new byte[5];
		ReadExact(header, 0, 5);
		int length = header[3] << 8 | header[4];
		// The type must be 20..23 and the major version 3; the minor version is not checked.
		if (header[0] < 20 || header[0] > 23 || header[1] != 3)
			throw Fail(AlertDescription3.UnexpectedMessage, "The data received is not a TLS record.");
		// The longest body accepted is 16384 + 2048 = 18432 bytes.
		if (length > MaxFragment + 2048)
			throw Fail(AlertDescription3.RecordOverflow, "The TLS record is too long.");
		byte[] data = new byte[length];
		ReadExact(data, 0, length);
		// Decryption uses the header's type and version as received, which enter the MAC or AEAD
		// data.
		if (_readCipher != null)
			data = _readCipher.Decrypt(header[0], header[1] << 8 | header[2], data);
		return new Record { Type = header[0], Data = data };
	}

	private void WriteRecords(byte type, byte[] data, int offset, int count)
	{
		lock (_writeLock)
		{
			var output = new MemoryStream();
			// Builds at least one record, even for count 0.
			do
			{
				int n = Math.Min(count, MaxFragment);
				byte[] fragment = Slice(data, offset, n);
				int version = (int)_recordVersion;
				// Each fragment is protected separately and uses one sequence number.
				if (_writeCipher != null)
					fragment = _writeCipher.Encrypt(type, version, fragment);
				output.WriteByte(type);
				output.WriteByte((byte)(version >> 8));
				output.WriteByte((byte)version);
				output.WriteByte((byte)(fragment.Length >> 8));
				output.WriteByte((byte)fragment.Length);
				output.Write(fragment, 0, fragment.Length);
				offset += n;
				count -= n;
			}
			while (count > 0);

			// All records are built first, then sent in a loop until the transport has taken every
			// byte, still under _writeLock.
			byte[] bytes = output.ToArray();
			int sent = 0;
			while (sent < bytes.Length)
			{
				int n = _transport.Send(bytes, sent, bytes.Length - sent, SocketFlags.None);
				if (n <= 0)
					throw new IOException("The connection was closed.");
				sent += n;
			}
		}
	}

	private void HandleAlert(byte[] data)
	{
		if (data.Length < 2)
			throw Fail(AlertDescription3.DecodeError, "The alert is not valid.");
		// close_notify is honored at any level: during the handshake it fails, afterwards it only
		// marks the close so Receive returns 0.
		if (data[1] == (byte)AlertDescription3.CloseNotify)
		{
			_closeReceived = true;
			if (!IsSecure)
				throw new TlsException("The connection was closed by the peer during the TLS handshake.");
			return;
		}
		// Other warnings are ignored; anything else throws with IsRemote set, so no alert is sent
		// back.
		if (data[0] == (byte)AlertLevel.Warning)
			return;
		var ex = new TlsException(AlertMessage.GetDescriptionName((AlertDescription3)data[1]) + " (received from the peer).");
		ex.Alert = new AlertMessage(data[0], data[1]);
		ex.IsRemote = true;
		throw ex;
	}

	/// <summary>
	/// Send failures are swallowed so the caller sees the original error.
	/// </summary>
	private void TrySendAlert(byte level, byte description)
	{
		try
		{
			WriteRecords(ContentAlert, new byte[] { level, description }, 0, 2);
		}
		catch (Exception)
		{
		}
	}

	#endregion

	#region application data

	/// <summary>
	/// Returns only after WriteRecords has handed every byte to the transport, in records of at
	/// most MaxFragment bytes; zero bytes send no record.
	/// </summary>
	public int Send(byte[] buffer, int offset, int size)
	{
		if (size == 0)
			return 0;
		WriteRecords(ContentApplicationData, buffer, offset, size);
		return size;
	}

	/// <summary>
	/// Application data received; 0 once the peer has closed the connection.
	/// </summary>
	public int Receive(byte[] buffer, int offset, int size)
	{
		lock (_readLock)
		{
			// Loops until application data is buffered, consuming alert and handshake records in
			// between.
			while (_appDataOffset >= _appData.Length)
			{
				if (_closeReceived)
					return 0;
				Record record;
				try
				{
					record = ReadRecord();
				}
				catch (IOException)
				{
					// A closed transport counts as end of stream rather than an error.
					_closeReceived = true;
					return 0;
				}
				catch (TlsException ex) when (!ex.IsRemote && ex.Alert != null)
				{
					// A record refused (bad_record_mac and the like) is a fatal alert to the peer as well.
					TrySendAlert((byte)ex.Alert.Level, (byte)ex.Alert.Description);
					throw;
				}
				switch (record.Type)
				{
					case ContentApplicationData:
						// An empty application data record keeps the loop going, since the offset
						// is still at its end.
						_appData = record.Data;
						_appDataOffset = 0;
						break;
					case ContentAlert:
						HandleAlert(record.Data);
						break;
					case ContentHandshake:
						// Renegotiation is not supported: a HelloRequest is ignored, a new ClientHello refused.
						if (_isServer && record.Data.Length > 0 && record.Data[0] == ClientHello)
							TrySendAlert((byte)AlertLevel.Warning, (byte)AlertDescription3.NoRenegotiation);
						break;
					default:
						throw Fail(AlertDescription3.UnexpectedMessage, "Unexpected TLS record.");
				}
			}

			// Hands out at most size bytes; the rest stays for the next call.
			int n = Math.Min(size, _appData.Length - _appDataOffset);
			Buffer.BlockCopy(_appData, _appDataOffset, buffer, offset, n);
			_appDataOffset += n;
			return n;
		}
	}

	/// <summary>
	/// Bytes received but not read yet.
	/// </summary>
	public int Available => _appData.Length - _appDataOffset;

	/// <summary>
	/// Sends close_notify once.
	/// </summary>
	public void Close()
	{
		// Does nothing before the handshake has finished or after a first call.
		if (_closeSent || !IsSecure)
			return;
		_closeSent = true;
		TrySendAlert((byte)AlertLevel.Warning, (byte)AlertDescription3.CloseNotify);
	}

	#endregion

	#region record protection

	/// <summary>
	/// One direction's record protection: MAC-then-encrypt CBC (with the TLS 1.0 chained IV or the
	/// explicit IV of TLS 1.1+), AES-GCM or ChaCha20-Poly1305.
	/// </summary>
	private sealed class RecordCipher
	{
		private readonly Suite _suite;
		private readonly TlsProtocolVersion _version;
		private readonly byte[] _macKey;
		private readonly byte[] _fixedIv;
		private readonly SymmetricAlgorithm _block;
		private readonly AesGcm _gcm;
		private readonly ChaCha20Poly1305 _chacha;
		/// <summary>
		/// TLS 1.0 CBC only: the IV of the next record, which is the last ciphertext block of the
		/// previous one, starting with the key-block IV.
		/// </summary>
		private byte[] _chainIv;
		/// <summary>
		/// Record sequence number, 0 for each new cipher, advanced after each record successfully
		/// protected or opened.
		/// </summary>
		private ulong _seq;

		public RecordCipher(Suite suite, TlsProtocolVersion version, byte[] macKey, byte[] key, byte[] iv)
		{
			_suite = suite;
			_version = version;
			_macKey = macKey;
			_fixedIv = iv;
			_chainIv = iv;
			switch (suite.Cipher)
			{
				case BulkCipher.AesGcm:
					// A 16-byte tag.
					_gcm = new AesGcm(key, 16);
					break;
				case BulkCipher.ChaCha20Poly1305:
					_chacha = new ChaCha20Poly1305(key);
					break;
				case BulkCipher.TripleDesCbc:
					_block = TripleDES.Create();
					_block.Key = key;
					break;
				default:
					_block = Aes.Create();
					_block.Key = key;
					break;
			}
		}

		/// <summary>
		/// The sequence number as 8 big-endian bytes.
		/// </summary>
		private byte[] SeqBytes()
		{
			byte[] seq = new byte[8];
			for (int i = 0; i < 8; i++)
				seq[i] = (byte)(_seq >> (56 - 8 * i));
			return seq;
		}

		/// <summary>
		/// Thirteen bytes: sequence, type, version and the plaintext length, used as AEAD data and
		/// as the HMAC prefix.
		/// </summary>
		private byte[] AdditionalData(byte type, int version, int length)
		{
			byte[] ad = new byte[13];
			Buffer.BlockCopy(SeqBytes(), 0, ad, 0, 8);
			ad[8] = type;
			ad[9] = (byte)(version >> 8);
			ad[10] = (byte)version;
			ad[11] = (byte)(length >> 8);
			ad[12] = (byte)length;
			return ad;
		}

		/// <summary>
		/// HMAC over the 13-byte header, then the plaintext; in Decrypt count is the recovered
		/// plaintext length.
		/// </summary>
		private byte[] Mac(byte type, int version, byte[] data, int offset, int count)
		{
			using (IncrementalHash hmac = IncrementalHash.CreateHMAC(TlsPrfDeriveBytes.GetHashName(_suite.Mac), _macKey))
			{
				hmac.AppendData(AdditionalData(type, version, count));
				hmac.AppendData(data, offset, count);
				return hmac.GetHashAndReset();
			}
		}

		/// <summary>
		/// XORs the sequence into the last 8 bytes of the 12-byte fixed IV; nothing explicit goes
		/// on the wire, and sequence 1 flips only the low bit of byte 11.
		/// </summary>
		private byte[] ChaChaNonce()
		{
			byte[] nonce = (byte[])_fixedIv.Clone();
			byte[] seq = SeqBytes();
			for (int i = 0; i < 8; i++)
				nonce[4 + i] ^= seq[i];
			return nonce;
		}

		public byte[] Encrypt(byte type, int version, byte[] plain)
		{
			byte[] result;
			switch (_suite.Cipher)
			{
				case BulkCipher.AesGcm:
				{
					// The 8-byte explicit nonce is the sequence number, sent before the
					// ciphertext; with the 4-byte salt it makes the 12-byte nonce, and the output
					// is 8 + plaintext + 16 bytes.
					byte[] explicitNonce = SeqBytes();
					byte[] nonce = Concat(_fixedIv, explicitNonce);
					result = new byte[8 + plain.Length + 16];
					Buffer.BlockCopy(explicitNonce, 0, result, 0, 8);
					_gcm.Encrypt(nonce, plain, result.AsSpan(8, plain.Length), result.AsSpan(8 + plain.Length, 16), AdditionalData(type, version, plain.Length));
					break;
				}
				case BulkCipher.ChaCha20Poly1305:
				{
					result = new byte[plain.Length + 16];
					_chacha.Encrypt(ChaChaNonce(), plain, result.AsSpan(0, plain.Length), result.AsSpan(plain.Length, 16), AdditionalData(type, version, plain.Length));
					break;
				}
				default:
				{
					// MAC-then-encrypt: plaintext, then MAC, then padding bytes and a length byte,
					// all equal to the pad length.
					byte[] mac = Mac(type, version, plain, 0, plain.Length);
					int bs = _suite.BlockSize;
					int contentLength = plain.Length + mac.Length;
					// Pads so content + pad + 1 is a multiple of the block: 100 bytes with a
					// 20-byte MAC in 16-byte blocks gives 121, pad 16 − 9 = 7, total 128.
					int pad = bs - (contentLength + 1) % bs;
					// When already aligned the formula gives bs, which becomes 0, so no extra
					// block is added.
					if (pad == bs)
						pad = 0;
					byte[] content = new byte[contentLength + pad + 1];
					Buffer.BlockCopy(plain, 0, content, 0, plain.Length);
					Buffer.BlockCopy(mac, 0, content, plain.Length, mac.Length);
					for (int i = contentLength; i < content.Length; i++)
						content[i] = (byte)pad;

					// TLS 1.1+: a fresh random IV per record, sent in front of the ciphertext.
					if (_version >= TlsProtocolVersion.Tls11)
					{
						byte[] iv = new byte[bs];
						RandomNumberGenerator.Fill(iv);
						result = Concat(iv, _block.EncryptCbc(content, iv, System.Security.Cryptography.PaddingMode.None));
					}
					else
					{
						// TLS 1.0: encrypts with the chained IV, then keeps the last ciphertext
						// block for the next record.
						result = _block.EncryptCbc(content, _chainIv, System.Security.Cryptography.PaddingMode.None);
						_chainIv = Slice(result, result.Length - bs, bs);
					}
					break;
				}
			}
			// The sequence advances for every record, whatever the cipher.
			_seq++;
			return result;
		}

		public byte[] Decrypt(byte type, int version, byte[] data)
		{
			byte[] plain;
			switch (_suite.Cipher)
			{
				case BulkCipher.AesGcm:
				{
					// At least the 8-byte explicit nonce and the 16-byte tag.
					if (data.Length < 24)
						throw new TlsException(AlertDescription3.BadRecordMac, "The TLS record is too short.");
					// The nonce is the salt plus the explicit part as received; the local sequence
					// still feeds the additional data.
					byte[] nonce = Concat(_fixedIv, Slice(data, 0, 8));
					plain = new byte[data.Length - 24];
					try
					{
						_gcm.Decrypt(nonce, data.AsSpan(8, plain.Length), data.AsSpan(8 + plain.Length, 16), plain, AdditionalData(type, version, plain.Length));
					}
					catch (CryptographicException ex)
					{
						throw new TlsException(AlertDescription3.BadRecordMac, ex);
					}
					break;
				}
				case BulkCipher.ChaCha20Poly1305:
				{
					if (data.Length < 16)
						throw new TlsException(AlertDescription3.BadRecordMac, "The TLS record is too short.");
					plain = new byte[data.Length - 16];
					try
					{
						_chacha.Decrypt(ChaChaNonce(), data.AsSpan(0, plain.Length), data.AsSpan(plain.Length, 16), plain, AdditionalData(type, version, plain.Length));
					}
					catch (CryptographicException ex)
					{
						throw new TlsException(AlertDescription3.BadRecordMac, ex);
					}
					break;
				}
				default:
				{
					int bs = _suite.BlockSize;
					int macLength = _suite.MacLength;
					byte[] content;
					if (_version >= TlsProtocolVersion.Tls11)
					{
						// At least an IV plus one block, in whole blocks.
						if (data.Length < 2 * bs || data.Length % bs != 0)
							throw new TlsException(AlertDescription3.BadRecordMac, "The TLS record length is not valid.");
						content = _block.DecryptCbc(new ReadOnlySpan<byte>(data, bs, data.Length - bs), new ReadOnlySpan<byte>(data, 0, bs), System.Security.Cryptography.PaddingMode.None);
					}
					else
					{
						if (data.Length < bs || data.Length % bs != 0)
							throw new TlsException(AlertDescription3.BadRecordMac, "The TLS record length is not valid.");
						content = _block.DecryptCbc(data, _chainIv, System.Security.Cryptography.PaddingMode.None);
						// The next chained IV is the last ciphertext block received.
						_chainIv = Slice(data, data.Length - bs, bs);
					}
					// On bad padding the MAC is still computed over a length that assumes no
					// padding, and padding and MAC faults end in the same bad_record_mac.
					int pad = content[content.Length - 1];
					bool good = pad + 1 + macLength <= content.Length;
					if (good)
					{
						for (int i = content.Length - 1 - pad; i < content.Length; i++)
							good &= content[i] == pad;
					}
					// For example 128 content bytes with pad 7 and a 20-byte MAC give 128 − 7 − 1
					// − 20 = 100 plaintext bytes.
					int plainLength = good ? content.Length - pad - 1 - macLength : Math.Max(0, content.Length - 1 - macLength);
					byte[] mac = Mac(type, version, content, 0, plainLength);
					good &= CryptographicOperations.FixedTimeEquals(mac, content.AsSpan(plainLength, macLength));
					if (!good)
						throw new TlsException(AlertDescription3.BadRecordMac, "The TLS record MAC is not valid.");
					plain = Slice(content, 0, plainLength);
					break;
				}
			}
			_seq++;
			return plain;
		}
	}

	#endregion

	#region helpers

	private static byte[] NewRandom()
	{
		byte[] random = new byte[32];
		RandomNumberGenerator.Fill(random);
		return random;
	}

	private static bool IsRecordHeader(byte[] data, int offset)
	{
		// Looks like a record: at least 5 bytes, type 20..23, major version 3 and minor version
		// 0..4.
		return data.Length >= offset + 5 && data[offset] >= ContentChangeCipherSpec && data[offset] <= ContentApplicationData && data[offset + 1] == 3 && data[offset + 2] <= 4;
	}

	/// <summary>
	/// The contents of the plaintext records in data, one after the other.
	/// </summary>
	private static byte[] StripRecordHeaders(byte[] data)
	{
		var output = new MemoryStream();
		int p = 0;
		// Concatenates the record bodies; a last record shorter than its stated length contributes
		// the bytes that are there.
		while (p + 5 <= data.Length)
		{
			int length = data[p + 3] << 8 | data[p + 4];
			output.Write(data, p + 5, Math.Min(length, data.Length - p - 5));
			p += 5 + length;
		}
		return output.ToArray();
	}

	private static bool IsIpAddress(string name) => System.Net.IPAddress.TryParse(name, out _);

	private static void WriteExtension(Writer w, int type, byte[] data)
	{
		w.WriteUInt16(type);
		w.WriteVector16(data);
	}

	private static byte[] Prefix16(byte[] data)
	{
		var w = new Writer();
		w.WriteVector16(data);
		return w.ToArray();
	}

	private static BigInteger ToBig(byte[] data) => new BigInteger(data, true, true);

	/// <summary>Big-endian bytes, left-padded with zeros to length (0: no padding).</summary>
	private static byte[] FromBig(BigInteger value, int length)
	{
		// Unsigned big-endian; a value already as long as length or longer is returned unchanged.
		byte[] bytes = value.ToByteArray(true, true);
		if (length <= bytes.Length)
			return bytes;
		byte[] padded = new byte[length];
		Buffer.BlockCopy(bytes, 0, padded, length - bytes.Length, bytes.Length);
		return padded;
	}

	private static byte[] StripZeros(byte[] data)
	{
		int i = 0;
		// Keeps the last byte even when every byte before it is zero.
		while (i < data.Length - 1 && data[i] == 0)
			i++;
		return Slice(data, i, data.Length - i);
	}

	private static BigInteger RandomExponent(int primeLength)
	{
		// At most 64 random bytes with the top bit set, so the exponent has exactly eight bits per
		// byte; a 256-byte prime gives a 512-bit exponent.
		byte[] x = new byte[Math.Min(primeLength, 64)];
		RandomNumberGenerator.Fill(x);
		x[0] |= 0x80;
		return ToBig(x);
	}

	private static byte[] EncodePoint(ECPoint q)
	{
		// The uncompressed form: 0x04, then X, then Y.
		return Concat(new byte[] { 4 }, q.X, q.Y);
	}

	/// <summary>
	/// The X25519 shared secret; an all-zero result is refused (RFC 8422 5.11).
	/// </summary>
	private static byte[] X25519Agree(byte[] privateKey, byte[] peerKey)
	{
		if (peerKey == null || peerKey.Length != 32)
			throw new TlsException(AlertDescription3.IllegalParameter, "The X25519 public key is not valid.");
		byte[] shared = Curve25519.X25519(privateKey, peerKey);
		// ORs every byte together, so the check reads all of them before deciding.
		int bits = 0;
		foreach (byte b in shared)
			bits |= b;
		if (bits == 0)
			throw new TlsException(AlertDescription3.IllegalParameter, "The X25519 public key is not valid.");
		return shared;
	}

	private static ECDiffieHellman ImportPoint(ECCurve curve, byte[] point)
	{
		// Splits the rest into equal X and Y halves; a CryptographicException from the import
		// becomes illegal_parameter.
		if (point.Length < 3 || point[0] != 4 || (point.Length - 1) % 2 != 0)
			throw new TlsException(AlertDescription3.IllegalParameter, "Only uncompressed curve points are supported.");
		int n = (point.Length - 1) / 2;
		var parameters = new ECParameters { Curve = curve, Q = new ECPoint { X = Slice(point, 1, n), Y = Slice(point, 1 + n, n) } };
		try
		{
			return ECDiffieHellman.Create(parameters);
		}
		catch (CryptographicException ex)
		{
			throw new TlsException(AlertDescription3.IllegalParameter, ex);
		}
	}

	private static byte[] Slice(byte[] data, int offset, int count)
	{
		byte[] result = new byte[count];
		Buffer.BlockCopy(data, offset, result, 0, count);
		return result;
	}

	private static byte[] Concat(params byte[][] parts)
	{
		int length = 0;
		foreach (byte[] part in parts)
			length += part.Length;
		byte[] result = new byte[length];
		int p = 0;
		foreach (byte[] part in parts)
		{
			Buffer.BlockCopy(part, 0, result, p, part.Length);
			p += part.Length;
		}
		return result;
	}

	/// <summary>
	/// Big-endian builder for handshake bodies; WriteVector8 and WriteVector16 prefix a 1- or
	/// 2-byte length.
	/// </summary>
	private sealed class Writer
	{
		private readonly MemoryStream _stream = new MemoryStream();

		public int Length => (int)_stream.Length;

		public void WriteByte(int value) => _stream.WriteByte((byte)value);

		public void WriteUInt16(int value)
		{
			_stream.WriteByte((byte)(value >> 8));
			_stream.WriteByte((byte)value);
		}

		public void WriteUInt24(int value)
		{
			_stream.WriteByte((byte)(value >> 16));
			WriteUInt16(value);
		}

		public void Write(byte[] data) => _stream.Write(data, 0, data.Length);

		public void WriteVector8(byte[] data)
		{
			WriteByte(data.Length);
			Write(data);
		}

		public void WriteVector16(byte[] data)
		{
			WriteUInt16(data.Length);
			Write(data);
		}

		public byte[] ToArray() => _stream.ToArray();
	}

	/// <summary>
	/// Reads big-endian fields within offset..offset+count; any read past the end throws
	/// decode_error through Need, so a truncated message never reads outside that range.
	/// </summary>
	private sealed class Reader
	{
		private readonly byte[] _data;
		private readonly int _end;

		public Reader(byte[] data) : this(data, 0, data.Length)
		{
		}

		public Reader(byte[] data, int offset, int count)
		{
			_data = data;
			Position = offset;
			_end = offset + count;
		}

		public int Position { get; private set; }

		public int Remaining => _end - Position;

		private void Need(int count)
		{
			// A negative count fails too, so ReadBytes rejects it the same way as a short message.
			if (count < 0 || Remaining < count)
				throw new TlsException(AlertDescription3.DecodeError, "A TLS handshake message is truncated.");
		}

		public int ReadByte()
		{
			Need(1);
			return _data[Position++];
		}

		public int ReadUInt16()
		{
			Need(2);
			int value = _data[Position] << 8 | _data[Position + 1];
			Position += 2;
			return value;
		}

		public int ReadUInt24()
		{
			Need(3);
			int value = _data[Position] << 16 | _data[Position + 1] << 8 | _data[Position + 2];
			Position += 3;
			return value;
		}

		public byte[] ReadBytes(int count)
		{
			Need(count);
			byte[] result = Slice(_data, Position, count);
			Position += count;
			return result;
		}

		public byte[] ReadVector8() => ReadBytes(ReadByte());

		public byte[] ReadVector16() => ReadBytes(ReadUInt16());
	}

	#endregion
}
