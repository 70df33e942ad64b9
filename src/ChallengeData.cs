using System;

/// <summary>
/// When an alert happened and which one, behind ChallengeInfo.
/// </summary>
internal class ChallengeData
{
	internal ChallengeData(DateTime timestamp, AlertDescription2 description)
	{
		phr = timestamp;
		_description = description;
	}

	private readonly AlertDescription2 _description;

	internal DateTime phr { get; private set; }

	internal AlertDescription2 qil() => _description;
}
