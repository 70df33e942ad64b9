/*
 * Holds a fixed table of which extension types each handshake message type may carry, and answers
 * lookups against it. The table is static, so all instances share it. Callers pass either a bare
 * message type or a parsed header. Extension values that the ExtensionType enum does not define
 * are accepted without any table lookup.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class ExtensionMessagesRules
{
	/// <summary>
	/// Keyed by message type, and an empty list means the message accepts no known extension. For
	/// example, KeyShare is listed under ClientHello and ServerHello but not EncryptedExtensions,
	/// so a KeyShare there is refused. Ten message types have entries.
	/// </summary>
	private static readonly Dictionary<HandshakeType2, List<ExtensionType>> allowedExtensions = new Dictionary<HandshakeType2, List<ExtensionType>>
	{
		[HandshakeType2.ClientHello] = new List<ExtensionType>
		{
			ExtensionType.ServerName,
			ExtensionType.MaxFragmentLength,
			ExtensionType.StatusRequest,
			ExtensionType.SupportedGroups,
			ExtensionType.SignatureAlgorithms,
			ExtensionType.UseSrtp,
			ExtensionType.Heartbeat,
			ExtensionType.ApplicationLayerProtocolNegotiation,
			ExtensionType.SignedCertificateTimestamp,
			ExtensionType.ClientCertificateType,
			ExtensionType.ServerCertificateType,
			ExtensionType.Padding,
			ExtensionType.KeyShare,
			ExtensionType.PreSharedKey,
			ExtensionType.PreSharedKeyExchangeModes,
			ExtensionType.EarlyData,
			ExtensionType.Cookie,
			ExtensionType.SupportedVersions,
			ExtensionType.CertificateAuthorities,
			ExtensionType.PostHandshakeAuth,
			ExtensionType.SignatureAlgorithmsCert
		},
		[HandshakeType2.ServerHello] = new List<ExtensionType>
		{
			ExtensionType.KeyShare,
			ExtensionType.PreSharedKey,
			ExtensionType.SupportedVersions,
			ExtensionType.Cookie,
			ExtensionType.ApplicationLayerProtocolNegotiation
		},
		[HandshakeType2.EncryptedExtensions] = new List<ExtensionType>
		{
			ExtensionType.ServerName,
			ExtensionType.MaxFragmentLength,
			ExtensionType.SupportedGroups,
			ExtensionType.UseSrtp,
			ExtensionType.Heartbeat,
			ExtensionType.ApplicationLayerProtocolNegotiation,
			ExtensionType.ClientCertificateType,
			ExtensionType.ServerCertificateType,
			ExtensionType.EarlyData
		},
		[HandshakeType2.CertificateRequest] = new List<ExtensionType>
		{
			ExtensionType.StatusRequest,
			ExtensionType.SignatureAlgorithms,
			ExtensionType.SignedCertificateTimestamp,
			ExtensionType.CertificateAuthorities,
			ExtensionType.OidFilters,
			ExtensionType.SignatureAlgorithmsCert
		},
		[HandshakeType2.Certificate] = new List<ExtensionType>
		{
			ExtensionType.StatusRequest,
			ExtensionType.SignedCertificateTimestamp
		},
		[HandshakeType2.CertificateVerify] = new List<ExtensionType>(),
		[HandshakeType2.Finished] = new List<ExtensionType>(),
		[HandshakeType2.EndOfEarlyData] = new List<ExtensionType>(),
		[HandshakeType2.NewSessionTicket] = new List<ExtensionType> { ExtensionType.EarlyData },
		[HandshakeType2.KeyUpdate] = new List<ExtensionType>()
	};

	public bool IsExtensionAllowed(HandshakeType2 messageType, ExtensionType extensionType)
	{
		// Values outside the enum skip the table and count as allowed. A defined extension paired
		// with a message type that has no table entry makes the dictionary indexer throw
		// KeyNotFoundException.
		if (!IsUnknownExtension(extensionType))
		{
			return allowedExtensions[messageType].Contains(extensionType);
		}
		return true;
	}

	private static bool IsUnknownExtension(ExtensionType extensionType)
	{
		// Enum.IsDefined checks the exact numeric value, so any code not declared as an
		// ExtensionType member is unknown.
		return !Enum.IsDefined(typeof(ExtensionType), extensionType);
	}

	/// <summary>
	/// Overload for callers that hold a parsed header rather than a bare message type.
	/// </summary>
	public bool IsExtensionAllowedFor(MessageHeader header, ExtensionType extensionType)
	{
		return IsExtensionAllowed(header.MessageType, extensionType);
	}
}
