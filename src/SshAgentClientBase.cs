/*
 * Speaks the SSH agent wire protocol. Each public operation rents a pooled request buffer, writes
 * a 4-byte length, a type byte and the body, and hands the buffer to the subclass's ReadResponse,
 * which in this code is ParseResponse with a transport type. ParseResponse reads the
 * length-prefixed reply into another pooled buffer and returns it with a reader over the body, or
 * returns the exception that stopped it. Callers then check the reply's type byte and, in finally,
 * give both the request and reply buffers back to the shared ArrayPool. Any failure inside an
 * operation surfaces as an SshException that wraps the original.
 */
using System;
using System.Buffers;
using Rebex.Net;

internal abstract class SshAgentClientBase
{
    /// <summary>
    /// Result of one exchange: either the reply length, the pooled buffer that holds it (4 header
    /// bytes, then the body) and a reader over the body, or only Exception when the exchange
    /// failed.
    /// </summary>
    internal struct AgentResponse
    {
        public uint ResponseLength;

        public ByteSegment<byte> Buffer;

        public IBinaryReader Reader;

        public Exception Exception;
    }

    public const string UnexpectedResponseMessage = "Unexpected response from SSH Agent Protocol. Expected type '{0}', but was '{1}'.";

    public const string SendFailedMessage = "Sending SSH Agent protocol request message failed. See inner exception for details.";

    public const string EmptyResponseMessage = "Response from the SSH agent is empty. Cannot read message length.";

    public const string OperationFailedMessage = "The SSH agent protocol operation failed. See inner exception for details.";

    public const string ResponseTooLargeMessage = "SSH Agent protocol response message size exceeded max allowed message size. Current message size: '{0}' bytes. Max allowed size: '{1}' bytes.";

    public const string AgentFailureMessage = "The SSH agent protocol operation failed. SSH Agent returns SSH_AGENT_FAILURE (5) error.";

    private const string ExtensionFailedMessage = "The processing of the extension {0} failed. SSH Agent returns SSH_AGENT_EXTENSION_FAILURE (28) error";

    private const string UnexpectedMessageTypeMessage = "Unexpected SSH agent response message type. Expected 'MESSAGE_SSH_AGENT_SUCCESS' (6), but was: {0}";

    private int messageSizeLimit;

    private ConnectionInfo settings;

    /// <summary>
    /// Sends one complete request and returns its reply; callers treat a set Exception as failure
    /// and own Buffer, which they hand to ReturnBuffer.
    /// </summary>
    internal abstract AgentResponse ReadResponse(ByteSegment<byte> request);

    protected SshAgentClientBase(ConnectionInfo connectionInfo, int sizeLimit = 200)
    {
        Settings = connectionInfo;
        // Zero or a negative limit falls back to 200, so the transport is always given a positive
        // value.
        MessageSizeLimit = ((sizeLimit > 0) ? sizeLimit : 200);
    }

    protected int MessageSizeLimit
    {
        get
        {
            return messageSizeLimit;
        }
        private set
        {
            messageSizeLimit = value;
        }
    }

    protected ConnectionInfo Settings
    {
        get
        {
            return settings;
        }
        private set
        {
            settings = value;
        }
    }

