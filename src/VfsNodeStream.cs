/*
 * Wraps a stream for a Node, passing reads, seeks and writes straight through while recording
 * whether any write or length change happened. On the first dispose, a written stream is rewound
 * and passed with its content to the node's InvokeTearDown. The inner stream is disposed only when
 * the content owns it, and a lock-guarded closing/closed pair makes later disposes return at once.
 */
using System;
using System.IO;

class VfsNodeStream : AsyncStreamBase
{
	readonly object _closingGuard;
	readonly NodeContent _content;
	readonly Node _vfsNode;
	readonly Stream _originalStream;

	bool _isClosed;
	bool _isClosing;
	bool _wasWritten;

	public VfsNodeStream (Stream originalStream, NodeContent content, Node node)
	{
		if (content == null) throw new ArgumentNullException ("content");
		if (node == null) throw new ArgumentNullException ("node");
		if (originalStream == null) throw new ArgumentNullException ("originalStream");

		_originalStream = originalStream;
		_content = content;
		_vfsNode = node;

		_closingGuard = new object ();

		_isClosed = false;
		_isClosing = false;
		_wasWritten = false;
	}

	/// <summary>
	/// The content wraps the same stream, so NodeContent.WrapStream's OwnsStream decides whether
	/// closing disposes it.
	/// </summary>
	public VfsNodeStream (Stream originalStream, Node node) : this (originalStream, NodeContent.WrapStream (originalStream), node)
	{
	}

	public override bool CanRead
	{
		get { return _originalStream.CanRead; }
	}

	public override bool CanSeek
	{
		get { return _originalStream.CanSeek; }
	}

	public override bool CanWrite
	{
		get { return _originalStream.CanWrite; }
	}

	public override long Length
	{
		get { return _originalStream.Length; }
	}

	public override long Position
	{
		get { return _originalStream.Position; }
		set { _originalStream.Position = value; }
	}

	public override void Flush ()
	{
		_originalStream.Flush ();
	}

	public override long Seek (long offset, SeekOrigin origin)
	{
		return _originalStream.Seek (offset, origin);
	}

	public override void SetLength (long value)
	{
		UpdateWasWrittenFlag ();
		_originalStream.SetLength (value);
	}

	public override int Read (byte[] buffer, int offset, int count)
	{
		return _originalStream.Read (buffer, offset, count);
	}

	public override void Write (byte[] buffer, int offset, int count)
	{
		UpdateWasWrittenFlag ();
		_originalStream.Write (buffer, offset, count);
	}

	public override void WriteByte (byte value)
	{
		UpdateWasWrittenFlag ();
		base.WriteByte (value);
	}

	public override IAsyncResult BeginWrite (byte[] buffer, int offset, int count, AsyncCallback callback, object state)
	{
		UpdateWasWrittenFlag ();
		return base.BeginWrite (buffer, offset, count, callback, state);
	}

	protected override void OnDisposing ()
	{
		// Claims closing under the lock so a second or concurrent dispose returns instead of
		// running teardown twice.
		lock (_closingGuard) {
			if (_isClosed) return;
			if (_isClosing) return;
			_isClosing = true;
		}

		try {
			if (_wasWritten) {
				// Rewinds so the teardown handler reads the content from the start; this goes
				// through Position, so the inner stream must support seeking.
				Position = 0;
				_vfsNode.InvokeTearDown (_content);
				_wasWritten = false;
			}

			if (_content.OwnsStream) _originalStream.Dispose ();
			base.OnDisposing ();
		} finally {
			// Runs even when teardown throws, so a failed close is still marked closed and is not
			// retried.
			lock (_closingGuard) {
				_isClosed = true;
				_isClosing = false;
			}
		}
	}

	void UpdateWasWrittenFlag ()
	{
		_wasWritten = true;
	}
}
