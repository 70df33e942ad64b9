using System;
using System.Security.Cryptography;

/// <summary>
/// Small range checks shared by the cipher transforms.
/// </summary>
internal static class ShiftMaskHelper
{
	/// <summary>
	/// Tells whether position falls inside the count bytes that start at offset.
	/// </summary>
	public static bool IsInRange(int offset, int count, int position)
	{
		return position >= offset && position < offset + count;
	}

	/// <summary>
	/// Checks an AES-GCM authentication tag size in bytes (12 to 16 bytes).
	/// </summary>
	public static void dvf(int tagSize, string paramName)
	{
		if (tagSize < AesGcm.TagByteSizes.MinSize || tagSize > AesGcm.TagByteSizes.MaxSize)
			throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException(paramName, tagSize, "Unsupported authentication tag size.");
	}
}
