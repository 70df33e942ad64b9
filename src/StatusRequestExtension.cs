using System;
using System.IO;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;

/// <summary>
/// Represents "status_request" TLS extension as defined in
/// <a href="http://tools.ietf.org/html/rfc6066#section-8">RFC 6066 section 8</a>.
/// </summary>
internal class StatusRequestExtension : HandshakeExtension, IEquatable<StatusRequestExtension> {

    /// <summary>
    /// Gets OCSP response.
    /// </summary>
    public Optional<OcspResponse> OcspResponses { get; private set; }

    private const string InvalidStatusTypeMessage = "StatusRequestExtension - Invalid CertificateStatusType.";

    private const string InvalidResponseLengthMessage = "StatusRequestExtension - Invalid OcspResponse length (0 bytes).";

    private const string ResponseParseErrorMessage = "StatusRequestExtension - An exception occured while parsing OCSP response.";

    /// <summary>
    /// Creates the 'status_request' extension without OCSP response for the specified message type.
    /// </summary>
    /// <param name="messageType">
    /// Type of message being extended.
    /// </param>
    public StatusRequestExtension(HandshakeType2 messageType) : base(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest, messageType, 5) => OcspResponses = Optional<OcspResponse>.None;

    /// <summary>
    /// Creates the 'status_request' extension, based on specified message type and OCSP response.
    /// </summary>
    /// <param name="messageType">
    /// Type of message being extended.
    /// </param>
    /// <param name="response">
    /// OCSP response.
    /// </param>
    public StatusRequestExtension(HandshakeType2 messageType, OcspResponse response) : base(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest, messageType, 0) => OcspResponses = response;

    /// <summary>
    /// Creates the 'status_request' extension, based on specified message type and raw data.
    /// </summary>
    /// <param name="data">
    /// Raw data of the extension.
    /// </param>
    /// <param name="messageType">
    /// Type of message being extended.
    /// </param>
    public StatusRequestExtension(ByteSegment<byte> data, HandshakeType2 messageType) : base(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest, data, messageType) {
        // Only these three message types have a parse path below; anything else is a local misuse,
        // so it raises an internal_error alert rather than a decode error aimed at the peer.
        if (messageType != HandshakeType2.ClientHello && messageType != HandshakeType2.ServerHello && messageType != HandshakeType2.Certificate) throw new Tls13Exception(new Alert(AlertLevel2.Fatal, AlertDescription.InternalError));
        // The same extension type has three wire layouts, so the message type chosen here decides
        // which parser runs.
        switch (messageType) {
            case HandshakeType2.ClientHello:
                ParseForRequest();
                break;
            case HandshakeType2.ServerHello:
                ParseForServerHello();
                break;
            case HandshakeType2.Certificate:
                ParseForCertificateEntry();
                break;
        }

    }

    /// <summary>
    /// Gets the certificate status type written into the extension.
    /// </summary>
    public ExtensionCategory Category { get => ExtensionCategory.Ocsp; }

