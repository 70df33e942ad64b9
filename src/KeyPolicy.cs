using System;

/// <summary>
/// Policy of a PSK session ticket.
/// </summary>
[Flags]
internal enum KeyPolicy
{
	Default2 = 0,
	NoEarlyData = 1,
}
