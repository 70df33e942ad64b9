/*
 * Holds stateless conversions and checks for the TLS 1.3 protocol enumerations used elsewhere in
 * the program. Check methods throw Tls13SemanticException, with the offending value in
 * hexadecimal, for any value outside a fixed list. Is methods return false instead, and Parse
 * methods return Undefined or an empty Optional instead of throwing. Name and description methods
 * turn values into debug text; some fall back to a hexadecimal number built by FormatNumber,
 * others to the word Unknown. GetTlsCipher maps the TLS 1.3 version, named group and cipher suite
 * separately into a Rebex TlsCipher. No member keeps state, so the methods may be called in any
 * order and from any thread.
 */
using System;

using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;

using TlsCipher = Rebex.Net.TlsCipher;
using TlsKeyExchangeAlgorithm = Rebex.Net.TlsKeyExchangeAlgorithm;
using TlsBulkCipherAlgorithm = Rebex.Net.TlsBulkCipherAlgorithm;
using TlsBulkCipherMode = Rebex.Net.TlsBulkCipherMode;
using TlsMacAlgorithm = Rebex.Net.TlsMacAlgorithm;
using TlsCipherSuiteId = Rebex.Net.TlsCipherSuiteId;

/// <summary>
/// Helpers.
/// </summary>
internal static class TlsHelpers
{
#region Formatting

	/// <summary>
	/// With the default wordSize of 0 the switch below takes its default branch, so the result
	/// always has at least four hex digits; for example, 10 gives 0x000A.
	/// </summary>
	private static string FormatNumber(int value) => FormatNumber(value, 0);
	/// <summary>
	/// Pads the hex number to two digits for each byte of wordSize and formats with the invariant
	/// culture, so the output never depends on the thread's culture. For example, 0x1D with
	/// wordSize 1 gives 0x1D, and with wordSize 3 gives 0x00001D. Padding is only a minimum: a
	/// value wider than the requested size still prints all of its digits.
	/// </summary>
	private static string FormatNumber(int value, int wordSize)
	{
		switch (wordSize)
		{
			case 1:
				return FormattableString.Invariant($"0x{value:X2}");
			case 2:
				return FormattableString.Invariant($"0x{value:X4}");
			case 3:
				return FormattableString.Invariant($"0x{value:X6}");
			case 4:
				return FormattableString.Invariant($"0x{value:X8}");
			// Any wordSize outside 1 to 4, including 0 and negative numbers, falls back to the
			// same four-digit width as wordSize 2.
			default:
				return FormattableString.Invariant($"0x{value:X4}");
		}
	}

#endregion

#region Client/Server glue

	/// <summary>
	/// Converts the given TLS ciphersuites to a Rebex ciphersuite.
	/// </summary>
	public static TlsCipher GetTlsCipher(ProtocolVersion3 tlsVersion, NamedGroup2 namedGroup, StandardCipherSuite cipherSuite)
	{
		// These start at None and zero, so a suite that matches no case below yields a cipher with
		// no bulk algorithm and a key size of 0 instead of an exception.
		TlsBulkCipherMode cipherMode = TlsBulkCipherMode.None;
		int key = 0;
		TlsBulkCipherAlgorithm cipherAlg = TlsBulkCipherAlgorithm.None;
		switch (cipherSuite)
		{
			// Key sizes are set in bytes and match the names: 16 for the 128-bit AES suites, 32
			// for AES-256 and for ChaCha20.
			case StandardCipherSuite.TLS_AES_128_GCM_SHA256:
				cipherAlg = TlsBulkCipherAlgorithm.AES;
				key = 16;
				cipherMode = TlsBulkCipherMode.GCM;
				break;
			case StandardCipherSuite.TLS_AES_256_GCM_SHA384:
				cipherAlg = TlsBulkCipherAlgorithm.AES;
				key = 32;
				cipherMode = TlsBulkCipherMode.GCM;
				break;
			case StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256:
				cipherAlg = TlsBulkCipherAlgorithm.Chacha20Poly1305;
				key = 32;
				cipherMode = TlsBulkCipherMode.GCM;
				break;
			// The two CCM suites set only the algorithm and key size, so cipherMode stays None for
			// both of them.
			case StandardCipherSuite.TLS_AES_128_CCM_SHA256:
				cipherAlg = TlsBulkCipherAlgorithm.AES;
				key = 16;
				break;
			case StandardCipherSuite.TLS_AES_128_CCM_8_SHA256:
				cipherAlg = TlsBulkCipherAlgorithm.AES;
				key = 16;
				break;
		}

		// Version and key exchange are converted independently of the suite. An unlisted version
		// gives TlsProtocolVersion.None, and a group outside the ECDHE and DHE lists gives
		// TlsKeyExchangeAlgorithm.None; neither case throws.
		TlsProtocolVersion tlsVer = ToTlsProtocolVersion(tlsVersion);

		TlsKeyExchangeAlgorithm keyExchange = TlsHelpers.ToTlsKeyExchangeAlgorithm(namedGroup);
		// The key size is passed for two parameters in a row and every other numeric parameter is
		// zero. The MAC, suite id and signature hash arguments are fixed values. The resulting
		// object therefore carries only the algorithm, mode, key size, version and key exchange
		// taken from the inputs.
		TlsCipher cipher = new TlsCipher(cipherAlg, TlsMacAlgorithm.None, cipherMode, 0,
			key, key, 0, 0, 0, 0, tlsVer, keyExchange, TlsCipherSuiteId.NULL, SignatureHashAlgorithm.MD5, false);
		return cipher;
	}

