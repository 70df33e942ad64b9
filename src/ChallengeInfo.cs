/*
 * Exposes a handshake stage and, when built from challenge data, a timestamp and alert descriptor
 * read from that data; the stage-only constructor leaves both nullable properties returning null.
 */
using System;

#pragma warning disable

public class ChallengeInfo
{
	private ChallengeData challengeData;
	private HandshakeStage mode;

	public HandshakeStage Mode
	{
		get
		{
			return mode;
		}

		private set
		{
			mode = value;
		}
	}

	public DateTime? Timestamp
	{
		get
		{
			ChallengeData data = challengeData;
			if (data != null)
			{
				return new DateTime?(challengeData.phr);
			}
			
			return null;
		}
	}

	public AlertDescription2? Descriptor
	{
		get
		{
			ChallengeData data = challengeData;
			if (data != null)
			{
				return new AlertDescription2?(challengeData.qil());
			}

			return null;
		}
	}

	internal ChallengeInfo(HandshakeStage mode)
	{
		Mode = mode;
	}

	internal ChallengeInfo(ChallengeData data)
	{
		// Building from data always sets the stage to kwt, and a null argument is stored as is, so
		// Timestamp and Descriptor then return null.
		Mode = HandshakeStage.kwt;
		challengeData = data;
	}
}
