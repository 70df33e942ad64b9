using System.Threading;

/// <summary>
/// A thread-safe two-state gate. It starts open (clear); the Try methods close it only when it is
/// open, so of several concurrent callers exactly one wins, and Clear or Reset opens it again.
/// </summary>
internal class AccessGate
{
    private int state;

    private bool TryCloseCore() => Interlocked.CompareExchange(ref state, 1, 0) == 0;

    private bool IsClosedCore => Volatile.Read(ref state) == 1;

    public bool TrySet() => TryCloseCore();

    public bool TryEnter() => TryCloseCore();

    public bool TryAcquire() => TryCloseCore();

    public bool TryClose() => TryCloseCore();

    /// <summary>
    /// Marks the owner released; true only for the first call since the last Reset.
    /// </summary>
    public bool TryRelease() => TryCloseCore();

    public bool wrc() => TryCloseCore();

    public void Close() => Volatile.Write(ref state, 1);

    public bool IsSet => IsClosedCore;

    public bool IsAcquired => IsClosedCore;

    public bool IsClosed => IsClosedCore;

    public bool IsReleased => IsClosedCore;

    public bool IsEnabled => IsClosedCore;

    public bool IsClear => !IsClosedCore;

    public bool IsOpen => !IsClosedCore;

    public void Clear() => Volatile.Write(ref state, 0);

    public void Reset() => Volatile.Write(ref state, 0);

    public void wrd() => Volatile.Write(ref state, 0);
}
