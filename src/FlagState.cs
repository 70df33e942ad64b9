/// <summary>
/// Flags that change only by copying: each With method returns this when the value already matches,
/// and a copy from WithPrimary starts active again.
/// </summary>
class FlagState
{
	public FlagState(bool isPrimary)
	{
		IsPrimary = isPrimary;
		IsActive = true;
	}

	public bool IsPrimary
	{
		get;
		private set;
	}

	public bool IsActive
	{
		get;
		private set;
	}

	public FlagState WithPrimary(bool isPrimary)
	{
		if (IsPrimary != isPrimary) return new FlagState(isPrimary);
		return this;
	}

	public FlagState WithActive(bool isActive)
	{
		if (IsActive != isActive) return new FlagState(IsPrimary)
		{
			IsActive = isActive
		};
		return this;
	}
}