	/// <summary>
	/// Maps the elliptic-curve groups listed here to ECDHE and the finite-field ffdhe groups to
	/// DHE. x448 appears in neither list, so it, like any other unlisted value, maps to None.
	/// </summary>
	private static TlsKeyExchangeAlgorithm ToTlsKeyExchangeAlgorithm(NamedGroup2 namedGroup)
	{
		switch (namedGroup)
		{
			case NamedGroup2.secp256r1:
			case NamedGroup2.secp384r1:
			case NamedGroup2.secp521r1:
			case NamedGroup2.x25519:
			case NamedGroup2.brainpoolP256r1:
			case NamedGroup2.brainpoolP384r1:
			case NamedGroup2.brainpoolP512r1:
				return TlsKeyExchangeAlgorithm.ECDHE;
			case NamedGroup2.ffdhe2048:
			case NamedGroup2.ffdhe3072:
			case NamedGroup2.ffdhe4096:
			case NamedGroup2.ffdhe6144:
			case NamedGroup2.ffdhe8192:
				return TlsKeyExchangeAlgorithm.DHE;
			default:
				return TlsKeyExchangeAlgorithm.None;
		}
	}

	/// <summary>
	/// One-to-one mapping of the four TLS versions. Any other value returns
	/// TlsProtocolVersion.None, so callers can test for None rather than catch an exception.
	/// </summary>
	private static TlsProtocolVersion ToTlsProtocolVersion(ProtocolVersion3 version)
	{
		switch (version)
		{
			case ProtocolVersion3.TLS10:
				return TlsProtocolVersion.Tls10;
			case ProtocolVersion3.TLS11:
				return TlsProtocolVersion.Tls11;
			case ProtocolVersion3.TLS12:
				return TlsProtocolVersion.Tls12;
			case ProtocolVersion3.TLS13:
				return TlsProtocolVersion.Tls13;
			default:
				return TlsProtocolVersion.None;
		}
	}

#endregion

	/// <summary>
	/// Converts the given <see cref="TlsCertificateAcceptance"/> to an <see cref="AlertDescription"/>.
	/// </summary>
	public static AlertDescription ToAlertDescription(this TlsCertificateAcceptance acceptance)
	{
		// Callers must pass only a rejection outcome. Accept has no matching alert, so passing it
		// throws InvalidOperationException instead of returning a value.
		switch (acceptance)
		{
			case TlsCertificateAcceptance.Accept:
				throw new InvalidOperationException("Invalid use of method.");
			case TlsCertificateAcceptance.Bad:
				return AlertDescription.BadCertificate;
			case TlsCertificateAcceptance.Unsupported:
			// Both unsupported outcomes share the single UnsupportedCertificate alert.
			case TlsCertificateAcceptance.UnsupportedSignatureAlgorithm:
				return AlertDescription.UnsupportedCertificate;
			case TlsCertificateAcceptance.Revoked:
				return AlertDescription.CertificateRevoked;
			case TlsCertificateAcceptance.Expired:
				return AlertDescription.CertificateExpired;
			case TlsCertificateAcceptance.UnknownAuthority:
				return AlertDescription.UnknownCa;
			case TlsCertificateAcceptance.BadCertificateStatusResponse:
				return AlertDescription.BadCertificateStatusResponse;

			// These outcomes, and any value not listed above, all produce the generic
			// CertificateUnknown alert.
			case TlsCertificateAcceptance.CommonNameMismatch:
			case TlsCertificateAcceptance.RevocationCheckFailed:
			case TlsCertificateAcceptance.UnknownServerName:
			case TlsCertificateAcceptance.InvalidKeyUsage:
			default:
				return AlertDescription.CertificateUnknown;
		}
	}

	/// <summary>
	/// Checks that the value defines a named group for key exchange.
	/// </summary>
	public static void CheckNamedGroup(NamedGroup2 value)
	{
		// Unlike ToTlsKeyExchangeAlgorithm, this list includes x448. A group can therefore pass
		// this check and still map to TlsKeyExchangeAlgorithm.None in GetTlsCipher.
		switch (value)
		{
			case NamedGroup2.x25519:
			case NamedGroup2.x448:
			case NamedGroup2.secp256r1:
			case NamedGroup2.secp384r1:
			case NamedGroup2.secp521r1:
			case NamedGroup2.ffdhe2048:
			case NamedGroup2.ffdhe3072:
			case NamedGroup2.ffdhe4096:
			case NamedGroup2.ffdhe6144:
			case NamedGroup2.ffdhe8192:
			case NamedGroup2.brainpoolP256r1:
			case NamedGroup2.brainpoolP384r1:
			case NamedGroup2.brainpoolP512r1:
				return;
			default:
				// The message embeds the raw value in hexadecimal through the enum's X format,
				// built with the invariant culture.
				throw new Tls13SemanticException(FormattableString.Invariant($"The value is not defined (0x{value:X})."));
		}
	}

	/// <summary>
	/// Parses a group name without regard to case. Null, empty or unknown names return
	/// NamedGroup2.Undefined rather than throwing, so callers must test the result for Undefined
	/// themselves.
	/// </summary>
	public static NamedGroup2 ParseNamedGroup(string name)
	{
		if (string.IsNullOrEmpty(name))
			return NamedGroup2.Undefined;

		// Lowering the name first lets the switch list only lowercase labels; for example, X25519
		// and SECP256R1 both match.
		string value = name.ToLowerInvariant();

		switch (value)
		{
			case "secp256r1":
				return NamedGroup2.secp256r1;
			case "secp384r1":
				return NamedGroup2.secp384r1;
			case "secp521r1":
				return NamedGroup2.secp521r1;
			case "x25519":
				return NamedGroup2.x25519;
			case "x448":
				return NamedGroup2.x448;

			case "ffdhe2048":
				return NamedGroup2.ffdhe2048;
			case "ffdhe3072":
				return NamedGroup2.ffdhe3072;
			case "ffdhe4096":
				return NamedGroup2.ffdhe4096;
			case "ffdhe6144":
				return NamedGroup2.ffdhe6144;
			case "ffdhe8192":
				return NamedGroup2.ffdhe8192;

			// Each brainpool group is accepted with or without the tls13 suffix. For example,
			// brainpoolP384r1tls13 and brainpoolP384r1 both give brainpoolP384r1 once lowered.
			case "brainpoolp256r1tls13":
			case "brainpoolp256r1":
				return NamedGroup2.brainpoolP256r1;
			case "brainpoolp384r1tls13":
			case "brainpoolp384r1":
				return NamedGroup2.brainpoolP384r1;
			case "brainpoolp512r1tls13":
			case "brainpoolp512r1":
				return NamedGroup2.brainpoolP512r1;

			default:
				return NamedGroup2.Undefined;
		}
	}

