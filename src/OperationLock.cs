using static System.Runtime.CompilerServices.MethodImplOptions;
using static System.FormattableString;

using System;
using System.Threading;

/// <summary>
/// Provides exclusive locking/operation support.
/// </summary>
/// <remarks>
/// <para>
/// Warning: This class is an internal operation serializer for our services.
/// Do not use it in your applications, you likely won't need it.
/// </para>
/// </remarks>
internal class OperationLock
{
    #region inner types

    /// <summary>
    /// Disposable object for releasing the lock using <c>using</c> statement.
    /// </summary>
    private class LockReleaser : IDisposable
    {
        /// <summary>Initializes a new instance of the <see cref="LockReleaser"/> class.</summary>
        /// <param name="lockOwner"><see cref="OperationLock"/> object to release.</param>
        public LockReleaser(OperationLock lockOwner)
        {
            owner = lockOwner;
        }

        private OperationLock owner;

        /// <summary>Releases the lock acquired by <see cref="OperationLock.Acquire"/> and <see cref="OperationLock.TryAcquire"/> methods.</summary>
        /// <exception cref="InvalidOperationException">Lock has been released already.</exception>
        public void Dispose()
        {
            // A second Dispose finds owner already null and throws, so one releaser can never exit
            // the monitor twice.
            OperationLock parent = owner;
            if (parent == null)
                throw new InvalidOperationException("Lock unlocked twice.");

            // Release calls Monitor.Exit, so Dispose must run on the thread that acquired the
            // lock; on any other thread Monitor.Exit throws SynchronizationLockException.
            owner.Release();
            owner = null;

            GC.SuppressFinalize(this);
        }
    }

    #endregion

    #region constructors

    /// <summary>Initializes a new instance of the <see cref="OperationLock"/> class.</summary>
    public OperationLock()
    {
        // This is a private monitor object, so outside code cannot lock on it and stall
        // TryAcquire.
        lockObject = new object();
    }

    #endregion

    #region properties

    /// <summary>Gets the value indicating whether this operation is busy executing another operation.</summary>
    /// <value>
    /// <b>true</b> if this operation instance is acquired for execution and has not been released,
    /// which means it is busy processing some operation;
    /// <b>false</b> otherwise.
    /// </value>
    public bool IsLocked { get { return lockCount > 0; } }

    #endregion

    #region methods

    /// <summary>
    /// Acquires the exclusive lock on this <see cref="OperationLock"/> instance and returns
    /// <see cref="IDisposable"/> object to release the lock.
    /// </summary>
    /// <returns>
    /// Object for releasing the lock using <c>using</c> statement.
    /// </returns>
    /// <exception cref="InvalidOperationException">The lock on this <see cref="OperationLock"/> instance could not be acquired.</exception>
    public IDisposable Acquire()
    {
        IDisposable result;

        if (!TryAcquire(out result))
            throw new InvalidOperationException("Another operation is pending.");

        return result;
    }

    /// <summary>
    /// Attempts to acquire the exclusive lock on this <see cref="OperationLock"/> instance, and
    /// returns <see cref="IDisposable"/> object to release the lock.
    /// </summary>
    /// <param name="releaser">
    /// Object which is used for releasing the lock using <c>using</c> statement, or <b>null</b> to indicate
    /// that the lock on this <see cref="OperationLock"/> instance could not be acquired.
    /// </param>
    /// <returns>
    /// <b>true</b> if the lock was acquired by the current thread; otherwise, <b>false</b>.
    /// </returns>
    public bool TryAcquire(out IDisposable releaser)
    {
        // Monitor.TryEnter with no timeout never waits: a busy lock fails at once, and Acquire
        // turns that failure into an exception.
        bool lockedResult = Monitor.TryEnter(lockObject);
        if (!lockedResult)
        {
            releaser = null;
            return false;
        }
        // The count is changed only while the monitor is held. Monitor is re-entrant, so a second
        // acquire on the same thread succeeds and the count reaches 2.
        lockCount++;
        releaser = new LockReleaser(this);
        return true;
    }

    /// <summary>
    /// The count is decremented before the exit so that IsLocked never reads above zero after the
    /// monitor is free.
    /// </summary>
    private void Release()
    {
        lockCount--;
        Monitor.Exit(lockObject);
    }

    #endregion

    #region data

    private readonly object lockObject;
    private int lockCount;

    #endregion
}
