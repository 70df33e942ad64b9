using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

/// <summary>
/// Lane-wise left rotations of four 32-bit words, by the distances of the ChaCha quarter round.
/// </summary>
internal static class SimdHelpers
{
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static Vector128<uint> RotateLeft(Vector128<uint> value, int count) =>
		Vector128.ShiftLeft(value, count) | Vector128.ShiftRightLogical(value, 32 - count);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector128<uint> chr(Vector128<uint> value) => RotateLeft(value, 16);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector128<uint> cho(Vector128<uint> value) => RotateLeft(value, 12);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector128<uint> chq(Vector128<uint> value) => RotateLeft(value, 8);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector128<uint> chp(Vector128<uint> value) => RotateLeft(value, 7);
}
