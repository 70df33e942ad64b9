using System;

/// <summary>
/// Data of the InformationReceived event: a handshake stage reached, or an alert with its time.
/// </summary>
public class InformationEventArgs : EventArgs
{
	internal InformationEventArgs(ChallengeInfo info)
	{
		Info = info;
	}

	public ChallengeInfo Info { get; private set; }
}
