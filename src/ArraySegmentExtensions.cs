using System;
using System.Linq;

/// <summary>
/// <see cref="ArraySegment{T}"/> extension methods.
/// </summary>
internal static class ArraySegmentExtensions
{
	/// <summary>
	/// Returns a new segment constructed from <see cref="ArraySegment{T}"/>
	/// with a new <paramref name="count"/>.
	/// </summary>
	///
	/// <param name="segment">Source segment.</param>
	/// <param name="count">New count of the segment.</param>
	///
	/// <returns>Segment with the new count.</returns>
	public static ArraySegment<T> Take<T>(this ArraySegment<T> segment, int count)
	{
		// Bounds are checked against the underlying array, not the source segment, so a count
		// larger than the segment's own is accepted if the array is long enough.
		return new ArraySegment<T>(segment.Array, segment.Offset, count);
	}

	/// <summary>
	/// Returns a new segment received from <see cref="ArraySegment{T}"/>
	/// with a new <paramref name="offset"/> but the same upper border as source segment.
	/// </summary>
	///
	/// <param name="segment">Source segment.</param>
	/// <param name="offset">New offset of the segment.</param>
	///
	/// <returns>Segment with the new offset but the same upper border as source segment.</returns>
	public static ArraySegment<T> Skip<T>(this ArraySegment<T> segment, int offset)
	{
		// The new offset is relative to the segment. For offset 10 and count 20, Skip(5) gives
		// offset 15 and count 15.
		return new ArraySegment<T>(segment.Array, segment.Offset + offset, segment.Count - offset);
	}

	/// <summary>
	/// Returns a new segment received from <see cref="ArraySegment{T}"/>
	/// with new offset and count.
	/// </summary>
	///
	/// <param name="segment">Source segment.</param>
	/// <param name="offset">New offset of the segment.</param>
	/// <param name="count">New count of the segment.</param>
	///
	/// <returns>Segment with the new offset and count.</returns>
	public static ArraySegment<T> Slice<T>(this ArraySegment<T> segment, int offset, int count)
	{
		// The offset is relative to the segment, while the count is checked only against the
		// underlying array's length.
		return new ArraySegment<T>(segment.Array, segment.Offset + offset, count);
	}
}
