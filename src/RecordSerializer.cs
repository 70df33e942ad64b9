/*
 * Splits outgoing plaintext into TLS records of at most 16384 bytes and writes them into one
 * pooled buffer, encrypting each one when a key is given. SerializeRecord drives a loop: each pass
 * takes the next chunk (PackingOfIncomingParameters), picks a padding length
 * (TlsMessageHelperChunk), writes the record in clear or encrypted form
 * (GenerateRecordPayloadTlsMessage) and slices off what was consumed (FetchTlsMessageFrame). The
 * write record counter is shared with the caller and moves forward once per written record. Its
 * value also feeds each record's nonce, so it must stay in step with the peer's read counter.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using Rebex.Net.Tls13.CryptoServices.Utils;

/// <summary>
/// Serializer for TLS Records.
/// </summary>
/// <remarks>
/// Based on  <see href="https://datatracker.ietf.org/doc/html/rfc8446/#section-5.1">RFC 8446 - 5.1. Record Layer</see>
/// </remarks>
internal class RecordSerializer : RecordSerializerBase, IDisposable
{
    #region Static members

    /// <summary>
    /// Method groups are held in static delegate fields so that each Serialize call reuses them
    /// instead of allocating a new delegate.
    /// </summary>
    private static readonly
        Func<ByteSegment<byte>, ContentType, ProtocolVersion3,
            Tls13Result<Record>>
        createRecord = PackingOfIncomingParameters;

    private static readonly Func<Record, RandomBase, Tls13Result<RecordSlice>> addPadding = TlsMessageHelperChunk;

    private static readonly Func<RecordSlice, Optional<AeadEncryptor3>, IRecordCounterSplit, PacketWriter, Tls13Result<RecordSlice>>
        writeRecord = GenerateRecordPayloadTlsMessage;

    private static readonly Func<RecordSlice, ByteSegment<byte>, Tls13Result<ByteSegment<byte>>> sliceRemaining =
        FetchTlsMessageFrame;

    /// <summary>
    /// Owned by this serializer: Dispose disposes it.
    /// </summary>
    private readonly RandomBase randomGenerator;

    #endregion


    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="randomBytesGenerator">Random bytes generator.</param>
    public RecordSerializer(RandomBase randomBytesGenerator)
    {
        // Any exception inside Serialize is turned into an InternalError result, so this null
        // check is the only place the type throws on bad input.
        if ((randomBytesGenerator == null ? 0 : 1) == 0) throw new ArgumentNullException(nameof(randomBytesGenerator));

        randomGenerator = randomBytesGenerator;
    }

    #region Serialize

    /// <summary>
    /// Serializes pay-load into records with the TLS 1.2 legacy record version.
    /// </summary>
    /// <returns></returns>
    public Tls13Result<SerializedRecord> Serialize(ByteSegment<byte> plainTextData, ContentType contentType, Optional<AeadEncryptor3> cipherKey, IRecordCounterSplit recordCounter)
        => Serialize(plainTextData, contentType, ProtocolVersion3.Tls12, cipherKey, recordCounter);

    /// <summary>
    /// Serializes pay-load into records, encrypted when a key is given.
    /// </summary>
    /// <returns></returns>
    public Tls13Result<SerializedRecord> Serialize(ByteSegment<byte> plainTextData, ContentType contentType,
        ProtocolVersion3 tlsVersion, Optional<AeadEncryptor3> cipherKey, IRecordCounterSplit recordCounter)
    {
        try
        {
            // Exceptions, including overflow from the checked buffer size computation, become a
            // Tls13Error rather than escaping to the caller.
            return SerializeRecord(plainTextData, contentType, cipherKey, recordCounter, tlsVersion);
        }
        catch (Exception e)
        {
            return Tls13Error.InternalError(e);
        }
    }

    /// <summary>
    /// Splits pay-load into records and writes them, encrypted when a key is given.
    /// </summary>
    /// <param name="plainTextData">Data to encrypt.</param>
    /// <param name="contentType">Record content type.</param>
    /// <param name="cipherKey">Encryption key</param>
    /// <param name="recordCounter">Write record counter</param>
    /// <param name="tlsVersion">TLS Version</param>
    /// <returns>Serialized records with the number of written records</returns>
    protected virtual Tls13Result<SerializedRecord> SerializeRecord(ByteSegment<byte> plainTextData, ContentType contentType,
        Optional<AeadEncryptor3> cipherKey, IRecordCounterSplit recordCounter, ProtocolVersion3 tlsVersion)
    {
        byte[] resultBuffer = default;
        PacketWriter tlsMessageFrame = default;

        // This is an upper bound, not an exact count. For example, 40000 bytes gives 40000 >> 14 =
        // 2, plus 1, so 3 records. Exactly 16384 bytes gives 2, although the loop writes only one.
        var recordCount = (plainTextData.Count >> 14) + 1;

        // each record: header (5 bytes) and at most 256 bytes of tag and padding
        var ceilingBufferSize = checked(
            (plainTextData.Count == 0 ? 4096 : plainTextData.Count) +
            (recordCount << 8) +
            recordCount * 5);

        // The rented array may be larger than requested. CreateCipherText still raises the
        // writer's MinimumCapacity if a record would not fit.
        resultBuffer = ArrayPool<byte>.Shared.Rent(ceilingBufferSize);

        tlsMessageFrame = BufferPool2.SharedPool.Rent(resultBuffer);

        using (tlsMessageFrame)
        {
            // The value carried between passes is the plaintext not yet written. It starts as the
            // whole input.
            var serializationResult = OutcomeExtensions.CastValue<ByteSegment<byte>>(plainTextData);

            // Kept so that the number of records written can be reported as the difference after
            // the loop.
            var initialRecordCounter = recordCounter.Value;

            // A do-while is used so that empty input still yields one record, which for
            // application data is padded randomly.
            do
            {
                serializationResult =
                    OutcomeExtensions.BindWithArg<RecordSlice, ByteSegment<byte>, ByteSegment<byte>>(
                        OutcomeExtensions.BindWithThreeArgs<RecordSlice, Optional<AeadEncryptor3>, IRecordCounterSplit, PacketWriter, RecordSlice>(
                            OutcomeExtensions.BindWithArg<Record, RandomBase, RecordSlice>(
                                createRecord(serializationResult.Value, contentType, tlsVersion),
                                addPadding,
                                randomGenerator),
                            writeRecord,
                            cipherKey,
                            recordCounter,
                            tlsMessageFrame),
                        sliceRemaining,
                        serializationResult.Value);

                // The counter advances after every successful record, encrypted or not. The next
                // record's nonce is then derived from the next value.
                if (serializationResult.HasValue)
                {
                    recordCounter.Increment();
                }

                // On the first failed step the loop stops and the error is returned. Records
                // already written stay in the buffer, and the counter has already moved past them.
                if (!serializationResult.HasValue) break;
            } while (!serializationResult.Value.IsEmpty);

            // For example, a counter that goes from 7 to 10 reports 3 written records.
            return serializationResult.HasValue
                ? GenerateRecordTlsMessage(
                    recordCounter, tlsMessageFrame,
                    ceilingBufferSize,
                    resultBuffer,
                    initialRecordCounter)
                : new Tls13Result<SerializedRecord>(
                    serializationResult.Error);
        }
    }
    #endregion

    #region Protected functions

    /// <summary>
    /// Returns the data remaining after <see cref="RecordSlice.Record"/>
    /// </summary>
    /// <param name="input"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    [MethodImpl(
        MethodImplOptions
            .AggressiveInlining)]
    private static Tls13Result<ByteSegment<byte>>
        FetchTlsMessageFrame(RecordSlice input,
            ByteSegment<byte>
                data)
        => data
            .Slice(
                input.Record
                    .Length);

    /// <summary>
    /// For explanation, see <see href="https://datatracker.ietf.org/doc/html/rfc8446/#section-5.2">5.2. Record Payload Protection.</see> 
    /// </summary>
    [MethodImpl(
        MethodImplOptions
            .AggressiveInlining)]
    private static void WriteRecordHeader(
        PacketWriter bufferFrame,
        ContentType sampleContentType,
        ProtocolVersion3
            sampleProtocolLegacyVersion)
    {
        // Only the type and legacy version are written here. Callers append the two-byte length
        // themselves, because plaintext and ciphertext records compute it differently.
        bufferFrame
            .WriteByte((byte) sampleContentType);

        bufferFrame
            .WriteUInt16((ushort)sampleProtocolLegacyVersion);
    }
        
    /// <summary>
    /// Packs written records with the number of written records.
    /// </summary>
    [MethodImpl(
        MethodImplOptions
            .AggressiveInlining)]
    private static SerializedRecord
        GenerateRecordTlsMessage(
            IRecordCounterSplit recordCounter,
            PacketWriter
                cipherTextWithFrameData,
            int headerConstSize,
            byte[] cipherTextWithFrame,
            ulong oldProperties)
    {
        // The segment holds every record written through this writer during the current call.
        var resultData = cipherTextWithFrameData.ToSegment();

        var value = recordCounter.Value -
                    oldProperties;

        return new SerializedRecord(resultData,
            value);
    }

    /// <summary>
    /// Writes one record, encrypted when a key is given.
    /// </summary>
    [MethodImpl(
        MethodImplOptions
            .AggressiveInlining)]
    private static Tls13Result<RecordSlice>
        GenerateRecordPayloadTlsMessage(
            RecordSlice
                recordPayloadTlsMessage,
            Optional<AeadEncryptor3> recordCipherKey,
            IRecordCounterSplit
                recordCounter,
            PacketWriter bigEndianWriter
        )
    {
        // Without a key, only the record header and the payload are written. The padding length
        // chosen earlier does not affect the output.
        if (recordCipherKey.HasValue)
        {
            // encrypted Message is being sent

            CreateCipherText(recordPayloadTlsMessage,
                recordCipherKey.GetValue(),
                recordCounter,
                bigEndianWriter);
        }
        else
        {
            // when we send "clear text"

            HandshakePayload(recordPayloadTlsMessage.Record,
                bigEndianWriter);
        }

        // The input is passed through unchanged so that FetchTlsMessageFrame can slice by the
        // record's length.
        return recordPayloadTlsMessage;
    }

    /// <summary>
    /// Serializes header and payload.
    /// </summary>
    [MethodImpl(
        MethodImplOptions.AggressiveInlining)]
    private static void HandshakePayload(
        Record
            unencryptedTlsMessage,
        PacketWriter bufferFrame)
    {
        
        // The plaintext record keeps the caller's content type and legacy version in its outer
        // header.
        WriteRecordHeader(bufferFrame, unencryptedTlsMessage.ContentType,
            unencryptedTlsMessage.LegacyVersion);
        
        bufferFrame.WriteUInt16
            (unencryptedTlsMessage.Length);

        SegmentExtensions2.WriteSegment(bufferFrame,
            unencryptedTlsMessage.Payload);
    }

    /// <summary>
    /// Generates cipher text, <see href="https://datatracker.ietf.org/doc/html/rfc8446/#section-5.2">5.2. Record Payload Protection.</see> 
    /// </summary>
    [MethodImpl(
        MethodImplOptions.AggressiveInlining)]
    private static void CreateCipherText(
        RecordSlice
            recordPayloadTlsMessage,
        AeadEncryptor2 cipherText,
        IRecordCounterCopy
            recordCounter,
        PacketWriter bigEndianWriter
    )
    {
        int requiredSize = default;
        ByteSegment<byte> plainTextBuffer = default;
        AeadAdditionalData aad = default;
        ByteSegment<byte> tagBuffer = default;

        // The inner plaintext size is End plus one trailing byte holding the real content type.
        // For example, with End 100 and a 16-byte tag, consts is 101, contentTag is 117 and
        // requiredSize is Position + 122.
        var consts = recordPayloadTlsMessage.End +
                     1 /*Real content type*/;
        var contentTag = consts +
                         (int)cipherText.TagLength;

        // enough place for the record in buffer?
        requiredSize = bigEndianWriter.Position + 5 + contentTag;

        // Capacity is checked before anything is written, so the whole record (5-byte header,
        // inner plaintext and tag) fits contiguously.
        if (bigEndianWriter.Capacity < requiredSize)
        {
            bigEndianWriter.MinimumCapacity = requiredSize;
        }

        // Encrypted records always carry ApplicationData and the TLS 1.2 legacy version outwardly.
        // The real type travels inside the encrypted data.
        WriteRecordHeader(bigEndianWriter, ContentType.ApplicationData,
            ProtocolVersion3.Tls12);

        // The length field covers the ciphertext plus tag. RecordDeserializer uses this same
        // length in its additional data, so the two sides must agree.
        bigEndianWriter.WriteUInt16((ushort)contentTag);

        // encrypt directly into writer buffer
        plainTextBuffer = ReaderExtensions.ReadSegment(bigEndianWriter, 0, consts);

        // The segment for encryption is taken before payload, content type and padding are
        // written. Encrypt then transforms these bytes in place.
        SegmentExtensions2.WriteSegment(bigEndianWriter, recordPayloadTlsMessage.Payload);

        // The real content type follows the payload. The reader finds it as the last non-zero byte
        // after stripping padding.
        bigEndianWriter.WriteByte((byte) recordPayloadTlsMessage.ContentType);

        // padding
        bigEndianWriter.WriteZeros(recordPayloadTlsMessage.Offset);

        // The nonce copy is rebuilt from the static IV and the current counter value, so every
        // record uses a distinct nonce.
        AeadCipherHelper.TransformIv(cipherText.Iv, cipherText.NonceCopy, recordCounter.Value);

        // The additional data is built from the same header values just written, using
        // ApplicationData and the full length including the tag.
        aad = RecordWriter.WriteHeader(contentTag, ContentType.ApplicationData, cipherText.HeaderBuffer());

        // The tag region is taken right after the padding. Encrypt fills it, and the position then
        // moves past it.
        tagBuffer = ReaderExtensions.ReadSegment(bigEndianWriter, 0, (int)cipherText.TagLength /*tag length*/);

        cipherText.Encrypt(plainTextBuffer, plainTextBuffer, cipherText.NonceCopy, tagBuffer, aad);

        bigEndianWriter.Position += (int)cipherText.TagLength;
    }

    /// <summary>
    /// Adds random padding length to empty application data records.
    /// </summary>
    [MethodImpl(
        MethodImplOptions
            .AggressiveInlining)]
    private static Tls13Result<RecordSlice>
        TlsMessageHelperChunk(
            Record
                recordPayloadTlsMessage,
            RandomBase
                randomBytesGenerator)
    {
        // Only an empty application data record gets random padding, bounded by 4096. All other
        // records get none, which keeps them within the 256 bytes per record reserved in the
        // buffer estimate.
        var randomLength =
            !recordPayloadTlsMessage.Payload.IsEmpty ||
            recordPayloadTlsMessage.ContentType != ContentType.ApplicationData
                ? 0
                : (int)randomBytesGenerator.Next(4096u);

        return new
            RecordSlice(recordPayloadTlsMessage, randomLength);
    }

    /// <summary>
    /// Takes at most 16384 bytes of pay-load into one record.
    /// </summary>
    [MethodImpl(
        MethodImplOptions
            .AggressiveInlining)]
    private static Tls13Result<Record>
        PackingOfIncomingParameters(
            ByteSegment<byte>
                incomingUnencryptedTlsMessage,
            ContentType contentType,
            ProtocolVersion3 legacyTlsRecordVersion)
    {
        // 16384 bytes is the plaintext limit that RecordDeserializer's CheckMaxPlainTextSize
        // enforces on the receiving side.
        var encapsulationUnencryptedTlsMessageInRecord =
            Math.Min(incomingUnencryptedTlsMessage.Count,
                16384);

        return new Record(contentType,
            incomingUnencryptedTlsMessage.Slice(0,
                encapsulationUnencryptedTlsMessageInRecord),
            legacyTlsRecordVersion);
    }

    #endregion

    #region Disposable

    /// <summary>
    /// <inheritdoc cref="Dispose()"/>
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // This also disposes the random generator passed to the constructor, so callers must not
        // keep using it afterwards.
        if (disposing)
        {
            randomGenerator.Dispose();
        }
    }

    /// <summary>
    /// Dispose instance.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }

    #endregion
}
