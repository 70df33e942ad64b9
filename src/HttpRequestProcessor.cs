/*
 * Turns the inbound HTTP stream of a TLS socket into a rewritten byte stream for the tunnel. Each
 * ReadAsync call either passes raw socket bytes through or, while RequestParser is set, runs a
 * state machine. That machine copies each message's headline, headers and body into Buffer and
 * returns how many bytes it placed there. Incoming host, x-real-ip, x-forwarded-for and x-ssl-cert
 * fields can be dropped and replaced by the proxy's own values before the blank line. Each message
 * is tied to a PendingResponse from ReadRequestInfoAsync, and when parsing ends its outcome goes
 * to the Session and to any queued requests.
 */
using Rebex;
using Rebex.TlsProxy.Util;
using System;
using System.Net;
using System.Threading.Tasks;

/// <summary>
/// Represents an HTTP data processor.
/// </summary>
internal abstract class HttpRequestProcessor : TunnelChannel, ITransport, ILogSink
{
    /// <summary>
    /// Level used for premature-close and parser-error messages; IsLogEnabled compares it with the
    /// logger threshold like any other level.
    /// </summary>
    private const LogLevel WarningLevel = (LogLevel)35;

    /// <summary>
    /// Line terminator appended after every inserted header value.
    /// </summary>
    private static readonly ArraySegment<byte> CrLf = TextEncodings.Ascii.GetBytes("\r\n");

    protected const string BadRequestStatusLine = "HTTP/1.1 400 BAD request not understood by proxy.";
    /// <summary>
    /// Complete canned 400 reply, built once in the static constructor; it asks the peer to close
    /// the connection.
    /// </summary>
    protected static readonly ArraySegment<byte> BadRequestResponse;

    /// <summary>
    /// Raw reader over the socket, used whenever RequestParser is null and for tunneled reads.
    /// </summary>
    protected readonly IStreamReader Reader;

    protected ResponseChannel Session;
    protected ProxyEndpoint2 Options2;

    /// <summary>
    /// Current parser state; DispatchStateAsync switches on it, and each step method sets the next
    /// state.
    /// </summary>
    protected ChannelState State2;
    /// <summary>
    /// While this is non-null, ReadAsync goes through the state machine; setting it to null
    /// switches ReadAsync back to raw socket reads.
    /// </summary>
    protected BufferSegment RequestParser;

    /// <summary>
    /// Lazily computed header values, cached after first use; default means not yet computed.
    /// </summary>
    private ArraySegment<byte> HostHeaderValue;
    private ArraySegment<byte> ClientAddressValue;
    private ArraySegment<byte> SslCertValue;
    /// <summary>
    /// Bytes that WriteToBuffer could not fit; DispatchStateAsync copies them out before any
    /// further parsing, so output order is kept.
    /// </summary>
    private ArraySegment<byte> PendingData;

    /// <summary>
    /// Message being parsed now; PrepareRequestAsync and WriteResponseAsync shift it into
    /// PreviousRequest when a newer one arrives.
    /// </summary>
    protected PendingResponse CurrentRequest;
    protected PendingResponse PreviousRequest;

    /// <summary>
    /// Bytes written into Buffer during the current ReadAsync call; reset at the start of each
    /// ProcessRequestAsync and returned as its result.
    /// </summary>
    protected int ParsedLength;
    /// <summary>
    /// Per-message header flags, cleared in PrepareRequestAsync before each headline; the host and
    /// proxy-header flags keep each inserted header to at most one copy.
    /// </summary>
    protected bool HasUpgrade;
    protected bool HasHostHeader;
    protected bool HasRealIpHeader;
    protected bool HasForwardedForHeader;
    protected bool HasSslCertHeader;

    /// <summary>
    /// When true, a protocol switch also needs an Upgrade header, the Connection kind is recorded
    /// on the request, and HandleResponseAsync waits on the previous request instead of writing a
    /// status.
    /// </summary>
    public abstract bool IsSecure { get; }

    /// <summary>
    /// When true, each headline is gated on CurrentRequest and its parsed status is stored as the
    /// request's Result.
    /// </summary>
    public abstract bool IsResponseExpected { get; }

