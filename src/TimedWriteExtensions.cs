using System;
using System.Threading.Tasks;

/// <summary>
/// Writes a whole segment to a channel whose single write may take only part of it.
/// </summary>
internal static class TimedWriteExtensions
{
	public static async Task WriteAsync(this IAsyncReadWriter channel, ByteSegment<byte> data)
	{
		ArraySegment<byte> remaining = data;
		while (remaining.Count > 0)
		{
			int written = await channel.WriteAsync(remaining).ConfigureAwait(false);
			remaining = remaining.Slice(written);
		}
	}
}
