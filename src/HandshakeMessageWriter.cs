/*
 * Turns parsed TLS 1.3 handshake messages and their extensions into an indented text dump by
 * writing into a CodeWriter that the caller passes in. Each message method opens an element named
 * after the message, writes its fields as labelled lines, and then hands each extension to
 * SerializeExtension. SerializeExtension picks a typed writer by extension type and otherwise
 * writes the raw extension bytes. On the normal path each method closes every element it opened
 * before returning, so nested calls finish inside their parent's element. Each method returns
 * whatever its final close call returns, so calls can be chained.
 */
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using System;
using System.Linq;

/// <summary>
/// Extension methods writing TLS handshake messages and their extensions into a readable, indented dump.
/// </summary>
internal static class HandshakeMessageWriter
{
    /// <summary>
    /// Writes the client's hello. Numeric codes are cast to enums only so TlsHelpers can name them:
    /// each ushort cipher suite becomes a StandardCipherSuite and each compression byte a
    /// CompressionMethod2. The cast does not check the value, so how an undefined code is shown is
    /// up to the naming helper.
    /// </summary>
    public static CodeWriter SerializeClientHello(this ClientHelloMessage2 msg, CodeWriter writer)
    {
        writer.OpenElement(msg.GetName());
        {
            writer.AppendFieldLine("legacy_version", TlsHelpers.GetTlsVersionName(msg.LegacyVersion));
            writer.AppendBytesLine("random", msg.Random, CodeWriter.BinaryFormat.Summary);
            writer.AppendBytesLine("legacy_session_id", msg.SessionId, CodeWriter.BinaryFormat.Summary);
            writer.AppendListWith<ushort>("cipher_suites", msg.CipherSuite, x => TlsHelpers.ToShortString((StandardCipherSuite)x));
            writer.AppendListWith<byte>("legacy_compression_methods", msg.LegacyCompressionMethods, x => TlsHelpers.GetCompressionMethodName((CompressionMethod2)x));
            // Each extension is written inside the "extensions" block through SerializeExtension,
            // so a bad extension is contained there and does not abort the rest of the message.
            writer.AppendBlock<HandshakeExtension>("extensions", msg.Extensions, x => x.SerializeExtension(writer));
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// Mirrors SerializeClientHello, but the server carries a single cipher suite and a single
    /// compression method, so both are written as plain fields rather than lists.
    /// </summary>
    public static CodeWriter SerializeServerHello(this ServerHelloMessage2 msg, CodeWriter writer)
    {
        writer.OpenElement(msg.GetName());
        {
            writer.AppendFieldLine("legacy_version", TlsHelpers.GetTlsVersionName(msg.Version));
            writer.AppendBytesLine("random", msg.Random, CodeWriter.BinaryFormat.Summary);
            writer.AppendBytesLine("legacy_session_id_echo", msg.SessionId, CodeWriter.BinaryFormat.Summary);
            writer.AppendFieldLine("cipher_suite", TlsHelpers.ToShortString((StandardCipherSuite)msg.CipherSuite));
            writer.AppendFieldLine("legacy_compression_method", TlsHelpers.GetCompressionMethodName((CompressionMethod2)msg.CompressionMethod));
            writer.AppendBlock<HandshakeExtension>("extensions", msg.Extensions, x => x.SerializeExtension(writer));
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// Writes the message header and then one nested CertificateEntry element per entry in
    /// certificate_list.
    /// </summary>
    public static CodeWriter SerializeCertificate(this CertificateMessage2 msg, CodeWriter writer)
    {
        writer.OpenElement(msg.GetName());
        {
            writer.AppendBytesLine("certificate_request_context", msg.CertificateData, CodeWriter.BinaryFormat.Summary);
            writer.AppendBlock<CertificateEntry>("certificate_list", msg.CertificateEntries, x => x.SerializeCertificateEntry(writer));
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// Writes one certificate entry. Both byte fields are written whatever certificate_type says,
    /// in summary form. The entry's own extensions go through the same dispatch as message
    /// extensions.
    /// </summary>
    public static CodeWriter SerializeCertificateEntry(this CertificateEntry entry, CodeWriter writer)
    {
        writer.OpenElement("CertificateEntry");
        {
            writer.AppendFieldLine("certificate_type", TlsHelpers.GetCertificateTypeName(entry.Type));
            writer.AppendBytesLine("ASN1_subjectPublicKeyInfo", entry.SubjectPublicKeyInfo, CodeWriter.BinaryFormat.Summary);
            writer.AppendBytesLine("cert_data", entry.CertificateData, CodeWriter.BinaryFormat.Summary);
            writer.AppendBlock<HandshakeExtension>("extensions", entry.Extensions, x => x.SerializeExtension(writer));
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// Holds nothing but extensions, so the output is the message element wrapping the extensions
    /// block.
    /// </summary>
    public static CodeWriter SerializeEncryptedExtensions(this EncryptedExtensionsMessage msg, CodeWriter writer)
    {
        writer.OpenElement(msg.GetName());
        {
            writer.AppendBlock<HandshakeExtension>("extensions", msg.Extensions, x => x.SerializeExtension(writer));
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// Writes the request context bytes and then the extensions that describe what the server asks
    /// of the client's certificate.
    /// </summary>
    public static CodeWriter SerializeCertificateRequest(this CertificateRequestMessage2 msg, CodeWriter writer)
    {
        writer.OpenElement(msg.GetName());
        {
            writer.AppendBytesLine("certificate_request_context", msg.RequestContext, CodeWriter.BinaryFormat.Summary);
            writer.AppendBlock<HandshakeExtension>("extensions", msg.Extensions, x => x.SerializeExtension(writer));
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// Writes the signature scheme by name through TlsHelpers and the signature bytes in summary
    /// form.
    /// </summary>
    public static CodeWriter SerializeCertificateVerify(this CertificateVerifyMessage2 msg, CodeWriter writer)
    {
        writer.OpenElement(msg.GetName());
        {
            writer.AppendFieldLine("algorithm", TlsHelpers.GetSignatureSchemeName(msg.Algorithm));
            writer.AppendBytesLine("signature", msg.Signature, CodeWriter.BinaryFormat.Summary);
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// Writes only the verify_data bytes in summary form.
    /// </summary>
    public static CodeWriter SerializeFinished(this FinishedMessage2 msg, CodeWriter writer)
    {
        writer.OpenElement(msg.GetName());
        {
            writer.AppendBytesLine("verify_data", msg.VerifyData, CodeWriter.BinaryFormat.Summary);
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// Writes the request_update value by name through TlsHelpers.
    /// </summary>
    public static CodeWriter SerializeKeyUpdate(this KeyUpdateMessage msg, CodeWriter writer)
    {
        writer.OpenElement(msg.GetName());
        {
            writer.AppendFieldLine("request_update", TlsHelpers.GetKeyUpdateRequestName(msg.UpdateRequest));
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// ticket_lifetime and ticket_age_add are written as raw numbers with no conversion; the nonce
    /// and ticket are byte summaries.
    /// </summary>
    public static CodeWriter SerializeNewSessionTicket(this SessionTicketMessage msg, CodeWriter writer)
    {
        writer.OpenElement(msg.GetName());
        {
            writer.AppendFieldLine("ticket_lifetime", msg.TicketLifetime);
            writer.AppendFieldLine("ticket_age_add", msg.TicketAgeAdd);
            writer.AppendBytesLine("ticket_nonce", msg.Nonce, CodeWriter.BinaryFormat.Summary);
            writer.AppendBytesLine("ticket", msg.Ticket, CodeWriter.BinaryFormat.Summary);
            writer.AppendBlock<HandshakeExtension>("extensions", msg.Extensions, x => x.SerializeExtension(writer));
        }
        return writer.CloseElement();
    }
    /// <summary>
    /// Dispatches on ExtensionType to a typed writer and returns its result directly. An unhandled
    /// type, or a key_share of an unrecognised class, drops through to the raw dump at the end. If
    /// AsType or a typed writer throws, the exception text and a failure label are written, and
    /// then the same raw dump follows. A partial typed element may already have been written at
    /// that point.
    /// </summary>
    public static CodeWriter SerializeExtension(this HandshakeExtension ext, CodeWriter writer)
    {
        try
        {
            var type = ext.ExtensionType;
            switch (type) {
                case ExtensionType.SupportedGroups:
                    return ext.AsType<SupportedGroups2>().SerializeSupportedGroups(writer);
                case ExtensionType.SignatureAlgorithms:
                    return ext.AsType<SignatureAlgorithmsExtension>().SerializeSignatureAlgorithms(writer);
                case ExtensionType.PreSharedKey:
                    return ext.AsType<PreSharedKeyExtension>().SerializePreSharedKey(writer);
                case ExtensionType.PskKeyExchangeModes:
                    return ext.AsType<PskKeyExchangeModesExtension>().SerializePskKeyExchangeModes(writer);
                case ExtensionType.SupportedVersions:
                    return ext.AsType<SupportedVersionsExtension>().SerializeSupportedVersions(writer);
                case ExtensionType.ApplicationLayerProtocolNegotiation:
                    return ext.AsType<AlpnExtension>().SerializeApplicationLayerProtocolNegotiation(writer);
                // The key_share type code appears in ClientHello, ServerHello and
                // HelloRetryRequest with different bodies, so the concrete class picks the writer.
                // The first matching pattern wins. If none match, break leaves the switch and the
                // raw dump below is used.
                case ExtensionType.KeyShare: {
                    switch (ext) {
                        case KeyShareExtension _:
                            return ext.AsType<KeyShareExtension>().SerializeKeyShareClientHello(writer);
                        case ServerKeyShare _:
                            return ext.AsType<ServerKeyShare>().SerializeKeyShareServerHello(writer);
                        case HelloRetryKeyShare _:
                            return ext.AsType<HelloRetryKeyShare>().SerializeKeyShareHelloRetryRequest(writer);
                    }
                    break;
                }

                case ExtensionType.ServerName:
                    return ext.AsType<ServerNameListExtension>().SerializeServerName(writer);
            }
        }
        catch (Exception ex)
        {
            // The exception text comes first, followed by a new line and then the indented label.
            // The raw tag below completes the label's line.
            writer.AppendValue(ex.ToString());
            writer.AppendNewLine();
            writer.AppendIndentedValue("Failed to parse extension: ");
        }
        // The fallback shared by unknown types, unmatched key_share classes and failed parses. It
        // writes the extension's name and its data bytes from a copy of the extension.
        writer.OpenTag(TlsHelpers.GetExtensionTypeName(ext.ExtensionType));
        writer.AppendBytesMode("data", ext.Copy().Data, CodeWriter.BinaryFormat.Summary, false);
        return writer.CloseOpenTag();
    }

    /// <summary>
    /// Writes one nested client_share element per offered key share. With no entries, only the
    /// empty key_share element is written.
    /// </summary>
    public static CodeWriter SerializeKeyShareClientHello(this KeyShareExtension ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare));

        // The enumerator is driven by hand and disposed in finally, as foreach would do. Disposal
        // runs even if a write throws, and the exception then reaches SerializeExtension's catch.
        var enumerator = ext.Entries.CreateEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                var entry = enumerator.Current;
                // The indent before each nested OpenElement lines the child up under its parent,
                // as the other nested elements in this class also do.
                writer.AppendIndent();
                writer.OpenElement("client_share");
                {
                    writer.AppendFieldLine("group", TlsHelpers.GetNamedGroupName(entry.Group));
                    writer.AppendBytesLine("key_exchange", entry.KeyExchange, CodeWriter.BinaryFormat.Summary);
                }
                writer.CloseElement();
            }
        }
        finally
        {
            enumerator.Dispose();
        }
        return writer.CloseElement();
    }

    /// <summary>
    /// A HelloRetryRequest key_share carries no key bytes, only the group the server wants the
    /// client to retry with.
    /// </summary>
    public static CodeWriter SerializeKeyShareHelloRetryRequest(this HelloRetryKeyShare ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare));

        {
            writer.AppendFieldLine("group", TlsHelpers.GetNamedGroupName(ext.SelectedGroup));
        }
        return writer.CloseElement();
    }

    /// <summary>
    /// The server answers with exactly one share, so a single server_share child is written rather
    /// than a loop.
    /// </summary>
    public static CodeWriter SerializeKeyShareServerHello(this ServerKeyShare ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare));

        {
            var entry = ext.ServerShare;
            writer.AppendIndent();
            writer.OpenElement("server_share");
            {
                writer.AppendFieldLine("group", TlsHelpers.GetNamedGroupName(entry.Group));
                writer.AppendBytesLine("key_exchange", entry.KeyExchange, CodeWriter.BinaryFormat.Summary);
            }
            writer.CloseElement();
        }
        return writer.CloseElement();
    }

    /// <summary>
    /// Each NamedGroup2 is named by TlsHelpers.GetNamedGroupName, passed as a method group.
    /// </summary>
    public static CodeWriter SerializeSupportedGroups(this SupportedGroups2 ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups));

        writer.AppendListWith<NamedGroup2>("named_groups", ext.Groups, TlsHelpers.GetNamedGroupName);
        return writer.CloseElement();
    }

    /// <summary>
    /// Lists the signature schemes by name with the same helper that CertificateVerify uses for its
    /// algorithm field.
    /// </summary>
    public static CodeWriter SerializeSignatureAlgorithms(this SignatureAlgorithmsExtension ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms));

        writer.AppendListWith<SignatureScheme3>("signature_algorithms", ext.SupportedSignatureAlgorithms, TlsHelpers.GetSignatureSchemeName);
        return writer.CloseElement();
    }


    /// <summary>
    /// One extension class covers both the client's version list and the server's single choice.
    /// Both fields are always written, with null standing in for the form that is absent, so every
    /// dump has the same two lines.
    /// </summary>
    public static CodeWriter SerializeSupportedVersions(this SupportedVersionsExtension ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions));

        if (ext.IsRequest)
        {
            writer.AppendListWith<ProtocolVersion3>("versions", ext.Versions, TlsHelpers.GetTlsVersionName);
        }
        else
        {
            writer.AppendFieldLine("versions", null);
        }

        // Checked apart from IsRequest: if both flags are true both fields get values, and if
        // neither is, both are null.
        if (ext.IsServerSelection)
        {
            writer.AppendFieldLine("selected_version", TlsHelpers.GetTlsVersionName(ext.PreferredVersion));
        }
        else
        {
            writer.AppendFieldLine("selected_version", null);
        }
        return writer.CloseElement();
    }

    /// <summary>
    /// Unlike SupportedVersions, absent parts are left out entirely instead of written as null. If
    /// neither flag is set, the element is empty.
    /// </summary>
    public static CodeWriter SerializeApplicationLayerProtocolNegotiation(this AlpnExtension ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation));

        if (ext.IsClientSide) writer.AppendList<string>("ProtocolNames", ext.ProtocolNames);

        if (ext.IsSelected)
        {
            writer.AppendFieldLine("SelectedProtocol", ext.SelectedProtocol);
        }
        return writer.CloseElement();
    }

    /// <summary>
    /// The modes are written by AppendList with no naming helper, so each PskKeyExchangeMode
    /// appears however the writer formats an enum value.
    /// </summary>
    public static CodeWriter SerializePskKeyExchangeModes(this PskKeyExchangeModesExtension ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PskKeyExchangeModes));

        writer.AppendList<PskKeyExchangeMode>("ke_modes", ext.KeyExchangeModes);
        return writer.CloseElement();
    }

