/*
 * Represents a key share extension that carries one named group and no key. It is built either
 * from a group value or by parsing raw extension data. Its data is a 2-byte length field that must
 * read exactly 2, followed by the 2-byte group code, and writing emits the same four bytes.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class HelloRetryKeyShare : HandshakeExtension, IEquatable<HelloRetryKeyShare>
{
	[SensitiveData]
	private NamedGroup2 _selectedGroup;

	public HelloRetryKeyShare(NamedGroup2 selectedGroup, HandshakeType2 handshakeType)
		: base(ExtensionType.KeyShare, handshakeType)
	{
		TlsHelpers.CheckNamedGroup(selectedGroup);
		_selectedGroup = selectedGroup;
	}

	public HelloRetryKeyShare(ByteSegment<byte> data, HandshakeType2 handshakeType)
		: base(ExtensionType.KeyShare, data, handshakeType)
	{
		ParseData();
	}

	public NamedGroup2 SelectedGroup => _selectedGroup;

	private void ParseData()
	{
		IBinaryReader reader = BufferPool2.Shared.Rent(Data);
		try
		{
			// The parsed data includes the length field, so any value other than 2 is rejected, as
			// are trailing bytes after the group.
			if (reader.ReadUInt16() != 2)
			{
				throw new Rebex.Net.Tls13.Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
			}
			_selectedGroup = (NamedGroup2)reader.ReadUInt16();
			if (!ReaderExtensions.IsAtEnd(reader))
			{
				throw new Rebex.Net.Tls13.Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
			}
		}
		finally
		{
			if (reader != null)
			{
				((IDisposable)reader).Dispose();
			}
		}
	}

	public bool Equals(HelloRetryKeyShare other)
	{
		return SelectedGroup == other.SelectedGroup;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (obj is HelloRetryKeyShare)
		{
			return Equals((HelloRetryKeyShare)obj);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return (ushort)SelectedGroup;
	}

	protected override ushort ComputeDataLength()
	{
		return 2;
	}

	protected override void WriteData(PacketWriter writer)
	{
		// WriteData writes the length field itself, and the 2 from ComputeDataLength counts only
		// the group code that follows it.
		writer.WriteUInt16(2);
		writer.WriteUInt16((ushort)_selectedGroup);
	}
}