    public abstract string ProtocolName { get; }

    protected abstract Task ValidateRequestAsync();

    protected abstract Task<PendingResponse> ReadRequestInfoAsync();

    protected abstract Task FinishProcessingAsync();

    /// <summary>
    /// Called by ReadHeadlineAsync to move from ReadingHeadline to Waiting when the request is not
    /// ready for a headline.
    /// </summary>
    protected abstract Task TransitionAsync(ChannelState from, ChannelState to);

    /// <summary>
    /// When one of these returns true, the matching incoming header is dropped and the proxy writes
    /// its own value; when false, the incoming header is copied as is and nothing is added.
    /// </summary>
    public virtual bool IsHostHeaderOptional => false;

    public virtual bool IsRealIpHeaderOptional => false;

    public virtual bool IsForwardedForOptional => false;

    public virtual bool IsSslCertHeaderOptional => false;

    static HttpRequestProcessor()
    {
        // Content-Length uses body.Length, the character count, which equals the byte count
        // because ASCII encoding gives one byte per character.
        string body = "<http><body>TLS Proxy was not able to parse the HTTP request.</body></http>";
        BadRequestResponse = TextEncodings.Ascii.GetBytes(
            BadRequestStatusLine + "\r\n" +
            "Connection: close\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "\r\n" +
            body);
    }

    public HttpRequestProcessor(
        string name,
        TlsSocket socket,
        int bufferSize)
    : base(name, socket, bufferSize)
    {
        Reader = SegmentExtensions.AsWrapped(socket);
    }

    /// <summary>
    /// With RequestParser null this is a plain socket read into Buffer; otherwise the result is the
    /// number of rewritten bytes ProcessRequestAsync placed in Buffer.
    /// </summary>
    public override Task<int> ReadAsync()
    {
        if (RequestParser == null)
            return Reader.ReadAsync(Buffer);
        else
            return ProcessRequestAsync();
    }

    private async Task<int> ProcessRequestAsync()
    {
        // Each call fills Buffer from its start, so output from the previous call must already
        // have been consumed by the caller.
        ParsedLength = 0;
        bool parserFailed = false;

        try
        {
            await DispatchStateAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception is logged only when the channel is not closing; either way the
            // parser state is dropped and the request ends as ErrorOccurred.
            if (!IsClosing)
            {
                LogException(ex, "HTTP " + ProtocolName + " parser failed");
            }
            ParsedLength = 0;
            RequestParser = null;
            parserFailed = true;
        }

        // Zero output or a dropped parser ends processing, and the checks below pick the first
        // matching cause, so a status is always set here. Example: a tunneled raw read of 500
        // bytes leaves ParsedLength 500 with RequestParser null, giving ProcessingCompleted. A
        // Closed state with nothing buffered leaves 0, giving ConnectionClosed.
        if (ParsedLength == 0 || RequestParser == null)
        {
            ResponseStatus status = null;
            if (parserFailed)
            {
                status = ResponseStatus.ErrorOccurred;
            }
            else if (ParsedLength == 0)
            {
                status = ResponseStatus.ConnectionClosed;
            }
            else if (RequestParser == null)
            {
                status = ResponseStatus.ProcessingCompleted;
            }

            await HandleResponseAsync(status).ConfigureAwait(false);
            LogMessage(LogLevel.Debug, "Processing finished.");
        }

        return ParsedLength;
    }

