using System;
using System.IO;

/// <summary>
/// Per-connection options of a TLS client object: how its sessions are keyed for reuse, which core
/// its upgraded connections use, and an optional factory of custom secure streams.
/// </summary>
internal abstract class SessionCache
{
	/// <summary>
	/// The key the sessions of this connection are cached under; null turns session reuse off.
	/// </summary>
	internal abstract SessionKey GetSessionKey();

	/// <summary>
	/// Connections upgraded with these options use the modern core.
	/// </summary>
	public bool AllowSessionReuse { get; set; }

	/// <summary>
	/// When set, upgrading a connection calls this factory (sender, settings, network stream) for
	/// the secure stream instead of building a TLS socket.
	/// </summary>
	public Func<object, ConnectionTarget, Stream, Stream> SecureStreamFactory { get; set; }
}
