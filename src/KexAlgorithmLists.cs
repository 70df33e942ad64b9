/*
 * Holds the eight algorithm name lists of an SSH key-exchange offer: key exchange, host key, and
 * per-direction encryption, MAC and compression. An instance is built from separate arrays, copied
 * out of a KexInitMessage, or rebuilt from bytes. ToBytes and the private byte-array constructor
 * form a round trip that depends on both sides handling the lists in one fixed order. Two
 * properties check the key-exchange list for marker names that advertise protocol extensions.
 */
using System;

internal class KexAlgorithmLists
{
	/// <summary>
	/// Keeps the caller's arrays by reference without copying them, so later edits to those arrays
	/// show through the properties.
	/// </summary>
	internal KexAlgorithmLists(string[] keyExchangeAlgorithms, string[] serverHostKeyAlgorithms, string[] encryptionAlgorithmsClientToServer, string[] encryptionAlgorithmsServerToClient, string[] macAlgorithmsClientToServer, string[] macAlgorithmsServerToClient, string[] compressionAlgorithmsClientToServer, string[] compressionAlgorithmsServerToClient)
	{
		this.KeyExchangeAlgorithms = keyExchangeAlgorithms;
		this.ServerHostKeyAlgorithms = serverHostKeyAlgorithms;
		this.EncryptionAlgorithmsClientToServer = encryptionAlgorithmsClientToServer;
		this.EncryptionAlgorithmsServerToClient = encryptionAlgorithmsServerToClient;
		this.MacAlgorithmsClientToServer = macAlgorithmsClientToServer;
		this.MacAlgorithmsServerToClient = macAlgorithmsServerToClient;
		this.CompressionAlgorithmsClientToServer = compressionAlgorithmsClientToServer;
		this.CompressionAlgorithmsServerToClient = compressionAlgorithmsServerToClient;
	}

	/// <summary>
	/// Clone gives each list its own array, so later changes to the message's arrays do not reach
	/// this object; the strings themselves are shared, which is harmless because strings are
	/// immutable.
	/// </summary>
	internal KexAlgorithmLists(KexInitMessage message)
	{
		this.CompressionAlgorithmsClientToServer = (string[])message.CompressionAlgorithmsClientToServer.Clone();
		this.CompressionAlgorithmsServerToClient = (string[])message.CompressionAlgorithmsServerToClient.Clone();
		this.EncryptionAlgorithmsClientToServer = (string[])message.EncryptionAlgorithmsClientToServer.Clone();
		this.EncryptionAlgorithmsServerToClient = (string[])message.EncryptionAlgorithmsServerToClient.Clone();
		this.KeyExchangeAlgorithms = (string[])message.KexAlgorithms.Clone();
		this.MacAlgorithmsClientToServer = (string[])message.MacAlgorithmsClientToServer.Clone();
		this.MacAlgorithmsServerToClient = (string[])message.MacAlgorithmsServerToClient.Clone();
		this.ServerHostKeyAlgorithms = (string[])message.ServerHostKeyAlgorithms.Clone();
	}

	/// <summary>
	/// The order of these eight writes is the byte layout; it must match the reads in the
	/// byte-array constructor, or FromBytes assigns lists to the wrong properties.
	/// </summary>
	internal byte[] ToBytes()
	{
		PacketWriter writer = new PacketWriter();
		writer.hqc(this.KeyExchangeAlgorithms);
		writer.hqc(this.ServerHostKeyAlgorithms);
		writer.hqc(this.EncryptionAlgorithmsClientToServer);
		writer.hqc(this.EncryptionAlgorithmsServerToClient);
		writer.hqc(this.MacAlgorithmsClientToServer);
		writer.hqc(this.MacAlgorithmsServerToClient);
		writer.hqc(this.CompressionAlgorithmsClientToServer);
		writer.hqc(this.CompressionAlgorithmsServerToClient);
		return writer.hpb();
	}

	/// <summary>
	/// Reads the lists back in exactly the order ToBytes writes them.
	/// </summary>
	private KexAlgorithmLists(byte[] data)
	{
		PacketWriter reader = new PacketWriter(data);
		this.KeyExchangeAlgorithms = reader.hrb();
		this.ServerHostKeyAlgorithms = reader.hrb();
		this.EncryptionAlgorithmsClientToServer = reader.hrb();
		this.EncryptionAlgorithmsServerToClient = reader.hrb();
		this.MacAlgorithmsClientToServer = reader.hrb();
		this.MacAlgorithmsServerToClient = reader.hrb();
		this.CompressionAlgorithmsClientToServer = reader.hrb();
		this.CompressionAlgorithmsServerToClient = reader.hrb();
	}

	/// <summary>
	/// Gives outside code a named entry point to the private byte-array constructor.
	/// </summary>
	internal static KexAlgorithmLists FromBytes(byte[] data)
	{
		return new KexAlgorithmLists(data);
	}

	public string[] CompressionAlgorithmsClientToServer { get; private set; }

	public string[] CompressionAlgorithmsServerToClient { get; private set; }

	public string[] EncryptionAlgorithmsClientToServer { get; private set; }

	public string[] EncryptionAlgorithmsServerToClient { get; private set; }

	public string[] KeyExchangeAlgorithms { get; private set; }

	public string[] MacAlgorithmsClientToServer { get; private set; }

	public string[] MacAlgorithmsServerToClient { get; private set; }

	public string[] ServerHostKeyAlgorithms { get; private set; }

	public bool SupportsExtInfo
	{
		get
		{
			// Array.IndexOf needs an exact, case-sensitive match of the whole name; for example
			// {"curve25519-sha256", "ext-info-s"} gives index 1, so the result is true.
			return Array.IndexOf<string>(this.KeyExchangeAlgorithms, "ext-info-s") >= 0;
		}
	}

	public bool SupportsStrictKex
	{
		get
		{
			// Uses the same exact-match test, here for the strict key-exchange marker name.
			return Array.IndexOf<string>(this.KeyExchangeAlgorithms, "kex-strict-s-v00@openssh.com") >= 0;
		}
	}
}
