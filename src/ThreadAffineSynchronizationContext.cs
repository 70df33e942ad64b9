using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Ensures the continuation to the TAP Async/Await Pattern returns on the current thread.
/// </summary>
/// <remarks>
/// <para>
/// This synchronization context represents current thread and executes all work on
/// the thread that it was created on. In the Event-Based Asynchronous Pattern,
/// any event may be raised on a thread, which is not the thread, on which the operation started.
/// This pattern was transformed to Async/Await Pattern with the TaskCompletionSource&lt;T&gt;; the operation
/// always returns on thread-pool. <c>ThreadAffineSynchronizationContext</c> ensures
/// that the operation returns on the thread, which called the initial asynchronous operation.
/// </para>
/// </remarks>
internal class ThreadAffineSynchronizationContext
    : SynchronizationContext, IDisposable
{
  /// <summary>
  /// Registry keyed by managed thread id. It holds at most one context per thread, because the
  /// constructor throws when the id is already present.
  /// </summary>
  static private readonly ConcurrentDictionary<int, ThreadAffineSynchronizationContext> _queues = new();
  private const string ContextAlreadyCreatedMessage = "LegacyEventConventionInTapSynchronizationContext for thread '{0}' already created.";
  private const string CurrentContextCreatedByDifferentThreadMessage = "Detected unexpected thread (#Id = {0}). Callbacks should run on thread with id '{1}', which created this instance.";
  private readonly SynchronizationContext _callback;
  private readonly int _threadId;
  private readonly BlockingCollection<PostedWork> _queue;
  private int _operationCount;
  private readonly OperationCounter<ThreadAffineSynchronizationContext> _referenceCounter;
  private bool _disposed;
  public static IDictionary<int, ThreadAffineSynchronizationContext> Contexts { get => _queues; }

  /// <summary>
  /// Creates synchronization context suitable for managed thread.
  /// </summary>
  /// <returns>Context for current thread.</returns>
  /// <exception cref="InvalidOperationException">Context for current thread already created.</exception>
  public static ThreadAffineSynchronizationContext CreateQueued() => new(true);

  /// <summary>
  /// Creates synchronization context suitable for asynchronous thread-pool thread.
  /// </summary>
  /// <returns>Context for current thread.</returns>
  /// <exception cref="InvalidOperationException">Context for current thread already created.</exception>
  public static ThreadAffineSynchronizationContext CreateUnqueued() => new(false);

  /// <summary>
  /// Returns context for current thread. If context was created by <c>CreateUnqueued</c>, context for current thread is returned.
  /// If no context was created for current thread, new synchronized context suitable for managed thread is returned.
  /// </summary>
  /// <returns>Synchronization context created for current thread.</returns>
  public static ThreadAffineSynchronizationContext GetOrCreateQueued()
  {
    // An existing context is returned whatever its queueing mode, so the caller may get an
    // unqueued one.
    int threadId = Thread.CurrentThread.ManagedThreadId;
    if (_queues.TryGetValue(threadId, out var context)){
      return context;
    }
    var newContext = new ThreadAffineSynchronizationContext(isQueueingEnabled: true);

    return newContext;
  }

  /// <summary>
  /// Returns context for current thread. If context was created by <c>CreateQueued</c>, context for current thread is returned.
  /// If no context was created for current thread, new synchronized context suitable for thread-pool thread is returned.
  /// </summary>
  /// <returns>Synchronization context created for current thread.</returns>
  public static ThreadAffineSynchronizationContext GetOrCreateUnqueued()
  {
    // An existing context is returned whatever its queueing mode, so the caller may get a queued
    // one.
    int threadId = Thread.CurrentThread.ManagedThreadId;
    if (_queues.TryGetValue(threadId, out var context))
    {
      return context;
    }
    var newContext = new ThreadAffineSynchronizationContext(isQueueingEnabled: false);

    return newContext;
  }

  /// <summary>
  /// Creates synchronized context for managed thread; OperationStarted was called. Disposing the instance, will call OperationCompleted.
  /// </summary>
  /// <returns>OperationStarted was called on the context.</returns>
  public static OperationScope BeginQueuedScope()
  {
    int threadId = Thread.CurrentThread.ManagedThreadId;
    if (!_queues.TryGetValue(threadId, out var context)){
     // A newly created context already has its initial reference, so no AcquireReference call is
     // needed. The scope's ReleaseReference balances that initial reference.
     return new OperationScope(CreateQueued(), true);
    }
    // An existing context gets an extra reference, so this scope's ReleaseReference does not
    // consume another owner's reference.
    context.AcquireReference();
    return new OperationScope(context, true);
  }

  /// <summary>
  /// Creates synchronized context for thread-pool thread; OperationStarted was called.
  /// </summary>
  /// <returns>OperationStarted was called on the context.</returns>
  public static OperationScope BeginUnqueuedScope()
  {
    int threadId = Thread.CurrentThread.ManagedThreadId;
    if (!_queues.TryGetValue(threadId, out var context))
    {
      return new OperationScope(CreateUnqueued(), false);
    }
    context.AcquireReference();
    return new OperationScope(context, false);
  }

  /// <summary>
  /// Callbacks from other threads are queued and executed on the thread, which created this instance.
  /// </summary>
  public bool IsQueueingEnabled { get; private set; }

  /// <summary>
  /// Underlying queue is closed.
  /// </summary>
  public bool IsCompleted { get; private set; }
  /// <summary>
  /// This is the reference count, not the count changed by OperationStarted and OperationCompleted.
  /// </summary>
  public int OperationCount { get => _referenceCounter.Value; }

  /// <summary>
  /// Raises the synchronization context reference count, so it will stay alive.
  /// </summary>
  /// <returns>New reference count.</returns>
  /// <exception cref="ObjectDisposedException">Context is already disposed.</exception>
  public int AcquireReference()
  {
    ValidateDispose();
    return _referenceCounter.Increment();
  }

  /// <summary>
  /// Lowers the synchronization context reference count.
  /// </summary>
  /// <returns>New reference count.</returns>
  /// <exception cref="ObjectDisposedException">Context is already disposed.</exception>
  public int ReleaseReference()
  {
    ValidateDispose();
    return _referenceCounter.Decrement();
  }
  public override void Post(SendOrPostCallback d, object state)
  {
    ValidateDispose();
    if (d == null) throw new ArgumentNullException(nameof(d));
    if (ScheduleOrInvokeCallback(d, state)) return;
    if (_callback != null)
    {
      _callback.Post(d, state);
    }
    else
    {
      // With no previous context the callback runs on the thread pool. Its exceptions are observed
      // so that they do not go unobserved.
      TaskExtensions.ObserveExceptions(CompletedTasks.Run(o => d(o), state));
    }
  }
  public override void Send(SendOrPostCallback d, object state)
  {
    ValidateDispose();
    if (d == null) throw new ArgumentNullException(nameof(d));
    if (ScheduleOrInvokeCallback(d, state)) return;
    if (_callback == null)
    {
      // With no previous context, Send runs the callback synchronously on the calling thread.
      d(state);
    }
    else
    {
      _callback.Send(d, state);
    }
  }

  public override void OperationStarted()
  {
    ValidateDispose();
    Interlocked.Increment(ref _operationCount);
  }
  public override void OperationCompleted()
  {
    ValidateDispose();
    // The queue is closed only when the last started operation completes. For example, two
    // OperationStarted calls and one OperationCompleted leave it open. Unqueued contexts have no
    // queue to close.
    if (Interlocked.Decrement(ref _operationCount) != 0) return;
    if (_queue is null) return;
    _queue.CompleteAdding();
    IsCompleted = true;
  }

  /// <summary>
  /// Process the queue.
  /// </summary>
  /// <exception cref="InvalidOperationException">Current thread is not the thread, which created the current instance.</exception>
  public void DrainQueue()
  {
    // Only the creating thread may drain, since the whole point is to run queued work on that
    // thread.
    if (!IsCurrentThread) throw new InvalidOperationException(StringFormatter.Format(CurrentContextCreatedByDifferentThreadMessage, Thread.CurrentThread.ManagedThreadId, _threadId));
    // The enumeration blocks while the queue is empty and ends only after CompleteAdding, when the
    // operation count returns to zero.
    foreach (var call in _queue.GetConsumingEnumerable()) call.Run();
  }

  /// <summary>
  /// Returns this instance.
  /// </summary>
  /// <returns>This instance.</returns>
  /// <remarks>
  /// Returns same instance. Under normal circumstances,
  /// signaling on ThreadAffineSynchronizationContext must be resolved
  /// on the thread, which had created this instance. Copies are not required.
  /// </remarks>
  public override SynchronizationContext CreateCopy() => this;

  /// <summary>
  /// Disposes the current synchronized context. Further operations with disposed instance will throw exception.
  /// </summary>
  public void Dispose()
  {
    // Removing the registration lets this thread create a new context afterwards.
    bool removed = _queues.TryRemove(_threadId, out var context);
    if (_queue is not null)
    {
      _queue.Dispose();
    }
    _disposed = true;
  }

  private ThreadAffineSynchronizationContext(bool isQueueingEnabled)
  {
    this.IsQueueingEnabled = isQueueingEnabled;
    _threadId = Thread.CurrentThread.ManagedThreadId;
    // The context that was current at construction becomes the fallback target for work that is
    // not queued.
    _callback = Current;
    _queue = null;
    if (isQueueingEnabled) _queue = new BlockingCollection<PostedWork>();
    // Registration happens before the reference counter exists, so a duplicate creation on the
    // same thread throws here.
    if (!_queues.TryAdd(_threadId, this))
      throw new InvalidOperationException(StringFormatter.Format(ContextAlreadyCreatedMessage, _threadId));
    // The count starts at 1, which stands for the reference held by the creator.
    _referenceCounter = new OperationCounter<ThreadAffineSynchronizationContext>(1, this);
    IsCompleted = false;
    _disposed = false;
  }

  private void ValidateDispose()
  {
    if (_disposed)
      throw new ObjectDisposedException("LegacyEventConventionInTapSynchronizationContext");
  }
  private bool ScheduleOrInvokeCallback(SendOrPostCallback d, object state)
  {
    // Returning false hands the call to the previous context or to the thread pool in Post and
    // Send.
    if (!IsQueueingEnabled) return false;
    var isCurrentThread = IsCurrentThread;
    if (isCurrentThread)
    {
      // On the owning thread the callback runs inline. Queuing it there would make the thread wait
      // on work that only it can drain.
      d(state);
      return true;
    }
    // From any other thread the caller blocks until the owning thread runs this item in
    // DrainQueue. So Post waits here just like Send.
    var pair = new PostedWork(d, state);
    _queue.Add(pair);
    // An exception thrown by the callback on the owning thread is rethrown here, on the sending
    // thread.
    TaskExtensions.WaitRethrowFirst(pair.completion.Task);
    return true;
  }
  private bool IsCurrentThread => Thread.CurrentThread.ManagedThreadId == _threadId;
  public struct PostedWork
  {
    public PostedWork(SendOrPostCallback d, object state)
    {
      _d = d;
      _state = state;
      completion = new CompletionSource<Unit>();
    }
    public void Run()
    {
      try
      {
        _d(_state);
        completion.SetResult(Unit.Value);
      }
      catch (Exception ex)
      {
        // The failure is stored for the waiting sender instead of propagating, so one failing
        // callback does not end the DrainQueue loop.
        completion.SetException(ex);
      }
    }
    [SensitiveData]
    private SendOrPostCallback _d;
    [SensitiveData]
    private object _state;
    [SensitiveData]
    public CompletionSource<Unit> completion;
  }
  public class OperationScope : IDisposable
  {
    public OperationScope(ThreadAffineSynchronizationContext context, bool post)
    {
      if (context is null) throw new ArgumentNullException(nameof(context));
      _post = post;
      Context = context;
      Context.OperationStarted();
    }
    private readonly bool _post;
    public ThreadAffineSynchronizationContext Context { get; private set; }

    public void Dispose()
    {
      // OperationCompleted runs only for scopes built with post set to true, so only those can
      // close the queue. The constructor calls OperationStarted for every scope.
      if (_post)
      {
        Context.OperationCompleted();
      }
      Context.ReleaseReference();
    }
  }
}
