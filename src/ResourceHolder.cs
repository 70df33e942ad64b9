/*
 * Defines two holders. ResourceHolder is a mutable bag of per-connection state: an active flag, an
 * item list, a Certificate2, sender state and a HandshakeMessage4 context. HandlerPipeline is a
 * fixed set of stage delegates plus a logger and an owning ResourceHolder. Several stage delegates
 * take a state value and return an OutputBatch of that same state type plus a Tls13Result, so a
 * caller can pass back the returned state on the next call. The wrap, extract and emit states have
 * the same types as ResourceHolder's Items, Transport and Options.
 */
#region

using System;
using System.Threading.Tasks;

#endregion

internal class ResourceHolder : IDisposable
{
	private bool _isActive;
	public bool IsActive
	{
		get => _isActive;
		set => _isActive = value;
	}

	private ItemList<HandshakeMessage3> _items;
	public ItemList<HandshakeMessage3> Items
	{
		get => _items;
		set => _items = value;
	}

	private Certificate2 _transport;
	public Certificate2 Transport
	{
		get => _transport;
		set => _transport = value;
	}

	private RecordSender.SenderState _options;
	public RecordSender.SenderState Options { get => _options; set => _options = value; }


	/// <summary>
	/// Disposes only Transport, and only when it is non-null. Items, Options and Context are left
	/// alone, and Transport is not cleared, so calling Dispose again disposes it again.
	/// </summary>
	public void Dispose()
	{
		if (Transport != null)
			Transport.Dispose();
	}

	private HandshakeMessage4 _context;
	public HandshakeMessage4 Context { get => _context; set => _context = value; }
}

/// <summary>
/// All setters are private and the constructor assigns every value without null checks, so a null
/// delegate only fails when it is invoked.
/// </summary>
internal class HandlerPipeline
{
	public IScopedLogger Root { get; private set; }

	/// <summary>
	/// The only reading stage: it is asynchronous, takes the session and a ReceiveContext, and
	/// returns the updated context with a raw byte segment result.
	/// </summary>
	public Func<HandshakeSession, TlsReceiveSupport.ReceiveContext, IContext, Task<OutputBatch<TlsReceiveSupport.ReceiveContext, Tls13Result<ByteSegment<byte>>>>> ReadHandler
	{
		get; private set;
	}

	/// <summary>
	/// Turns raw bytes into one DeserializeRecordResult, threading EarlyDataState through each
	/// call.
	/// </summary>
	public Func<ByteSegment<byte>, TlsPacketReceiver.EarlyDataState, IContext, OutputBatch<TlsPacketReceiver.EarlyDataState, Tls13Result<DeserializeRecordResult>>> DecodeHandler
	{
		get; private set;
	}

	/// <summary>
	/// Takes a prior result and a DeserializeRecordResult as state, returning the updated record
	/// state with the merged result.
	/// </summary>
	public Func<Tls13Result<DeserializeRecordResult>, DeserializeRecordResult, IContext, OutputBatch<DeserializeRecordResult, Tls13Result<DeserializeRecordResult>>> MergeHandler { get; private set; }

	/// <summary>
	/// Its state has the same type as ResourceHolder.Items.
	/// </summary>
	public Func<DeserializeRecordResult, ItemList<HandshakeMessage3>, IContext, OutputBatch<ItemList<HandshakeMessage3>, Tls13Result<HandshakeMessage3>>> WrapHandler { get; private set; }

	/// <summary>
	/// Takes no context; its Certificate2 state has the same type as ResourceHolder.Transport.
	/// </summary>
	public Func<HandshakeMessage3, Certificate2, OutputBatch<Certificate2, Tls13Result<NextState>>> ExtractHandler
	{
		get; private set;
	}

	/// <summary>
	/// Takes no context; its SenderState has the same type as ResourceHolder.Options.
	/// </summary>
	public Func<NextState, RecordSender.SenderState, OutputBatch<RecordSender.SenderState, Tls13Result<NextState>>> EmitHandler { get; private set; }

