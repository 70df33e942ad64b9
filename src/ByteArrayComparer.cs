internal static class ByteArrayComparer
{
    /// <summary>
    /// Compares two byte arrays as big-endian unsigned numbers. Arrays may not be null.
    /// </summary>
    public static int CompareBytes(byte[] a, byte[] b)
    {
        // Swapping the arguments and negating keeps a as the longer array, so the loops below only
        // handle one case.
        if (a.Length < b.Length)
            return -CompareBytes(b, a);

        // Any non-zero excess leading byte makes the longer array greater
        for (int i = 0; i < a.Length - b.Length; i++)
        {
            if (a[i] != 0)
                return 1;
        }

        // Aligns the shorter array to the right, e.g. {0,5} against {5} compares 5 with 5 and
        // returns 0.
        int offset = a.Length - b.Length;
        for (int i = 0; i < b.Length; i++)
        {
            if (a[i + offset] < b[i])
                return -1;
            if (a[i + offset] > b[i])
                return 1;
        }

        return 0;
    }
}
