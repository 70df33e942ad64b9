/*
 * Identifies a handshake message by its HandshakeType2 and can carry the message itself; the
 * type-only constructor makes a kind-only reference whose Message is Optional.qfw.
 */
using System;
using System.Collections.Generic;

struct MessageRef : IEquatable<MessageRef>
{
    [SensitiveData]
    private Optional<HandshakeMessage3> message;

    [SensitiveData]
    private HandshakeType2 kind;

    public MessageRef(HandshakeMessage3 handshakeMessage)
    {
        message = (Optional<HandshakeMessage3>)handshakeMessage;
        kind = handshakeMessage.Header.axt;
    }

    public MessageRef(HandshakeType2 type)
    {
        message = Optional<HandshakeMessage3>.qfw;
        kind = type;
    }

    public HandshakeType2 Kind => kind;
    public Optional<HandshakeMessage3> Message => message;

    /// <summary>
    /// Equality and the hash use only kind, so two refs of the same type but with different
    /// messages compare equal.
    /// </summary>
    public bool Equals(MessageRef other) => EqualityComparer<HandshakeType2>.Default.Equals(kind, other.kind);

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (!(obj is MessageRef other)) return false;
        return Equals(other);
    }

    public override int GetHashCode() => EqualityComparer<HandshakeType2>.Default.GetHashCode(kind);
}