	/// <summary>
	/// Handlers with a Unit state carry nothing between calls, so only their input and IContext
	/// shape the result.
	/// </summary>
	public Func<Tls13Result<HandshakeMessage4>, Unit, IContext, Task<OutputBatch<Unit, Tls13Result<HandshakeMessage4>>>> FinishHandler { get; private set; }

	/// <summary>
	/// The only stage with neither state nor context: a plain mapping from a record result to an
	/// alert result.
	/// </summary>
	public Func<Tls13Result<DeserializeRecordResult>, Tls13Result<Alert>> ConvertHandler { get; private set; }

	public Func<Tls13Result<Alert>, Unit, IContext, Task<OutputBatch<Unit, Tls13Result<Alert>>>> ProcessHandler { get; private set; }

	public Func<Alert, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>> ResolveHandler { get; private set; }

	public Func<NextState, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>> SelectHandler { get; private set; }

	public Func<DeserializeRecordResult, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>> FilterHandler { get; private set; }

	public Func<Tls13Result<HandshakeMessage3>, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage3>>> ApplyHandler { get; private set; }

	public Func<Tls13Result<NextState>, Unit, IContext, OutputBatch<Unit, Tls13Result<NextState>>> CollectHandler { get; private set; }

	public ResourceHolder Owner
	{
		get; private set;
	}

	public HandlerPipeline(IScopedLogger root, Func<HandshakeSession, TlsReceiveSupport.ReceiveContext, IContext, Task<OutputBatch<TlsReceiveSupport.ReceiveContext, Tls13Result<ByteSegment<byte>>>>> readHandler,
	           Func<ByteSegment<byte>, TlsPacketReceiver.EarlyDataState, IContext, OutputBatch<TlsPacketReceiver.EarlyDataState, Tls13Result<DeserializeRecordResult>>> decodeHandler,
	           Func<Tls13Result<DeserializeRecordResult>, DeserializeRecordResult, IContext, OutputBatch<DeserializeRecordResult, Tls13Result<DeserializeRecordResult>>> mergeHandler, Func<DeserializeRecordResult, ItemList<HandshakeMessage3>, IContext, OutputBatch<ItemList<HandshakeMessage3>, Tls13Result<HandshakeMessage3>>> wrapHandler,
	           Func<HandshakeMessage3, Certificate2, OutputBatch<Certificate2, Tls13Result<NextState>>> extractHandler, Func<NextState, RecordSender.SenderState, OutputBatch<RecordSender.SenderState, Tls13Result<NextState>>> emitHandler,
	           Func<Tls13Result<HandshakeMessage4>, Unit, IContext, Task<OutputBatch<Unit, Tls13Result<HandshakeMessage4>>>> finishHandler, Func<Tls13Result<DeserializeRecordResult>, Tls13Result<Alert>> convertHandler,
	           Func<Tls13Result<Alert>, Unit, IContext, Task<OutputBatch<Unit, Tls13Result<Alert>>>> processHandler, Func<Alert, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>> resolveHandler,
	           Func<NextState, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>> selectHandler, Func<DeserializeRecordResult, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage4>>> filterHandler,
	           Func<Tls13Result<HandshakeMessage3>, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage3>>> applyHandler, Func<Tls13Result<NextState>, Unit, IContext, OutputBatch<Unit, Tls13Result<NextState>>> collectHandler,
	           ResourceHolder owner)
	{
		Root = root;
		ReadHandler = readHandler;
		DecodeHandler = decodeHandler;
		MergeHandler = mergeHandler;
		WrapHandler = wrapHandler;
		ExtractHandler = extractHandler;
		EmitHandler = emitHandler;
		FinishHandler = finishHandler;
		ConvertHandler = convertHandler;
		ProcessHandler = processHandler;
		ResolveHandler = resolveHandler;
		SelectHandler = selectHandler;
		FilterHandler = filterHandler;
		ApplyHandler = applyHandler;
		CollectHandler = collectHandler;
		Owner = owner;
	}
}
