using System;

internal static class StringMarshal
{
    #region methods

    /// <summary>Encapsulates given string via <c>Marshal.StringToHGlobalUni</c> method and returns a pointer.</summary>
    /// <param name="value">The string to encapsulate.</param>
    /// <returns>Pointer to memory region which contains given string.</returns>
    /// <remarks>
    /// <para>
    /// Pointer must be explicitly released by calling the <see cref="System.Runtime.InteropServices.Marshal.FreeHGlobal"/> method.
    /// </para>
    /// </remarks>
    public static IntPtr AllocUnicode(string value)
    {
        // A null string maps to IntPtr.Zero with no allocation; Marshal.FreeHGlobal accepts zero,
        // so callers may free the result either way.
        if (value == null)
            return IntPtr.Zero;

        // The string is copied as UTF-16 with a terminating null character into unmanaged memory
        // that the caller owns.
        return System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
    }

    #endregion
}
