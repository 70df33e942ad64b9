/*
 * Represents the supported groups extension as a segment of named groups, built from a given list
 * or parsed from extension data. Each group takes two bytes on the wire. ComputeDataLength
 * computes the list byte length and the data length and caches both in fields that WriteData then
 * emits, so the two must be called in that order.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class SupportedGroups2 : HandshakeExtension, IEquatable<SupportedGroups2>
{
	[SensitiveData]
	private ByteSegment<NamedGroup2> _groups;

	private int _listLength;

	private ushort _dataLength;

	public SupportedGroups2(ByteSegment<NamedGroup2> list, HandshakeType2 handshakeType)
		: base(ExtensionType.SupportedGroups, handshakeType)
	{
		if (list.IsNull)
		{
			throw new ArgumentNullException("list");
		}
		_groups = list;
	}

	public SupportedGroups2(ByteSegment<byte> data, HandshakeType2 handshakeType)
		: base(ExtensionType.SupportedGroups, data, handshakeType)
	{
		ParseData();
	}

	public ByteSegment<NamedGroup2> Groups => _groups;

	private void ParseData()
	{
		IBinaryReader reader = BufferPool2.Shared.Rent(Data);
		try
		{
			// The first field is the extension data length, which only has to be at least 2 here.
			// The list length after it is what sizes the read.
			if (reader.ReadUInt16() < 2)
			{
				throw new Rebex.Net.Tls13.Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
			}
			ushort num = reader.ReadUInt16();
			if (num < 2 || num > ushort.MaxValue || IsOdd(num))
			{
				throw new Rebex.Net.Tls13.Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
			}
			// The list length is in bytes and must be even, so a length of 6 gives 3 groups.
			int num2 = num / 2;
			_groups = (ByteSegment<NamedGroup2>)ReaderExtensions.ReadArray<NamedGroup2>(reader, ReadGroupFunc, num2);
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

	private static NamedGroup2 ReadGroup(IBinaryReader reader)
	{
		return (NamedGroup2)reader.ReadUInt16();
	}

	private static bool IsOdd(ushort value)
	{
		return value % 2 != 0;
	}

	public bool Equals(SupportedGroups2 other)
	{
		return Groups.Equals(other.Groups);
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (obj is SupportedGroups2)
		{
			return Equals((SupportedGroups2)obj);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return Groups.GetHashCode();
	}

	protected override ushort ComputeDataLength()
	{
		// Three groups give a list length of 6 and a data length of 8, the extra 2 being the list
		// length field.
		_listLength = (ushort)Groups.Count * 2;
		return _dataLength = (ushort)(_listLength + 2);
	}

	protected override void WriteData(PacketWriter writer)
	{
		writer.WriteUInt16(_dataLength);
		writer.WriteUInt16((ushort)_listLength);
		foreach (NamedGroup2 item in _groups)
		{
			writer.WriteUInt16((ushort)item);
		}
	}

	private static readonly Func<IBinaryReader, NamedGroup2> ReadGroupFunc = ReadGroup;
}
