using System;
using System.IO;

static class StreamExtensions2
{
	/// <summary>
	/// Returns the stream as a <see cref="VfsNodeStream"/> bound to the given <see cref="Node"/>,
	/// or the stream itself when it already is one.
	/// </summary>
	public static Stream ToNodeStream (this Stream originalStream, Node vfsNode, NodeContent content)
	{
		if (originalStream == null) throw new ArgumentNullException ("originalStream");
		if (vfsNode == null) throw new ArgumentNullException ("vfsNode");

		if (originalStream is VfsNodeStream) return originalStream; // the stream is already tracked

		// Content is not checked for null here; the VfsNodeStream constructor throws for it.
		return new VfsNodeStream (originalStream, content, vfsNode);
	}
}
