using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Castle.Core;
using Serilog;
using static System.Reactive.Linq.Observable;

/// <summary>
/// Monitor changes in a file and re-create the object.
/// </summary>
/// <typeparam name="T">The type to be created.</typeparam>
internal class HotReloader<T> : IDisposable, IStartable
{
    /// <summary>The signature of the handler for "Reloaded" events.</summary>
    public delegate void ReloadedHandler(object sender, T newValue, T oldValue);

    private static readonly byte[] Empty = new byte[1];
    private static readonly byte[] DummyContent = Array.Empty<byte>();

    /// <summary>
    /// Used only to detect whether the bytes differ from the last load; a hash match skips
    /// recreating the object.
    /// </summary>
    private readonly HashAlgorithm _hasher = System.Security.Cryptography.SHA1.Create();
    private readonly TimeSpan _lockWaitTimeout = TimeSpan.FromSeconds(10);
    private readonly Func<T> _factoryMethodDefault;
    private readonly Func<byte[], T> _factoryMethodExisting;

    private byte[] _content;
    private byte[] _activeContent;
    /// <summary>
    /// Starts as a one-byte array so the first hash, or DummyContent for a missing file, never
    /// matches and the first Reload always builds a value.
    /// </summary>
    private byte[] _contentHash = Empty;
    private FileSystemWatcher _fsw;

    /// <summary>
    /// Initializes a new instance of the <see cref="HotReloader{T}" /> class.
    /// </summary>
    /// <param name="fileName">The file to monitor.</param>
    /// <param name="factoryMethodExisting">Creates the object from the file content.</param>
    /// <param name="factoryMethodDefault">Creates the object when the file does not exist.</param>
    /// <exception cref="ArgumentNullException"><paramref name="fileName" /> is <see langword="null" />.</exception>
    public HotReloader(string fileName, Func<byte[], T> factoryMethodExisting, Func<T> factoryMethodDefault)
    {
        if (fileName is null)
        {
            throw new ArgumentNullException(nameof(fileName));
        }

        _factoryMethodDefault = factoryMethodDefault ?? throw new ArgumentNullException(nameof(factoryMethodDefault));
        _factoryMethodExisting = factoryMethodExisting ?? throw new ArgumentNullException(nameof(factoryMethodExisting));

        var path = Path.GetDirectoryName(fileName);
        // GetDirectoryName returns null for a root path, so the watcher falls back to the
        // filesystem root.
        if (path == null) path = "/";

        // another workaround for .NetCore framework, since it doesn't accept
        // string.empty as watch path
        if (path == string.Empty) path = ".";

        _fsw = new FileSystemWatcher(path, Path.GetFileName(fileName));

        // Only Changed events pass, and Throttle waits for one quiet second so a burst of writes
        // during a save triggers a single reload.
        FromEventPattern<FileSystemEventArgs>(_fsw, nameof(_fsw.Changed))
            .Where(@event => @event.EventArgs.ChangeType == WatcherChangeTypes.Changed)
            .Throttle(TimeSpan.FromSeconds(1))
            .Subscribe(Handler);

        FilePath = fileName;
    }

    /// <summary>
    /// Fires, when the file was changed and re-parsed successfully.
    /// </summary>
    public event ReloadedHandler Reloaded;

    /// <summary>
    /// Gets the file name.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Determine whether the events are currently hooked up.
    /// </summary>
    public bool IsWatching => _fsw.EnableRaisingEvents;

    /// <summary>
    /// Gets the last value.
    /// </summary>
    public T Current { get; private set; }

    /// <summary>
    /// Create a new object from the content of the last reload.
    /// </summary>
    /// <returns>A newly created object, or the default value if nothing was loaded.</returns>
    public T GetInstance()
    {
        // Read into a local so a concurrent Dispose setting the field to null cannot change it
        // between the check and Create.
        byte[] content = _activeContent;

        return content is null ? default : Create(content);
    }

