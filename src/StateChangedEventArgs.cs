using System;

/// <summary>
/// Data of TlsStream.StateChanged: the handshake stage the stream has reached.
/// </summary>
public class StateChangedEventArgs : EventArgs
{
	internal StateChangedEventArgs(HandshakeStage stage)
	{
		Stage = stage;
	}

	public HandshakeStage Stage { get; private set; }
}
