/*
 * Builds authentication request payloads for the none, password, password-change,
 * keyboard-interactive, gssapi-with-mic and publickey methods. Every constructor sets the user,
 * service and method names. All methods except none also prebuild a method-specific block, which
 * WritePayload appends raw after the three strings. When a publickey request is signed, the
 * signature is appended to that same block.
 */
using System.Text;

/// <summary>
/// SSH_MSG_USERAUTH_REQUEST message (internal).
/// </summary>
internal class UserAuthRequestMessage : UserAuthRequestBase
{
	private string userName;
	private string serviceName;
	private string methodName;
	private byte[] methodDependentBlock;

	public override void WritePayload(EncodingMemoryStream writer) {
		WriteByte(writer, (byte)PacketType.UserAuthRequest);
		WriteString(writer, this.userName);
		WriteString(writer, this.serviceName);
		WriteString(writer, this.methodName);
		// A null block, as in the none method, leaves the payload as the code and three strings
		// only.
		if (this.methodDependentBlock != null)
			WriteBytes(writer, this.methodDependentBlock, true);
	}

	/// <summary>
	/// This constructor is private so that CreateGssapiRequest can fill the fields through an
	/// object initializer.
	/// </summary>
	private UserAuthRequestMessage() {
	}

	public static UserAuthRequestMessage CreateGssapiRequest(string serviceName, string userName, string[] mechs) {
		var mech = new EncodingMemoryStream(TextEncodings.Ascii);
		// The mechanism block is a count followed by each OID's DER encoding as a length and raw
		// bytes; two mechanisms give a block that starts with 2.
		WriteUInt32(mech, (uint)mechs.Length);
		for (int i = 0; i < mechs.Length; i += 1) {
			var oid = new ObjectIdentifier(mechs[i]);
			var buf = oid.GetDerBytes();
			WriteUInt32(mech, (uint)buf.Length);
			WriteBytes(mech, buf, true);
		}

		var alg = new UserAuthRequestMessage
		{
			serviceName = serviceName,
			userName = userName,
			methodName = "gssapi-with-mic",
			methodDependentBlock = mech.ToArray(),
		};
		return alg;
	}

	public UserAuthRequestMessage(string serviceName, string userName) {
		this.serviceName = serviceName;
		this.userName = userName;
		// Chained constructors run this first, then overwrite methodName with their own method.
		methodName = "none";
	}

	public UserAuthRequestMessage(string serviceName, string userName, string password, Encoding encoding) : this(serviceName, userName) {
		this.methodName = "password";

		EncodingMemoryStream blockWriter = new EncodingMemoryStream(encoding);
		WriteBoolean(blockWriter, false);  // FALSE is here because this is not password change request
		WriteString(blockWriter, password);
		this.methodDependentBlock = blockWriter.ToArray();
	}

	public UserAuthRequestMessage(string serviceName, string userName, string oldPassword, string newPassword, Encoding encoding) : this(serviceName, userName) {
		this.methodName = "password";

		EncodingMemoryStream blockWriter = new EncodingMemoryStream(encoding);
		WriteBoolean(blockWriter, true);  // TRUE is here because this is password change request
		WriteString(blockWriter, oldPassword);
		WriteString(blockWriter, newPassword);
		this.methodDependentBlock = blockWriter.ToArray();
	}

	public UserAuthRequestMessage(string serviceName, string userName, string[] languageTags) : this(serviceName, userName) {
		this.methodName = "keyboard-interactive";

		EncodingMemoryStream blockWriter = new EncodingMemoryStream(TextEncodings.Ascii);
		WriteString(blockWriter, "");  // always ""
		WriteStringList(blockWriter, languageTags);
		this.methodDependentBlock = blockWriter.ToArray();
	}

	public UserAuthRequestMessage(string serviceName, string userName, byte[] publicKeyData, AgentIdentity privateKey, string publicKeyName, bool signRequest, bool useLegacySignFormat) : this(serviceName, userName) {
		this.methodName = "publickey";

		// write the first blob (without signature) first
		EncodingMemoryStream blockWriter = new EncodingMemoryStream(TextEncodings.Ascii);
		// With signRequest false, the block holds only the flag, the key name and the key blob;
		// with true, a signature is appended.
		WriteBoolean(blockWriter, signRequest);
		WriteString(blockWriter, publicKeyName);
		WriteBytes(blockWriter, privateKey.BlobWithFormat(publicKeyName), false);

		if (signRequest) {
			// The signed data is publicKeyData, then the message code, the user, service and
			// method names, and the block written so far, beginning with the TRUE flag.
			var signMessage = new EncodingMemoryStream(TextEncodings.Ascii);
			WriteBytes(signMessage, publicKeyData, false);
			WriteByte(signMessage, (byte)PacketType.UserAuthRequest);
			WriteString(signMessage, this.userName);
			WriteString(signMessage, this.serviceName);
			WriteString(signMessage, this.methodName);
			// Copies only the first Length bytes of blockWriter's buffer, which is the part
			// written so far.
			signMessage.Write(blockWriter.GetBuffer(), 0, (int)blockWriter.Length);

			// The signature covers exactly this data, so the block must not change before the
			// append below.
			byte[] signature = privateKey.Sign(signMessage.ToArray(), publicKeyName, useLegacySignFormat);

			// append the signature
			WriteBytes(blockWriter, signature, false);
		}

		this.methodDependentBlock = blockWriter.ToArray();
	}
}
