using static System.Runtime.CompilerServices.MethodImplOptions;
using static System.FormattableString;

using System;
using System.Threading;
using System.ComponentModel;

/// <summary>
/// Utility class for facilitating asynchronous operations.
/// </summary>
/// <remarks>
/// <para>
/// Callbacks are delivered either to a thread-affine synchronization context,
/// or to the synchronization context captured by <see cref="AsyncOperationManager"/>.
/// When no custom synchronization context is present, callbacks are invoked in place.
/// </para>
/// </remarks>
internal class AsyncOperationHelper
{
    #region constructors

    private AsyncOperationHelper()
    {
        this.asyncOperation = AsyncOperationManager.CreateOperation(this);
    }

    /// <summary>
    /// On this path asyncOperation stays null. It is safe only because every caller checks
    /// HasAffineContext first and returns before using asyncOperation.
    /// </summary>
    private AsyncOperationHelper(ThreadAffineSynchronizationContext context)
    {
        this.affineContext = context;
    }

    /// <summary>
    /// Creates helper for asynchronous operation, which will notify on the thread-affine synchronization context
    /// registered for the current thread, or on the context captured by <see cref="AsyncOperationManager"/>
    /// when no such context is registered.
    /// </summary>
    /// <returns>A new instance of the <see cref="AsyncOperationHelper"/> class.</returns>
    public static AsyncOperationHelper CreateForCurrentThread()
    {
        // The context registered for this thread's managed id takes priority; without one, the
        // helper falls back to AsyncOperationManager.
        Optional<ThreadAffineSynchronizationContext> context = CollectionUtil.joc<int, ThreadAffineSynchronizationContext>(ThreadAffineSynchronizationContext.Contexts, Thread.CurrentThread.ManagedThreadId);
        if (!context.qfv)
            return new AsyncOperationHelper();

        return new AsyncOperationHelper(context.jsp());
    }

    /// <summary>
    /// Creates helper for asynchronous operation, which will notify on a new queued thread-affine synchronization context.
    /// </summary>
    /// <returns>A new instance of the <see cref="AsyncOperationHelper"/> class.</returns>
    public static AsyncOperationHelper CreateForPrimaryProvider()
    {
        return new AsyncOperationHelper(ThreadAffineSynchronizationContext.CreateQueued());
    }

    /// <summary>
    /// Creates helper for asynchronous operation, which will notify on a new unqueued thread-affine synchronization context.
    /// </summary>
    /// <returns>A new instance of the <see cref="AsyncOperationHelper"/> class.</returns>
    public static AsyncOperationHelper CreateForSecondaryProvider()
    {
        return new AsyncOperationHelper(ThreadAffineSynchronizationContext.CreateUnqueued());
    }

    /// <summary>Begins a queued operation scope on the thread-affine synchronization context.</summary>
    /// <returns>The operation scope.</returns>
    public static ThreadAffineSynchronizationContext.OperationScope GetPrimaryTracker()
    {
        return ThreadAffineSynchronizationContext.BeginQueuedScope();
    }

    /// <summary>Begins an unqueued operation scope on the thread-affine synchronization context.</summary>
    /// <returns>The operation scope.</returns>
    public static ThreadAffineSynchronizationContext.OperationScope GetSecondaryTracker()
    {
        return ThreadAffineSynchronizationContext.BeginUnqueuedScope();
    }

    #endregion

    #region properties

    private bool IsDefaultContext
    {
        get
        {
            // A null context or the base SynchronizationContext type posts nothing, so callbacks
            // run inline on the caller thread.
            return !HasAffineContext() && (asyncOperation.SynchronizationContext == null || asyncOperation.SynchronizationContext.GetType() == typeof(SynchronizationContext));
        }
    }

    /// <summary>Gets a value indicating whether callbacks are not queued on a thread-affine synchronization context.</summary>
    /// <value>
    /// <b>true</b> if no thread-affine synchronization context is used, or if it does not queue callbacks;
    /// otherwise, <b>false</b>.
    /// </value>
    public bool IsReady
    {
        get
        {
            return !HasAffineContext() || !affineContext.IsQueueingEnabled;
        }
    }

    #endregion

    #region methods

    private void EnsureNotCompleted()
    {
        // completed is set only by PostCompleted, so any Post, Send or PostCompleted after it
        // throws.
        if (this.completed || HasAffineContext() && this.affineContext.IsCompleted)
            throw new InvalidOperationException("Operation already completed.");
    }

    /// <summary>
    /// Notifies client on termination of the operation.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This event notifies the client synchronously on the caller thread if
    /// requested or if no custom synchronization context is being used.
    /// </para>
    /// <para>
    /// Otherwise the client is notified asynchronously on the synchronization context
    /// captured when this instance was created.
    /// </para>
    /// </remarks>
    public void PostCompleted<T>(bool invokeSynchronously, System.Action<T> callback, T state)
    {
        CompletedPostState<T> postState = new CompletedPostState<T>();
        postState.callback = callback;
        postState.state = state;

        // The check comes before the flag is set, so a second PostCompleted throws instead of
        // notifying twice.
        this.EnsureNotCompleted();

        // The flag is set before the callback runs, so a callback that re-enters sees the
        // operation as completed.
        this.completed = true;

        if (invokeSynchronously || this.IsDefaultContext)
            postState.callback(postState.state);
        else if (this.HasAffineContext())
            this.affineContext.Post(new System.Threading.SendOrPostCallback(postState.InvokeCallback), null);
        else
            this.asyncOperation.PostOperationCompleted(new System.Threading.SendOrPostCallback(postState.InvokeCallback), null);
    }

