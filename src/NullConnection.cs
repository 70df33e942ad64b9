/*
 * Provides three shared placeholder contexts that differ only in the handshake kind of their
 * built-in request. Each reports connection id -1, the protocol "none", the no-op logger, and a
 * DataRequest over an empty segment. Its Initialize and Reset do nothing, and Poll and Close
 * return 0. IsNull returns true so callers can tell these placeholders apart from a real
 * Connection.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

internal class NullConnection : IContext
{
  private const string NoneProtocol = "none";
  private static readonly NullConnection empty;
  private static readonly NullConnection closed;
  private static readonly NullConnection faulted;
  private int connectionId;
  private string networkProtocol;
  private IScopedLogger log;
  private IDataRequest request;
  private bool isOpen;

  private NullConnection()
    : this(HandshakeRoles.Completed)
  {
  }

  /// <summary>
  /// Each placeholder gets its own CompletionSource and CancellationTokenSource, so completing one
  /// instance's request leaves the others untouched.
  /// </summary>
  private NullConnection(HandshakeRoles kind)
  {
    this.ConnectionId = -1;
    this.NetworkProtocol = NullConnection.NoneProtocol;
    this.Log = NullScopedLogger.Instance;
    CompletionSource<int> completion = new CompletionSource<int>();
    this.Request = new DataRequest(kind, ByteSegment<byte>.Empty, completion, -1, -1L, CancellationToken.None, new CancellationTokenSource(), -1);
    this.IsOpen = false;
  }

  public static NullConnection Empty => NullConnection.empty;

  public static NullConnection Closed => NullConnection.closed;

  public static NullConnection Faulted => NullConnection.faulted;

  public string GetProtocol() => NullConnection.NoneProtocol;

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

  public bool IsOpen
  {
    get => this.isOpen;
    private set => this.isOpen = value;
  }

  /// <summary>
  /// Any access throws InvalidOperationException, so code holding a context that may be a
  /// placeholder should check IsNull before using the bag.
  /// </summary>
  public ConcurrentDictionary<object, object> Properties => throw new InvalidOperationException();

  public bool IsTracked => false;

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
  }

  public int Poll() => 0;

  public int Close() => 0;

  public bool IsNull => true;

  public ConnectionStatistics Statistics { get; } = new ConnectionStatistics();

  /// <summary>
  /// Built once here, so Empty, Closed and Faulted return the same instances on every access.
  /// </summary>
  static NullConnection()
  {
    NullConnection.empty = new NullConnection();
    NullConnection.closed = new NullConnection(HandshakeRoles.Default2);
    NullConnection.faulted = new NullConnection(HandshakeRoles.ReadLimitReached);
  }
}