	/// <summary>
	/// Checks that the value defines an alert description.
	/// </summary>
	public static void CheckAlertDescription(AlertDescription value)
	{
		// Accepts exactly the alerts listed here. Any other value throws Tls13SemanticException
		// carrying its number in hexadecimal.
		switch (value)
		{
			case AlertDescription.CloseNotify:
			case AlertDescription.Unexpected_Message:
			case AlertDescription.BadRecordMac:
			case AlertDescription.RecordOverflow:
			case AlertDescription.HandshakeFailure:
			case AlertDescription.BadCertificate:
			case AlertDescription.UnsupportedCertificate:
			case AlertDescription.CertificateRevoked:
			case AlertDescription.CertificateExpired:
			case AlertDescription.CertificateUnknown:
			case AlertDescription.IllegalParameter:
			case AlertDescription.UnknownCa:
			case AlertDescription.AccessDenied:
			case AlertDescription.DecodeError:
			case AlertDescription.DecryptError:
			case AlertDescription.ProtocolVersion:
			case AlertDescription.InsufficientSecurity:
			case AlertDescription.InternalError:
			case AlertDescription.InappropriateFallback:
			case AlertDescription.UserCanceled:
			case AlertDescription.MissingExtension:
			case AlertDescription.UnsupportedExtension:
			case AlertDescription.UnrecognizedName:
			case AlertDescription.BadCertificateStatusResponse:
			case AlertDescription.UnknownPskIdentity:
			case AlertDescription.CertificateRequired:
			case AlertDescription.NoApplicationProtocol:
				return;
			default:
				throw new Tls13SemanticException(FormattableString.Invariant($"The value is not defined (0x{value:X})."));
		}
	}

	/// <summary>
	/// Determines whether the connection mode is the default one.
	/// </summary>
	internal static bool IsDefaultMode(ConnectionMode mode) => mode == ConnectionMode.Default;

	/// <summary>
	/// Checks that the value defines an alert level.
	/// </summary>
	public static void CheckAlertLevel(AlertLevel2 value)
	{
		// Only Warning and Fatal pass; any other level throws.
		switch (value)
		{
			case AlertLevel2.Warning:
			case AlertLevel2.Fatal:
				return;
			default:
				throw new Tls13SemanticException(FormattableString.Invariant($"The value is not defined (0x{value:X})."));
		}
	}

	/// <summary>
	/// Checks that the value defines a content type.
	/// </summary>
	public static void CheckContentType(ContentType value)
	{
		// Delegates to IsValidContentType, so the throwing check and the boolean test share one
		// list of four content types.
		if (!IsValidContentType(value))
			throw new Tls13SemanticException(FormattableString.Invariant($"The value is not defined (0x{value:X})."));
	}

