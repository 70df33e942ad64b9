using System;
using System.IO;

/// <summary>
/// Represents a node content.
/// </summary>
internal sealed class NodeContent : IDisposable, INodeContent
{
	/// <summary>
	/// Defines a kind of the content.
	/// </summary>
	private enum ContentKind
	{
		/// <summary>
		/// Kinds are compared with == only, never combined as flags, so the power-of-two values
		/// carry no meaning of their own.
		/// </summary>
		Stream = 1,
		Node = 2,
		Delayed = 4,
	}

	private const string NodeContentIsAssociated = "NodeContent is already associated with different file system node: {0}. Consider use of the NodeContent.CreateDelayedWriteContent method to create unique instance of the NodeContent for the node.";

	private readonly ContentKind dataSourceType;
	private readonly ExtendedProperties properties;
	private bool ownsStream;
	private bool detached;
	private bool modified;
	private bool disposed;

	/// <summary>
	/// Stream to operate on.
	/// </summary>
	private Stream dataCache;

	private Node? associatedNode;

	/// <summary>
	/// Original stream the content was created from.
	/// </summary>
	private readonly Stream originalDataSource;

	private NodeContent(Stream stream, ContentKind kind, bool ownsStream = true)
	{
		if (stream == null)
			throw new ArgumentNullException(nameof(stream));
		// Only plain stream content gets the read wrapper, and the wrapper carries the ownership
		// flag. Node and delayed content work on the raw stream.
		dataCache = kind == ContentKind.Stream ? new ReadWrapper(new StreamWrapper(stream, ownsStream), true) : stream;
		originalDataSource = stream;
		this.dataSourceType = kind;
		disposed = false;
		properties = new ExtendedProperties();
		this.ownsStream = ownsStream;
	}

	/// <summary>
	/// Gets or sets a node associated with the node content.
	/// </summary>
	internal Node? Node
	{
		get
		{
			ThrowOnObjectDisposed();
			return associatedNode;
		}

		set
		{
			ThrowOnObjectDisposed();
			// A content can be bound to one node only. Assigning again, even null or the same
			// node, throws. TryAttach checks for the same node before it calls this setter.
			if (associatedNode != null)
				throw new InvalidOperationException(StringFormatter.Format(NodeContentIsAssociated, associatedNode.Location.GetFullName()));
			associatedNode = value;

			// Node content is wrapped a second time once it has a node. The setter allows this
			// only once, because a second assignment throws.
			if (IsNode)
				dataCache = PrecisedOperationStream.Create(dataCache, associatedNode, this);
		}
	}

	/// <summary>
	/// Gets stream that points to the original data source.
	/// </summary>
	internal Stream BaseStream
	{
		get
		{
			ThrowOnObjectDisposed();
			return originalDataSource;
		}
	}

	/// <summary>
	/// Gets a flag which determines the content wraps a plain stream.
	/// </summary>
	public bool IsStream
	{
		get
		{
			ThrowOnObjectDisposed();
			return dataSourceType == ContentKind.Stream;
		}
	}

	/// <summary>
	/// Gets properties of a virtual file system node.
	/// </summary>
	internal ExtendedProperties Properties
	{
		get
		{
			ThrowOnObjectDisposed();
			return properties;
		}
	}

	/// <summary>
	/// Gets a flag which determines the content belongs to a node.
	/// </summary>
	public bool IsNode
	{
		get
		{
			ThrowOnObjectDisposed();
			return dataSourceType == ContentKind.Node;
		}
	}

	/// <summary>
	/// Gets a flag which determines a content of which data are written once the node content is <see cref="Dispose()">closed</see>.
	/// </summary>
	public bool IsDelayedWrite
	{
		get
		{
			ThrowOnObjectDisposed();
			return dataSourceType == ContentKind.Delayed;
		}
	}

	/// <summary>
	/// Gets a flag which determines the content was modified.
	/// </summary>
	public bool Modified
	{
		get
		{
			ThrowOnObjectDisposed();
			return modified;
		}
	}

	/// <summary>
	/// Gets size of the content stream in bytes.
	/// </summary>
	public long Length
	{
		get
		{
			ThrowOnObjectDisposed();
			return GetStream().Length;
		}
	}

	/// <summary>
	/// Sets the flag which determines the content was modified.
	/// </summary>
	internal void SetModified(bool value)
	{
		ThrowOnObjectDisposed();
		modified = value;
	}

