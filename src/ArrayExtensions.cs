using System;

internal static class ArrayExtensions
{
	/// <summary>
	/// Resizes a particular array with provided new size.
	/// </summary>
	///
	/// <param name="array">The collection to resize</param>
	/// <param name="size">The new size</param>
	public static void Resize<T>(ref T[] array, int size)
	{
		// Array.Resize replaces the caller's reference with a new array holding copied items, so
		// other references keep the old array.
		Array.Resize<T>(ref array, size);
	}

	/// <summary>
	/// Returns a segment that views the provided array beginning at the
	/// specified <paramref name="offset"/>.
	/// </summary>
	/// <param name="array">The source array.</param>
	/// <param name="offset">
	/// The zero-based index in <strong>array</strong> at which
	/// the returned segment begins.
	/// </param>
	/// <returns>
	/// A <see cref="ByteSegment{T}"/> that views
	/// all of the <strong>array</strong> items at and after its
	/// <strong>offset</strong>.
	/// </returns>
	public static ByteSegment<T> AsSpan<T>(this T[] array, int offset)
	{
		// Offset bounds are left to the ByteSegment constructor; only the null array is rejected
		// here.
		if (array == null)
			throw new ArgumentNullException("array");
		return new ByteSegment<T>(array, offset);
	}

	/// <summary>
	/// Returns a segment that views the provided array.
	/// </summary>
	/// <param name="array">The source array.</param>
	/// <returns>
	/// A <see cref="ByteSegment{T}"/> that views all items.
	/// </returns>
	public static ByteSegment<T> AsSpan<T>(this T[] array)
	{
		if (array == null)
			throw new ArgumentNullException("array");
		return new ByteSegment<T>(array);
	}

	/// <summary>
	/// Returns a segment that views the provided array beginning at the specified <paramref name="offset"/> and
	/// containing the specified number of <paramref name="count"/> items.
	/// </summary>
	/// <param name="array">The source array.</param>
	/// <param name="offset">
	/// The zero-based index in <strong>array</strong> at which the
	/// returned segment begins.
	/// </param>
	/// <param name="count">
	/// The number of items to view.
	/// </param>
	/// <returns>
	/// A <see cref="ByteSegment{T}"/> that views <paramref name="count"/> items
	/// at and after the specified <paramref name="offset"/>.
	/// </returns>
	public static ByteSegment<T> AsSpan<T>(this T[] array, int offset, int count)
	{
		if (array == null)
			throw new ArgumentNullException("array");
		return new ByteSegment<T>(array, offset, count);
	}

	/// <summary>
	/// Searches for the specified objects within the entire <see cref="Array"/>.
	/// </summary>
	/// <param name="array">The source array.</param>
	///
	/// <param name="values">An array of objects to search for.</param>
	///
	/// <returns>The zero-based index of the first found occurrence of the values, tried in their order,
	/// if found; otherwise, –1. </returns>
	///
	public static int IndexOfAny<T>(this T[] array, params T[] values)
	{
		if (array == null)
			throw new ArgumentNullException("array");

		// Searches the whole array, so an empty array returns -1 as long as values is not empty.
		return IndexOfAnyInRange<T>(array, 0, array.Length, values);
	}

	/// <summary>
	/// Searches for the specified objects within the specified range of the <see cref="Array"/>.
	/// </summary>
	/// <param name="array">The source array.</param>
	/// <param name="offset">The zero-based starting index of the search.</param>
	/// <param name="count">The number of elements in the section to search.</param>
	///
	/// <param name="values">An array of objects to search for.</param>
	///
	/// <returns>The zero-based index of the first found occurrence of the values, tried in their order,
	/// if found; otherwise, –1. </returns>
	///
	/// <remarks>
	/// This method performs a linear search; therefore, this method is an O(n)
	/// operation, where n is the number of elements in array.
	/// </remarks>
	///
	public static int IndexOfAnyInRange<T>(this T[] array, int offset, int count, params T[] values)
	{
		if (array == null)
			throw new ArgumentNullException("array");

		if (values == null)
			throw new ArgumentNullException("values");

		// An empty values list is an error rather than a plain -1 result.
		if (values.Length == 0)
			throw new ArgumentException("At least one argument is required.", "values");

		// Values are tried in their given order, not by position. For array {5, 7} and values (7,
		// 5) the result is 1, the index of 7, even though 5 sits earlier at 0.
		foreach (T item in values)
		{
			// Array.IndexOf validates offset and count against the array and throws when the range
			// falls outside it.
			int index = Array.IndexOf<T>(array, item, offset, count);
			if (index >= 0)
			{
				return index;
			}
		}

		return -1;
	}
}
