/*
 * Reads where a symbolic link points by calling libc readlink through P/Invoke with a pinned,
 * NUL-terminated encoded path and a pinned 32 KiB buffer, then decodes the returned byte count as
 * a string; a negative result raises an IOException with the last OS error code.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
internal static class SymlinkReader
{
    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr readlink(IntPtr path, IntPtr buffer, IntPtr bufferSize);
    public static string ReadSymlinkTarget(string path)
    {
        System.Text.Encoding encoding = TextEncodings.Utf8;
        byte[] buffer;
        GCHandle bufferHandle;
        int targetLength;
        int errorCode;
        // Set a static max buffer size.
        const int bufferSize = 1024 * 32;
        buffer = new byte[bufferSize];
        bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        GCHandle pathBufferHandle = GCHandle.Alloc(encoding.GetBytes(path + '\0'), GCHandleType.Pinned);
        try
        {
            // readlink writes no terminating NUL, so its return value alone says how many buffer
            // bytes form the target.
            IntPtr resultPtr = readlink(pathBufferHandle.AddrOfPinnedObject(), bufferHandle.AddrOfPinnedObject(), new IntPtr(bufferSize));
            targetLength = resultPtr.ToInt32();
            if (targetLength < 0 || targetLength > bufferSize)
            {
                // Get the error code
                errorCode = Marshal.GetLastWin32Error();
                throw new IOException("Unable to determine symlink path (error code " + errorCode + ").");
            }
            return encoding.GetString(buffer, 0, targetLength);
        }
        finally
        {
            // Both handles are freed even when an exception is thrown; otherwise the arrays would
            // stay pinned.
            bufferHandle.Free();
            pathBufferHandle.Free();
        }
    }
}