    /// <summary>Stops watching and releases the file watcher.</summary>
    public void Dispose()
    {
        if (_fsw != null)
        {
            _fsw.EnableRaisingEvents = false;
            _fsw.Dispose();
            _fsw = null;
            _activeContent = null;
            _content = null;
        }
    }

    /// <summary>
    /// Re-reads the file and re-creates the object when its content has changed.
    /// </summary>
    public void Reload(bool initFile)
    {
        Log.Debug("'{FileName:l}' was changed - re-reading.", FilePath);

        byte[] content = ReadFile(initFile);
        // A missing or unreadable file hashes to the empty DummyContent, so repeated misses count
        // as unchanged after the first.
        byte[] hash = content == null
            ? DummyContent
            : _hasher.ComputeHash(content, 0, content.Length);

        if (_contentHash.SequenceEqual(hash))
        {
            Log.Debug("'{FileName:l}' content has not changed.", FilePath);
            return;
        }

        // Hash is stored before parsing, so content that fails to parse is not retried until the
        // file changes again.
        _content = content;
        _contentHash = hash;

        try
        {
            // Serializes creation and the swap of Current so two reloads cannot interleave old and
            // new values.
            lock (_fsw)
            {
                Log.Information("HotReloader - Reloading {Type:l} from {File:l}", typeof(T).FullName, FilePath);
                var newValue = Create(content);
                // _activeContent only advances after Create succeeds, so GetInstance keeps
                // building from the last good content.
                _activeContent = _content;
                var oldValue = Current;
                Current = newValue;
                try
                {
                    // Copy the delegate so an unsubscribe on another thread cannot null it between
                    // the check and the call.
                    var reloaded = Reloaded;
                    if (reloaded != null)
                    {
                        reloaded(this, newValue, oldValue);
                    }
                }
                catch (Exception err)
                {
                    Log.Error("An unhandled exception occured in Reloaded event handler", err);
                    // During initialization a failing listener aborts startup; on later reloads it
                    // is only logged.
                    if (initFile)
                    {
                        throw;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("HotReloader - Parse failed for {File:l}: {Error:l}", FilePath, ex);

            if (initFile)
            {
                throw;
            }
        }
    }

    /// <summary>Start this instance.</summary>
    void IStartable.Start() => StartWatching(false);

    /// <summary>Reads the file if not yet watching and starts watching it.</summary>
    public void StartWatching(bool initialize)
    {
        // The first start reads the file immediately because the watcher reports only later
        // changes.
        if (!_fsw.EnableRaisingEvents)
        {
            Reload(initialize);
        }

        _fsw.EnableRaisingEvents = true;
    }

    /// <summary>Stop this instance.</summary>
    public void Stop()
    {
        _fsw.EnableRaisingEvents = false;
    }

    private T Create(byte[] content)
    {
        return content != null ? _factoryMethodExisting(content) : _factoryMethodDefault();
    }

    private byte[] ReadFile(bool initFile)
    {
        // Keep retrying for up to ten seconds while another process holds the file open.
        var timeout = DateTime.Now.Add(_lockWaitTimeout);
        while (DateTime.Now < timeout)
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            try
            {
                return File.ReadAllBytes(FilePath);
            }
            catch (FileNotFoundException)
            {
                // The file can vanish between Exists and the read; treat it as absent rather than
                // retrying.
                return null;
            }
            catch (IOException)
            {
                // Another process still holds the file; wait 100 ms before trying again.
                System.Threading.Tasks.Task.Delay(100).Wait();
            }
        }

        // Only the initial load fails hard; a watch-triggered reload that times out is treated as
        // a missing file.
        if (initFile)
        {
            throw ExceptionExtensions.LogFormatted(
                new TimeoutException("HotReloader timed out waiting for lock release"),
                "HotReloader timed out waiting for lock release on {File}",
                new object[] { FilePath });
        }

        return null;
    }

    private void Handler(System.Reactive.EventPattern<FileSystemEventArgs> eventLog) => Reload(false);
}
