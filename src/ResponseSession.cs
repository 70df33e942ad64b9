/*
 * Adapts the base request processor so that it consumes responses pulled from a ResponseChannel
 * instead of parsing requests. Initialize must run first, because it sets the channel, the
 * endpoint options and a parser sized to the buffer. Each cycle takes the next PendingResponse
 * from the channel and finishes it unless it is a continue. The parser-error path closes the
 * channel.
 */
using System;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;

internal class ResponseSession : HttpRequestProcessor, IRecordSender
{
    public override string ProtocolName => "response";

    public override bool IsSecure => false;

    public override bool IsResponseExpected => true;

    public ResponseSession(string endPoint, TlsClientSocket connection, int poolWarmup) : base(endPoint, connection, poolWarmup)
    {
    }

    public void Initialize(ResponseChannel channel, ProxyEndpoint2 endpoint)
    {
        this.Options2 = endpoint;
        this.Session = channel;
        this.RequestParser = new BufferSegment(this.Reader, this.Buffer.Count);
    }

    protected override Task ValidateRequestAsync()
    {
        if (this.CurrentRequest.Result == null)
        {
            throw new InvalidOperationException("Invalid Response finish method call.");
        }

        // Continue results are left unfinished here.
        if (!this.CurrentRequest.Result.IsContinue)
        {
            this.CurrentRequest.Finish(null);
        }

        return Task.CompletedTask;
    }

    protected override async Task<PendingResponse> ReadRequestInfoAsync()
    {
        // This rejects a new read while the previous response's completion task is still pending.
        if (this.CurrentRequest != null && !this.CurrentRequest.CompletionTask.IsCompleted)
        {
            throw new InvalidOperationException("Invalid Response init method call.");
        }

        PendingResponse response = await this.Session.ReceiveAsync().ConfigureAwait(false);

        // A null response is an error only while the channel is still Open. With any other state,
        // the null is returned.
        if (response == null && this.Session.CurrentState == ConnectionState.Open)
        {
            throw new InvalidOperationException("Invalid Response state.");
        }

        return response;
    }

    protected override Task FinishProcessingAsync()
    {
        this.ParsedLength = 0;
        this.Session.Close(false);
        return this.WriteResponseAsync(ResponseStatus.ParserError);
    }

    protected override async Task TransitionAsync(ChannelState expected, ChannelState replacement)
    {
        if (this.State2 != expected)
        {
            throw new InvalidOperationException("Method called on invalid state.");
        }

        this.CurrentRequest.Finish(null);
        // State2 changes only after the headers task completes. If cancellation occurs first, the
        // wait throws and the state stays unchanged.
        await this.CurrentRequest.HeadersTask.WaitAsync(this.CancellationToken).ConfigureAwait(false);
        this.State2 = replacement;
    }
}
