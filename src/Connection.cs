/*
 * Holds one connection's identity, request, logger and lazily created property bag, and sends Poll
 * and Close through a swappable state object. Initialize checks its inputs, clears per-use fields
 * and picks the state. The state is either a shared no-op state or a per-connection
 * reference-counted state built on Poolable. The null state's Close and the pooled state's
 * OnReturn both call ReturnToPool. That method resets the request and, when the extended-mode flag
 * is on and a continuation was supplied, hands the connection to that continuation. Initialize
 * must run before Poll or Close, because the state field is null until it does.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

internal class Connection : IContext
{
  private Continuation<Connection> continuation;
  private ConcurrentDictionary<object, object> properties;
  /// <summary>
  /// Strategy for Poll, Close and reference counts. It is null until Initialize runs, then either
  /// NullConnectionState.Instance or a PooledConnectionState owned by this connection.
  /// </summary>
  private Connection.IConnectionState state;
  private int connectionId;
  private string networkProtocol;
  private IScopedLogger log;
  private IDataRequest request;
  private bool dataFlowHistory;

  /// <summary>
  /// Passes reference count 0 and no continuation, so a first initialization through this
  /// constructor always lands on the shared NullConnectionState.
  /// </summary>
  protected Connection(int connectionId, string networkProtocol, IDataRequest request, bool dataFlowHistory, IScopedLogger log)
  {
    this.Initialize(connectionId, networkProtocol, request, dataFlowHistory, log, 0, null);
  }

  public Connection(int connectionId, string networkProtocol, IDataRequest request, bool dataFlowHistory)
    : this(connectionId, networkProtocol, request, dataFlowHistory, (IScopedLogger) NullScopedLogger.Instance)
  {
  }

  /// <summary>
  /// Leaves every field at its default, including a null state, so callers of CreateEmpty must call
  /// Initialize before Poll or Close.
  /// </summary>
  private Connection()
  {
    this.Reset();
  }

  public int ConnectionId
  {
    get => this.connectionId;
    private set => this.connectionId = value;
  }

  public string NetworkProtocol
  {
    get => this.networkProtocol;
    private set => this.networkProtocol = value;
  }

  public IScopedLogger Log
  {
    get => this.log;
    private set => this.log = value;
  }

  public IDataRequest Request
  {
    get => this.request;
    private set => this.request = value;
  }

  public bool DataFlowHistory
  {
    get => this.dataFlowHistory;
    private set => this.dataFlowHistory = value;
  }

  public ConcurrentDictionary<object, object> Properties
  {
    get
    {
      // The null check skips allocation once the bag exists. When threads race, CompareExchange
      // publishes only the first dictionary, and every caller returns whichever instance won.
      if (this.properties == null)
        Interlocked.CompareExchange<ConcurrentDictionary<object, object>>(ref this.properties, new ConcurrentDictionary<object, object>(), (ConcurrentDictionary<object, object>) null);
      return this.properties;
    }
  }

  public void Reset()
  {
  }

  public void Initialize(
    int connectionId,
    string networkProtocol,
    IDataRequest request,
    bool dataFlowHistory,
    IScopedLogger log,
    int referenceCount,
    Continuation<Connection> continuation)
  {
    // All three checks run before any field is written, so a rejected call leaves the previous
    // configuration intact.
    if (request == null)
      throw new ArgumentNullException(nameof (request));
    if (string.IsNullOrEmpty(networkProtocol))
      throw new ArgumentException(nameof (networkProtocol));
    if (log == null)
      throw new ArgumentNullException(nameof (log));
    this.ConnectionId = connectionId;
    this.NetworkProtocol = networkProtocol;
    this.Log = log;
    this.Request = request;
    this.DataFlowHistory = dataFlowHistory;
    this.continuation = continuation;
    // Cleared so that a reused connection starts with no bag; Properties creates a new one on
    // first access.
    this.properties = null;
    // Traced: a first call with referenceCount 0 finds state null and takes the null state. A
    // later call finds the null state and upgrades to pooled whatever the count. A first call with
    // referenceCount 2 goes straight to pooled, and once pooled the same state object is kept
    // across re-initializations.
    if ((referenceCount > 1 && this.state == null) || this.state == Connection.NullConnectionState.Instance)
      this.state = new Connection.PooledConnectionState(this);
    if (this.state == null)
      this.state = Connection.NullConnectionState.Instance;
    // The null state ignores the count, while the pooled state hands it to SetReferenceCount.
    this.state.Resolve(referenceCount);
  }

  public int Poll() => this.state.Poll(this);

  public int Close() => this.state.Close(this);

  public bool IsNull => false;

  public ConnectionStatistics Statistics { get; } = new ConnectionStatistics();

  public override string ToString() => StringFormatter.Format("ConnectionId: {0}, NetworkProtocol: {1}, Request: {2}, DataFlowHistory: {3}", (object) this.ConnectionId, (object) this.NetworkProtocol, (object) this.Request, (object) this.DataFlowHistory);

  /// <summary>
  /// Fixes dataFlowHistory to false; note that log comes before request here, unlike in the
  /// constructors.
  /// </summary>
  public static IContext Create(int connectionId, string networkProtocol, IScopedLogger log, IDataRequest request) => Connection.CreateWithDataFlowHistory(connectionId, networkProtocol, log, false, request);

  public static IContext CreateWithDataFlowHistory(int connectionId, string networkProtocol, IScopedLogger log, bool dataFlowHistory, IDataRequest request) => (IContext) new Connection(connectionId, networkProtocol, request, dataFlowHistory, log);

  protected virtual void ReturnToPool()
  {
    // The request is reset on every call, even when the flag check or a missing continuation stops
    // the hand-back below.
    this.Request.Reset();
    Continuation<Connection> continuation = this.continuation;
    if (!FeatureFlags2.EnableExtendedMode)
      return;
    if (continuation == null)
      return;
    this.Reset();
    continuation.Run(this);
  }

  public static Connection CreateEmpty() => new Connection();

  /// <summary>
  /// Shared stateless strategy: Poll reports 1 without counting, and Close goes straight to
  /// ReturnToPool and returns 0.
  /// </summary>
  private class NullConnectionState : Connection.IConnectionState
  {
    public int Poll(Connection connection) => 1;

    public int Close(Connection connection)
    {
      connection.ReturnToPool();
      return 0;
    }

    public int Resolve(int referenceCount) => referenceCount;

    public static Connection.NullConnectionState Instance => Connection.NullConnectionState.instance;

    static NullConnectionState() => Connection.NullConnectionState.instance = new Connection.NullConnectionState();

    private static readonly Connection.NullConnectionState instance;
  }

  /// <summary>
  /// Per-connection strategy that maps Poll and Close onto Acquire and Release and routes OnReturn
  /// back into the owning connection's ReturnToPool.
  /// </summary>
  private class PooledConnectionState : Poolable, Connection.IConnectionState
  {
    private readonly Connection connection;

    public PooledConnectionState(Connection connection)
      : base(0)
    {
      this.connection = connection;
    }

    protected override void OnReturn() => this.connection.ReturnToPool();

    public virtual int Poll(Connection connection) => this.Acquire();

    public virtual int Close(Connection connection) => this.Release();

    int Connection.IConnectionState.Resolve(int referenceCount) => this.SetReferenceCount(referenceCount);
  }

  private interface IConnectionState
  {
    int Poll(Connection connection);

    int Close(Connection connection);

    int Resolve(int referenceCount);
  }
}
