/*
 * Adapts an already-open stream to a socket-like transport, and provides a reusable awaitable that
 * carries one result or exception to a single continuation. NetworkChannel keeps fixed endpoints
 * and a timeout, and only its close path does real work. ResultAwaiter moves a shared continuation
 * slot between three states with compare-exchange, so completion and registration can race without
 * losing the continuation. ChannelMessages only holds message text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

/// <summary>
/// Reading and writing come from the stream wrapper base; connect, poll, send, receive and shutdown
/// all throw NotSupportedException.
/// </summary>
internal class NetworkChannel : AsyncStreamWrapper, ITransport2 {
  private readonly EndPoint _localEndPoint;
  private readonly EndPoint _remoteEndPoint;
  /// <summary>
  /// Stored and returned as set; nothing in this class applies it.
  /// </summary>
  private int _timeout;

  public NetworkChannel(Stream stream, EndPoint localEndPoint, EndPoint remoteEndPoint) : base(stream) {
    // Both endpoints are required because the properties hand them back unchanged.
    if (localEndPoint == null) throw new ArgumentNullException(nameof(localEndPoint));
    if (remoteEndPoint == null) throw new ArgumentNullException(nameof(remoteEndPoint));

    _localEndPoint = localEndPoint;
    _remoteEndPoint = remoteEndPoint;
  }

  public int Timeout {
    get => _timeout;
    set => _timeout = value;
  }

  /// <summary>
  /// Always reports connected; disposal does not change this value.
  /// </summary>
  public bool IsConnected => true;

  public EndPoint LocalEndPoint => _localEndPoint;

  public EndPoint RemoteEndPoint => _remoteEndPoint;

  /// <summary>
  /// Closing the transport is the same as disposing the channel.
  /// </summary>
  void ITransport2.Close() => Dispose();

  void ITransport2.Connect(EndPoint remoteEndPoint) {
    throw new NotSupportedException();
  }

  void ITransport2.Connect(string remoteHost, int remotePort) {
    throw new NotSupportedException();
  }

  bool ITransport2.Poll(int microSeconds, SelectMode2 mode) {
    throw new NotSupportedException();
  }

  public int Receive(byte[] buffer, int offset, int count, SocketFlags socketFlags) {
    throw new NotSupportedException();
  }

  public int Send(byte[] buffer, int offset, int count, SocketFlags socketFlags) {
    throw new NotSupportedException();
  }

  void ITransport2.Shutdown(SocketShutdown how) {
    throw new NotSupportedException();
  }
}

internal class ResultAwaiter<TResult> : INotifyCompletion
{
  private const string AsyncOperationNotAvailableError = "AsyncOperationResult is not available.";
  private static readonly Action s_completedSentinel = new Action(Sentinel.Instance.Noop);
  /// <summary>
  /// Holds FuncUtils.EmptyAction while nothing is registered or completed, the caller's action once
  /// one is registered, or s_completedSentinel once completion has been marked.
  /// </summary>
  private Action? _continuation;
  private Exception? _exception;
  /// <summary>
  /// Set by the first TrySetResult or TrySetException; GetResult throws InvalidOperationException
  /// until then.
  /// </summary>
  private bool _completed;
  private TResult? _result;

  public ResultAwaiter() => Reset();

  public bool IsSignaled => _continuation == s_completedSentinel;

  /// <summary>
  /// Lets await read the completion state; the same as IsSignaled.
  /// </summary>
  public bool IsCompleted => IsSignaled;

  public TResult GetResult()
  {
    if (!_completed)
      throw new InvalidOperationException(AsyncOperationNotAvailableError);
    if (_exception != null) ExceptionHelper.Rethrow(_exception);
    return _result!;
  }

  public ResultAwaiter<TResult> GetAwaiter() => this;

  public void OnCompleted(Action continuation) => SignalCompletion(continuation);

  public void UnsafeOnCompleted(Action continuation) => SignalCompletion(continuation);

  /// <summary>
  /// Only the first of TrySetResult, TrySetException or TryCancel takes effect, and later calls
  /// return false.
  /// </summary>
  public bool TrySetResult(TResult result) {
    if (_completed)
      return false;
    _result = result;
    _completed = true;
    SignalCompletion();
    return true;
  }

  public bool TrySetException(Exception exception) {
    if (_completed)
      return false;
    _exception = exception;
    _completed = true;
    SignalCompletion();
    return true;
  }

  public bool TryCancel() => TrySetException(new TaskCanceledException());

  /// <summary>
  /// The constructor calls this too, so a reused awaiter starts each operation with no result, no
  /// exception and an empty continuation slot.
  /// </summary>
  public void Reset()
  {
    _result = default;
    _exception = null;
    _continuation = FuncUtils.EmptyAction;
    _completed = false;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void SignalCompletion(Action continuation) {
    var action = _continuation;

    if (action == s_completedSentinel) {
      continuation();
      return;
    }

    if (Interlocked.CompareExchange(ref _continuation, continuation, FuncUtils.EmptyAction) == s_completedSentinel)
      continuation();
  }

  /// <summary>
  /// When the slot holds the empty action, it becomes the sentinel and nothing runs. When it holds
  /// a registered continuation, the slot is left unchanged and that continuation runs here.
  /// </summary>
  private void SignalCompletion() {
    if (_continuation == s_completedSentinel) return;
    var action = Interlocked.CompareExchange(ref _continuation, s_completedSentinel, FuncUtils.EmptyAction);
    if (action != FuncUtils.EmptyAction)
      action!();
  }

  [Serializable]
  private sealed class Sentinel {
    public static readonly Sentinel Instance = new Sentinel();

    internal void Noop() {
    }
  }
}

internal abstract class ChannelMessages {
  /// <summary>
  /// The {0} placeholder takes one format argument.
  /// </summary>
  public const string ChannelNameFormat = "Network channel: {0} #";
  public const string OperationAfterShutdownMessage = "Cannot run operation after shutdown.";
  public const string UnexpectedCallMessage = "Unexpected method call.";
  public const string ReadInProgressMessage = "Another read operation is in progress.";
  public const string WriteInProgressMessage = "Another write operation is in progress.";
}
