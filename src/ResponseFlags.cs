using System;

/// <summary>
/// Option flags of a ConnectionTarget.
/// </summary>
[Flags]
public enum ResponseFlags
{
	None = 0,
	Extended = 1,
	NoEarlyData = 2,
}