    private async Task DispatchStateAsync()
    {
        while (true)
        {
            // Stops once more than half of Buffer holds output, so the caller forwards it before
            // more is parsed; with an 8192-byte buffer, 4097 bytes end the loop. A completely full
            // buffer also ends the loop here.
            if (ParsedLength > Buffer.Count / 2)
            {
                return;
            }

            // Parked overflow is flushed before any parsing so later fields never overtake it; if
            // its tail still does not fit, it is parked again and the half-buffer check returns.
            if (PendingData.Count > 0)
            {
                var pending = PendingData;
                PendingData = ArraySegment<byte>.Empty;
                WriteToBuffer(pending);
                continue;
            }

            switch (State2)
            {
                case ChannelState.Idle:
                    // Idle means the previous message is finished and the next one must be chosen.
                    await PrepareRequestAsync().ConfigureAwait(false);
                    break;

                case ChannelState.ReadingHeadline:
                    await ReadHeadlineAsync().ConfigureAwait(false);
                    break;

                case ChannelState.ReadingHeaders:
                    await ReadHeaderFieldsAsync().ConfigureAwait(false);
                    break;

                // Body bytes already in the buffer are returned first; ReadBodyAsync then reads
                // into a fresh buffer on the next call.
                case ChannelState.ReadingBody:
                    // Body bytes already in the buffer are returned first; ReadBodyAsync then
                    // reads into a fresh buffer on the next call.
                    if (ParsedLength > 0)
                        return;
                    await ReadBodyAsync().ConfigureAwait(false);
                    if (ParsedLength > 0)
                        return;
                    break;

                case ChannelState.Closed:
                    // Closed and Tunneling both drain the parser's leftovers, or drop the parser,
                    // and then return whatever this call gathered.
                    await ReadInputAsync().ConfigureAwait(false);
                    return;

                case ChannelState.Upgrading:
                    // Upgrading lasts one step: the next loop pass runs the Tunneling case.
                    State2 = ChannelState.Tunneling;
                    break;

                case ChannelState.Tunneling:
                    await ReadInputAsync().ConfigureAwait(false);
                    return;

                // Waiting returns at once; if nothing was gathered in this call,
                // ProcessRequestAsync treats it as ConnectionClosed.
                case ChannelState.Waiting:
                    return;

                case ChannelState.Failed:
                    // On failure, keep-alive sessions fall back to raw tunneling of the remaining
                    // bytes; other sessions end through FinishProcessingAsync.
                    await FinishRequestAsync().ConfigureAwait(false);
                    return;

                default:
                    throw new InvalidOperationException("Invalid HTTP data processor state.");
            }
        }
    }

    /// <summary>
    /// Validates the finished message, then handles a protocol switch or an interim continue;
    /// otherwise it takes a new PendingResponse from ReadRequestInfoAsync.
    /// </summary>
    private async Task PrepareRequestAsync()
    {
        bool readNextRequest = true;

        if (CurrentRequest != null)
        {
            await ValidateRequestAsync().ConfigureAwait(false);

            if (IsSecure)
            {
                // Secure mode needs both an Upgrade header in this message and a
                // switching-protocols result; a missing Result counts as no switch.
                bool switching = HasUpgrade ? (CurrentRequest.Result?.IsSwitchingProtocols).GetValueOrDefault() : false;
                if (switching)
                {
                    State2 = ChannelState.Upgrading;
                    return;
                }
            }
            else
            {
                if (CurrentRequest.Result.IsSwitchingProtocols)
                {
                    State2 = ChannelState.Upgrading;
                    return;
                }

                // An interim continue keeps the same request: it is reset and the next headline is
                // read for it without fetching a new one.
                if (CurrentRequest.Result.IsContinue)
                {
                    CurrentRequest.Reset();
                    readNextRequest = false;
                }
            }
        }

        if (readNextRequest)
        {
            var request = await ReadRequestInfoAsync().ConfigureAwait(false);
            if (request == null)
            {
                // With no further request, the session state decides whether to fail, tunnel or
                // wait; any other state is an error.
                switch (Session.CurrentState)
                {
                    case ConnectionState.Faulted:
                        State2 = ChannelState.Failed;
                        break;
                    case ConnectionState.Upgraded:
                        State2 = ChannelState.Tunneling;
                        break;
                    case ConnectionState.Closed:
                        State2 = ChannelState.Waiting;
                        break;
                    default:
                        throw new InvalidOperationException("Invalid state.");
                }
                return;
            }

            PreviousRequest = CurrentRequest;
            CurrentRequest = request;
        }

        // Flags are per message, so they are cleared before every headline, including after a
        // continue.
        HasUpgrade = false;
        HasHostHeader = false;
        HasRealIpHeader = false;
        HasForwardedForHeader = false;
        HasSslCertHeader = false;
        State2 = ChannelState.ReadingHeadline;
    }

