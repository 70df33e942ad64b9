using System;
using Rebex.Net.Tls13;

/// <summary>
/// Represents "supported_versions" TLS 1.3 extension, see
/// <a href="https://datatracker.ietf.org/doc/draft-ietf-tls-tls13/">draft-ietf-tls-tls13</a>.
/// </summary>
internal class SupportedVersionsExtension : HandshakeExtension, IEquatable<SupportedVersionsExtension> {

    /// <summary>
    /// Supported TLS versions.
    /// </summary>
    [SensitiveData]
    private OneOrMany<ProtocolVersion3> versions;

    /// <summary>
    /// Length of the extension data:
    /// 2 for a server selection, otherwise 1 + N * 2, where N = number of versions.
    /// </summary>
    private ushort dataLength;

    /// <summary>
    /// This value is set only by ComputeDataLength, and WriteData reads it afterwards, so the
    /// length must be computed before the data is written.
    /// </summary>
    private int versionsLength;

    /// <summary>
    /// Initializes a new instance of the <see cref="SupportedVersionsExtension" /> class.
    /// </summary>
    public SupportedVersionsExtension(OneOrMany<ProtocolVersion3> versions, HandshakeType2 messageType) : base(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions, messageType) {
        // An empty list is refused, because a ServerHello selection needs exactly one version and
        // a client list at least one.
        if (!versions.IsEmpty) {
            this.versions = versions;

        } else {
            throw new ArgumentNullException("versions");
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SupportedVersionsExtension" /> class from received data.
    /// </summary>
    public SupportedVersionsExtension(ByteSegment<byte> extensionData, HandshakeType2 messageType) : base(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions, extensionData, messageType) => ParseData();

    /// <summary>
    /// Gets supported versions.
    /// </summary>
    public OneOrMany<ProtocolVersion3> Versions { get => versions; }

    /// <summary>
    /// Returns selected version.
    /// </summary>
    public ProtocolVersion3 PreferredVersion { get => versions.SingleItem; }

    /// <summary>
    /// Gets value indicating if extension belongs to ClientHello.
    /// </summary>
    public bool IsRequest { get => Context == HandshakeType2.ClientHello; }

    /// <summary>
    /// Gets value indicating if extension belongs to ServerHello and holds a single selected version.
    /// </summary>
    public bool IsServerSelection {
    get {
        // A ServerHello holding more than one version does not count as a server selection, so it
        // is written in the client list layout.
        if (Context == HandshakeType2.ServerHello) return versions.IsSingle; else return false;
    }
    }

    /// <summary>
    /// Queries supported versions and retrieves indication if TLS 1.3 version is among them.
    /// </summary>
    public bool ContainsTls13() {
        if (versions.IsSingle) {
            return versions.SingleItem == ProtocolVersion3.Tls13;
        }
        // For a list, the versions are scanned one by one; the loop exits as soon as it finds
        // 0x0304.
        OneOrMany<ProtocolVersion3>.OneOrManyEnumerator enumerator = Versions.CreateEnumerator();
        try {
            while (enumerator.MoveNext()) {
                ProtocolVersion3 version = enumerator.Current;
                // 0x0304 is the wire value of TLS 1.3
                if ((ushort)version == 772)
                    return true;
            }
        } finally {
            // The enumerator is disposed even when the loop returns early from inside it.
            enumerator.Dispose();
        }
        return false;
    }

    /// <summary>
    /// Tests for equality, based on comparison of all relevant members.
    /// </summary>
    public bool Equals(SupportedVersionsExtension other) {
        if (other == null) {
            return false;
        }
        if (!Versions.Equals(other.Versions)) {
            return false;
        }
        // PreferredVersion reads SingleItem, so comparing two multi-version lists here depends on
        // what SingleItem returns for them.
        if (PreferredVersion != other.PreferredVersion) {
            return false;
        }
        if (IsRequest != other.IsRequest) {
            return false;
        }
        return IsServerSelection == other.IsServerSelection;
    }

    /// <inheritdoc />
    public override bool Equals(object obj) {
        if (obj == null) {
            return false;
        }
        if (obj is SupportedVersionsExtension other) {
            return Equals(other);
        }
        return false;
    }

    /// <inheritdoc />
    public override int GetHashCode() => ((Versions.GetHashCode() * 397 ^ (ushort)PreferredVersion) * 397 ^ IsRequest.GetHashCode()) * 397 ^ IsServerSelection.GetHashCode();


    /// <summary>
    /// [MANDATORY FORMAT]
    /// Calculates size of the content of extension.
    /// </summary>
    protected override ushort ComputeDataLength() {
        // This sets fields that WriteData reads, so it must run first. For example, three client
        // versions give versionsLength 6 and dataLength 7.
        if (IsServerSelection) {
            // TLS server supported versions extension
            dataLength = 2;
        } else {
            // TLS client supported versions extension
            versionsLength = Versions.Count * 2;
            // The version list length goes out as a single byte, so up to 127 versions fit; more
            // would wrap that byte, and this line does not check for it.
            dataLength = (ushort)(versionsLength + 1);
        }
        return dataLength;
    }

    /// <summary>
    /// [MANDATORY FORMAT]
    /// Write to specified stream this extension where content is determined by parent message type.
    /// A server selection holds only one version in contrast with the client's list.
    /// </summary>
    protected override void WriteData(PacketWriter writer) {
        // The server form is the 2-byte length followed by one version; the client form writes the
        // length, then falls through to the list.
        switch (IsServerSelection) {
            case false:
            {
                writer.WriteUInt16(dataLength);
                break;
            }
            default:
            {
                writer.WriteUInt16(dataLength);
                writer.WriteUInt16((ushort)PreferredVersion);
                return;
            }
        }
        // The cast to byte truncates, so it matches the list only while versionsLength is at most
        // 255.
        writer.WriteByte(((byte) versionsLength));
        OneOrMany<ProtocolVersion3>.OneOrManyEnumerator enumerator = versions.CreateEnumerator();
        try {
            while(enumerator.MoveNext()) {
                ProtocolVersion3 version = enumerator.Current;
                writer.WriteUInt16((ushort)version);
            }
        } finally {
            enumerator.Dispose();
        }
    }

    /// <summary>
    /// Does specific parsing of the "supported version" extension if extension is present in TLS ClientHello, or in Server message.
    /// For ServerHello, version can be only one as by design.
    /// For more info, see <a href="https://datatracker.ietf.org/doc/draft-ietf-tls-tls13/">draft-ietf-tls-tls13</a>.
    /// </summary>
    private void ParseData() {
        if (Context == HandshakeType2.ServerHello) {

            ParseServerVersion();

        } else {

            // TLS client supported versions extension

            ParseClientVersions();
        }
    }

    /// <summary>
    /// Does specific parsing of the "supported version" extension if extension is present in TLS ClientHello message.
    /// For more info, see <a href="https://datatracker.ietf.org/doc/draft-ietf-tls-tls13/">draft-ietf-tls-tls13</a>.
    /// </summary>
    private void ParseClientVersions() {
        IBinaryReader reader = BufferPool2.Shared.Rent(Data);
        try {
            // The outer length is read as a signed value, so a length of 0x8000 or more comes out
            // negative and fails the lower bound.
            short length = reader.ReadInt16();
            if (length < 2 || length > 254) {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
            byte listLength = reader.ReadByte();
            // Every version takes 2 bytes, so an odd byte count cannot split into whole versions.
            if (HasOddLength(listLength)) {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
            // A listLength of 0 gives count 0 and goes to ReadArray with no elements.
            int count = listLength / 2;
            // A single version is kept in its one-item form, and more use the cached delegate
            // instead of a new allocation each time.
            versions = count == 1 ? (OneOrMany<ProtocolVersion3>)ReadVersion(reader) : (OneOrMany<ProtocolVersion3>)ReaderExtensions.ReadArray<ProtocolVersion3>(reader, readVersion, count);
            // Leftover bytes mean the outer length and the list length disagree.
            if (((!ReaderExtensions.IsAtEnd(reader)) ? 0 : 1) == 0) {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
        } finally {
            if ((reader != null))
            {
                reader.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads a single protocol version.
    /// </summary>
    private static ProtocolVersion3 ReadVersion(IBinaryReader reader) => (ProtocolVersion3)reader.ReadUInt16();

    /// <summary>
    /// Returns true if the length of the version list is odd.
    /// </summary>
    private static bool HasOddLength(byte length) => length % 2 != 0;

    /// <summary>
    /// Does specific parsing of the "supported version" extension if extension is present in TLS Server message.
    /// For example, server host is selected TLS1.2 or TLS1.3 version.
    /// For more info, see <a href="https://datatracker.ietf.org/doc/draft-ietf-tls-tls13/">draft-ietf-tls-tls13</a>.
    /// </summary>
    private void ParseServerVersion() {
        IBinaryReader reader = BufferPool2.Shared.Rent(Data);
        try {
            short length = reader.ReadInt16();
            if (length < 2 || length > 254) {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
            // Only one version is read here, and the bytes after it are never checked to see
            // whether the data ends there.
            versions = (OneOrMany<ProtocolVersion3>) (ProtocolVersion3) reader.ReadUInt16();
        } finally {
            if ((reader != null))
            {
                reader.Dispose();
            }
        }
    }

    /// <summary>
    /// The delegate is built once and reused by every client-list parse.
    /// </summary>
    [SensitiveData]
    private static Func<IBinaryReader, ProtocolVersion3> readVersion = new Func<IBinaryReader, ProtocolVersion3>(ReadVersion);
}
