/*
 * Records the outcome of server-side negotiation as a pseudo-message with an empty body. It holds
 * the version, the cipher suite and its hash, the chosen client key share and PSK ticket, and the
 * common signature algorithm lists. It also holds the SNI, the certificate chain, the application
 * protocol and the start pseudo-message. All of these are fixed at construction; only the
 * ephemeral key collection changes afterwards, through AddExtensionResult and
 * ClearExtensionResults, and it is cleared on disposal. The two virtual checks combine the PSK
 * choice with the target versions of the start message.
 */
using System;
using System.Collections.Generic;

internal class ServerNegotiatedParams : HandshakeMessage3
{
	public const string ServerNegotiatedParamsName = "ServerNegotiatedParams";

	/// <summary>
	/// Created empty by the constructor and filled later with keys that are looked up by named
	/// group.
	/// </summary>
	private readonly EphemeralKeyCollection _ephemeralKeys;

	/// <summary>
	/// The hash algorithm that goes with the selected cipher suite; it is stored as given and not
	/// derived here.
	/// </summary>
	private readonly Rebex.Security.Cryptography.HashingAlgorithmId _cipherSuiteHashAlgorithmId;

	private readonly ServerHandshakeStartMessage _startPseudoMessage;

	[SensitiveData]
	private Optional<ServerNameListExtension> _sniExtension;

	[SensitiveData]
	private ByteSegment<CertificateChain> _selectedCertificates;

	private readonly string _applicationProtocol;

	private readonly ProtocolVersion3 _version;

	private readonly Rebex.Net.Tls13.StandardCipherSuite _selectedCipherSuite;

	[SensitiveData]
	private Optional<KeyShareEntry> _clientKeyShares;

	[SensitiveData]
	private Optional<PskTicketBinding> _pskSessionTickets;

	[SensitiveData]
	private ByteSegment<SignatureScheme3> _commonSignatureAlgorithms;

	[SensitiveData]
	private ByteSegment<SignatureScheme3> _commonSignatureAlgorithmsCert;

	public ProtocolVersion3 Version
	{
		get
		{
			EnsureNotDisposed();
			return _version;
		}
	}

	public Rebex.Net.Tls13.StandardCipherSuite SelectedCipherSuite
	{
		get
		{
			EnsureNotDisposed();
			return _selectedCipherSuite;
		}
	}

	public Optional<KeyShareEntry> ClientKeyShares
	{
		get
		{
			EnsureNotDisposed();
			return _clientKeyShares;
		}
	}

	public NamedGroup2 SelectedKeyShareGroup
	{
		get
		{
			EnsureNotDisposed();
			// Yields NamedGroup2.None when no client key share was chosen.
			return ClientKeyShares.Match(entry => entry.Group, () => NamedGroup2.None);
		}
	}

	public Optional<PskTicketBinding> PskSessionTickets
	{
		get
		{
			EnsureNotDisposed();
			return _pskSessionTickets;
		}
	}

	public bool HasPskSessionTicket
	{
		get
		{
			EnsureNotDisposed();
			// True exactly when the constructor received a PSK ticket.
			return PskSessionTickets.HasValue;
		}
	}

	public ByteSegment<SignatureScheme3> CommonSignatureAlgorithms
	{
		get
		{
			EnsureNotDisposed();
			return _commonSignatureAlgorithms;
		}
	}

	public ByteSegment<SignatureScheme3> CommonSignatureAlgorithmsCert
	{
		get
		{
			EnsureNotDisposed();
			return _commonSignatureAlgorithmsCert;
		}
	}

	public override string GetName()
	{
		EnsureNotDisposed();
		return "ServerNegotiatedParams";
	}

	public override bool IsPseudoMessage
	{
		get
		{
			EnsureNotDisposed();
			return true;
		}
	}

	/// <summary>
	/// Exposes the ephemeral keys added so far; the sequence is empty until AddExtensionResult is
	/// called.
	/// </summary>
	public System.Collections.Generic.IEnumerable<EphemeralKey> ExtensionResults
	{
		get
		{
			EnsureNotDisposed();
			return _ephemeralKeys.Keys;
		}
	}

	public Rebex.Security.Cryptography.HashingAlgorithmId CipherSuiteHashAlgorithmId
	{
		get
		{
			EnsureNotDisposed();
			return _cipherSuiteHashAlgorithmId;
		}
	}

