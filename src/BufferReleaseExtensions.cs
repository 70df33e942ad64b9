/*
 * Returns the arrays behind a byte segment to the shared ArrayPool, and does nothing unless strict
 * mode is on. Composite segments are walked recursively so that nested arrays are found.
 */
using System.Collections.Generic;

using System.Buffers;

internal static class BufferReleaseExtensions
{
    public static void Release(this ByteSegment<byte> buffer)
    {
        if (!FeatureFlags2.EnableStrictMode) return;

        if (buffer.otz) return;

        if (buffer.otw)
        {
            // EnableEarlyData is passed as the pool's clear-array argument.
            ArrayPool<byte>.Shared.Return(buffer.ots, FeatureFlags2.EnableEarlyData);
            return;
        }

        // The set holds each array once, so an array shared by several child segments is not
        // returned twice.
        HashSet<byte[]> list = new HashSet<byte[]>();
        _release(buffer, list);

        foreach (var el in list)
        {
            if (el != null) ArrayPool<byte>.Shared.Return(el, FeatureFlags2.EnableEarlyData);
        }
    }

    static void _release(ByteSegment<byte> buffer, HashSet<byte[]> consider)
    {
        foreach (var el in buffer.otx)
        {
            if (el.otv)
            {
                _release(el, consider);
                continue;
            }

            consider.Add(el.ots);
        }
    }

}