    /// <summary>
    /// Reads the headline of the HTTP message.
    /// </summary>
    private async Task ReadHeadlineAsync()
    {
        // When responses are expected, a headline is read only while the request's gate is open;
        // otherwise the channel parks in Waiting.
        if (IsResponseExpected && !CurrentRequest.IsGateOpen)
        {
            await TransitionAsync(ChannelState.ReadingHeadline, ChannelState.Waiting).ConfigureAwait(false);
            return;
        }

        var (kind, headline) = await RequestParser.ReadStartLineAsync(IsSecure).ConfigureAwait(false);

        // Checked again after the read: if the request is not closed yet, the channel moves to
        // Waiting.
        if (IsResponseExpected && !CurrentRequest.IsClosed())
        {
            await TransitionAsync(ChannelState.ReadingHeadline, ChannelState.Waiting).ConfigureAwait(false);
            return;
        }

        if (kind == FrameKind.EndOfStream)
        {
            if (IsResponseExpected)
            {
                CurrentRequest.Result = ResponseStatus.ConnectionClosed;
            }
            // A partial headline before end of stream is logged as a premature close; either way
            // the state becomes Closed.
            if (!SegmentExtensions.IsEmpty(headline))
            {
                LogMessage(WarningLevel, "Connection closed prematurely while receiving headline.");
            }
            State2 = ChannelState.Closed;
            return;
        }

        if (kind == FrameKind.Invalid)
        {
            if (IsResponseExpected)
            {
                CurrentRequest.Result = ResponseStatus.ParserError;
            }
            ReportParserError("Cannot parse HTTP " + ProtocolName + " headline.");
            // Debug output of an unparsable headline is cut to 200 bytes; shorter headlines are
            // shown whole without the trailing newline.
            if (IsLogEnabled(LogLevel.Debug))
            {
                if (headline.Count > 200)
                    LogMessage(LogLevel.Debug, "Unrecognized headline (first 200 bytes): " + TlsProxyLogging.Latin1Encoding.GetString(SegmentExtensions.Truncate(headline, 200L)));
                else
                    LogMessage(LogLevel.Debug, "Unrecognized headline: " + TlsProxyLogging.Latin1Encoding.GetString(SegmentExtensions.TrimTrailingNewLine(headline)));
            }
            State2 = ChannelState.Failed;
            return;
        }

        if (IsResponseExpected)
        {
            // The status parsed from the raw headline becomes the request's Result, which
            // PrepareRequestAsync later checks for switching or continue.
            CurrentRequest.Result = new ResponseStatus(headline);
        }

        if (IsVerboseEnabled())
        {
            LogInfo($"HTTP {ProtocolName}({CurrentRequest?.RequestId}): {TlsProxyLogging.Latin1Encoding.GetString(SegmentExtensions.TrimTrailingNewLine(headline))}");
        }

        WriteToBuffer(headline);
        State2 = ChannelState.ReadingHeaders;
    }

