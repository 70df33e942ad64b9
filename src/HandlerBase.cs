using System.Threading.Tasks;

/// <summary>
/// Receives the notification about a ClientHello the server has accepted.
/// </summary>
internal interface HandlerBase
{
	void Process(HandshakeMessage message);

	/// <summary>
	/// Runs <see cref="Process"/> in the background; a failure stays in the returned task.
	/// </summary>
	Task InvokeAsync(HandshakeMessage message) => Task.Run(() => Process(message));
}