	public void Dispose()
	{
		// Repeated Dispose calls do nothing. The flag is set after Cleanup, so Cleanup can still
		// read the state.
		if (disposed)
			return;
		Cleanup(true);
		disposed = true;
	}

	INodeProperties INodeContent.PropertyStore
	{
		get
		{
			ThrowOnObjectDisposed();
			return Properties;
		}
	}

	/// <summary>
	/// Gets a flag which determines the stream shall be disposed together with the content.
	/// </summary>
	internal bool OwnsStream
	{
		get
		{
			ThrowOnObjectDisposed();
			return ownsStream;
		}
	}

	/// <summary>
	/// Creates content wrapping given stream.
	/// </summary>
	/// <param name="stream">Existing stream.</param>
	/// <param name="ownsStream">Determines the stream shall be disposed by <see cref="Dispose()"/> call to node content.</param>
	internal static NodeContent CreateStream(Stream stream, bool ownsStream)
	{
		return new NodeContent(stream, ContentKind.Stream, ownsStream);
	}

	/// <summary>
	/// Creates content wrapping given stream.
	/// </summary>
	public static NodeContent WrapStream(Stream stream)
	{
		return new NodeContent(stream, ContentKind.Stream, true);
	}

	/// <summary>
	/// Creates node content for given stream.
	/// </summary>
	public static NodeContent WrapNodeStream(Stream stream)
	{
		return new NodeContent(stream, ContentKind.Node, true);
	}

	/// <summary>
	/// Creates delayed write content backed by a memory buffer.
	/// </summary>
	internal static NodeContent CreateDelayed()
	{
		return new NodeContent(new MemoryBuffer(), ContentKind.Delayed, true);
	}

	/// <summary>
	/// Creates node content for given stream associated with the node.
	/// </summary>
	/// <param name="stream">Content of the node.</param>
	/// <param name="node">Node to associate the content with.</param>
	/// <param name="ownsStream">Determines the stream shall be disposed together with the content.</param>
	internal static NodeContent WrapNode(Stream stream, Node node, bool ownsStream = true)
	{
		if (node == null)
			throw new ArgumentNullException(nameof(node));

		return new NodeContent(stream, ContentKind.Node, ownsStream)
			{Node = node};
	}

	/// <summary>
	/// Creates delayed write content for given stream.
	/// </summary>
	public static NodeContent WrapDelayedStream(Stream stream)
	{
		return new NodeContent(stream, ContentKind.Delayed, true);
	}

	/// <summary>
	/// Returns a stream content sharing the stream of this instance, which takes over the stream ownership.
	/// </summary>
	internal NodeContent Detach()
	{
		// Stream content is returned as it is, so the caller gets the same instance back.
		ThrowOnObjectDisposed();
		if (IsStream)
			return this;

		// The new content wraps the current working stream, which may already carry the node
		// wrapper, not BaseStream.
		NodeContent content = CreateStream(GetStream(), OwnsStream || IsNode);
		// Ownership passes to the new content so the stream is disposed only once. The working
		// stream now belongs to the new content, so Cleanup leaves it alone.
		ownsStream = false;
		detached = true;
		return content;
	}

	/// <summary>
	/// Associates the node content with given node.
	/// </summary>
	internal bool TryAttach(Node node)
	{
		// Only node content can be attached. Stream and delayed content always report false.
		if (!IsNode)
			return false;
		if (ReferenceEquals(node, associatedNode))
			return true;
		Node = node;
		return true;
	}

	/// <summary>
	/// Gets stream that is intended to operate on data.
	/// </summary>
	public Stream GetStream()
	{
		ThrowOnObjectDisposed();
		return dataCache;
	}

	/// <summary>
	/// A false argument skips all cleanup. Dispose always passes true.
	/// </summary>
	private void Cleanup(bool commitChanges)
	{
		if (!commitChanges)
			return;

		if (dataCache == null)
			return;

		// Node content disposes its working stream, even when ownsStream is false, so the
		// node wrapper gets closed, unless the stream was handed over by Detach.
		if (ownsStream || (dataSourceType == ContentKind.Node && !detached))
			dataCache.Dispose();
	}

	// Throws an exception if this node content has been already disposed.
	private void ThrowOnObjectDisposed()
	{
		if (disposed)
			throw new ObjectDisposedException(GetType().FullName);
	}
}