    /// <summary>
    /// Reads one header field and adds or replaces headers as configured.
    /// </summary>
    private async Task ReadHeaderFieldsAsync()
    {
        // Handles exactly one field per call; DispatchStateAsync loops back here until the blank
        // line.
        var (kind, field) = await RequestParser.ReadHeaderAsync().ConfigureAwait(false);

        if (kind == FrameKind.EndOfStream)
        {
            State2 = ChannelState.Closed;
            LogMessage(WarningLevel, "Connection closed prematurely while parsing HTTP header.");
            return;
        }

        if (kind == FrameKind.Invalid)
        {
            State2 = ChannelState.Failed;
            ReportParserError("Unable to parse HTTP header.");
            return;
        }

        // Names are matched against lowercase literals; an empty name marks the blank line that
        // ends the header block.
        switch (field.Name)
        {
            // Missing proxy headers are written before the blank line is copied, so they land
            // inside the header block; a header already written earlier in the block is not added
            // again.
            case "":
                if (IsHostHeaderOptional && !HasHostHeader)
                    AddHostHeader();
                if (IsRealIpHeaderOptional && !HasRealIpHeader)
                    AddRealIpHeader();
                if (IsForwardedForOptional && !HasForwardedForHeader)
                    AddForwardedForHeader();
                if (IsSslCertHeaderOptional && !HasSslCertHeader)
                    AddSslCertHeader();
                WriteToBuffer(field.Data);
                State2 = ChannelState.ReadingBody;
                break;

            // Example: with IsHostHeaderOptional true, a request with two Host fields gets one
            // Host carrying the configured value in place of the first, and nothing for the
            // second.
            case "host":
                if (IsHostHeaderOptional)
                {
                    if (!HasHostHeader)
                        AddHostHeader();
                }
                else
                {
                    WriteToBuffer(field.Data);
                }
                break;

            case "x-real-ip":
                if (IsRealIpHeaderOptional)
                {
                    if (!HasRealIpHeader)
                        AddRealIpHeader();
                }
                else
                {
                    WriteToBuffer(field.Data);
                }
                break;

            case "x-forwarded-for":
                if (IsForwardedForOptional)
                {
                    if (!HasForwardedForHeader)
                        AddForwardedForHeader();
                }
                else
                {
                    WriteToBuffer(field.Data);
                }
                break;

            case "x-ssl-cert":
                if (IsSslCertHeaderOptional)
                {
                    if (!HasSslCertHeader)
                        AddSslCertHeader();
                }
                else
                {
                    WriteToBuffer(field.Data);
                }
                break;

            case "upgrade":
                // Only records that an Upgrade header was seen; PrepareRequestAsync uses this in
                // secure mode.
                HasUpgrade = true;
                LogData(LogLevel.Debug, SegmentExtensions.TrimTrailingNewLine(field.Data));
                WriteToBuffer(field.Data);
                break;

            case "connection":
                if (IsSecure)
                    CurrentRequest.Request2 = RequestParser.Connection;
                LogData(LogLevel.Debug, SegmentExtensions.TrimTrailingNewLine(field.Data));
                WriteToBuffer(field.Data);
                break;

            case "content-length":
            case "transfer-encoding":
                // Framing headers are copied unchanged and logged at debug; ReadBodyAsync relies
                // on the parser's Body value, not on these lines.
                LogData(LogLevel.Debug, SegmentExtensions.TrimTrailingNewLine(field.Data));
                WriteToBuffer(field.Data);
                break;

            default:
                WriteToBuffer(field.Data);
                break;
        }
    }