    /// <summary>
    /// Notifies the user asynchronously via the operation synchronization context.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Whether the operation will notify the user synchronously or asynchronously depends
    /// on the synchronization context, i.e. it is synchronous on a console application
    /// and asynchronous on a typical GUI application.
    /// </para>
    /// <para>
    /// The result of this outcome is that the delegate passed to this method will
    /// be invoked either synchronously (<b>in place</b>) or asynchronously (on the
    /// synchronization context) by this call. Therefore, when registering delegates with this method,
    /// safeguard all variables accessed in the delegates.
    /// </para>
    /// </remarks>
    public void Post<T>(System.Action<T> callback, T state)
    {
        PostState<T> postState = new PostState<T>();
        postState.callback = callback;
        postState.state = state;

        this.EnsureNotCompleted();

        if (this.HasAffineContext())
        {
            // State goes through the context as the post argument, unlike the stored-state path
            // below.
            this.affineContext.Post(new System.Threading.SendOrPostCallback(postState.InvokeCallbackTyped), postState.state);
        }
        else
        {
            if (this.IsDefaultContext)
                postState.callback(postState.state);
            else
                this.asyncOperation.Post(new System.Threading.SendOrPostCallback(postState.InvokeCallbackStored), null);
        }
    }

    /// <summary>
    /// Notifies the user synchronously via the operation synchronization context.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Whether the operation will notify the user in place or on the synchronization context depends
    /// on the synchronization context, i.e. it is in place on console application
    /// and on the context on a typical GUI application. The call waits until the delegate finishes.
    /// </para>
    /// <para>
    /// When registering delegates for use with this method, make sure the
    /// delegate will either be simple or thread-safe, as it may run on a different thread.
    /// </para>
    /// </remarks>
    public void Send<T>(System.Action<T> callback, T state)
    {
        SendState<T> sendState = new SendState<T>();
        sendState.callback = callback;
        sendState.state = state;

        this.EnsureNotCompleted();

        if (this.HasAffineContext())
        {
            affineContext.Send(new System.Threading.SendOrPostCallback(sendState.InvokeCallback), sendState.state);
        }
        else
        {
            if (this.IsDefaultContext)
            {
                sendState.callback(sendState.state);
            }
            else
            {
                // The call is emulated as a blocking post: this thread waits until the callback
                // signals. If the context runs on this same thread, the wait never returns.
                SendWaitState<T> waitState = new SendWaitState<T>();
                waitState.sendState = sendState;

                waitState.done = new System.Threading.ManualResetEvent(false);
                try
                {
                    this.asyncOperation.Post(new System.Threading.SendOrPostCallback(waitState.RunAndSignal), null);
                    waitState.done.WaitOne();
                }
                finally
                {
                    // The event is disposed even if the post throws, so the handle does not leak.
                    if (waitState.done != null)
                        ((IDisposable)waitState.done).Dispose();
                }
            }
        }
    }

    private bool HasAffineContext()
    {
        return affineContext != null;
    }

    #endregion

    #region data

    private readonly System.ComponentModel.AsyncOperation asyncOperation;
    private readonly ThreadAffineSynchronizationContext affineContext;
    private bool completed;

    #endregion

    private sealed class CompletedPostState<T>
    {
        public System.Action<T> callback;
        public T state;

        public CompletedPostState() { }

        [PostedCallback(2)]
        internal void InvokeCallback(object unused)
        {
            this.callback(this.state);
        }
    }

    private sealed class PostState<T>
    {
        public System.Action<T> callback;
        public T state;

        public PostState() { }

        [PostedCallback(2)]
        internal void InvokeCallbackTyped(object value)
        {
            this.callback((T)value);
        }
        [PostedCallback(2)]
        internal void InvokeCallbackStored(object unused)
        {
            this.callback(this.state);
        }
    }

    private sealed class SendState<T>
    {
        public System.Action<T> callback;
        public T state;

        public SendState() { }

        [PostedCallback(2)]
        internal void InvokeCallback(object value)
        {
            this.callback((T)value);
        }
    }

    private sealed class SendWaitState<T>
    {
        public System.Threading.ManualResetEvent done;
        public AsyncOperationHelper.SendState<T> sendState;

        public SendWaitState() { }

        [PostedCallback(2)]
        internal void RunAndSignal(object unused)
        {
            try
            {
                this.sendState.callback(this.sendState.state);
            }
            finally
            {
                // The signal fires in finally, so an exception in the callback still releases the
                // waiting sender; the exception stays on the context thread and never reaches the
                // sender.
                done.Set();
            }
        }
    }
}
