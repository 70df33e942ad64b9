/*
 * Represents a key share extension that holds exactly one KeyShareEntry, either supplied already
 * initialized or parsed from extension data. ComputeDataLength caches the entry's length in
 * _dataLength. WriteData writes that cached value as the leading length field, so it relies on
 * ComputeDataLength having run first.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class ServerKeyShare : HandshakeExtension, IEquatable<ServerKeyShare>
{
	[SensitiveData]
	private KeyShareEntry _serverShare;

	private ushort _dataLength;

	public ServerKeyShare(KeyShareEntry serverShare, HandshakeType2 handshakeType)
		: base(ExtensionType.KeyShare, handshakeType)
	{
		// A default entry would fail later in WriteKeyShare, so it is refused when the extension
		// is built.
		if (!serverShare.IsInitialized)
		{
			throw new ArgumentNullException("serverShare");
		}
		_serverShare = serverShare;
	}

	public ServerKeyShare(ByteSegment<byte> data, HandshakeType2 handshakeType)
		: base(ExtensionType.KeyShare, data, handshakeType)
	{
		ParseData();
	}

	public KeyShareEntry ServerShare => _serverShare;

	private void ParseData()
	{
		IBinaryReader reader = BufferPool2.Shared.Rent(Data);
		try
		{
			// The leading length field must be nonzero, exactly one entry must follow it, and no
			// bytes may remain after that entry.
			if (reader.ReadUInt16() == 0)
			{
				throw new Rebex.Net.Tls13.Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
			}
			_serverShare = KeyShareEntry.ReadKeyShare(reader);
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

	public bool Equals(ServerKeyShare other)
	{
		return ServerShare.Equals(other.ServerShare);
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (obj is ServerKeyShare)
		{
			return Equals((ServerKeyShare)obj);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return ServerShare.GetHashCode();
	}

	protected override ushort ComputeDataLength()
	{
		// For a 32-byte key this stores and returns 36, and WriteData then writes 36 before the
		// entry's 36 bytes.
		return _dataLength = _serverShare.GetKeyShareLength();
	}

	protected override void WriteData(PacketWriter writer)
	{
		KeyShareEntry serverShare = ServerShare;
		if (!serverShare.IsInitialized)
		{
			throw new InvalidOperationException("Invalid (uninitialized) extension.");
		}
		writer.WriteUInt16(_dataLength);
		_serverShare.WriteKeyShare(writer);
	}
}
