/*
 * Forwards reads and writes to an inner channel unchanged, but skips disposing and flushing it
 * while a shared switch is enabled. The switch is read on every call, so whether cleanup happens
 * depends on its state at that moment. Type lookups pass through to the inner channel.
 */
using System;
using System.Threading.Tasks;

/// <summary>
/// A channel wrapper whose dispose and flush operations are skipped while the cleanup suppression switch is set.
/// </summary>
internal class CleanupSuppressingChannel : IChannel, IAsyncReadWriter, IBufferedChannel, IDisposable, IAsyncDisposable, IAsyncReader, IObjectResolver
{
    #region Private fields
    private readonly IChannel _innerChannel;
    private readonly AccessGate _suppressCleanupSwitch;
    #endregion


    #region Ctor & Dispose
    public CleanupSuppressingChannel(IChannel innerChannel, AccessGate suppressCleanupSwitch)
    {
        if (innerChannel == null)
        {
            throw new ArgumentNullException(nameof(innerChannel));
        }

        if (suppressCleanupSwitch == null)
        {
            throw new ArgumentNullException(nameof(suppressCleanupSwitch));
        }

        _innerChannel = innerChannel;
        _suppressCleanupSwitch = suppressCleanupSwitch;
    }


    public void Dispose()
    {
        // While the switch is enabled, Dispose leaves the inner channel open. A later call after
        // the switch clears will still dispose it.
        if (_suppressCleanupSwitch.IsEnabled)
        {
            return;
        }

        _innerChannel.Dispose();
    }


    public ValueTask DisposeAsync()
    {
        if (!_suppressCleanupSwitch.IsEnabled)
        {
            return _innerChannel.DisposeAsync();
        }

        return CompletedTasks.CompletedValueTask;
    }
    #endregion


    #region Properties
    /// <summary>
    /// Gets the wrapped channel.
    /// </summary>
    public IChannel InnerChannel
    {
        get { return _innerChannel; }
    }
    #endregion


    #region Methods
    public Task<int> ReadAsync(ArraySegment<byte> buffer)
    {
        return _innerChannel.ReadAsync(buffer);
    }


    public Task<int> WriteAsync(ArraySegment<byte> buffer)
    {
        return _innerChannel.WriteAsync(buffer);
    }


    public Task FlushAsync()
    {
        // A skipped flush returns an already completed task, so written data may stay buffered in
        // the inner channel.
        if (!_suppressCleanupSwitch.IsEnabled)
        {
            return _innerChannel.FlushAsync();
        }

        return CompletedTasks.CompletedTask;
    }


    public T As<T>() where T : class
    {
        // The inner resolver's non-null answer wins. Otherwise the inner channel itself is cast,
        // giving null if it is not a T.
        if (_innerChannel is IObjectResolver resolver)
        {
            T result = resolver.As<T>();
            if (result != null)
            {
                return result;
            }
        }

        return _innerChannel as T;
    }
    #endregion
}