	public ServerHandshakeStartMessage StartPseudoMessage
	{
		get
		{
			EnsureNotDisposed();
			return _startPseudoMessage;
		}
	}

	public Optional<ServerNameListExtension> SniExtension
	{
		get
		{
			EnsureNotDisposed();
			return _sniExtension;
		}
	}

	public ByteSegment<CertificateChain> SelectedCertificates
	{
		get
		{
			EnsureNotDisposed();
			return _selectedCertificates;
		}
	}

	public string ApplicationProtocol
	{
		get
		{
			EnsureNotDisposed();
			return _applicationProtocol;
		}
	}

	/// <summary>
	/// No argument is null-checked; only a null application protocol is replaced, by an empty
	/// string.
	/// </summary>
	public ServerNegotiatedParams(ProtocolVersion3 selectedVersion, Rebex.Net.Tls13.StandardCipherSuite selectedCipherSuite, Rebex.Security.Cryptography.HashingAlgorithmId cipherSuiteHashAlgorithmId, Optional<KeyShareEntry> clientKeyShare, Optional<PskTicketBinding> selectedPskSessionTicket, ByteSegment<SignatureScheme3> commonSignatureAlgorithms, ByteSegment<SignatureScheme3> commonSignatureAlgorithmsCert, ServerHandshakeStartMessage startPseudoMessage, Optional<ServerNameListExtension> sniExtension, ByteSegment<CertificateChain> selectedCertificates, string selectedApplicationProtocol) {
		_version = selectedVersion;
		_selectedCipherSuite = selectedCipherSuite;
		_cipherSuiteHashAlgorithmId = cipherSuiteHashAlgorithmId;
		_clientKeyShares = clientKeyShare;
		_pskSessionTickets = selectedPskSessionTicket;
		_commonSignatureAlgorithms = commonSignatureAlgorithms;
		_commonSignatureAlgorithmsCert = commonSignatureAlgorithmsCert;
		_startPseudoMessage = startPseudoMessage;
		_sniExtension = sniExtension;
		_selectedCertificates = selectedCertificates;
		_applicationProtocol = selectedApplicationProtocol ?? string.Empty;
		_ephemeralKeys = new EphemeralKeyCollection();
	}

	/// <summary>
	/// A certificate is asked of the client only when no PSK ticket was chosen and the target asks
	/// for one.
	/// </summary>
	public virtual bool RequiresPskKeyShare()
	{
		EnsureNotDisposed();
		// A selected PSK ticket makes this false. Otherwise it is true when the start message's
		// target allows TLS 1.3, either as Tls12AndTls13 or as Tls13Only, and false when no target
		// is set.
		return (HasPskSessionTicket ? false : StartPseudoMessage.HasCompatibleKeyShare());
	}

	public virtual bool HasMatchingStartMessage()
	{
		EnsureNotDisposed();
		// Narrower than RequiresPskKeyShare: true only for a Tls13Only target, and not affected by
		// any PSK ticket.
		return StartPseudoMessage.HasSelectedKeyShare();
	}

	public void AddExtensionResult(EphemeralKey key)
	{
		EnsureNotDisposed();
		_ephemeralKeys.Add(key);
	}

	public EphemeralKey FindExtensionResult(NamedGroup2 group)
	{
		EnsureNotDisposed();
		// Looks up by named group in the collection filled by AddExtensionResult;
		// HasExtensionResult asks the same question as a boolean.
		return _ephemeralKeys.Find(group);
	}

	public bool HasExtensionResult(NamedGroup2 group)
	{
		EnsureNotDisposed();
		return _ephemeralKeys.Contains(group);
	}

	public void ClearExtensionResults()
	{
		EnsureNotDisposed();
		_ephemeralKeys.Clear();
	}

	protected override int GetBodyLength()
	{
		return 0;
	}

	protected override HandshakeType2 GetMessageType()
	{
		return HandshakeType2.ServerNegotiatedParamsPseudo;
	}

	protected override Tls13Result<NextState> Accept(Certificate2 visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Releases the ephemeral keys collected during the handshake; the other fields are
			// left as they are.
			ClearExtensionResults();
		}
	}
}
