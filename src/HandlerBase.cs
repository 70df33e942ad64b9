using System;
using System.Threading.Tasks;

/// <summary>
/// Receives the notification about a ClientHello the server has accepted and answers it (see
/// <see cref="HandshakeMessage"/>).
/// </summary>
internal interface HandlerBase
{
	void Process(HandshakeMessage message);

	/// <summary>
	/// Runs <see cref="Process"/> before returning; a failure is kept in the returned task.
	/// </summary>
	Task InvokeAsync(HandshakeMessage message)
	{
		try
		{
			Process(message);
			return Task.CompletedTask;
		}
		catch (Exception ex)
		{
			return Task.FromException(ex);
		}
	}
}
