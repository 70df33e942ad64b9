/*
 * Processes one proxied request at a time over a response channel. Initialize stores the channel
 * and endpoint options. ReadRequestInfoAsync pulls the next pending response from that channel.
 * FinishProcessingAsync polls the current request until it closes or gets a final status, and
 * writes a 400 reply if none arrives. ValidateRequestAsync and TransitionAsync both mark headers
 * received on the shared CurrentRequest.
 */
using System;
using System.Threading.Tasks;

internal class ProxyRequest : HttpRequestProcessor, IRecordWriter
{
  /// <inheritdoc />
  public override string ProtocolName => "request";

  /// <inheritdoc />
  public override bool IsSecure => true;

  /// <inheritdoc />
  public override bool IsResponseExpected => false;

  /// <inheritdoc />
  public override bool IsHostHeaderOptional => Options2.HasHostOverride;

  /// <inheritdoc />
  public override bool IsRealIpHeaderOptional => Options2.HttpXRealIp;

  /// <inheritdoc />
  public override bool IsForwardedForOptional => Options2.HttpXForwardedFor;

  /// <inheritdoc />
  public override bool IsSslCertHeaderOptional => Options2.HttpXSslCert.HasValue;


  public ProxyRequest(string method, RequestTarget target, int id) : base(method, target, id)
  {
  }



  /// <inheritdoc />
  public void Initialize(ResponseChannel channel, ProxyEndpoint2 endpoint)
  {
    // The optional-header properties read Options2, so their values depend on this method having
    // run.
    Session = channel;
    Options2 = endpoint;
    ArraySegment<byte> buffer = Buffer;
    RequestParser = new BufferSegment(Reader, buffer.Count);
  }


  /// <inheritdoc />
  protected override async Task ValidateRequestAsync()
  {
    // On an upgrade, headers are marked received only after the current request has completed.
    if (HasUpgrade)
      await CurrentRequest.CompletionTask.WaitAsync(CancellationToken).ConfigureAwait(false);

    CurrentRequest.SetHeadersReceived();
  }


  /// <inheritdoc />
  protected override async Task<PendingResponse> ReadRequestInfoAsync()
  {
    // A new read is refused while the current request's headers are still pending; with no current
    // request the check passes.
    if (CurrentRequest != null && !CurrentRequest.HeadersTask.IsCompleted)
      throw new InvalidOperationException("Invalid Request init method call.");

    PendingResponse message = await Session.SendAsync().ConfigureAwait(false);
    // A null message is accepted only when the session is no longer Open.
    if (message == null && Session.CurrentState == ConnectionState.Open)
      throw new InvalidOperationException("Invalid Request state.");

    return message;
  }


  /// <inheritdoc />
  protected override async Task FinishProcessingAsync()
  {
    ParsedLength = 0;
    // Polls every 10 ms. A status that is not Continue counts as final and ends processing through
    // TransitionAsync.
    while (!CurrentRequest.IsClosed())
    {
      ResponseStatus status = CurrentRequest.Result;
      if (status != null && !status.IsContinue)
      {
        await TransitionAsync(ChannelState.Active, ChannelState.Active).ConfigureAwait(false);
        return;
      }
      await Task.Delay(10).ConfigureAwait(false);
    }

    if (PreviousRequest != null)
      await PreviousRequest.CompletionTask.WaitAsync(CancellationToken).ConfigureAwait(false);

    // Nothing is written back when the channel is closing, or when the previous request
    // already failed. A missing previous request or result counts as not failed.
    if (IsClosing || (PreviousRequest?.Result?.IsFailure).GetValueOrDefault())
      return;

    if (IsVerboseEnabled())
      LogInfo($"HTTP response({CurrentRequest?.RequestId}): HTTP/1.1 400 BAD request not understood by proxy.");
    // This point is reached only when the request closed without a final status.
    CurrentRequest.Result = ResponseStatus.ParserError;
    await WriteAsync(BadRequestResponse).ConfigureAwait(false);
  }


  /// <inheritdoc />
  protected override async Task TransitionAsync(ChannelState fromState, ChannelState toState)
  {
    // With Active to Active, this acts as a check that the channel is already active.
    if (State2 != fromState)
      throw new InvalidOperationException("Method called on invalid state.");

    CurrentRequest.SetHeadersReceived();
    await CurrentRequest.CompletionTask.WaitAsync(CancellationToken).ConfigureAwait(false);
    State2 = toState;
  }
}
