using System.Threading;

/// <summary>
/// Provides synchronization functions.
/// </summary>
internal sealed class AtomicFlag
{
    #region Fields

    /// <summary>
    /// Flag status.
    /// 0 = unset, 1 = set
    /// </summary>
    private int m_status;
    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the AtomicFlag class.
    /// </summary>
    public AtomicFlag()
    {
        m_status = (int)Status.Unset;   /* created in an unlocked state */
    }
    #endregion

    #region Properties

    /// <summary>
    /// Gets a value that indicates whether the object is locked.
    /// </summary>
    public bool IsLocked => Interlocked.CompareExchange(ref m_status, -1, -1) == (int)Status.Set;

    /// <summary>
    /// Gets a value that indicates whether the object is unlocked (vice versa).
    /// </summary>
    public bool IsUnlocked => !IsLocked;
    #endregion

    #region Methods

    /// <summary>
    /// Locks the object.
    /// </summary>
    /// <returns>
    /// true if the calling thread obtained the lock. 
    /// false if the object was already locked.
    /// </returns>
    public bool TryAcquire()
    {
        // Only the 0 to 1 transition succeeds, so of several concurrent callers exactly one gets
        // true.
        return Interlocked.CompareExchange(ref m_status, (int)Status.Set, (int)Status.Unset) == (int)Status.Unset;
    }

    /// <summary>
    /// Unlocks the object.
    /// </summary>
    /// <returns>
    /// true if the calling thread unlocked the lock.
    /// false if the object was not locked.
    /// </returns>
    public bool Release()
    {
        // Any thread may release; releasing an unset flag changes nothing and returns false rather
        // than throwing.
        return Interlocked.CompareExchange(ref m_status, (int)Status.Unset, (int)Status.Set) == (int)Status.Set;
    }

    /// <summary>
    /// Represents status of the flag.
    /// </summary>
    private enum Status : int
    {
        /// <summary>
        /// Represents released status.
        /// </summary>
        Unset = 0,

        /// <summary>
        /// Represents used status.
        /// </summary>
        Set = 1,
    }
    #endregion
}