	/// <summary>
	/// Determines whether a value defines a content type.
	/// </summary>
	public static bool IsValidContentType(ContentType value)
	{
		// Returns false rather than throwing for any value other than the four listed types.
		switch (value)
		{
			case ContentType.ChangeCipherSpec:
			case ContentType.Alert:
			case ContentType.Handshake:
			case ContentType.ApplicationData:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Determines whether the value defines a known extension type.
	/// </summary>
	public static bool IsKnownExtension(ExtensionType value)
	{
		// The extensions listed here by name return true directly; everything else is judged by
		// its numeric code in the default branch.
		switch (value)
		{
			case ExtensionType.ServerName:
			case ExtensionType.MaxFragmentLength:
			case ExtensionType.StatusRequest:
			case ExtensionType.SupportedGroups:
			case ExtensionType.SignatureAlgorithms:
			case ExtensionType.UseSrtp:
			case ExtensionType.Heartbeat:
			case ExtensionType.ApplicationLayerProtocolNegotiation:
			case ExtensionType.SignedCertificateTimestamp:
			case ExtensionType.ClientCertificateType:
			case ExtensionType.ServerCertificateType:
			case ExtensionType.Padding:
				return true;
			default:
				{
					// The cast to ushort reads the raw extension code. Codes 41 to 45 and 47 to
					// 51, both ranges inclusive, are known; so 43 returns true, while 46 and 52
					// return false.
					ushort number = (ushort)value;
					return (number >= 41 && number <= 45) || (number >= 47 && number <= 51);
				}
		}
	}
	/// <summary>
	/// Checks that the value defines a signature scheme.
	/// </summary>
	public static void CheckSignatureScheme(SignatureScheme3 value)
	{
		// Accepts the listed schemes, including the sha1 and brainpool ones; any other value
		// throws.
		switch (value)
		{
			case SignatureScheme3.rsa_pkcs1_sha256:
			case SignatureScheme3.rsa_pkcs1_sha384:
			case SignatureScheme3.rsa_pkcs1_sha512:
			case SignatureScheme3.ecdsa_secp256r1_sha256:
			case SignatureScheme3.ecdsa_secp384r1_sha384:
			case SignatureScheme3.ecdsa_secp521r1_sha512:
			case SignatureScheme3.rsa_pkcs1_sha1:
			case SignatureScheme3.ecdsa_sha1:
			case SignatureScheme3.rsa_pss_rsae_sha256:
			case SignatureScheme3.rsa_pss_rsae_sha384:
			case SignatureScheme3.rsa_pss_rsae_sha512:
			case SignatureScheme3.ed25519:
			case SignatureScheme3.ed448:
			case SignatureScheme3.rsa_pss_pss_sha256:
			case SignatureScheme3.rsa_pss_pss_sha384:
			case SignatureScheme3.rsa_pss_pss_sha512:
			case SignatureScheme3.ecdsa_brainpoolP256r1tls13_sha256:
			case SignatureScheme3.ecdsa_brainpoolP384r1tls13_sha384:
			case SignatureScheme3.ecdsa_brainpoolP512r1tls13_sha512:
				return;
			default:
				throw new Tls13SemanticException(FormattableString.Invariant($"The value is not defined (0x{value:X})."));
		}
	}

	/// <summary>
	/// Checks that the value defines a handshake type.
	/// </summary>
	public static void CheckHandshakeType(HandshakeType2 value)
	{
		// Types listed here, including the three pseudo types, pass without further testing.
		switch (value)
		{
			case HandshakeType2.ClientHello:
			case HandshakeType2.ServerHello:
			case HandshakeType2.NewSessionTicket:
			case HandshakeType2.EndOfEarlyData:
			case HandshakeType2.EncryptedExtensions:
			case HandshakeType2.Certificate:
			case HandshakeType2.CertificateRequest:
			case HandshakeType2.CertificateVerify:
			case HandshakeType2.Finished:
			case HandshakeType2.KeyUpdate:
			case HandshakeType2.MessageHash:
			case HandshakeType2.PseudoClientStartHandshake:
			case HandshakeType2.PseudoClientDisconnect:
			case HandshakeType2.PseudoEmpty:
				return;
			default:
				// An unlisted value is also accepted if its byte value lies in the range 111 to
				// 118 inclusive. So 115 returns normally, while 110 and 119 throw.
				if ((byte)value >= 111 && (byte)value <= 118)
					return;
				throw new Tls13SemanticException(FormattableString.Invariant($"The value is not defined (0x{value:X})."));
		}
	}

	/// <summary>
	/// Checks that the value defines a key update request type.
	/// </summary>
	internal static void CheckKeyUpdateRequest(KeyUpdateRequest value)
	{
		// Only the two request values pass; anything else throws.
		switch (value)
		{
			case KeyUpdateRequest.UpdateNotRequested:
			case KeyUpdateRequest.UpdateRequested:
				return;
			default:
				throw new Tls13SemanticException(FormattableString.Invariant($"The value is not defined (0x{value:X})."));
		}
	}

	/// <summary>
	/// Checks that the value defines a cipher suite.
	/// </summary>
	internal static void CheckDefined(StandardCipherSuite value)
	{
		// Checks the same five suites that GetTlsCipher, ToShortString and ToLongString handle by
		// name. A value that passes here therefore always gets a named string from the two string
		// methods.
		switch (value)
		{
			case StandardCipherSuite.TLS_AES_128_GCM_SHA256:
			case StandardCipherSuite.TLS_AES_256_GCM_SHA384:
			case StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256:
			case StandardCipherSuite.TLS_AES_128_CCM_SHA256:
			case StandardCipherSuite.TLS_AES_128_CCM_8_SHA256:
				return;
			default:
				throw new Tls13SemanticException(FormattableString.Invariant($"The value is not defined (0x{value:X})."));
		}
	}

	/// <summary>
	/// Converts the direction to string for debugging.
	/// </summary>
	internal static string GetDirectionName(HandshakeRoles kind)
	{
		// Maps each role to a fixed label exactly as listed: Completed gives Invalid,
		// ReadLimitReached gives Receive, Default2 gives Send and Other gives Other. Unlisted
		// values give Unknown.
		switch (kind)
		{
			case HandshakeRoles.Completed:
				return "Invalid";
			case HandshakeRoles.ReadLimitReached:
				return "Receive";
			case HandshakeRoles.Default2:
				return "Send";
			case HandshakeRoles.Other:
				return "Other";
			default:
				return "Unknown";
		}
	}

	/// <summary>
	/// Converts key update request to string for debugging.
	/// </summary>
	internal static string GetKeyUpdateRequestName(KeyUpdateRequest update)
	{
		// Returns a fixed label for each of the two request values and Unknown otherwise, without
		// throwing.
		switch (update)
		{
			case KeyUpdateRequest.UpdateNotRequested:
				return "UpdateNoRequested";
			case KeyUpdateRequest.UpdateRequested:
				return "UpdateRequested";
			default:
				return "Unknown";
		}
	}

	/// <summary>
	/// Converts handshake type to string for debugging.
	/// </summary>
	internal static string GetHandshakeTypeName(HandshakeType2 handshakeType)
	{
		// Names every type that CheckHandshakeType lists by name. Values that the check accepts
		// only through the 111 to 118 range come back here as Unknown.
		switch (handshakeType)
		{
			case HandshakeType2.ClientHello:
				return "ClientHello";
			case HandshakeType2.ServerHello:
				return "ServerHello";
			case HandshakeType2.NewSessionTicket:
				return "NewSessionTicket";
			case HandshakeType2.EndOfEarlyData:
				return "EndOfEarlyData";
			case HandshakeType2.EncryptedExtensions:
				return "EncryptedExtensions";
			case HandshakeType2.Certificate:
				return "Certificate";
			case HandshakeType2.CertificateRequest:
				return "CertificateRequest";
			case HandshakeType2.CertificateVerify:
				return "CertificateVerify";
			case HandshakeType2.Finished:
				return "Finished";
			case HandshakeType2.KeyUpdate:
				return "KeyUpdate";
			case HandshakeType2.MessageHash:
				return "MessageHash";
			case HandshakeType2.PseudoClientStartHandshake:
				return "PseudoClientStartHandshake";
			case HandshakeType2.PseudoClientDisconnect:
				return "PseudoClientDisconnect";
			case HandshakeType2.PseudoEmpty:
				return "PseudoEmpty";
			default:
				return "Unknown";
		}
	}

	/// <summary>
	/// Converts <see cref="CompressionMethod2"/> value to string for debugging.
	/// </summary>
	internal static string GetCompressionMethodName(CompressionMethod2 algorithm)
	{
		// CompressionMethod2.None is shown as the text null. Any method other than deflate gives
		// Unknown.
		switch (algorithm)
		{
			case CompressionMethod2.None:
				return "null";
			case CompressionMethod2.deflate:
				return "deflate";
			default:
				return "Unknown";
		}
	}

	/// <summary>
	/// Converts <see cref="NamedGroup2"/> value to string.
	/// </summary>
	public static string GetNamedGroupName(NamedGroup2 value)
	{
		// Returns the camel-case name for each listed group. These names lower to labels that
		// ParseNamedGroup accepts, so each parses back to the same group.
		switch (value)
		{
			case NamedGroup2.secp256r1:
				return "secp256r1";
			case NamedGroup2.secp384r1:
				return "secp384r1";
			case NamedGroup2.secp521r1:
				return "secp521r1";
			case NamedGroup2.x25519:
				return "x25519";
			case NamedGroup2.x448:
				return "x448";

			case NamedGroup2.brainpoolP256r1:
				return "brainpoolP256r1";
			case NamedGroup2.brainpoolP384r1:
				return "brainpoolP384r1";
			case NamedGroup2.brainpoolP512r1:
				return "brainpoolP512r1";

			case NamedGroup2.ffdhe2048:
				return "ffdhe2048";
			case NamedGroup2.ffdhe3072:
				return "ffdhe3072";
			case NamedGroup2.ffdhe4096:
				return "ffdhe4096";
			case NamedGroup2.ffdhe6144:
				return "ffdhe6144";
			case NamedGroup2.ffdhe8192:
				return "ffdhe8192";

			default:
				// Unlisted values are tried again as AlgorithmIds, which yields lowercase
				// brainpool names. Anything still unmatched prints as four hex digits; for
				// example, 300 prints as 0x012C.
				switch ((AlgorithmIds)value)
				{
					case AlgorithmIds.BrainpoolP256r1:
						return "brainpoolp256r1";
					case AlgorithmIds.BrainpoolP384r1:
						return "brainpoolp384r1";
					case AlgorithmIds.BrainpoolP512r1:
						return "brainpoolp512r1";
					default:
						return FormatNumber((ushort)value, 2);
				}
		}
	}

	/// <summary>
	/// Creates human-friendly short string for @suite.
	/// </summary>
	public static string ToShortString(StandardCipherSuite suite)
	{
		// Known suites return their standard names. Others print as four hex digits, so the raw
		// code stays visible in logs.
		switch (suite)
		{
			case StandardCipherSuite.TLS_AES_128_GCM_SHA256:
				return "TLS_AES_128_GCM_SHA256";
			case StandardCipherSuite.TLS_AES_256_GCM_SHA384:
				return "TLS_AES_256_GCM_SHA384";
			case StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256:
				return "TLS_CHACHA20_POLY1305_SHA256";
			case StandardCipherSuite.TLS_AES_128_CCM_SHA256:
				return "TLS_AES_128_CCM_SHA256";
			case StandardCipherSuite.TLS_AES_128_CCM_8_SHA256:
				return "TLS_AES_128_CCM_8_SHA256";
			default:
				return FormatNumber((ushort)suite, 2);
		}
	}

	/// <summary>
	/// Converts cipher string to a human-readable string.
	/// </summary>
	internal static string ToLongString(StandardCipherSuite suite)
	{
		// Unlike ToShortString, this method returns plain Unknown for an unlisted suite and drops
		// the number.
		switch (suite)
		{
			case StandardCipherSuite.TLS_AES_128_GCM_SHA256:
				return "AES with 128-bit key in GCM mode, SHA-256";
			case StandardCipherSuite.TLS_AES_256_GCM_SHA384:
				return "AES with 256-bit key in GCM mode, SHA-384";
			case StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256:
				return "ChaCha20-Poly1305, SHA-256";
			case StandardCipherSuite.TLS_AES_128_CCM_SHA256:
				return "AES with 128-bit key in CCM mode, SHA-256";
			case StandardCipherSuite.TLS_AES_128_CCM_8_SHA256:
				return "AES with 128-bit key in CCM-8 mode, SHA-256";
			default:
				return "Unknown";
		}
	}

	/// <summary>
	/// Converts TLS version to verbose string.
	/// </summary>
	public static string GetTlsVersionName(ProtocolVersion3 version)
	{
		// Unknown versions print through FormatNumber at its default four-digit width; for
		// example, 5 gives 0x0005.
		switch (version)
		{
			case ProtocolVersion3.TLS10:
				return "TLS_1.0";
			case ProtocolVersion3.TLS11:
				return "TLS_1.1";
			case ProtocolVersion3.TLS12:
				return "TLS_1.2";
			case ProtocolVersion3.TLS13:
				return "TLS_1.3";
			default:
				return FormatNumber((ushort)version);
		}
	}

	/// <summary>
	/// Returns a human-readable identifier of the TLS version.
	/// </summary>
	internal static string GetTlsVersionDisplayName(ProtocolVersion3 version)
	{
		// Handles the same cases as GetTlsVersionName but uses spaces instead of underscores. An
		// unknown version gets a TLS prefix before its hex number, so 5 gives TLS 0x0005.
		switch (version)
		{
			case ProtocolVersion3.TLS10:
				return "TLS 1.0";
			case ProtocolVersion3.TLS11:
				return "TLS 1.1";
			case ProtocolVersion3.TLS12:
				return "TLS 1.2";
			case ProtocolVersion3.TLS13:
				return "TLS 1.3";
			default:
				return FormattableString.Invariant($"TLS {FormatNumber((ushort)version)}");
		}
	}

	/// <summary>
	/// Converts PSK key exchange mode value to string for debugging.
	/// </summary>
	public static string GetPskKeyExchangeModeName(PskKeyExchangeMode keyExchangeMode)
	{
		// An unknown mode is cast to byte but formatted at the default four-digit width, so 7
		// prints as 0x0007.
		switch (keyExchangeMode)
		{
			case PskKeyExchangeMode.psk_ke:
				return "psk_ke";
			case PskKeyExchangeMode.psk_dhe_ke:
				return "psk_dhe_ke";
			default:
				return FormatNumber((byte)keyExchangeMode);
		}
	}
	/// <summary>
	/// Converts the given PSK key exchange mode to a human-readable string.
	/// </summary>
	internal static string GetPskKeyExchangeModeDescription(PskKeyExchangeMode keyExchangeMode)
	{
		// An unknown mode prints as Unknown followed by the same four-digit hex number, so 7 gives
		// Unknown 0x0007.
		switch (keyExchangeMode)
		{
			case PskKeyExchangeMode.psk_ke:
				return "PSK-only";
			case PskKeyExchangeMode.psk_dhe_ke:
				return "PSK with (EC)DHE";
			default:
				return FormattableString.Invariant($"Unknown {FormatNumber((byte)keyExchangeMode)}");
		}
	}

	/// <summary>
	/// Converts certificate type to string.
	/// </summary>
	internal static string GetCertificateTypeName(CertificateType value)
	{
		// Unlisted certificate types give Unknown rather than a number.
		switch (value)
		{
			case CertificateType.X509:
				return "X509";
			case CertificateType.OpenPGP:
				return "OpenPGP";
			case CertificateType.RawPublicKey:
				return "RawPublicKey";
			default:
				return "Unknown";
		}
	}

	/// <summary>
	/// Converts signature scheme value to string for debugging.
	/// </summary>
	public static string GetSignatureSchemeName(SignatureScheme3 value)
	{
		// Returns each scheme's lowercase name with underscores; only the brainpool entries keep a
		// capital P. ParseSignatureScheme lowers its input, so every string returned here parses
		// back to the same value.
		switch (value)
		{
			case SignatureScheme3.rsa_pkcs1_sha256:
				return "rsa_pkcs1_sha256";
			case SignatureScheme3.rsa_pkcs1_sha384:
				return "rsa_pkcs1_sha384";
			case SignatureScheme3.rsa_pkcs1_sha512:
				return "rsa_pkcs1_sha512";
			case SignatureScheme3.ecdsa_secp256r1_sha256:
				return "ecdsa_secp256r1_sha256";
			case SignatureScheme3.ecdsa_secp384r1_sha384:
				return "ecdsa_secp384r1_sha384";
			case SignatureScheme3.ecdsa_secp521r1_sha512:
				return "ecdsa_secp521r1_sha512";
			case SignatureScheme3.rsa_pkcs1_sha1:
				return "rsa_pkcs1_sha1";
			case SignatureScheme3.ecdsa_sha1:
				return "ecdsa_sha1";
			case SignatureScheme3.rsa_pss_rsae_sha256:
				return "rsa_pss_rsae_sha256";
			case SignatureScheme3.rsa_pss_rsae_sha384:
				return "rsa_pss_rsae_sha384";
			case SignatureScheme3.rsa_pss_rsae_sha512:
				return "rsa_pss_rsae_sha512";
			case SignatureScheme3.ed25519:
				return "ed25519";
			case SignatureScheme3.ed448:
				return "ed448";
			case SignatureScheme3.rsa_pss_pss_sha256:
				return "rsa_pss_pss_sha256";
			case SignatureScheme3.rsa_pss_pss_sha384:
				return "rsa_pss_pss_sha384";
			case SignatureScheme3.rsa_pss_pss_sha512:
				return "rsa_pss_pss_sha512";
			case SignatureScheme3.ecdsa_brainpoolP256r1tls13_sha256:
				return "ecdsa_brainpoolP256r1tls13_sha256";
			case SignatureScheme3.ecdsa_brainpoolP384r1tls13_sha384:
				return "ecdsa_brainpoolP384r1tls13_sha384";
			case SignatureScheme3.ecdsa_brainpoolP512r1tls13_sha512:
				return "ecdsa_brainpoolP512r1tls13_sha512";
			// Unlisted schemes print as four hex digits.
			default:
				return FormatNumber((ushort)value, 2);
		}
	}

	/// <summary>
	/// Converts chain mode to string.
	/// </summary>
	/// <param name="chainMode"></param>
	public static string GetCertificateChainModeName(CertificateChainMode chainMode)
	{
		// Unknown modes use wordSize 4, so they print as eight hex digits; for example, 9 gives
		// 0x00000009.
		switch (chainMode)
		{
			case CertificateChainMode.WithoutRoot:
				return "WithoutRoot";
			case CertificateChainMode.LeafOnly:
				return "LeafOnly";
			case CertificateChainMode.CurrentChain:
				return "CurrentChain";
			case CertificateChainMode.WithRoot:
				return "WithRoot";
			default:
				return FormatNumber((int)chainMode, 4);
		}
	}

	/// <summary>
	/// Converts the given extension type to a human-readable string.
	/// </summary>
	internal static string GetExtensionTypeName(ExtensionType value)
	{
		// Extensions in ExtensionType return their names in PascalCase.
		switch (value)
		{
			case ExtensionType.ServerName:
				return "ServerName";
			case ExtensionType.MaxFragmentLength:
				return "MaxFragmentLength";
			case ExtensionType.StatusRequest:
				return "StatusRequest";
			case ExtensionType.SupportedGroups:
				return "SupportedGroups";
			case ExtensionType.SignatureAlgorithms:
				return "SignatureAlgorithms";
			case ExtensionType.UseSrtp:
				return "UseSrtp";
			case ExtensionType.Heartbeat:
				return "Heartbeat";
			case ExtensionType.ApplicationLayerProtocolNegotiation:
				return "ApplicationLayerProtocolNegotiation";
			case ExtensionType.SignedCertificateTimestamp:
				return "SignedCertificateTimestamp";
			case ExtensionType.ClientCertificateType:
				return "ClientCertificateType";
			case ExtensionType.ServerCertificateType:
				return "ServerCertificateType";
			case ExtensionType.Padding:
				return "Padding";
			case ExtensionType.KeyShare:
				return "KeyShare";
			case ExtensionType.PreSharedKey:
				return "PreSharedKey";
			case ExtensionType.EarlyData:
				return "EarlyData";
			case ExtensionType.SupportedVersions:
				return "SupportedVersions";
			case ExtensionType.Cookie:
				return "Cookie";
			case ExtensionType.PskKeyExchangeModes:
				return "PskKeyExchangeModes";
			case ExtensionType.CertificateAuthorities:
				return "CertificateAuthorities";
			case ExtensionType.OidFilters:
				return "OidFilters";
			case ExtensionType.PostHandshakeAuth:
				return "PostHandshakeAuth";
			default:
				{
					// Values not in ExtensionType are tried as ExtensionType2 for two more names.
					// Anything still unmatched falls back to four hex digits.
					switch ((ExtensionType2) value)
					{
						case ExtensionType2.EcPointFormats:     return "ECPointFormats";
						case ExtensionType2.RenegotiationInfo:  return "RenegotiationInfo";
						default:                                return FormatNumber((ushort)value, 2);
					}
				}
		}
	}
	/// <summary>
	/// Converts alert value to string for debugging.
	/// </summary>
	internal static string GetAlertDescriptionName(AlertDescription alertType)
	{
		// Covers the same alerts that CheckAlertDescription accepts. The Unexpected_Message member
		// is printed without its underscore.
		switch (alertType)
		{
			case AlertDescription.CloseNotify:
				return "CloseNotify";
			case AlertDescription.Unexpected_Message:
				return "UnexpectedMessage";
			case AlertDescription.BadRecordMac:
				return "BadRecordMac";
			case AlertDescription.RecordOverflow:
				return "RecordOverflow";
			case AlertDescription.HandshakeFailure:
				return "HandshakeFailure";
			case AlertDescription.BadCertificate:
				return "BadCertificate";
			case AlertDescription.UnsupportedCertificate:
				return "UnsupportedCertificate";
			case AlertDescription.CertificateRevoked:
				return "CertificateRevoked";
			case AlertDescription.CertificateExpired:
				return "CertificateExpired";
			case AlertDescription.CertificateUnknown:
				return "CertificateUnknown";
			case AlertDescription.IllegalParameter:
				return "IllegalParameter";
			case AlertDescription.UnknownCa:
				return "UnknownCa";
			case AlertDescription.AccessDenied:
				return "AccessDenied";
			case AlertDescription.DecodeError:
				return "DecodeError";
			case AlertDescription.DecryptError:
				return "DecryptError";
			case AlertDescription.ProtocolVersion:
				return "ProtocolVersion";
			case AlertDescription.InsufficientSecurity:
				return "InsufficientSecurity";
			case AlertDescription.InternalError:
				return "InternalError";
			case AlertDescription.InappropriateFallback:
				return "InappropriateFallback";
			case AlertDescription.UserCanceled:
				return "UserCanceled";
			case AlertDescription.MissingExtension:
				return "MissingExtension";
			case AlertDescription.UnsupportedExtension:
				return "UnsupportedExtension";
			case AlertDescription.UnrecognizedName:
				return "UnrecognizedName";
			case AlertDescription.BadCertificateStatusResponse:
				return "BadCertificateStatusResponse";
			case AlertDescription.UnknownPskIdentity:
				return "UnknownPskIdentity";
			case AlertDescription.CertificateRequired:
				return "CertificateRequired";
			case AlertDescription.NoApplicationProtocol:
				return "NoApplicationProtocol";
			default:
				// Unknown alerts are formatted as a single byte with two hex digits; for example,
				// 200 gives Unknown 0xC8.
				return FormattableString.Invariant($"Unknown {FormatNumber((byte)alertType, 1)}");
		}
	}

	/// <summary>
	/// Converts alert level to string for debugging.
	/// </summary>
	internal static string GetAlertLevelName(AlertLevel2 alertLevel)
	{
		// Unlisted alert levels give Unknown.
		switch (alertLevel)
		{
			case AlertLevel2.Warning:
				return "Warning";
			case AlertLevel2.Fatal:
				return "Fatal";
			default:
				return "Unknown";
		}
	}

	/// <summary>
	/// Converts endpoint role to string for debugging.
	/// </summary>
	internal static string GetEndpointRoleName(EndpointRole alertType)
	{
		// Maps Local and Remote to their names and anything else to Unknown.
		switch (alertType)
		{
			case EndpointRole.Local:
				return "Local";
			case EndpointRole.Remote:
				return "Remote";
			default:
				return "Unknown";
		}
	}

	/// <summary>
	/// Converts content type value to string for debugging.
	/// </summary>
	internal static string GetContentTypeName(ContentType contentType)
	{
		// Names the same four types that IsValidContentType accepts; any other value gives
		// Unknown.
		switch (contentType)
		{
			case ContentType.ChangeCipherSpec:
				return "ChangeCipherSpec";
			case ContentType.Alert:
				return "Alert";
			case ContentType.Handshake:
				return "Handshake";
			case ContentType.ApplicationData:
				return "ApplicationData";
			default:
				return "Unknown";
		}
	}

	/// <summary>
	/// Converts key exchange algorithm to string for debugging.
	/// </summary>
	internal static string GetKeyExchangeDescription(NamedGroup2? exchange)
	{
		// A null group gets its own text rather than being formatted as a number, so this check
		// must run before exchange.Value is read.
		if (exchange is null)
			return "No key exchange";

		// Listed groups are described by curve name or prime size in bits. Unlisted ones print
		// Unknown with four hex digits.
		switch (exchange.Value)
		{
			case NamedGroup2.secp256r1:
				return "ECDH with secp256r1";
			case NamedGroup2.secp384r1:
				return "ECDH with secp384r1";
			case NamedGroup2.secp521r1:
				return "ECDH with secp521r1";
			case NamedGroup2.x25519:
				return "ECDH with X25519";
			case NamedGroup2.x448:
				return "ECDH with X448";

			case NamedGroup2.ffdhe2048:
				return "Diffie-Hellman with 2048-bit prime";
			case NamedGroup2.ffdhe3072:
				return "Diffie-Hellman with 3072-bit prime";
			case NamedGroup2.ffdhe4096:
				return "Diffie-Hellman with 4096-bit prime";
			case NamedGroup2.ffdhe6144:
				return "Diffie-Hellman with 6144-bit prime";
			case NamedGroup2.ffdhe8192:
				return "Diffie-Hellman with 8192-bit prime";

			case NamedGroup2.brainpoolP256r1:
				return "ECDH with brainpoolp256r1";
			case NamedGroup2.brainpoolP384r1:
				return "ECDH with brainpoolp384r1";
			case NamedGroup2.brainpoolP512r1:
				return "ECDH with brainpoolp512r1";

			default:
				return FormattableString.Invariant($"Unknown {FormatNumber((ushort)exchange.Value, 2)}");
		}
	}

	#region TryParse

	/// <summary>
	/// Converts the string representation to a <see cref="SignatureScheme3"/> equivalent.
	/// </summary>
	public static Optional<SignatureScheme3> ParseSignatureScheme(string name)
	{
		// Null or empty input returns an empty Optional, and so does any unmatched name. Callers
		// must test the result, because parsing never throws.
		if (string.IsNullOrEmpty(name))
			return Optional<SignatureScheme3>.None;

		// All case labels are lowercase, including the brainpool ones. Mixed-case input, such as
		// the names returned by GetSignatureSchemeName, therefore matches.
		string value = name.ToLowerInvariant();

		switch (value)
		{
			case "rsa_pkcs1_sha256":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pkcs1_sha256;
			case "rsa_pkcs1_sha384":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pkcs1_sha384;
			case "rsa_pkcs1_sha512":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pkcs1_sha512;
			case "ecdsa_secp256r1_sha256":
				return (Optional<SignatureScheme3>)SignatureScheme3.ecdsa_secp256r1_sha256;
			case "ecdsa_secp384r1_sha384":
				return (Optional<SignatureScheme3>)SignatureScheme3.ecdsa_secp384r1_sha384;
			case "ecdsa_secp521r1_sha512":
				return (Optional<SignatureScheme3>)SignatureScheme3.ecdsa_secp521r1_sha512;
			case "rsa_pkcs1_sha1":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pkcs1_sha1;
			case "ecdsa_sha1":
				return (Optional<SignatureScheme3>)SignatureScheme3.ecdsa_sha1;
			case "rsa_pss_rsae_sha256":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pss_rsae_sha256;
			case "rsa_pss_rsae_sha384":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pss_rsae_sha384;
			case "rsa_pss_rsae_sha512":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pss_rsae_sha512;
			case "ed25519":
				return (Optional<SignatureScheme3>)SignatureScheme3.ed25519;
			case "ed448":
				return (Optional<SignatureScheme3>)SignatureScheme3.ed448;
			case "rsa_pss_pss_sha256":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pss_pss_sha256;
			case "rsa_pss_pss_sha384":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pss_pss_sha384;
			case "rsa_pss_pss_sha512":
				return (Optional<SignatureScheme3>)SignatureScheme3.rsa_pss_pss_sha512;
			case "ecdsa_brainpoolp256r1tls13_sha256":
				return (Optional<SignatureScheme3>)SignatureScheme3.ecdsa_brainpoolP256r1tls13_sha256;
			case "ecdsa_brainpoolp384r1tls13_sha384":
				return (Optional<SignatureScheme3>)SignatureScheme3.ecdsa_brainpoolP384r1tls13_sha384;
			case "ecdsa_brainpoolp512r1tls13_sha512":
				return (Optional<SignatureScheme3>)SignatureScheme3.ecdsa_brainpoolP512r1tls13_sha512;
			default:
				return Optional<SignatureScheme3>.None;
		}
	}

	/// <summary>
	/// Converts the string representation of a PSK key exchange mode to an equivalent enumerated value.
	/// </summary>
	public static Optional<PskKeyExchangeMode> ParsePskKeyExchangeMode(string name)
	{
		// Null, empty and unknown names all give an empty Optional.
		if (string.IsNullOrEmpty(name))
			return Optional<PskKeyExchangeMode>.None;

		// Lowercasing makes PSK_KE and psk_ke equivalent.
		string value = name.ToLowerInvariant();

		switch (value)
		{
			case "psk_ke":
				return (Optional<PskKeyExchangeMode>)PskKeyExchangeMode.psk_ke;
			case "psk_dhe_ke":
				return (Optional<PskKeyExchangeMode>)PskKeyExchangeMode.psk_dhe_ke;
			default:
				return Optional<PskKeyExchangeMode>.None;
		}
	}

	#endregion

	#region Predicates

	/// <summary>
	/// Determines whether @value is a supported key exchange mode.
	/// </summary>
	public static bool IsValidPskKeyExchangeMode(PskKeyExchangeMode value)
	{
		// Only psk_ke and psk_dhe_ke are true; every other value, including one that
		// GetPskKeyExchangeModeName would print in hex, is false.
		switch (value)
		{
			case PskKeyExchangeMode.psk_ke:
			case PskKeyExchangeMode.psk_dhe_ke:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Returns whether the version is one of TLS 1.0 to TLS 1.3.
	/// </summary>
	public static bool IsTls1Version(ProtocolVersion3 recordVersion)
	{
		// TLS 1.3 counts as well. The method is true for exactly the four versions that
		// ToTlsProtocolVersion maps to a value other than None.
		switch (recordVersion)
		{
			case ProtocolVersion3.TLS10:
			case ProtocolVersion3.TLS11:
			case ProtocolVersion3.TLS12:
			case ProtocolVersion3.TLS13:
				return true;
			default:
				return false;
		}
	}

	#endregion
}
