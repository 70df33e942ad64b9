using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

/// <summary>
/// Lane-wise left rotations of four 32-bit words, by the ChaCha20 quarter-round amounts.
/// </summary>
internal static class SimdHelpers
{
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static Vector128<uint> RotateLeft(Vector128<uint> value, int bits)
	{
		return Vector128.ShiftLeft(value, bits) | Vector128.ShiftRightLogical(value, 32 - bits);
	}

	/// <summary>Rotates each lane left by 16 bits.</summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector128<uint> chr(Vector128<uint> value) => RotateLeft(value, 16);

	/// <summary>Rotates each lane left by 12 bits.</summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector128<uint> cho(Vector128<uint> value) => RotateLeft(value, 12);

	/// <summary>Rotates each lane left by 8 bits.</summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector128<uint> chq(Vector128<uint> value) => RotateLeft(value, 8);

	/// <summary>Rotates each lane left by 7 bits.</summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector128<uint> chp(Vector128<uint> value) => RotateLeft(value, 7);
}