    public ByteSegment<byte> Sign(SshAgentKey publicKey, ByteSegment<byte> data, AgentKind flags = AgentKind.ruh)
    {
        ByteSegment<byte> msgBytes = default(ByteSegment<byte>);
        AgentResponse response = default(AgentResponse);
        if (publicKey == null)
        {
            throw new ArgumentNullException("publicKey");
        }
        byte[] keyBlob = publicKey.GetPublicKey();
        // num is the length that WriteHeader puts in front of the message: one type byte, a 4-byte
        // length plus the key blob, a 4-byte length plus the data, and a 4-byte flags word. For
        // example, a 51-byte blob and 32 bytes of data give 5 + 51 + 4 + 32 + 4 = 96.
        int num = 5 + keyBlob.Length + 4 + data.otu + 4;
        // The extra 4 bytes hold the length field itself, which num does not count, so the example
        // above needs a 100-byte buffer.
        msgBytes = RentBuffer(num + 4);
        response = default(AgentResponse);
        try
        {
            PacketWriter writer = BufferPool2.SharedPool.Rent(msgBytes);
            try
            {
                // Type 13 is the sign request; only a type 14 reply is accepted below.
                WriteHeader(writer, num, 13);
                writer.hqa(keyBlob);
                writer.hpz(data.ots, data.ott, data.otu);
                writer.hpn((uint)flags);
                response = ReadResponse(msgBytes);
                ThrowIfSendFailed(response);
                IBinaryReader reader = response.Reader;
                try
                {
                    byte b = reader.hqm();
                    // CheckResponseType lets 6, 12 and 14 through, so the exact check that follows
                    // is what rejects a success or identities reply here.
                    CheckResponseType(b);
                    if (b != 14)
                    {
                        throw new SshException(StringFormatter.xhh("Unexpected response from SSH Agent Protocol. Expected type '{0}', but was '{1}'.", (byte)14, b));
                    }
                    // Read before the finally blocks dispose the reader and return the reply
                    // buffer.
                    return (ByteSegment<byte>)reader.hqy();
                }
                finally
                {
                    ((IDisposable)reader)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)writer)?.Dispose();
            }
        }
        catch (Exception innerException)
        {
            // Every failure is rewrapped, including the SshExceptions thrown above, so the
            // specific message sits in the inner exception.
            throw new SshException("The SSH agent protocol operation failed. See inner exception for details.", innerException);
        }
        finally
        {
            // Both buffers go back to the pool whether the call succeeded or threw.
            ReturnBuffer(msgBytes);
            ReturnBuffer(response.Buffer);
        }
    }

    public OneOrMany<SshAgentKey> GetKeys()
    {
        return ListKeys<SshAgentKey>();
    }

    public OneOrMany<AgentIdentity> GetIdentities()
    {
        return ListKeys<AgentIdentity>();
    }

    /// <summary>
    /// Shared by GetKeys and GetIdentities: it sends a bare type 11 request and builds an
    /// SshAgentKey for each key and comment pair in the type 12 reply.
    /// </summary>
    private OneOrMany<T> ListKeys<T>() where T : class
    {
        ByteSegment<byte> bytes = RentBuffer(5);
        AgentResponse response = default(AgentResponse);
        try
        {
            PacketWriter writer = BufferPool2.SharedPool.Rent(bytes);
            try
            {
                // A length of 1 covers only the type byte, which is why RentBuffer(5) is enough.
                WriteHeader(writer, 1, 11);
                response = ReadResponse(bytes);
                ThrowIfSendFailed(response);
                IBinaryReader reader = response.Reader;
                try
                {
                    byte b = reader.hqm();
                    CheckResponseType(b);
                    if (b != 12)
                    {
                        throw new SshException(StringFormatter.xhh("Unexpected response from SSH Agent Protocol. Expected type '{0}', but was '{1}'.", (byte)12, b));
                    }
                    // len is the key count from the reply; each entry that follows is a key blob,
                    // then its comment.
                    uint len = reader.hqv();
                    if (len == 0)
                    {
                        return OneOrManyFactory.Empty<T>();
                    }
                    // A single key is returned as a lone value without allocating an array,
                    // whereas len 3, for example, fills a three-element array.
                    bool flag = len == 1;
                    T[] array2 = null;
                    if (!flag)
                    {
                        array2 = new T[(int)len];
                    }
                    for (int num = 0; num < len; num++)
                    {
                        byte[] blob = reader.hqy();
                        string comment = TextEncodings.dqs.GetString(reader.hqy());
                        // Each key keeps this client so that its SignData can later send a sign
                        // request through it; the as-cast works for both callers because
                        // SshAgentKey is an AgentIdentity.
                        T val = new SshAgentKey(blob, comment, this) as T;
                        if (flag)
                        {
                            return (OneOrMany<T>)val;
                        }
                        array2[num] = val;
                    }
                    return (OneOrMany<T>)array2;
                }
                finally
                {
                    ((IDisposable)reader)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)writer)?.Dispose();
            }
        }
        catch (Exception innerException)
        {
            throw new SshException("The SSH agent protocol operation failed. See inner exception for details.", innerException);
        }
        finally
        {
            ReturnBuffer(bytes);
            ReturnBuffer(response.Buffer);
        }
    }

    public void RemoveAllKeys()
    {
        int num = 1;
        ByteSegment<byte> array = RentBuffer(num + 4);
        AgentResponse response = default(AgentResponse);
        try
        {
            PacketWriter writer = BufferPool2.SharedPool.Rent(array);
            try
            {
                // Type 19 carries no body, so the length is just the type byte.
                WriteHeader(writer, num, 19);
                response = ReadResponse(array);
                ThrowIfSendFailed(response);
                IBinaryReader reader = response.Reader;
                try
                {
                    // Only CheckResponseType guards this reply, so a reply of type 6, 12 or 14
                    // counts as success.
                    CheckResponseType(reader.hqm());
                }
                finally
                {
                    ((IDisposable)reader)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)writer)?.Dispose();
            }
        }
        catch (Exception innerException)
        {
            throw new SshException("The SSH agent protocol operation failed. See inner exception for details.", innerException);
        }
        finally
        {
            ReturnBuffer(array);
            ReturnBuffer(response.Buffer);
        }
    }

    public void RemoveKey(SshAgentKey key)
    {
        ByteSegment<byte> msgBytes = default(ByteSegment<byte>);
        AgentResponse response = default(AgentResponse);
        if (key == null)
        {
            throw new ArgumentNullException("sshAutAgentKey");
        }
        byte[] keyBlob = key.GetPublicKey();
        // One type byte, a 4-byte length, then the key blob: a 51-byte blob gives num 56 and a
        // 60-byte buffer.
        int num = 5 + keyBlob.Length;
        msgBytes = RentBuffer(num + 4);
        response = default(AgentResponse);
        try
        {
            PacketWriter writer = BufferPool2.SharedPool.Rent(msgBytes);
            try
            {
                // Type 18 asks the agent to remove this one key.
                WriteHeader(writer, num, 18);
                writer.hqa(keyBlob);
                response = ReadResponse(msgBytes);
                ThrowIfSendFailed(response);
                IBinaryReader reader = response.Reader;
                try
                {
                    // As in RemoveAllKeys, any reply type that CheckResponseType passes counts as
                    // success.
                    CheckResponseType(reader.hqm());
                }
                finally
                {
                    ((IDisposable)reader)?.Dispose();
                }
                return;
            }
            finally
            {
                ((IDisposable)writer)?.Dispose();
            }
        }
        catch (Exception innerException)
        {
            throw new SshException("The SSH agent protocol operation failed. See inner exception for details.", innerException);
        }
        finally
        {
            ReturnBuffer(msgBytes);
            ReturnBuffer(response.Buffer);
        }
    }

    public void Lock(string password)
    {
        // Lock and Unlock differ only in the type byte, 22 or 23, that LockOrUnlock sends.
        LockOrUnlock(password, 22);
    }

    public void Unlock(string password)
    {
        LockOrUnlock(password, 23);
    }

    public ByteSegment<string> QueryExtensions()
    {
        ByteSegment<string> result = default(ByteSegment<string>);
        try
        {
            // SendExtension returns the reply including its type byte, so the first byte read here
            // is the reply type, which must be 6.
            ByteSegment<byte> bytes = SendExtension(ProtocolExtension.Query);
            IBinaryReader reader = BufferPool2.Shared.Rent(bytes);
            try
            {
                byte b = reader.hqm();
                if (b != 6)
                {
                    throw new SshException(StringFormatter.xhg(UnexpectedMessageTypeMessage, b));
                }
                LightList2<string, ArrayPoolAllocator<string>> list = CollectionFactory.CreateSet<string>(8);
                // Reads name strings until the reply body is used up; a body with nothing after
                // the type byte gives an empty result.
                while (!ReaderExtensions.IsAtEnd(reader))
                {
                    byte[] bytes2 = reader.hqy();
                    string extensionName = TextEncodings.dqs.GetString(bytes2);
                    list.Add(extensionName);
                }
                // names is taken from the view before the list is released, and the result is
                // rebuilt from names.
                result = list.GetElementsArrayView();
                string[] names = result.ogf();
                list.TryRelease();
                result = (ByteSegment<string>)names;
            }
            finally
            {
                ((IDisposable)reader)?.Dispose();
            }
        }
        catch (Exception innerException)
        {
            // The SshException raised by SendExtension ends up nested inside this one.
            throw new SshException("Processing of Query extension failed. See inner exception for details.", innerException);
        }
        return result;
    }

    public ByteSegment<byte> SendExtension(ProtocolExtension extension)
    {
        ByteSegment<byte> msgBytes = default(ByteSegment<byte>);
        AgentResponse response = default(AgentResponse);
        ByteSegment<byte> result = default(ByteSegment<byte>);
        IBinaryReader reader = null;
        if (extension == null)
        {
            throw new ArgumentNullException("sshAgentExtension");
        }
        byte[] bytes = TextEncodings.dqs.GetBytes(extension.ExtensionType);
        // One type byte, a 4-byte length plus the name, then 4 more bytes for the payload's
        // length; the payload length is added next. A 5-byte name with an empty payload gives 14,
        // and an 18-byte buffer.
        int num = 5 + bytes.Length + 4;
        result = extension.Payload;
        num += result.otu;
        msgBytes = RentBuffer(num + 4);
        response = default(AgentResponse);
        try
        {
            PacketWriter writer = BufferPool2.SharedPool.Rent(msgBytes);
            try
            {
                // Type 27 wraps the named extension and its payload.
                WriteHeader(writer, num, 27);
                writer.hqa(bytes);
                result = extension.Payload;
                writer.hqa(result.ogg());
                response = ReadResponse(msgBytes);
                reader = response.Reader;
                ThrowIfSendFailed(response);
                byte b = reader.hqm();
                // Only the two failure types are rejected here; any other reply type is returned
                // for the caller to judge.
                if (b == 5)
                {
                    throw new SshException("The SSH agent protocol operation failed. SSH Agent returns SSH_AGENT_FAILURE (5) error.");
                }
                if (b == 28)
                {
                    throw new SshException(StringFormatter.xhg("The processing of the extension {0} failed. SSH Agent returns SSH_AGENT_EXTENSION_FAILURE (28) error", extension.ExtensionType));
                }
                // Steps the reader back one byte so that the returned bytes start with the reply
                // type, which QueryExtensions checks.
                reader.rhf -= 1;
                result = ReaderExtensions.ReadRemaining(reader);
                // Converted through ogf before the finally block below returns response.Buffer to
                // the pool.
                result = (ByteSegment<byte>)result.ogf();
            }
            finally
            {
                ((IDisposable)writer)?.Dispose();
            }
        }
        catch (Exception innerException)
        {
            throw new SshException("The SSH agent protocol operation failed. See inner exception for details.", innerException);
        }
        finally
        {
            ReturnBuffer(msgBytes);
            ReturnBuffer(response.Buffer);
        }
        return result;
    }

    private void LockOrUnlock(string password, byte messageType)
    {
        ByteSegment<byte> msgBytes = default(ByteSegment<byte>);
        AgentResponse response = default(AgentResponse);
        // Null or empty passwords are rejected before any buffer is rented.
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("password");
        }
        byte[] bytes = TextEncodings.dqs.GetBytes(password);
        // One type byte, a 4-byte length, then the password bytes in TextEncodings.dqs.
        int num = 5 + bytes.Length;
        msgBytes = RentBuffer(num + 4);
        response = default(AgentResponse);
        try
        {
            PacketWriter writer = BufferPool2.SharedPool.Rent(msgBytes);
            try
            {
                WriteHeader(writer, num, messageType);
                writer.hqa(bytes);
                response = ReadResponse(msgBytes);
                IBinaryReader reader = response.Reader;
                ThrowIfSendFailed(response);
                byte b = reader.hqm();
                CheckResponseType(b);
                // Unlike the removal calls, only a type 6 reply is accepted here.
                if (b != 6)
                {
                    throw new SshException(StringFormatter.xhh("Unexpected response from SSH Agent Protocol. Expected type '{0}', but was '{1}'.", (byte)6, b));
                }
            }
            finally
            {
                ((IDisposable)writer)?.Dispose();
            }
            return;
        }
        catch (Exception innerException)
        {
            throw new SshException("The SSH agent protocol operation failed. See inner exception for details.", innerException);
        }
        finally
        {
            ReturnBuffer(msgBytes);
            ReturnBuffer(response.Buffer);
        }
    }

    protected static void ReturnBuffer(ByteSegment<byte> buffer)
    {
        // Segments with otz set are skipped and not handed to the pool.
        if (buffer.otz)
        {
            return;
        }
        ArrayFactory.niu<byte>(buffer);
        ArrayPool<byte>.Shared.Return(buffer.ots, false);
    }

    private static ByteSegment<byte> RentBuffer(int length)
    {
        // ArrayPool may hand back a larger array, so the segment is cut to exactly length bytes,
        // and the segment passed to ReadResponse is then the request and nothing more.
        return ArrayExtensions.AsSpan<byte>(ArrayPool<byte>.Shared.Rent(length), 0, length);
    }

    private static void ThrowIfSendFailed(AgentResponse response)
    {
        // A failed response has a null Reader, so this must run before any caller reads from it.
        Exception exception = response.Exception;
        if (exception != null)
        {
            throw new SshException("Sending SSH Agent protocol request message failed. See inner exception for details.", exception);
        }
    }

    private static void CheckResponseType(byte messageType)
    {
        // First screen for reply types: 5 becomes the agent-failure error, 6, 12 and 14 pass, and
        // anything else is reported as if 6 had been expected. Callers that need one exact type
        // check again.
        switch (messageType)
        {
            case 5:
                throw new SshException("The SSH agent protocol operation failed. SSH Agent returns SSH_AGENT_FAILURE (5) error.");
            case 6:
            case 12:
            case 14:
                return;
            default:
                throw new SshException(StringFormatter.xhh("Unexpected response from SSH Agent Protocol. Expected type '{0}', but was '{1}'.", (byte)6, messageType));
        }
    }

    private static void WriteHeader(PacketWriter writer, int length, byte messageType)
    {
        // The length counts the type byte and body that follow, but not its own 4 bytes.
        writer.hpv(length);
        writer.hpk(messageType);
    }

    /// <summary>
    /// Runs one exchange over a transport of type T; the transport is disposed in finally whether
    /// the exchange succeeded or not, and failures come back in the response instead of being
    /// thrown.
    /// </summary>
    internal static AgentResponse ParseResponse<T>(ByteSegment<byte> request, ConnectionInfo connectionInfo, int sizeLimit) where T : IAgentTransport
    {
        T transport = default(T);
        ByteSegment<byte> pending = default(ByteSegment<byte>);
        bool readingHeader = false;
        AgentResponse response = default(AgentResponse);
        ByteSegment<byte> array = ByteSegment<byte>.otr;
        try
        {
            // The transport gets the connection settings and size limit before the request is
            // handed over.
            transport.sqp(connectionInfo, sizeLimit);
            transport.sqr(request);
            // Starts with a pooled buffer of at least 8192 bytes and a 4-byte window over its
            // start for the length header.
            array = ArrayExtensions.AsSpan<byte>(ArrayPool<byte>.Shared.Rent(8192));
            pending = array.ogd(0, 4);
            readingHeader = true;
            uint curLen = 0u;
            do
            {
                // Each read fills part of the window and returns the byte count; the window then
                // moves past those bytes, so short reads simply loop.
                int num = transport.sqs(pending);
                // A zero-byte read before the reply is complete means the agent closed the
                // connection, so reading stops with an exception.
                if (num == 0)
                {
                    throw new SshException("Response from the SSH agent is empty. Cannot read message length.");
                }
                pending = pending.ogc(num);
                // Runs once, when all 4 header bytes are in.
                if (pending.otz && readingHeader)
                {
                    curLen = ByteArrayHelper.vuy(array.ots, 0);
                    // The cap is the fixed 65540, whatever sizeLimit was passed; a larger length
                    // fails before anything else is allocated.
                    if (curLen > 65540)
                    {
                        throw new SshException(StringFormatter.xhh("SSH Agent protocol response message size exceeded max allowed message size. Current message size: '{0}' bytes. Max allowed size: '{1}' bytes.", curLen, 65540));
                    }
                    int num3 = (int)curLen;
                    // For example, curLen 10000 needs 10004 bytes, more than the first buffer, so
                    // a 10004-byte buffer is rented, the header is copied into it and the first
                    // buffer is returned; curLen 100 keeps the first buffer.
                    if (curLen + 4 > 8192)
                    {
                        ByteSegment<byte> array3 = ArrayExtensions.AsSpan<byte>(ArrayPool<byte>.Shared.Rent(num3 + 4), 0, num3 + 4);
                        ByteSegment<byte> header = array.ogd(0, 4);
                        header.ogh(array3);
                        ReturnBuffer(array);
                        array = array3;
                    }
                    // The window now covers the body right after the header; with curLen 0 it is
                    // already empty and the loop ends.
                    pending = array.ogd(4, (int)curLen);
                    readingHeader = false;
                }
            }
            while (!pending.otz);
            // The reader sees only the body, while Buffer keeps the whole array so that the caller
            // can return it to the pool.
            IBinaryReader reader = BufferPool2.Shared.Rent(array.ogd(4, (int)curLen));
            response = default(AgentResponse);
            response.ResponseLength = curLen;
            response.Buffer = array;
            response.Reader = reader;
        }
        catch (Exception exception)
        {
            // The buffer is returned here because a failed response carries no Buffer for the
            // caller to release.
            ReturnBuffer(array);
            response = new AgentResponse
            {
                Exception = exception
            };
        }
        finally
        {
            transport.Dispose();
        }
        return response;
    }
}