    /// <summary>
    /// Does specific parsing of the "status_request" extension if extension is present in TLS ClientHello.
    /// The responder ID list and the request extensions are skipped.
    /// For more info, see <a href="https://tools.ietf.org/html/rfc6066#section-8">RFC 6066 Section 8</a>.
    /// </summary>
    private void ParseForRequest() {
        IBinaryReader reader = BufferPool2.Shared.Rent(Data);
        try {
            // The declared length must cover at least the status type byte plus the two empty
            // vector lengths, which is 1 + 2 + 2 = 5 bytes.
            ushort length = reader.ReadUInt16();
            if (length < 5) {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
            // A status type of 1 is the only one accepted; any other value is a semantic error,
            // not a syntax error.
            if (reader.ReadByte() != 1) {
                throw new Tls13SemanticException(InvalidStatusTypeMessage);
            }
            ushort responderIdListLength = reader.ReadUInt16();
            // Responder IDs and request extensions are skipped unread, so their contents never get
            // validated or kept.
            reader.Skip(responderIdListLength);
            ushort requestExtensionsLength = reader.ReadUInt16();
            reader.Skip(requestExtensionsLength);
            // Trailing bytes after both vectors mean the declared lengths disagree with the data,
            // and that is rejected.
            if (!ReaderExtensions.IsAtEnd(reader)) {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
        } finally {
            // The reader is rented from a shared pool, so it has to be disposed on every path,
            // including when the parse throws.
            if ((reader != null))
            {
                reader.Dispose();
            }
        }
    }

    /// <summary>
    /// [MANDATORY FORMAT]
    /// Returns the size of the extension data.
    /// </summary>
    protected override ushort ComputeDataLength() => 5;

    /// <summary>
    /// Writes the 'status_request' extension into the supplied stream.
    /// </summary>
    protected override void WriteData(PacketWriter writer) {
        // The outer length 5 followed by type, then two zero-length vectors, always gives a
        // request with no responder IDs and no extensions, whatever was parsed.
        writer.WriteUInt16(5);
        // Category is ExtensionCategory.Ocsp, so the byte written is the numeric value of that
        // enum member.
        writer.WriteByte((byte)Category);
        writer.WriteUInt16(0);
        writer.WriteUInt16(0);
    }

    /// <summary>
    /// Does specific parsing of the "status_request" extension if extension is present in TLS ServerHello message.
    /// The extension data must be empty.
    /// For more info, see <a href="https://tools.ietf.org/html/rfc6066#section-8">RFC 6066 Section 8</a>.
    /// </summary>
    private void ParseForServerHello() {
        IBinaryReader reader = BufferPool2.Shared.Rent(Data);
        try {
            // In ServerHello the extension body must be empty, so only a zero length passes.
            if (reader.ReadUInt16() != 0) {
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
    /// Does specific parsing of the "status_request" extension if extension is present in TLS Certificate message,
    /// which carries the OCSP response.
    /// For more info, see <a href="https://tools.ietf.org/html/rfc8446#section-4.4.2.1">RFC 8446 Section 4.4.2.1</a>.
    /// </summary>
    private void ParseForCertificateEntry() {
        UInt24 responseLength = default(UInt24);
        ByteSegment<byte> responseBytes = default(ByteSegment<byte>);
        IBinaryReader reader = BufferPool2.Shared.Rent(Data);
        try {
            ushort length = reader.ReadUInt16();
            // Four bytes is the smallest body, one status type byte plus a three-byte response
            // length.
            if (length < 4) {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
            if ((reader.ReadByte() != 1)) {
                throw new Tls13SemanticException(InvalidStatusTypeMessage);
            } else {
                // The response length is a 24-bit value, read through ReadHeader.
                responseLength = ReaderExtensions.ReadHeader(reader);
                // An empty OCSP response is refused before loading, so Load is never handed zero
                // bytes.
                if (((int)responseLength == 0 ? 0 : 1) == 0) {
                    throw new Tls13SemanticException(InvalidResponseLengthMessage);
                } else {
                    responseBytes = reader.ReadBytes((int)responseLength);
                try {
                    // The bytes are copied into a new array before loading, so the parsed response
                    // does not depend on the pooled buffer.
                    OcspResponses = OcspResponse.Load(new MemoryStream(responseBytes.ToArray()), null);
                } catch (Exception exception) {
                    // Any load failure becomes a fatal bad_certificate_status_response alert, with
                    // the original exception kept as the inner one.
                    throw new Tls13Exception(ResponseParseErrorMessage, exception, new Alert(AlertLevel2.Fatal, AlertDescription.BadCertificateStatusResponse));
                }
                // Bytes left after the response mean the lengths do not match, and that is
                // rejected.
                if (((!ReaderExtensions.IsAtEnd(reader) ? 0 : 1) == 0)) {
                    throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
                }
                }
            }
        } finally {
            if ((reader != null))
            {
                reader.Dispose();
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether the extension is included; it is included only in ClientHello.
    /// </summary>
    public override bool IsIncluded {
        get {
            int num;
            // The base decision comes first; when it returns false, the message type is never
            // checked.
            if ((base.IsIncluded)) num = 0; else num = 1;
            switch (num) {
                case 0:
                    // Even when the base includes it, the extension is written only in
                    // ClientHello, so ServerHello and Certificate instances parsed here are never
                    // re-emitted.
                    return Context == HandshakeType2.ClientHello;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether OCSP response is present.
    /// </summary>
    public bool HasOcspResponse { get => OcspResponses.HasValue; }

    /// <summary>
    /// Returns shared instance of the extension without OCSP response, used only for signalling.
    /// </summary>
    public static StatusRequestExtension Empty { get => emptyInstance; }

    /// <summary>
    /// This shared ClientHello instance has no OCSP response, so callers should treat it as
    /// read-only.
    /// </summary>
    private static readonly StatusRequestExtension emptyInstance = new StatusRequestExtension(HandshakeType2.ClientHello);

    /// <summary>
    /// Tests for equality, based on comparison of all relevant members.
    /// </summary>
    public bool Equals(StatusRequestExtension other) {
        if (other == null) {
            return false;
        }
        if (ReferenceEquals(this, other)) {
            return true;
        }
        if (!base.Equals(other)) {
            return false;
        }
        // The OCSP responses are compared by value, so two distinct instances with equal responses
        // count as equal.
        return OcspResponses.ValueEquals(other.OcspResponses);
    }

    /// <inheritdoc />
    public override bool Equals(object obj) {
        if (obj == null) {
            return false;
        }
        if (ReferenceEquals(this, obj)) {
            return true;
        }
        // The exact runtime types must match, so a subclass instance never equals a base instance.
        if (obj.GetType() != GetType()) {
            return false;
        }
        return Equals((StatusRequestExtension)obj);
    }

    /// <inheritdoc />
    public override int GetHashCode() => base.GetHashCode() * 397 ^ OcspResponses.GetHashCode();

    /// <inheritdoc />
    public override string ToString() => StringFormatter.Format("{0}, ParentMessageType: {1}, HasOcspResponse: {2}", base.ToString(), Context, HasOcspResponse);
}