    /// <summary>
    /// Reads the message body according to its delimitation.
    /// </summary>
    private async Task ReadBodyAsync()
    {
        // Body data goes straight into Buffer after ParsedLength, which the ReadingBody case
        // ensures is zero here.
        switch (RequestParser.Body)
        {
            case TransferEncodingKind.None:
                // Without length or chunking, the body is read until close only when responses are
                // expected and either side asked for Connection close; otherwise the message is
                // treated as having no body.
                if (IsResponseExpected &&
                    (RequestParser.Connection == ConnectionHeaderKind.Close || CurrentRequest.Request2 == ConnectionHeaderKind.Close))
                {
                    if (RequestParser.Connection == ConnectionHeaderKind.NotSpecified)
                    {
                        RequestParser.Connection = ConnectionHeaderKind.Close;
                        LogMessage(LogLevel.Debug, "Connection header not specified. Assuming Connection: Close.");
                    }

                    int untilClose = await RequestParser.ReadBodyAsync(Buffer.Slice(ParsedLength)).ConfigureAwait(false);
                    // A positive count is body data; zero means the peer closed, which ends this
                    // body.
                    if (untilClose > 0)
                    {
                        ParsedLength += untilClose;
                    }
                    else
                    {
                        State2 = ChannelState.Closed;
                        LogMessage(LogLevel.Debug, "Connection closed. The content reading finished.");
                    }
                }
                else
                {
                    State2 = ChannelState.Idle;
                    if (IsResponseExpected)
                        LogMessage(LogLevel.Debug, "Content-Length or Transfer-Encoding not specified. Assuming no content.");
                }
                break;

            case TransferEncodingKind.ContentLength:
                // A content length of zero ends the body at once; otherwise each call adds what
                // the parser returns, and zero bytes means the connection closed early.
                if (RequestParser.ContentLength == 0L)
                {
                    State2 = ChannelState.Idle;
                    LogMessage(LogLevel.Debug, "The content read successfully.");
                    break;
                }

                int contentRead = await RequestParser.ReadBodyAsync(Buffer.Slice(ParsedLength)).ConfigureAwait(false);
                if (contentRead > 0)
                {
                    ParsedLength += contentRead;
                }
                else
                {
                    State2 = ChannelState.Closed;
                    LogMessage(WarningLevel, "Connection closed prematurely while receiving " + ProtocolName + " content.");
                }
                break;

            case TransferEncodingKind.Chunked:
                // The chunked read signals by value: above zero is data, zero is an early close,
                // minus one is the end of the body, and anything lower is a chunk error.
                int chunkResult = await RequestParser.ReadBodyAsync(Buffer.Slice(ParsedLength)).ConfigureAwait(false);
                if (chunkResult < -1)
                {
                    State2 = ChannelState.Failed;
                    ReportParserError("Failed to receive " + ProtocolName + " chunked content.");
                }
                else if (chunkResult == -1)
                {
                    State2 = ChannelState.Idle;
                    LogMessage(LogLevel.Debug, "The content read successfully.");
                }
                else if (chunkResult == 0)
                {
                    State2 = ChannelState.Closed;
                    LogMessage(WarningLevel, "Connection closed prematurely while receiving " + ProtocolName + " chunked content.");
                }
                else
                {
                    ParsedLength += chunkResult;
                }
                break;

            // The remaining cases are framing errors found by the parser, and each of them ends in
            // Failed.
            case TransferEncodingKind.Conflict:
                State2 = ChannelState.Failed;
                ReportParserError("HTTP " + ProtocolName + " specified both Content-Length and Transfer-Encoding headers.");
                break;

            case TransferEncodingKind.InvalidContentLength:
                State2 = ChannelState.Failed;
                ReportParserError("HTTP " + ProtocolName + " specified invalid (or multiple) Content-Length header(s).");
                break;

            case TransferEncodingKind.InvalidTransferEncoding:
                State2 = ChannelState.Failed;
                ReportParserError("HTTP " + ProtocolName + " specified invalid (or multiple) Transfer-Encoding header(s).");
                break;

            default:
                throw new InvalidOperationException("Unexpected Transfer-Encoding encountered.");
        }
    }

    private async Task FinishRequestAsync()
    {
        if (Session.KeepAlive)
        {
            State2 = ChannelState.Tunneling;
            await ReadInputAsync().ConfigureAwait(false);
        }
        else
        {
            await FinishProcessingAsync().ConfigureAwait(false);
        }
    }

