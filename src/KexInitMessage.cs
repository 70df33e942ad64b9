/*
 * Builds and parses the key-exchange init message, which holds one name list per algorithm
 * category. The sending constructor fills the lists from an AlgorithmProvider and adds a random
 * cookie; the other constructor parses the lists from packet bytes. The negotiation methods run on
 * the server's message and take the client's message as argument. Each picks the first client
 * entry that the server also lists, then maps it to a key exchange, host key, cipher, MAC or
 * compression choice.
 */
using System;
using System.Text;
using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// SSH_MSG_KEXINIT message (internal).
/// </summary>
internal class KexInitMessage : MessageBase
{
	/// <summary>
	/// Holds sixteen random bytes when sending and sixteen read bytes when parsed; it is written
	/// raw, with no length prefix.
	/// </summary>
	private byte[] cookie = new byte[16];

	// algorithms
	private string[] kexAlgorithms;
	private string[] serverHostKeyAlgorithms;
	private string[] encAlgorithmsClientToServer;
	private string[] encAlgorithmsServerToClient;
	private string[] macAlgorithmsClientToServer;
	private string[] macAlgorithmsServerToClient;
	private string[] compressionAlgorithmsClientToServer;
	private string[] compressionAlgorithmsServerToClient;
	private string[] languagesClientToServer;
	private string[] languagesServerToClient;
	/// <summary>
	/// Only the parsing constructor sets this from the packet; the sending constructor leaves it
	/// false.
	/// </summary>
	private bool firstKexPacketFollows;

	internal string[] KexAlgorithms { get => this.kexAlgorithms; private set => this.kexAlgorithms = value; }
	internal string[] ServerHostKeyAlgorithms { get => this.serverHostKeyAlgorithms; private set => this.serverHostKeyAlgorithms = value; }
	internal string[] EncryptionAlgorithmsClientToServer { get => this.encAlgorithmsClientToServer; private set => this.encAlgorithmsClientToServer = value; }
	internal string[] EncryptionAlgorithmsServerToClient { get => this.encAlgorithmsServerToClient; private set => this.encAlgorithmsServerToClient = value; }
	internal string[] MacAlgorithmsClientToServer { get => this.macAlgorithmsClientToServer; private set => this.macAlgorithmsClientToServer = value; }
	internal string[] MacAlgorithmsServerToClient { get => this.macAlgorithmsServerToClient; private set => this.macAlgorithmsServerToClient = value; }
	internal string[] CompressionAlgorithmsClientToServer { get => this.compressionAlgorithmsClientToServer; private set => this.compressionAlgorithmsClientToServer = value; }
	internal string[] CompressionAlgorithmsServerToClient { get => this.compressionAlgorithmsServerToClient; private set => this.compressionAlgorithmsServerToClient = value; }
	public bool FirstKexPacketFollows => this.firstKexPacketFollows;

	/// <summary>
	/// Returns true if both kex lists contain the keyword that
	/// enables the ext-info extension.
	/// </summary>
	public bool NegotiatesExtInfo(KexInitMessage client) => Array.IndexOf(this.KexAlgorithms, "ext-info-s") >= 0 && Array.IndexOf(client.KexAlgorithms, "ext-info-c") >= 0;

	/// <summary>
	/// Returns true if the server list contains the keyword that
	/// enables the kex-strict extension.
	/// </summary>
	public bool SupportsStrictKex() => Array.IndexOf(this.KexAlgorithms, "kex-strict-s-v00@openssh.com") >= 0;

	/// <summary>
	/// Returns true if the first algorithms in client list and server list match.
	/// </summary>
	public bool HasMatchingFirstAlgorithms(KexInitMessage client) {
		// An empty list on either side counts as no match, which also keeps the [0] indexing below
		// from throwing.
		if (this.KexAlgorithms.Length == 0 || client.KexAlgorithms.Length == 0) return false;
		if (this.ServerHostKeyAlgorithms.Length == 0 || client.ServerHostKeyAlgorithms.Length == 0) return false;
		// Only element 0 of the kex and host key lists is compared; later entries do not affect
		// the result.
		if (this.KexAlgorithms[0] != client.KexAlgorithms[0]) return false;
		if (this.ServerHostKeyAlgorithms[0] != client.ServerHostKeyAlgorithms[0]) return false;
		return true;
	}

