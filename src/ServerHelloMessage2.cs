/*
 * Holds a ServerHello, and also a HelloRetryRequest, since the same type serves both. The
 * constructor checks its inputs and then fixes three flags. A retry request is flagged when the
 * random equals the HelloRetryRequest label. A legacy downgrade is flagged when the random ends
 * with either downgrade marker. The third flag records whether a pre-shared key extension is
 * present. Extension queries go straight to the wrapped collection, GetBodyLength sizes the wire
 * encoding, and Accept hands the message to the visitor.
 */
using System;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

using System.Collections.Generic;

internal class ServerHelloMessage2 : HandshakeMessage3, IExtensionCollection, IDisposable
{
	public const string ServerHelloName = "ServerHello";

	public const string HelloRetryRequestName = "HelloRetryRequest";

	private readonly bool _isLegacyDowngrade;

	[SensitiveData]
	private ByteSegment<byte> _sessionId;

	private readonly ProtocolVersion3 _version;

	[SensitiveData]
	private ByteSegment<byte> _random;

	private readonly ushort _cipherSuite;

	private readonly byte _compressionMethod;

	/// <summary>
	/// Set once in the constructor; it selects the name GetName returns and makes
	/// GetSupportedVersions return None.
	/// </summary>
	private readonly bool _isRetryRequest;

	/// <summary>
	/// Shows the extensions as they were passed to the constructor; a later Replace does not update
	/// it.
	/// </summary>
	private readonly bool _hasPreSharedKey;

	private IExtensionCollection _extensions;

	public virtual bool IsRetryRequest
	{
		get
		{
			EnsureNotDisposed();
			return _isRetryRequest;
		}
	}

	public bool HasPreSharedKey
	{
		get
		{
			EnsureNotDisposed();
			return _hasPreSharedKey;
		}
	}

	public ProtocolVersion3 Version
	{
		get
		{
			EnsureNotDisposed();
			return _version;
		}
	}

	/// <summary>
	/// The handshake bytes that followed a ServerHello selecting an older version in its record.
	/// </summary>
	public ByteSegment<byte> FollowingData { get; set; }

	public ByteSegment<byte> Random
	{
		get
		{
			EnsureNotDisposed();
			return _random;
		}
	}

	public ByteSegment<byte> SessionId
	{
		get
		{
			EnsureNotDisposed();
			return _sessionId;
		}
	}

	public ushort CipherSuite
	{
		get
		{
			EnsureNotDisposed();
			return _cipherSuite;
		}
	}

	public byte CompressionMethod
	{
		get
		{
			EnsureNotDisposed();
			return _compressionMethod;
		}
	}

	/// <summary>
	/// This and the following collection members check disposal and then forward to the wrapped
	/// collection unchanged.
	/// </summary>
	public System.Collections.Generic.IEnumerable<HandshakeExtension> Extensions
	{
		get
		{
			EnsureNotDisposed();
			return _extensions.Extensions;
		}
	}

	public Optional<HandshakeExtension> Last
	{
		get
		{
			EnsureNotDisposed();
			return _extensions.Last;
		}
	}

	public int ExtensionCount
	{
		get
		{
			EnsureNotDisposed();
			return _extensions.ExtensionCount;
		}
	}

	public Optional<HandshakeExtension> Find(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType)
	{
		EnsureNotDisposed();
		return _extensions.Find(extensionType);
	}

	public int GetEncodedLength()
	{
		EnsureNotDisposed();
		return _extensions.GetEncodedLength();
	}

	public bool Contains(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType)
	{
		EnsureNotDisposed();
		return _extensions.Contains(extensionType);
	}

	public void Replace(HandshakeExtension extension)
	{
		EnsureNotDisposed();
		_extensions.Replace(extension);
	}

	public void InvalidateLength()
	{
		EnsureNotDisposed();
		_extensions.InvalidateLength();
	}

	public virtual bool IsLegacyDowngrade()
	{
		EnsureNotDisposed();
		return _isLegacyDowngrade;
	}