    private async Task ReadInputAsync()
    {
        // Moves bytes the parser already holds into Buffer; if any were moved they are returned,
        // and the parser is kept for the next call.
        if (RequestParser.HasBufferedData)
        {
            ParsedLength += RequestParser.Receive(Buffer.Slice(ParsedLength));
        }

        if (ParsedLength != 0)
        {
            return;
        }

        // With nothing left, dropping the parser sends later ReadAsync calls to raw socket reads.
        RequestParser = null;

        // In Tunneling the raw read happens now, so this call can still return data.
        if (State2 == ChannelState.Tunneling)
        {
            LogMessage(LogLevel.Debug, "Processing going to finish.");
            ParsedLength = await Reader.ReadAsync(Buffer).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each Add method writes prefix, value and CRLF through WriteToBuffer, so long values may
    /// spill into PendingData; it then sets its flag.
    /// </summary>
    private void AddHostHeader()
    {
        WriteToBuffer(BufferSegment.HostPrefix);
        WriteToBuffer(GetHostHeaderValue());
        WriteToBuffer(CrLf);
        HasHostHeader = true;
    }

    private void AddRealIpHeader()
    {
        WriteToBuffer(BufferSegment.RealIpPrefix);
        WriteToBuffer(GetClientAddressValue());
        WriteToBuffer(CrLf);
        HasRealIpHeader = true;
    }

    private void AddForwardedForHeader()
    {
        WriteToBuffer(BufferSegment.ForwardedForPrefix);
        WriteToBuffer(GetClientAddressValue());
        WriteToBuffer(CrLf);
        HasForwardedForHeader = true;
    }

    private void AddSslCertHeader()
    {
        // With format None nothing is written but the flag is still set, so an incoming x-ssl-cert
        // is dropped when optional and none is added.
        if (Options2.HttpXSslCert.Value != HttpHeaderFormat.None)
        {
            WriteToBuffer(BufferSegment.SslCertPrefix);
            WriteToBuffer(GetSslCertValue());
            WriteToBuffer(CrLf);
        }
        HasSslCertHeader = true;
    }

    /// <summary>
    /// Appends data to this processor's buffer; what does not fit is kept for later.
    /// </summary>
    private void WriteToBuffer(ArraySegment<byte> data)
    {
        // Copies as much as fits after ParsedLength. Example: Buffer.Count 8192, ParsedLength 8000
        // and a 500-byte field copy 192 bytes, fill the buffer and park the other 308.
        int count = Math.Min(data.Count, Buffer.Count - ParsedLength);
        if (count < 0)
            throw new InvalidOperationException("Unexpected buffer count.");

        if (count > 0)
        {
            Array.Copy(
                data.Array!,
                data.Offset,
                Buffer.Array!,
                ParsedLength,
                count);
            ParsedLength += count;
        }

        // The whole segment fit, so nothing is parked.
        if (count == data.Count)
            return;

        if (count > 0)
            data = data.Slice(count);

        // Appended behind any bytes already parked, so output order is kept.
        if (PendingData.Count == 0)
            PendingData = data;
        else
            PendingData = SegmentExtensions.Concat(PendingData, data);
    }

    private ArraySegment<byte> GetHostHeaderValue()
    {
        if (HostHeaderValue == default)
        {
            // The host value comes from HttpHostOverride and is encoded once.
            HostHeaderValue = TextEncodings.Ascii.GetBytes(Options2.HttpHostOverride);
        }
        return HostHeaderValue;
    }

    private ArraySegment<byte> GetClientAddressValue()
    {
        if (ClientAddressValue == default)
        {
            // The address comes from the context's RemoteEndPoint, the client; a non-IP endpoint
            // yields an empty header value.
            var endPoint = Context.RemoteEndPoint as IPEndPoint;
            if (endPoint != null)
                ClientAddressValue = TextEncodings.Ascii.GetBytes(endPoint.Address.ToString());
            else
                ClientAddressValue = TextEncodings.Ascii.GetBytes("");
        }
        return ClientAddressValue;
    }

    private ArraySegment<byte> GetSslCertValue()
    {
        // Uses LeafCertificate from Context.BytesReceived, formatted per HttpXSslCert; no
        // certificate or a failure gives an empty value, and the value is cached so it is not
        // retried.
        if (SslCertValue == default)
        {
            try
            {
                var chain = Context.BytesReceived;
                var certificate = chain != null ? chain.LeafCertificate : null;
                if (certificate != null)
                {
                    SslCertValue = TextEncodings.Ascii.GetBytes(
                        SegmentExtensions.FormatAs(
                            certificate,
                            Options2.HttpXSslCert.Value));
                }
                else
                {
                    SslCertValue = TextEncodings.Ascii.GetBytes("");
                }
            }
            catch (Exception ex)
            {
                LogFormat(LogLevel.Info, "Failed to read client certificate data: {0}", ex.Message);
                SslCertValue = TextEncodings.Ascii.GetBytes("");
            }
        }
        return SslCertValue;
    }

    private async Task HandleResponseAsync(ResponseStatus status = null)
    {
        // The session is told whether the channel ended in tunneling; with no current request
        // there is nothing more to settle.
        Session.Close(State2 == ChannelState.Tunneling);

        if (CurrentRequest == null)
            return;

        // Secure mode marks the headers as received and waits, under CancellationToken, for the
        // previous request to complete; otherwise the status is written to the requests.
        if (IsSecure)
        {
            if (CurrentRequest != null)
                CurrentRequest.SetHeadersReceived();

            if (PreviousRequest != null)
                await PreviousRequest.CompletionTask.WaitAsync(CancellationToken).ConfigureAwait(false);
        }
        else
        {
            await WriteResponseAsync(status).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finishes the current request with the status, then does the same for every request the
    /// session still hands out, until ReceiveAsync returns null.
    /// </summary>
    protected async Task WriteResponseAsync(ResponseStatus status)
    {
        if (status == null)
            throw new InvalidOperationException("Invalid method call.");

        if (CurrentRequest != null)
            CurrentRequest.Finish(status);

        while (true)
        {
            var next = await Session.ReceiveAsync().ConfigureAwait(false);
            if (next == null)
                return;

            next.Finish(status);
            PreviousRequest = CurrentRequest;
            CurrentRequest = next;
        }
    }

    bool ILogSink.IsEnabled(LogLevel level)
    {
        // ILogSink calls go through this class's level check and message prefix.
        return IsLogEnabled(level);
    }

    void ILogSink.Write(LogLevel level, string message)
    {
        LogMessage(level, message);
    }

    private void LogMessage(LogLevel level, string message)
    {
        if (!IsLogEnabled(level))
            return;
        // Prefixes messages with the protocol name and request id; the id is blank when there is
        // no current request.
        WriteLog(level, $"HTTP {ProtocolName}({CurrentRequest?.RequestId}): {message}");
    }

    private void LogFormat(LogLevel level, string format, object arg)
    {
        if (!IsLogEnabled(level))
            return;
        WriteLog(level, $"HTTP {ProtocolName}({CurrentRequest?.RequestId}): {string.Format(format, arg)}");
    }

    private void LogData(LogLevel level, ArraySegment<byte> data)
    {
        if (!IsLogEnabled(level))
            return;
        WriteLog(level, $"HTTP {ProtocolName}({CurrentRequest?.RequestId}): {TlsProxyLogging.Latin1Encoding.GetString(data)}");
    }

    private bool IsLogEnabled(LogLevel level)
    {
        // Logging is off without a logger; otherwise a level is enabled when the logger threshold
        // is at or below it, so lower thresholds let more through.
        return Log switch {
            _ when Log == default(TunnelLogger) =>
                false,
            var t =>
                t.Level <= level,
        };
    }

    private bool IsAuditEnabled()
    {
        // Auditing counts as enabled when an audit log is present and accepts Serilog Debug
        // events.
        return State switch {
            _ when State == default(AuditLog) =>
                false,
            var t =>
                t.IsEnabled(Serilog.Events.LogEventLevel.Debug),
        };
    }

    protected bool IsVerboseEnabled()
    {
        // Verbose lines, such as each logged headline, are produced when either info logging or
        // auditing is on.
        return
            IsLogEnabled(LogLevel.Info) ||
            IsAuditEnabled();
    }

    protected void LogInfo(string message)
    {
        // Writes the message to the audit log, if any, and to the main log at Info.
        var audit = State;
        if (audit != null)
        {
            audit.Write(message);
        }
        WriteLog(LogLevel.Info, message);
    }

    protected void ReportParserError(string message)
    {
        // The audit log gets only a generic parser-error line; the detailed message goes to the
        // main log at WarningLevel.
        if (IsAuditEnabled())
        {
            var audit = State;
            if (audit != null)
            {
                audit.Write("HTTP " + ProtocolName + " parser error.");
            }
        }

        if (IsLogEnabled(WarningLevel))
        {
            LogMessage(WarningLevel, "Parser error: " + message);
        }
    }

    private void LogException(Exception exception, string message)
    {
        var log = Log;
        // Does nothing when there is no logger.
        if (log != null)
        {
            log.LogException(exception, message);
        }
    }

    private void WriteLog(LogLevel level, string message)
    {
        var log = Log;
        if (log != null)
        {
            log.Log(level, message);
        }
    }
}
