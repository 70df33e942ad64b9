/*
 * Carries the pre-shared key extension in one of two forms: the client form with the full offered
 * key list, or the server form with only the index of the chosen key. A parsed instance takes its
 * form from Context, reading the client form for ClientHello and the server form otherwise, and
 * both rejecting trailing bytes. ComputeDataLength must run before WriteData, because it stores
 * the length that WriteData writes first.
 */
using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class PreSharedKeyExtension : HandshakeExtension, IEquatable<PreSharedKeyExtension>
{
	public PreSharedKeyExtension(PreSharedKey2 offeredPsks,
		HandshakeType2 packetType, bool isSelected)
		: base(ExtensionType.PreSharedKey, packetType)
	{
		if (offeredPsks.IsInitialized == false)
			throw new ArgumentException(nameof(offeredPsks));

		m_offeredPsks = offeredPsks;
		m_isSelected = isSelected;
		m_isClientForm = true;
		m_isServerForm = false;
	}

	public PreSharedKeyExtension(PreSharedKey2 offeredPsks,
		HandshakeType2 packetType)
		: this(offeredPsks, packetType, false)
	{
	}

	public PreSharedKeyExtension(ushort selectedIdentity, HandshakeType2 packetType)
		: base(ExtensionType.PreSharedKey, packetType)
	{
		m_selectedIdentity = selectedIdentity;
		m_isClientForm = false;
		m_isServerForm = true;
	}

	public PreSharedKeyExtension(ByteSegment<byte> extensionData,
		HandshakeType2 packetType)
		: base(ExtensionType.PreSharedKey, extensionData, packetType)
	{
		DeserializeRawData();
	}

	/// <summary>
	/// List of pre-shared keys the client supports. Only for <code>ClientHello</code> packets.
	/// </summary>
	public PreSharedKey2 OfferedPsks => m_offeredPsks;

	/// <summary>
	/// ID of the pre-shared key the server selected. Only for <code>ServerHello</code> packets.
	/// </summary>
	public ushort SelectedIdentity => m_selectedIdentity;

	public bool IsClientForm => m_isClientForm;

	public bool IsServerForm => m_isServerForm;

	/// <summary>
	/// Set only by the first constructor; parsed and server-form instances keep false.
	/// </summary>
	public bool IsSelected => m_isSelected;

	public int GetBinderLength()
	{
		if (!IsClientForm)
			return 0;

		return OfferedPsks.GetBindersSectionLength();
	}

	public bool Equals(PreSharedKeyExtension other)
	{
		// Compares only the offered keys and the selected index, not the form flags or IsSelected.
		return m_offeredPsks.Equals(other.m_offeredPsks) && m_selectedIdentity == other.m_selectedIdentity;
	}

	public override bool Equals(object obj)
	{
		if (obj is null)
			return false;

		return obj is PreSharedKeyExtension extension && Equals(extension);
	}

	public override int GetHashCode()
		=> (OfferedPsks.GetHashCode() * 397) ^ SelectedIdentity.GetHashCode();

	protected override void WriteData(PacketWriter packetStream)
	{
		var packetStreamWriter = packetStream;

		packetStreamWriter.Write(m_dataLength);

		if (IsClientForm)
		{
			//In a ClientHello all PSKs are sent along with their identity hints and binders, as these are necessary
			//for the server to decide what PSK they should use, if any.

			m_offeredPsks.WriteTo(packetStream);
		}
		else
		{
			//In ServerHello there is a single PSK, so we send only its ID

			packetStream.Write(m_selectedIdentity);
		}
	}

	protected override ushort ComputeDataLength()
	{
		if (IsClientForm)
		{
			// The total length is cut to 16 bits without an overflow check, so a total above 65535
			// wraps.
			m_dataLength = unchecked((ushort) m_offeredPsks.GetTotalLength());
		}
		else
		{
			// The server form body is just the two-byte selected index; for example, index 1 is
			// sent as the count 2 followed by the value 1.
			m_dataLength = sizeof(ushort);
		}

		return m_dataLength;
	}

	private void DeserializeRawData()
	{
		using (IBinaryReader dataReader = BufferPool2.Shared.Rent(Data))
		{
			// A leading count below 2 cannot hold even a server-form index, so it is rejected
			// before either form is read.
			if (dataReader.ReadUInt16() < 2)
				throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

			if (Context == HandshakeType2.ClientHello)
			{
				ReadClientForm(dataReader);
				return;
			}

			ReadServerForm(dataReader);
		}
	}

	private void ReadServerForm(IBinaryReader dataReader)
	{
		m_selectedIdentity = dataReader.ReadUInt16();

		if (!ReaderExtensions.IsAtEnd(dataReader))
			throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

		// The flags are set only after the end check passes, so a failed parse throws before a
		// form is marked.
		m_isServerForm = true;
		m_isClientForm = false;
	}

	private void ReadClientForm(IBinaryReader dataReader)
	{
		m_offeredPsks = PreSharedKey2.Read(dataReader);

		if (!ReaderExtensions.IsAtEnd(dataReader))
			throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

		m_isServerForm = false;
		m_isClientForm = true;
	}

	[SensitiveData]
	private PreSharedKey2 m_offeredPsks;
	[SensitiveData]
	private bool m_isSelected;
	[SensitiveData]
	private ushort m_selectedIdentity;
	[SensitiveData]
	private bool m_isClientForm;
	[SensitiveData]
	private bool m_isServerForm;
	/// <summary>
	/// Cached by ComputeDataLength and written by WriteData as the leading count of the body.
	/// </summary>
	private ushort m_dataLength;
}