	/// <summary>
	/// Finds the first item of the client algorithm list that also is in the server list.
	/// </summary>
	/// <param name="clientList">Algorithms supported by the client.</param>
	/// <param name="serverList">Algorithms supported by the server.</param>
	/// <returns>First match, or <see langword="null"/> if no algorithm in <paramref name="clientList"/> is in the <paramref name="serverList"/>.</returns>
	static private string GetAlgorithm(string[] clientList, string[] serverList) {
		// Client order wins because the outer loop walks the client list: client {a, b} against
		// server {b, a} gives a. The cost is client length times server length.
		for (int i = 0; i < clientList.Length; i++) {
			for (int j = 0; j < serverList.Length; j++) {
				if (clientList[i] == serverList[j])
					return serverList[j];
			}
		}
		// Reached when no client entry appears in the server list or either list is empty; the
		// null is passed on to the mapping calls in each caller.
		return null;
	}

	/// <summary>
	/// Selects negotiated kex parameters from kex lists.
	/// </summary>
	/// <param name="clientKex">Kex message sent by client.</param>
	/// <param name="kex">Negotiated key exchange algorithm.</param>
	/// <param name="kexAlg">First matching algorithm from client kex list which is in server kex list.</param>
	/// <param name="hostKey">Negotiated host key algorithm.</param>
	/// <param name="hostKeyAlg">First matching algorithm from client host key list which is in server host key list.</param>
	/// <returns>Algorithm for key and signature calculation.</returns>
	public KexNegotiation GetNegotiation(KexInitMessage clientKex, out SshKeyExchangeAlgorithm kex, out string kexAlg, out SshHostKeyAlgorithm hostKey, out string hostKeyAlg) {
		// kex algorithm
		HashingAlgorithmId hash;
		int bits, maxExchangeHashLength;
		string name;
		// Both the kex and host key names are chosen before either None check, so both out strings
		// are set even when the method returns null.
		kexAlg = GetAlgorithm(
			clientKex.KexAlgorithms,
			this.KexAlgorithms);
		// The mapping also returns bits, hash, maxExchangeHashLength and name, and bits selects
		// the negotiation type below.
		kex = SshCipher.GetKeyExchangeAlgorithm(kexAlg, out hash, out bits, out maxExchangeHashLength, out name);

		// host key algorithm
		hostKeyAlg = GetAlgorithm(
			clientKex.ServerHostKeyAlgorithms,
			this.ServerHostKeyAlgorithms);
		hostKey = SshCipher.GetHostKeyAlgorithm(hostKeyAlg);

		if (kex == SshKeyExchangeAlgorithm.None)
			return null;

		if (hostKey == SshHostKeyAlgorithm.None)
			return null;

		// A bits value of 0 selects ECDH negotiation, any value other than 0 and -1 becomes the
		// group-exchange size, and -1 falls through to fixed-group DH. For example, bits 2048
		// gives a GexKexNegotiation built with 2048.
		if (bits == 0)
			return new EcdhKexNegotiation(hostKeyAlg, name, hash, maxExchangeHashLength);

		if (bits != -1)
			return new GexKexNegotiation(bits, hostKeyAlg, hash);

		return new DhKexNegotiation(hostKeyAlg, hash);
	}

	/// <summary>
	/// Builds the agreed client-to-server cipher with true as the second argument; the
	/// server-to-client variant passes false. A null CipherId on the built object becomes a null
	/// return.
	/// </summary>
	public SshSymmetricAlgorithm GetClientToServerEncryption(KexInitMessage clientKex, AlgorithmProvider parameters) {
		var alg = new SshSymmetricAlgorithm(
			GetAlgorithm(clientKex.EncryptionAlgorithmsClientToServer, this.EncryptionAlgorithmsClientToServer),
			true,
			parameters);
		if (alg.CipherId == null)
			return null;
		return alg;
	}

	public SshSymmetricAlgorithm GetServerToClientEncryption(KexInitMessage clientKex, AlgorithmProvider parameters) {
		var alg = new SshSymmetricAlgorithm(
			GetAlgorithm(clientKex.EncryptionAlgorithmsServerToClient, this.EncryptionAlgorithmsServerToClient),
			false,
			parameters);
		if (alg.CipherId == null)
			return null;
		return alg;
	}

	/// <summary>
	/// The agreed MAC name, or null when none matched, goes straight to
	/// SshHashAlgorithm.FromCipherName.
	/// </summary>
	public SshHashAlgorithm GetClientToServerMac(KexInitMessage clientKex) {
		return SshHashAlgorithm.FromCipherName(GetAlgorithm(
			clientKex.MacAlgorithmsClientToServer,
			this.MacAlgorithmsClientToServer));
	}

	public SshHashAlgorithm GetServerToClientMac(KexInitMessage clientKex) {
		return SshHashAlgorithm.FromCipherName(GetAlgorithm(
			clientKex.MacAlgorithmsServerToClient,
			this.MacAlgorithmsServerToClient));
	}

