/*
 * Tracks one asynchronous data operation: its kind, buffer segment, ids, token and timeout, plus
 * one outcome that is a result, an exception or a cancellation. The outcome methods write the
 * local result or exception field and forward to the optional CompletionSource, whose Task is
 * exposed. Whichever outcome method runs first sets IsCompleted, and later calls return early.
 * Apart from the outcome, it keeps an interlocked pending counter, a high-water mark of that
 * counter, and a lazily created list of collected exceptions that does not complete the request.
 * Initialize sets the per-use fields for reuse, and Reset and Start call virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal class DataRequest : IDataRequest
{
  private SynchronizedList<Exception> exceptions;
  private int minTimeout;
  private int pendingCount;
  private int? result;
  private Exception _exception;
  private int connectionId;
  private CompletionSource<int> completion;
  private CancellationTokenSource dataFlowSource;
  private bool isCompleted;
  private TimeSpan timeout;
  private HandshakeRoles kind;
  private CancellationToken token;
  private long id;
  private Task<int> task;
  private ByteSegment<byte> segment;

  /// <summary>
  /// Convenience form with a fresh CompletionSource, no cancellation token and timeout -1.
  /// </summary>
  public DataRequest(
    HandshakeRoles kind,
    ByteSegment<byte> segment,
    int connectionId,
    long id,
    CancellationTokenSource dataFlowCts)
    : this(kind, segment, new CompletionSource<int>(), connectionId, id, CancellationToken.None, dataFlowCts, -1)
  {
  }

  public DataRequest(
    HandshakeRoles kind,
    ByteSegment<byte> segment,
    CompletionSource<int> completion,
    int connectionId,
    long id,
    CancellationToken token,
    CancellationTokenSource dataFlowCts,
    int timeoutInMs = -1)
  {
    this.Initialize(kind, segment, completion, connectionId, id, token, dataFlowCts, timeoutInMs);
  }

  /// <summary>
  /// Skips Initialize and sets only Kind, so Completion and Task stay null and the outcome methods
  /// update only local fields.
  /// </summary>
  protected DataRequest() => this.Kind = HandshakeRoles.Completed;

  public int ConnectionId
  {
    get => this.connectionId;
    private set => this.connectionId = value;
  }

  public CompletionSource<int> Completion
  {
    get => this.completion;
    private set => this.completion = value;
  }

  public CancellationTokenSource DataFlowSource
  {
    get => this.dataFlowSource;
    private set => this.dataFlowSource = value;
  }

  public bool IsCompleted
  {
    get => this.isCompleted;
    private set => this.isCompleted = value;
  }

  public virtual void Observe(Either<Exception, int> either)
  {
    if (this.IsCompleted)
      return;
    // Match picks the exception or the result branch; the private helpers it calls are only
    // reached through the IsCompleted guard above.
    either.Match(new Action<Exception>(this.CompleteWithException), new Action<int>(this.CompleteWithResult));
  }

  public virtual void SetException(Exception exception)
  {
    if (this.IsCompleted)
      return;
    this._exception = exception;
    this.IsCompleted = true;
    // Completion is null for instances built by the protected constructor, so the source is only
    // touched when it is present.
    if (this.Completion != null)
      this.Completion.SetException(exception);
  }

  public void SetResult(int value)
  {
    if (this.IsCompleted)
      return;
    this.result = new int?(value);
    this.IsCompleted = true;
    if (this.Completion != null)
      this.Completion.SetResult(value);
  }

  public virtual void Cancel()
  {
    if (this.IsCompleted)
      return;
    // The stored OperationCanceledException makes Result throw after cancellation, while the task
    // itself is marked canceled rather than faulted.
    this._exception = (Exception) new OperationCanceledException();
    this.IsCompleted = true;
    if (this.Completion != null)
      this.Completion.SetCanceled();
  }

  public virtual void AddException(Exception exception)
  {
    if (exception == null)
      throw new ArgumentNullException(nameof (exception));
    // Publishes the list once; a losing thread's new list is discarded, and both threads add to
    // the winner.
    Interlocked.CompareExchange<SynchronizedList<Exception>>(ref this.exceptions, new SynchronizedList<Exception>(), (SynchronizedList<Exception>) null);
    this.exceptions.Add(exception);
  }

  /// <summary>
  /// True after the first AddException, because GetExceptions returns null until then.
  /// </summary>
  public virtual bool HasExceptions() => this.GetExceptions() != null;

  public virtual Optional<Exception> FirstException => (Optional<Exception>) this.Exceptions.FirstOrDefault<Exception>();

  public int AddPending(int amount)
  {
    // Interlocked.Add returns the new total, which also feeds the high-water mark. A negative
    // amount lowers the count but never the mark.
    int count = Interlocked.Add(ref this.pendingCount, amount);
    this.UpdateMinTimeout(count);
    return count;
  }

  /// <summary>
  /// Does not touch minTimeout, so the mark keeps the peak count reached.
  /// </summary>
  public int ReleasePending() => Interlocked.Decrement(ref this.pendingCount);

  public TimeSpan Timeout
  {
    get => this.timeout;
    private set => this.timeout = value;
  }

  public IEnumerable<Exception> Exceptions
  {
    get
    {
      SynchronizedList<Exception> exceptions = this.GetExceptions();
      if (exceptions == null)
        return Enumerable.Empty<Exception>();
      // Returns a snapshot array, so callers can enumerate it while other threads keep adding.
      return exceptions.ToArray();
    }
  }

  /// <summary>
  /// CompareExchange with the same comparand and value is an atomic read: it writes -1 only when
  /// the field already holds -1.
  /// </summary>
  public int MinTimeout => Interlocked.CompareExchange(ref this.minTimeout, -1, -1);

  public HandshakeRoles Kind
  {
    get => this.kind;
    private set => this.kind = value;
  }

  public CancellationToken Token
  {
    get => this.token;
    private set => this.token = value;
  }

  public long Id
  {
    get => this.id;
    private set => this.id = value;
  }

  public virtual Task<int> Task
  {
    get => this.task;
    private set => this.task = value;
  }

  public ByteSegment<byte> Segment
  {
    get => this.segment;
    private set => this.segment = value;
  }

  public bool IsEmpty => this.Segment.IsEmpty;

  public int PendingCount => Interlocked.CompareExchange(ref this.pendingCount, -1, -1);

  public int? Result
  {
    get
    {
      // Rethrows a stored exception, including the one set by Cancel, instead of returning the
      // nullable result.
      if (this._exception != null)
        ExceptionHelper.Rethrow(this._exception);
      return this.result;
    }
  }

  public int AcquirePending()
  {
    int count = Interlocked.Increment(ref this.pendingCount);
    this.UpdateMinTimeout(count);
    return count;
  }

  public override string ToString() => StringFormatter.Format("DataRequest - Id: {0}, Type: {1}, ConnectionId: {2}, Task.IsCompleted: {3}", (object) this.Id, (object) TlsHelpers.GetDirectionName(this.Kind), (object) this.ConnectionId, (object) this.IsCompleted);

  public void Start() => this.OnStart();

  public void Reset()
  {
    this.Kind = HandshakeRoles.Completed;
    this.OnReset();
  }

  public void Initialize(
    HandshakeRoles kind,
    ByteSegment<byte> segment,
    CompletionSource<int> completion,
    int connectionId,
    long id,
    CancellationToken token,
    CancellationTokenSource dataFlowCts,
    int timeoutInMs)
  {
    // Validation happens before any assignment; -1 is the only negative timeout accepted.
    if (dataFlowCts == null)
      throw new ArgumentNullException(nameof (dataFlowCts));
    if (timeoutInMs < -1)
      throw new ArgumentOutOfRangeException(nameof (timeoutInMs));
    this.Kind = kind;
    this.Segment = segment;
    this.Completion = completion;
    this.ConnectionId = connectionId;
    this.Id = id;
    this.Token = token;
    if (this.Completion != null)
      this.Task = this.Completion.Task;
    // Every request starts with one pending unit, and the mark starts at that same value of 1.
    this.pendingCount = 1;
    this.minTimeout = this.pendingCount;
    this.DataFlowSource = dataFlowCts;
    this.Timeout = TimeSpan.FromMilliseconds((double) timeoutInMs);
    this.IsCompleted = false;
    this.result = new int?();
    this._exception = (Exception) null;
  }

  protected virtual void OnReset()
  {
  }

  protected virtual void OnStart()
  {
  }

  /// <summary>
  /// Atomic read of the list reference: the swap stores EmptyExceptions only where it is already
  /// present, so the field never changes here.
  /// </summary>
  private SynchronizedList<Exception> GetExceptions() => Interlocked.CompareExchange<SynchronizedList<Exception>>(ref this.exceptions, DataRequest.EmptyExceptions, DataRequest.EmptyExceptions);

  /// <summary>
  /// Raises minTimeout to value when value is at least the current mark. With mark 2 and value 3, 2
  /// ≤ 3 and the CAS stores 3; with value 1 the loop never runs. A failed CAS retries against the
  /// newer mark and stops once that mark exceeds value.
  /// </summary>
  private void UpdateMinTimeout(int value)
  {
    int current = this.MinTimeout;
    while (current <= value)
    {
      int previous = Interlocked.CompareExchange(ref this.minTimeout, value, current);
      if (previous == current)
        return;
      current = previous;
    }
  }

  static DataRequest() => DataRequest.EmptyExceptions = new SynchronizedList<Exception>();

  private static readonly SynchronizedList<Exception> EmptyExceptions;

  private void CompleteWithException(Exception exception)
  {
    this._exception = exception;
    this.IsCompleted = true;
    if (this.Completion != null)
      this.Completion.SetException(exception);
  }

  private void CompleteWithResult(int value)
  {
    this.result = new int?(value);
    this.IsCompleted = true;
    if (this.Completion != null)
      this.Completion.SetResult(value);
  }
}
