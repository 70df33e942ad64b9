/*
 * Represents a NewSessionTicket handshake message: lifetime, age add value, nonce and ticket
 * bytes, plus an extension collection, each read through a disposal check. It can be built from a
 * parsed header, from raw values, or from a NewSessionTicket value with no extensions.
 * ToTicketData turns it back into that value and leaves the extensions out. GetBodyLength sizes
 * the wire form, and Dispose releases the extension collection once.
 */
using System;
internal class SessionTicketMessage : HandshakeMessage3, IExtensionCollection, IDisposable
{
	public const string SessionTicketName = "NewSessionTicket";

	private readonly uint _lifetime;

	private readonly uint _ageAdd;

	[SensitiveData]
	private ByteSegment<byte> _nonce;

	[SensitiveData]
	private ByteSegment<byte> _ticket;

	private IExtensionCollection _extensions;

	public SessionTicketMessage(MessageHeader header, uint lifetime, uint ageAdd, ByteSegment<byte> nonce, ByteSegment<byte> ticket, IExtensionCollection extensions)
		: base(header)
	{
		if (extensions == null)
		{
			throw new ArgumentNullException("extensions");
		}
		// A null header marks a locally built message; a parsed header must be of type
		// NewSessionTicket.
		if (header != null && header.MessageType != HandshakeType2.NewSessionTicket)
		{
			throw new ArgumentException("header");
		}
		// The ticket must be valid; the nonce is stored without a check.
		if (!ticket.IsValid)
		{
			throw new ArgumentException("ticket");
		}
		_lifetime = lifetime;
		_ageAdd = ageAdd;
		_nonce = nonce;
		_ticket = ticket;
		_extensions = extensions;
	}

	public SessionTicketMessage(uint lifetime, uint ageAdd, ByteSegment<byte> nonce, ByteSegment<byte> ticket, IExtensionCollection extensions)
		: this(null, lifetime, ageAdd, nonce, ticket, extensions)
	{
	}

	public SessionTicketMessage(NewSessionTicket sessionTicket)
		: this(sessionTicket.Lifetime, sessionTicket.AgeAdd, sessionTicket.Nonce, sessionTicket.Ticket, ExtensionCollection.Empty)
	{
	}

	public uint TicketLifetime
	{
		get
		{
			EnsureNotDisposed();
			return _lifetime;
		}
	}

	public uint TicketAgeAdd
	{
		get
		{
			EnsureNotDisposed();
			return _ageAdd;
		}
	}

	public ByteSegment<byte> Nonce
	{
		get
		{
			EnsureNotDisposed();
			return _nonce;
		}
	}

	public ByteSegment<byte> Ticket
	{
		get
		{
			EnsureNotDisposed();
			return _ticket;
		}
	}

	public NewSessionTicket ToTicketData()
	{
		EnsureNotDisposed();
		return new NewSessionTicket(TicketLifetime, TicketAgeAdd, Nonce, Ticket);
	}

	public override string GetName()
	{
		EnsureNotDisposed();
		return "NewSessionTicket";
	}

	/// <summary>
	/// The collection members below check disposal and forward to the wrapped collection.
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

	public override string ToString()
	{
		EnsureNotDisposed();
		return HandshakeMessageWriter.SerializeNewSessionTicket(this, new CodeWriter()).ToString();
	}

	protected override int GetBodyLength()
	{
		// The 9 covers the 4-byte lifetime, the 4-byte age add and the 1-byte nonce length; 2-byte
		// length prefixes follow for the ticket and the extensions. An 8-byte nonce, a 100-byte
		// ticket and no extensions give 9+8+2+100+2+0 = 121.
		return 9 + Nonce.Length + 2 + Ticket.Length + 2 + GetEncodedLength();
	}

	protected override HandshakeType2 GetMessageType()
	{
		return HandshakeType2.NewSessionTicket;
	}

	protected override Tls13Result<NextState> Accept(Certificate2 visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			IExtensionCollection current = _extensions;
			IExtensionCollection extensions = current;
			// Only a call that swaps a non-null collection out of the field disposes it, so a
			// second Dispose does not dispose it again.
			if (extensions != null && System.Threading.Interlocked.CompareExchange(ref _extensions, null, extensions) != null)
			{
				extensions.Dispose();
			}
		}
		base.Dispose(disposing);
	}
}