	/// <summary>
	/// Both compression getters pass the agreed name through GetCompressionAlgorithm, so only zlib
	/// variants survive.
	/// </summary>
	public string GetClientToServerCompression(KexInitMessage clientKex) {
		return GetCompressionAlgorithm(GetAlgorithm(
			clientKex.CompressionAlgorithmsClientToServer,
			this.CompressionAlgorithmsClientToServer));
	}

	public string GetServerToClientCompression(KexInitMessage clientKex) {
		return GetCompressionAlgorithm(GetAlgorithm(
			clientKex.CompressionAlgorithmsServerToClient,
			this.CompressionAlgorithmsServerToClient));
	}

	private static string GetCompressionAlgorithm(string alg) {
		if (alg == "zlib" || alg == "zlib@openssh.com")
			return alg;
		return null;
	}

	/// <summary>
	/// Translates the object to the payload of an SSH message.
	/// </summary>
	/// <param name="writer">Target.</param>
	public override void WritePayload(EncodingMemoryStream writer) {
		// The field order matches the parse order in the packet constructor, so a message that is
		// written and then read back yields the same lists.
		WriteByte(writer, (byte)PacketType.KexInit);
		WriteBytes(writer, this.cookie, true);
		WriteStringList(writer, this.KexAlgorithms);
		WriteStringList(writer, this.ServerHostKeyAlgorithms);
		WriteStringList(writer, this.EncryptionAlgorithmsClientToServer);
		WriteStringList(writer, this.EncryptionAlgorithmsServerToClient);
		WriteStringList(writer, this.MacAlgorithmsClientToServer);
		WriteStringList(writer, this.MacAlgorithmsServerToClient);
		WriteStringList(writer, this.CompressionAlgorithmsClientToServer);
		WriteStringList(writer, this.CompressionAlgorithmsServerToClient);
		WriteStringList(writer, this.languagesClientToServer);
		WriteStringList(writer, this.languagesServerToClient);
		WriteBoolean(writer, this.firstKexPacketFollows);
		// A trailing reserved zero; the parsing constructor reads this word and discards it.
		WriteUInt32(writer, 0u);
	}

	/// <summary>
	/// Fills the cookie with random bytes before setting any list.
	/// </summary>
	public KexInitMessage(AlgorithmProvider cipherFactory, string clientVersion) {
		BufferHelper.FillRandomBytes(this.cookie, 0, this.cookie.Length);

		string[] list;

		this.ServerHostKeyAlgorithms = cipherFactory.GetEnabledHostKeyAlgorithms(SshHostKeyAlgorithm.Any, SshHostKeyAlgorithm.Any, 4096);
		this.KexAlgorithms = cipherFactory.GetEnabledKeyExchangeAlgorithmsClient();
		// Both directions reference one shared array for ciphers, MACs and compression, so
		// changing one direction's entries also changes the other. The list local only carries
		// each value through the chained assignment.
		this.EncryptionAlgorithmsServerToClient = this.EncryptionAlgorithmsClientToServer = list = cipherFactory.GetEnabledEncryptionAlgorithms(clientVersion);
		this.MacAlgorithmsServerToClient = this.MacAlgorithmsClientToServer = list = cipherFactory.GetEnabledMacAlgorithms(clientVersion);
		this.CompressionAlgorithmsServerToClient = this.CompressionAlgorithmsClientToServer = list = cipherFactory.GetEnabledCompressionAlgorithms();
		// The language lists are empty arrays, written as empty name lists.
		this.languagesServerToClient = this.languagesClientToServer = list = new string[0];
	}

	public KexInitMessage(byte[] data, int index, int count, Encoding encoding) {
		SshPacketReader reader = new SshPacketReader(data, index, count, encoding);
		byte msgCode = reader.ReadByte();
		if (msgCode != (byte)PacketType.KexInit)
			throw new SshException(SshErrorCode.ConnectionClosedByPeer, StringFormatter.Format("Unexpected packet {0}.", msgCode));

		// The cookie is read as exactly 16 bytes with no length prefix, followed by ten name lists
		// in fixed order.
		this.cookie = reader.ReadBytes(16);
		this.KexAlgorithms = reader.ReadStringList();
		this.ServerHostKeyAlgorithms = reader.ReadStringList();
		this.EncryptionAlgorithmsClientToServer = reader.ReadStringList();
		this.EncryptionAlgorithmsServerToClient = reader.ReadStringList();
		this.MacAlgorithmsClientToServer = reader.ReadStringList();
		this.MacAlgorithmsServerToClient = reader.ReadStringList();
		this.CompressionAlgorithmsClientToServer = reader.ReadStringList();
		this.CompressionAlgorithmsServerToClient = reader.ReadStringList();
		this.languagesClientToServer = reader.ReadStringList();
		this.languagesServerToClient = reader.ReadStringList();
		this.firstKexPacketFollows = reader.ReadBool();
		reader.ReadUInt32();
	}
}
