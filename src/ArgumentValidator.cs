using System;
using System.Globalization;
using System.Runtime.InteropServices;

/// <summary>
/// Argument checks shared by the public entry points, and facts about the platform the process
/// runs on.
/// </summary>
internal static class ArgumentValidator
{
    #region platform

    public static bool IsWindows => OperatingSystem.IsWindows();

    public static bool IsUnix => !OperatingSystem.IsWindows();

    public static bool IsMacOS => OperatingSystem.IsMacOS();

    public static bool IsBsd => OperatingSystem.IsFreeBSD();

    public static bool IsMono => Type.GetType("Mono.Runtime") != null;

    public static bool IsDotNetFramework => RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework", StringComparison.Ordinal);

    /// <summary>
    /// True where the Windows crypto and certificate store APIs are not available.
    /// </summary>
    public static bool IsUnsupported => !OperatingSystem.IsWindows();

    /// <summary>
    /// The runtime's own elliptic curve implementation can be used.
    /// </summary>
    public static bool IsPlatformCryptoAvailable => !IsDotNetFramework;

    public static bool IsPlatformCryptoDisabled => false;

    /// <summary>
    /// The platform crypto library does not offer the Brainpool curves.
    /// </summary>
    public static bool IsBrainpoolRestricted => OperatingSystem.IsMacOS();

    public static bool IsCngSupported => OperatingSystem.IsWindows();

    public static bool IsCngAllowed => OperatingSystem.IsWindows();

    /// <summary>
    /// A chain without a root may be built again with the machine chain engine (Windows only).
    /// </summary>
    public static bool IsFallbackEnabled => OperatingSystem.IsWindows();

    public static bool IsKeyCleanupEnabled => true;

    public static bool RsaRequiresBlobExport => OperatingSystem.IsWindows();

    public static bool RsaSupportsPkcs8Export => !IsDotNetFramework;

    public static bool UseArrayBinarySearch => false;

    /// <summary>
    /// Task continuations can be forced to run asynchronously.
    /// </summary>
    public static bool uvm => true;

    /// <summary>
    /// Local paths are case sensitive.
    /// </summary>
    public static bool uvn => !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS();

    /// <summary>
    /// The calling assembly is not to be captured.
    /// </summary>
    public static bool uvq => false;

    public static CultureInfo InvariantCulture => CultureInfo.InvariantCulture;

    public static CultureInfo GetCurrentCulture() => CultureInfo.CurrentCulture;

    /// <summary>
    /// Milliseconds since the system started.
    /// </summary>
    public static long TickCount => Environment.TickCount64;

    /// <summary>
    /// Drops the fractions of a second, the precision of certificate times.
    /// </summary>
    public static DateTime Round(DateTime value) => new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);

    #endregion

    #region checks

    public static void CheckNotNull(object value, string name)
    {
        if (value == null) throw new ArgumentNullException(name);
    }

    public static void CheckNotEmpty(string value, string name)
    {
        if (value == null) throw new ArgumentNullException(name);
        if (value.Length == 0) throw new ArgumentException("Value cannot be empty.", name);
    }

    public static void CheckNotNullOrEmpty(string value, string name) => CheckNotEmpty(value, name);

    public static void CheckPort(int port, string name)
    {
        if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(name, port, "Port must be between 1 and 65535.");
    }

    public static void CheckBuffer(byte[] buffer, string bufferName, int offset, string offsetName, int count, string countName)
        => ValidateArrayRange(buffer, bufferName, offset, offsetName, count, countName);

    public static void CheckBufferRange(byte[] buffer, int offset, int count)
        => ValidateArrayRange(buffer, "buffer", offset, "offset", count, "count");

    public static void CheckSegment(ArraySegment<byte> segment, string name)
    {
        if (segment.Array == null) throw new ArgumentNullException(name);
    }

    public static void ValidateBuffer(byte[] buffer, int offset, int count)
        => ValidateArrayRange(buffer, "buffer", offset, "offset", count, "count");

    public static void ValidateBuffer(byte[] buffer, string bufferName, int offset, string offsetName, int count, string countName)
        => ValidateArrayRange(buffer, bufferName, offset, offsetName, count, countName);

    public static void ValidateOutputBuffer(byte[] buffer, int offset, int count)
        => ValidateArrayRange(buffer, "outputBuffer", offset, "outputOffset", count, "outputCount");

    /// <summary>
    /// The array must not be null, and offset and count must lie within it.
    /// </summary>
    public static void ValidateArrayRange<T>(T[] array, string arrayName, int offset, string offsetName, int count, string countName)
    {
        if (array == null) throw new ArgumentNullException(arrayName);
        if (offset < 0 || offset > array.Length) throw new ArgumentOutOfRangeException(offsetName);
        if (count < 0 || count > array.Length - offset) throw new ArgumentOutOfRangeException(countName);
    }

    #endregion
}