    /// <summary>
    /// The server form carries only the index of the chosen identity. The client form is summarised
    /// by counts, so identities and binder bytes never appear in the dump. Each flag is tested on
    /// its own, so one or both parts may be written.
    /// </summary>
    public static CodeWriter SerializePreSharedKey(this PreSharedKeyExtension ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey));

        if (ext.IsServerForm) writer.AppendFieldLine("selected_identity", ext.SelectedIdentity);

        if (ext.IsClientForm)
        {
            writer.AppendIndent();
            writer.OpenElement("OfferedPsks");
            {
                // For example, three offered identities produce the value PskIdentity[3].
                writer.AppendFieldLine("identities", StringFormatter.xhg("PskIdentity[{0}]", ext.OfferedPsks.Identities.Count));
                writer.AppendFieldLine("binders", StringFormatter.xhg("PskBinderEntry[{0}]", ext.OfferedPsks.Binders.Count));
            }
            writer.CloseElement();
        }

        return writer.CloseElement();
    }

    /// <summary>
    /// The server names are written by AppendList, so each ServerName2 appears however the writer
    /// formats it.
    /// </summary>
    public static CodeWriter SerializeServerName(this ServerNameListExtension ext, CodeWriter writer)
    {
        writer.OpenElement(TlsHelpers.GetExtensionTypeName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName));

        writer.AppendList<ServerName2>("host_names", ext.ServerNames);
        return writer.CloseElement();
    }

}
