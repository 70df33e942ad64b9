/*
 * Picks the serializer for a handshake message from a map keyed by HandshakeType2 and returns that
 * serializer's bytes. The constructor looks up ten wire message types once and caches them in
 * fields, so Serialize reaches those through a switch. Any other type falls back to a dictionary
 * lookup on each call. Null messages and pseudo messages are rejected before dispatch.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Směruje serializaci zpráv handshake na serializér podle typu zprávy.
/// </summary>
internal class HandshakeMessageRouter : MessageSerializer
{
    /// <summary>
    /// Mapa serializérů u jednotlivých <see cref="HandshakeType2"/>.
    /// </summary>
    private readonly Dictionary<HandshakeType2, MessageSerializer> _serializers;
    private readonly MessageSerializer _certificateRequestSerializer;
    private readonly MessageSerializer _certificateSerializer;
    private readonly MessageSerializer _certificateVerifySerializer;
    private readonly MessageSerializer _clientHelloSerializer;
    private readonly MessageSerializer _encryptedExtensionsSerializer;
    private readonly MessageSerializer _endOfEarlyDataSerializer;
    private readonly MessageSerializer _finishedSerializer;
    private readonly MessageSerializer _keyUpdateSerializer;
    private readonly MessageSerializer _newSessionTicketSerializer;
    private readonly MessageSerializer _serverHelloSerializer;

    /// <summary>
    /// Vytvoří novou instanci <see cref="HandshakeMessageRouter"/>.
    /// </summary>
    /// <param name="serializers">Mapa serializérů u <see cref="HandshakeType2"/>.</param>
    public HandshakeMessageRouter(Dictionary<HandshakeType2, MessageSerializer> serializers)
    {
        // The map is kept by reference, so the default branch sees entries added to it after
        // construction.
        _serializers = serializers;
        // Each indexer lookup throws KeyNotFoundException if the map lacks that type, so the map
        // must contain all ten types read here. A null map fails at this first lookup.
        _certificateRequestSerializer = _serializers[HandshakeType2.CertificateRequest];
        _certificateSerializer = _serializers[HandshakeType2.Certificate];
        _certificateVerifySerializer = _serializers[HandshakeType2.CertificateVerify];
        _clientHelloSerializer = _serializers[HandshakeType2.ClientHello];
        _encryptedExtensionsSerializer = _serializers[HandshakeType2.EncryptedExtensions];
        _endOfEarlyDataSerializer = _serializers[HandshakeType2.EndOfEarlyData];
        _finishedSerializer = _serializers[HandshakeType2.Finished];
        _keyUpdateSerializer = _serializers[HandshakeType2.KeyUpdate];
        _newSessionTicketSerializer = _serializers[HandshakeType2.NewSessionTicket];
        _serverHelloSerializer = _serializers[HandshakeType2.ServerHello];
    }

    public ByteSegment<byte> Serialize(HandshakeMessage3 message)
    {
        if (message == null)
            throw new ArgumentNullException(nameof(message));
        // Pseudo messages are refused with ArgumentException before any serializer is chosen.
        if (message.IsPseudoMessage)
            throw new ArgumentException("message");

        // Dispatch uses the type stored in the message's Header, not the value from
        // GetMessageType.
        switch (message.Header.MessageType)
        {
            case HandshakeType2.ClientHello:
                return _clientHelloSerializer.Serialize(message);
            case HandshakeType2.ServerHello:
                return _serverHelloSerializer.Serialize(message);
            case HandshakeType2.NewSessionTicket:
                return _newSessionTicketSerializer.Serialize(message);
            case HandshakeType2.EndOfEarlyData:
                return _endOfEarlyDataSerializer.Serialize(message);
            case HandshakeType2.EncryptedExtensions:
                return _encryptedExtensionsSerializer.Serialize(message);
            case HandshakeType2.Certificate:
                return _certificateSerializer.Serialize(message);
            case HandshakeType2.CertificateRequest:
                return _certificateRequestSerializer.Serialize(message);
            case HandshakeType2.CertificateVerify:
                return _certificateVerifySerializer.Serialize(message);
            case HandshakeType2.Finished:
                return _finishedSerializer.Serialize(message);
            case HandshakeType2.KeyUpdate:
                return _keyUpdateSerializer.Serialize(message);
            default:
                // Types outside the ten cached cases are looked up on each call. Such a type works
                // if it is registered in the map; if it is absent, KeyNotFoundException is thrown.
                return _serializers[message.Header.MessageType].Serialize(message);
        }
    }
}
