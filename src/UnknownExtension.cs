using System;

/// <summary>
/// Implementation of <see cref="HandshakeExtension" />, which represents extension from unsupported (or yet not implemented) protocol.
/// </summary>
internal class UnknownExtension : HandshakeExtension {

    /// <summary>
    /// The extension type fills the {0} placeholder.
    /// </summary>
    private const string UnknownExtensionMessage = "Could not process unknown extension {0}.";

    /// <summary>
    /// Initializes a new instance of the <see cref="UnknownExtension" /> class for received extension.
    /// </summary>
    /// <param name="extensionType">Type of the extension.</param>
    /// <param name="data">Content of the message.</param>
    /// <param name="messageType">Type of message to where this extension belongs to</param>
    public UnknownExtension(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType, ByteSegment<byte> data, HandshakeType2 messageType) : base(extensionType, data, messageType) {
    }

    /// <summary>
    /// Writes extension data into specified stream; not possible for an unknown extension.
    /// </summary>
    /// <param name="writer"></param>
    protected override void WriteData(PacketWriter writer) => throw new NotImplementedException(StringFormatter.Format(UnknownExtensionMessage, ExtensionType));

    /// <summary>
    /// Calculates length of extension; not possible for an unknown extension.
    /// </summary>
    /// <returns></returns>
    protected override ushort ComputeDataLength() => throw new NotImplementedException(StringFormatter.Format(UnknownExtensionMessage, ExtensionType));
}
