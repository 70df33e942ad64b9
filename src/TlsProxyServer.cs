/*
 * Opens one TCP listener per tunnel group, filters each accepted client by IP address and wraps it
 * in a Tunnel that is tracked until it closes or the proxy stops. Start creates a
 * CancellationTokenSource under _sync and hands a ProxyRunState built from its token to listeners,
 * accept callbacks and tunnels. Every asynchronous path checks that state before touching shared
 * collections. Stop and Dispose cancel the source under the lock, then Shutdown waits for
 * StopAsync to close listeners and tunnels before clearing _cts. Optional periodic certificate
 * reloading and forced garbage collection are driven from settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Core;

internal sealed class TlsProxyServer : IDisposable, ITunnelProvider
{
  private const string AlreadyRunningMessage = "TLS Proxy is already running.";
  private const string NotRunningMessage = "TLS Proxy is not running.";
  private const string StoppingMessage = "TLS Proxy is currently being stopped.";

  private const LogLevel NoticeLevel = (LogLevel)33;
  private const LogLevel WarningLevel = (LogLevel)35;

  private readonly object _sync;
  private readonly IProxySettings _settings;
  private readonly IEnumerable<TunnelGroup> _bindings;
  /// <summary>
  /// Keyed by TunnelGroup.Id and locked on itself rather than on _sync; StartListener and StopAsync
  /// both use that lock around the cancellation check.
  /// </summary>
  private readonly Dictionary<int, Socket> _listeners;
  /// <summary>
  /// Keyed by Tunnel.Id; adds, removes and snapshot copies take _sync, and once the run is
  /// cancelled only StopAsync changes it.
  /// </summary>
  private readonly Dictionary<int, Tunnel> _tunnels;
  private readonly IpFilter _ipFilter;
  private readonly ILogger2 _log;
  private readonly AccessLogger _accessLog;
  private CancellationTokenSource _cts;
  private bool _disposed;
  /// <summary>
  /// Deadline in Environment.TickCount64 milliseconds, read and replaced through Interlocked by
  /// concurrent accept handlers.
  /// </summary>
  private long _nextCollectionTime;

  /// <summary>
  /// Stays true while a stop is in progress, because Shutdown clears _cts only at its end.
  /// </summary>
  public bool IsRunning => _cts != null;

  public int ListenerCount => _listeners.Count;

  /// <summary>
  /// Returns the live dictionary view without taking _sync, whereas ITunnelProvider.GetTunnels
  /// returns a copy made under the lock.
  /// </summary>
  public IReadOnlyCollection<Tunnel> Tunnels => _tunnels.Values;

  public Action<Tunnel> TunnelAdded { get; set; }

  public TlsProxyServer(IProxySettings settings, IpFilter ipFilter, ILogger2 log, AccessLogger accessLog, IEnumerable<TunnelGroup> bindings)
  {
    _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    _ipFilter = ipFilter ?? throw new ArgumentNullException(nameof(ipFilter));
    _log = log ?? throw new ArgumentNullException(nameof(log));
    _accessLog = accessLog ?? throw new ArgumentNullException(nameof(accessLog));
    _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
    _sync = new object();
    _listeners = new Dictionary<int, Socket>();
    _tunnels = new Dictionary<int, Tunnel>();
    _nextCollectionTime = GetNextCollectionTime(Environment.TickCount64);
  }

  private void ThrowIfDisposed()
  {
    if (_disposed)
      throw new ObjectDisposedException(GetType().Name);
  }

  public void Start()
  {
    Log(NoticeLevel, "Starting proxy (v{0}).", AppConstants.AssemblyVersion);

    lock (_sync)
    {
      ThrowIfDisposed();
      // A source that exists but is already cancelled means Shutdown has not finished yet, so a
      // distinct message is thrown for that case.
      CancellationTokenSource cts = _cts;
      if (cts != null)
      {
        if (cts.IsCancellationRequested)
          throw new InvalidOperationException(StoppingMessage);
        throw new InvalidOperationException(AlreadyRunningMessage);
      }
      _cts = new CancellationTokenSource();
    }

    // The state captures this run's token, so callbacks left over from an earlier run keep seeing
    // that run as cancelled even after a restart.
    ProxyRunState state = new ProxyRunState(_cts.Token);
    foreach (TunnelGroup binding in _bindings)
    {
      StartListener(binding, state);
    }

    Log(NoticeLevel, "Proxy started.");

    // The interval is in seconds; zero or a negative value leaves reloading unscheduled.
    if (_settings.Globals.CertificateReloadInterval > 0L)
    {
      SubscriptionManager.Default.ErrorCallback = OnCertificateReloadError;
      TimeSpan period = TimeSpan.FromSeconds(_settings.Globals.CertificateReloadInterval);
      SubscriptionManager.Default.SetPeriod(period, false, true);
      Log(LogLevel.Info, "Certificate reloader scheduled for {0}.", period);
    }
  }

  public void Stop()
  {
    lock (_sync)
    {
      ThrowIfDisposed();
      CancellationTokenSource cts = _cts;
      if (cts == null)
        throw new InvalidOperationException(NotRunningMessage);
      // A second Stop issued while Shutdown is still waiting is rejected rather than queued.
      if (cts.IsCancellationRequested)
        throw new InvalidOperationException(StoppingMessage);
      cts.Cancel();
    }

    // Runs outside the lock so that waiting on StopAsync never holds _sync.
    Shutdown();
  }

  public void Dispose()
  {
    lock (_sync)
    {
      if (_disposed)
        return;
      _disposed = true;
      CancellationTokenSource cts = _cts;
      // Nothing more to do if the proxy was never started or another call is already shutting it
      // down.
      if (cts == null || cts.IsCancellationRequested)
        return;
      cts.Cancel();
    }

    Shutdown();
  }

  private void Shutdown()
  {
    try
    {
      try
      {
        // Waits at most IdleTimeout. For example, 30 seconds logs "timeout=30s" on expiry. The
        // finally block still clears _cts, so Start can run again while old tunnels may still be
        // closing.
        if (!StopAsync().Wait(_settings.IdleTimeout))
          Log(LogLevel.Error, "Unable to stop proxy (timeout={0}s).", (int)_settings.IdleTimeout.TotalSeconds);
      }
      catch (Exception ex)
      {
        Log(LogLevel.Error, "An error occurred while stopping proxy: {0}", ExceptionExtensions.UnwrapSingleAggregate(ex));
      }
    }
    finally
    {
      _cts = null;
    }
  }

  private async Task StopAsync()
  {
    // Each step swallows its own exception so that later steps, and the final log line, still run.
    try
    {
      try
      {
        Log(NoticeLevel, "Stopping proxy.");
      }
      catch
      {
      }

      try
      {
        SubscriptionManager.Default.StopTimer();
      }
      catch
      {
      }

      // Cancellation happened before this point, so a StartListener that enters this lock
      // afterwards returns without adding anything. A listener added earlier is in the dictionary
      // and is closed here, which also ends its pending accept.
      lock (_listeners)
      {
        foreach (Socket listener in _listeners.Values)
        {
          try
          {
            listener.Close();
          }
          catch
          {
          }
        }
        _listeners.Clear();
      }

      try
      {
        // Tunnels close in parallel, each bounded by ShutdownTimeout. The dictionary is enumerated
        // without _sync because RegisterTunnel and OnTunnelClosed stop mutating it once the run is
        // cancelled.
        await Task.WhenAll(_tunnels.Select(CloseTunnelAsync)).ConfigureAwait(false);
      }
      catch
      {
      }
      _tunnels.Clear();
    }
    finally
    {
      try
      {
        Log(NoticeLevel, "Proxy stopped.");
      }
      catch
      {
      }
    }
  }

  private void StartListener(TunnelGroup binding, ProxyRunState state)
  {
    // A misconfigured group is only logged, and Start continues with the remaining groups.
    if (binding.HasError)
    {
      Log(WarningLevel, binding, "Ignoring tunnel definition due to misconfiguration.");
      return;
    }

    Socket listener;
    lock (_listeners)
    {
      // Checked under the same lock StopAsync uses, so a listener is never registered after
      // StopAsync has emptied the dictionary.
      if (state.IsCancelled)
        return;
      if (!binding.IsActivated)
        binding.Activate();
      listener = new Socket(binding.EndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      // Group ids must be unique; Dictionary.Add throws on a duplicate, and because this line sits
      // outside the try, the exception propagates out of Start.
      _listeners.Add(binding.Id, listener);
    }

    try
    {
      listener.Bind(binding.EndPoint);
      _accessLog.LogDebug(0, binding.EndPoint.Address, "Listening", binding.Label);
      Log(LogLevel.Info, binding, $"Listening at {binding.EndPoint} (forwarding to {binding.Target}) ...");
      if (!string.IsNullOrEmpty(binding.ServerNameList))
        Log(LogLevel.Info, binding, "Accepting server names: " + binding.ServerNameList + ".");

      foreach (ProxyEndpoint2 endpoint in binding)
      {
        if (TlsFormatHelpers.IsTlsProtocol(endpoint.InProtocol) && endpoint.InContext != null)
          Log(LogLevel.Info, binding, "Using certificate " + SegmentExtensions.DescribeCertificate(endpoint.InContext) + ".");
        if (TlsFormatHelpers.IsTlsProtocol(endpoint.OutProtocol) && endpoint.OutContext != null)
          Log(LogLevel.Info, binding, "Using client certificate " + SegmentExtensions.DescribeCertificate(endpoint.OutContext) + ".");
      }

      // The maximum backlog is requested; the operating system caps the actual queue length.
      listener.Listen(int.MaxValue);
      AsyncCallback acceptCallback = CreateAcceptCallback(listener, binding, state);
      // Only one accept is outstanding per listener; the callback re-arms it after each
      // completion.
      listener.BeginAccept(acceptCallback, null);
    }
    catch (Exception ex)
    {
      if (!state.IsCancelled)
        Log(LogLevel.Error, binding, $"Cannot start listener at {binding.EndPoint} due to {ex}");

      lock (_listeners)
      {
        // Once cancelled, StopAsync owns closing and removing the listener, so this path leaves
        // both to it.
        if (state.IsCancelled)
          return;
        _listeners.Remove(binding.Id);
      }

      try
      {
        listener.Close();
      }
      catch
      {
      }
    }
  }

  private AsyncCallback CreateAcceptCallback(Socket listener, TunnelGroup binding, ProxyRunState state)
  {
    // Declared before assignment so the lambda can pass itself to BeginAccept when re-arming.
    AsyncCallback acceptCallback = null;
    acceptCallback = result =>
    {
      Socket socket = null;
      try
      {
        try
        {
          socket = listener.EndAccept(result);
        }
        catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
        {
          if (!state.IsCancelled)
            Log(LogLevel.Error, binding, $"Cannot accept connection due to {ex}");
          // A disposed listener here normally means Stop or Dispose closed it (on Linux the
          // pending accept then ends with a SocketException), so the error is logged only while
          // the run is still active.
          return;
        }
      }
      finally
      {
        // Re-arming happens even after a failed EndAccept, so one bad accept does not stop the
        // listener. It happens before the new socket is processed, so accepting continues while a
        // tunnel starts up.
        if (!state.IsCancelled)
          listener.BeginAccept(acceptCallback, null);
      }

      // Not awaited, because the accept callback must return; the continuation only logs a fault
      // that escapes AcceptTunnelAsync, such as one raised while closing.
      AcceptTunnelAsync(socket, binding, state).ContinueWith(CreateStartFailureHandler(binding));
    };
    return acceptCallback;
  }

  private Action<Task> CreateStartFailureHandler(TunnelGroup binding)
  {
    return task =>
    {
      if (task.IsFaulted)
        Log(LogLevel.Error, binding, "Start tunnel failed with {0}", ExceptionExtensions.UnwrapSingleAggregate(task.Exception));
    };
  }

  private async Task AcceptTunnelAsync(Socket socket, TunnelGroup binding, ProxyRunState state)
  {
    // Any path that leaves this false, such as a blocked address, refused registration or a failed
    // or exceptional start, ends in the finally block closing either the tunnel or the raw socket.
    bool started = false;
    Tunnel tunnel = null;
    try
    {
      try
      {
        // The collection deadline is checked once per accepted connection.
        CollectGarbageIfDue();
        IPEndPoint remoteEndPoint = socket.RemoteEndPoint as IPEndPoint;
        if (!_ipFilter.IsAddressAllowed(remoteEndPoint.Address))
        {
          _accessLog.LogWarning(0, remoteEndPoint.Address, "Blocked", binding.Label);
          Log(WarningLevel, binding, "Connection from {0} on {1} blocked by IP filtering rules.", socket.RemoteEndPoint, socket.LocalEndPoint);
        }
        else
        {
          // Passes this server as the ITunnelProvider, so the handler can read a snapshot of the
          // tunnels through GetTunnels.
          IConnectionFactory connectionFactory = _settings.BuildHandler(this);
          tunnel = new Tunnel(_settings, connectionFactory, socket, binding, _log, _accessLog, OnTunnelClosed, state);
          _accessLog.LogInformation(tunnel.Id, remoteEndPoint.Address, "Accepted", binding.Label);
          tunnel.WriteWithTwoArgs(LogLevel.Info, "Connection from {0} accepted on {1}.", socket.RemoteEndPoint, socket.LocalEndPoint);
          // Registration is refused once the run is cancelled; the tunnel is then never started
          // and is closed in the finally block.
          if (RegisterTunnel(tunnel, state))
            started = await tunnel.StartAsync().ConfigureAwait(false);
        }
      }
      catch (Exception ex)
      {
        if (!state.IsCancelled)
        {
          if (tunnel != null)
            tunnel.LogErrorException(ex, "Cannot start tunnel due to");
          else
            Log(LogLevel.Error, binding, "Cannot start tunnel due to {0}", ExceptionExtensions.UnwrapSingleAggregate(ex));
        }
      }
    }
    finally
    {
      if (!started)
      {
        if (tunnel != null)
          await tunnel.Close(null).ConfigureAwait(false);
        else
          socket.Close();
      }
    }
  }

  private bool RegisterTunnel(Tunnel tunnel, ProxyRunState state)
  {
    // The unlocked check is a fast path. The repeat under _sync matters because Stop cancels under
    // that lock, so no tunnel is added after cancellation has been observed. TunnelAdded runs
    // while the lock is held.
    if (!state.IsCancelled)
    {
      lock (_sync)
      {
        if (!state.IsCancelled)
        {
          _tunnels.Add(tunnel.Id, tunnel);
          TunnelAdded?.Invoke(tunnel);
          return true;
        }
      }
    }
    return false;
  }

  private void OnTunnelClosed(int tunnelId, ProxyRunState state)
  {
    // After cancellation StopAsync enumerates and clears the dictionary itself, so closing tunnels
    // do not remove themselves.
    if (state.IsCancelled)
      return;

    lock (_sync)
    {
      if (!state.IsCancelled)
        _tunnels.Remove(tunnelId);
    }
  }

  List<Tunnel> ITunnelProvider.GetTunnels()
  {
    lock (_sync)
    {
      return new List<Tunnel>(_tunnels.Values);
    }
  }

  private void CollectGarbageIfDue()
  {
    // The interval is in seconds; zero or a negative value turns collection off.
    if (_settings.Globals.GarbageCollectionInterval <= 0)
      return;

    long scheduled = Interlocked.Read(in _nextCollectionTime);
    long now = Environment.TickCount64;
    if (now <= scheduled)
      return;

    long next = GetNextCollectionTime(now);
    // For example, with an interval of 60, scheduled at 95000 and now at 100000, the next deadline
    // is 160000. The compare-exchange lets only one concurrent caller win the swap and run
    // GC.Collect.
    if (Interlocked.CompareExchange(ref _nextCollectionTime, next, scheduled) == scheduled)
      GC.Collect();
  }

  private long GetNextCollectionTime(long now)
  {
    return now + _settings.Globals.GarbageCollectionInterval * 1000L;
  }

  private void Log(LogLevel level, TunnelGroup binding, string format, params object[] args)
  {
    // The level is compared before the message is formatted, so filtered messages cost no string
    // work.
    if (_log == null || _log.Level > level)
      return;
    WriteLog(_log, level, "Tunnel[" + binding.Label + "]: " + string.Format(format, args));
  }

  private void Log(LogLevel level, TunnelGroup binding, string format, object arg)
  {
    if (_log == null || _log.Level > level)
      return;
    WriteLog(_log, level, "Tunnel[" + binding.Label + "]: " + string.Format(format, arg));
  }

  private void Log(LogLevel level, TunnelGroup binding, string message)
  {
    if (_log == null || _log.Level > level)
      return;
    WriteLog(_log, level, "Tunnel[" + binding.Label + "]: " + message);
  }

  private void Log(LogLevel level, string format, object arg)
  {
    if (_log == null || _log.Level > level)
      return;
    WriteLog(_log, level, string.Format(format, arg));
  }

  private void Log(LogLevel level, string message)
  {
    if (_log == null || _log.Level > level)
      return;
    WriteLog(_log, level, message);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static void WriteLog(ILogger2 log, LogLevel level, string message)
  {
    log.Write(level, typeof(TlsProxyServer), 0, "INFO", message);
  }

  private void OnCertificateReloadError(Exception ex)
  {
    Log(LogLevel.Error, "An error occurred while reloading certificates: {0}", ExceptionExtensions.FormatExceptionChain(ex));
  }

  private Task CloseTunnelAsync(KeyValuePair<int, Tunnel> entry)
  {
    // Unlike Tunnel.Close(null) in AcceptTunnelAsync, shutdown bounds each close by
    // ShutdownTimeout.
    return entry.Value.Close(_settings.ShutdownTimeout);
  }
}