	public ServerHelloMessage2(MessageHeader header, ProtocolVersion3 version, ByteSegment<byte> random, ByteSegment<byte> sessionId, byte compressionMethod, ushort cipherSuite, IExtensionCollection extensions) : base(header)
	{
		if (extensions == null)
		{
			throw new ArgumentNullException("extensions");
		}
		// A null header is allowed for a locally built message; a header whose type is not
		// ServerHello is rejected.
		if (header != null && header.MessageType != HandshakeType2.ServerHello)
		{
			throw new ArgumentException("header");
		}
		if (!random.IsValid)
		{
			throw new ArgumentException("random");
		}
		_version = version;
		_random = random;
		_sessionId = sessionId;
		_compressionMethod = compressionMethod;
		_cipherSuite = cipherSuite;
		_extensions = extensions;
		// These flags are computed after the fields are assigned because the helpers read the
		// random through the Random property.
		_isLegacyDowngrade = IsDowngradeToTls12() || IsDowngradeToTls11();
		_isRetryRequest = ByteArrayHelper.AreEqual(Random.GetArray(), Tls13Labels.HelloRetryRequestHash);
		_hasPreSharedKey = _extensions.Contains(ExtensionType.PreSharedKey);
	}

	/// <summary>
	/// Takes cipherSuite before compressionMethod, the reverse of the main constructor, and
	/// forwards each to the matching parameter with no header.
	/// </summary>
	public ServerHelloMessage2(ProtocolVersion3 version, ByteSegment<byte> random, ByteSegment<byte> sessionId, ushort cipherSuite, byte compressionMethod, IExtensionCollection extensions) : this(null,  version,  random,  sessionId,  compressionMethod,  cipherSuite,  extensions) {}

	public bool IsDowngradeToTls12()
	{
		EnsureNotDisposed();
		return EndsWithMarker(Tls13Labels.Tls12DowngradeMarker);
	}

	public bool IsDowngradeToTls11()
	{
		EnsureNotDisposed();
		return EndsWithMarker(Tls13Labels.Tls11DowngradeMarker);
	}

	private bool EndsWithMarker(ByteSegment<byte> marker)
	{
		int num = marker.Length;
		ByteSegment<byte> random = Random;
		// Compares only the tail of the random: with a 32-byte random and an 8-byte marker, the
		// comparison covers offsets 24 to 31.
		int offset = random.Length - num;
		return ByteArrayHelper.AreRangesEqual(random.GetArray(), offset, marker.GetArray(), 0, num);
	}

	public override Optional<ProtocolVersion3> GetSupportedVersions()
	{
		EnsureNotDisposed();
		// None is returned for a retry request, for a random carrying a downgrade marker, or for a
		// message with a supported_versions extension; only when none of these holds is the
		// Version field returned.
		if (IsRetryRequest)
		{
			return Optional<ProtocolVersion3>.None;
		}
		if (IsLegacyDowngrade())
		{
			return Optional<ProtocolVersion3>.None;
		}
		if (Contains(ExtensionType.SupportedVersions))
		{
			return Optional<ProtocolVersion3>.None;
		}
		return OptionalFactory.Some(Version);
	}

	public override string GetName()
	{
		EnsureNotDisposed();
		if (IsRetryRequest)
		{
			return "HelloRetryRequest";
		}
		return "ServerHello";
	}

	public override string ToString()
	{
		EnsureNotDisposed();
		return HandshakeMessageWriter.SerializeServerHello(this, new CodeWriter()).ToString();
	}

	protected override Tls13Result<NextState> Accept(Certificate2 visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override int GetBodyLength()
	{
		// Counts 2 bytes of version, the random, a 1-byte length and the session id, 2 bytes of
		// cipher suite, 1 of compression, 2 of extensions length and the extensions. A 32-byte
		// random, 32-byte session id and 46 bytes of extensions give 118.
		return 2 + Random.Length + 1 + SessionId.Length + 2 + 1 + 2 + GetEncodedLength();
	}

	protected override HandshakeType2 GetMessageType()
	{
		return HandshakeType2.ServerHello;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			IExtensionCollection current = _extensions;
			IExtensionCollection extensions = current;
			// CompareExchange nulls the field and returns the old value; only a call that still
			// finds it non-null disposes the collection, so a repeated Dispose does not dispose it
			// twice.
			if (extensions != null && System.Threading.Interlocked.CompareExchange(ref _extensions, null, extensions) != null)
			{
				extensions.Dispose();
			}
		}
		base.Dispose(disposing);
	}
}
