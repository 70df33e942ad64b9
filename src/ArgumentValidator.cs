using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Argument checks and facts about the platform the code runs on. Partial: platform switches
/// that only one layer reads can be declared beside that layer.
/// </summary>
internal static partial class ArgumentValidator
{
	public static readonly bool IsWindows = OperatingSystem.IsWindows();

	public static readonly bool IsMacOS = OperatingSystem.IsMacOS();

	public static readonly bool IsBsd = OperatingSystem.IsFreeBSD();

	/// <summary>
	/// Any platform other than Windows (Linux, macOS, BSD).
	/// </summary>
	public static readonly bool IsUnix = !OperatingSystem.IsWindows();

	public static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

	public static readonly bool IsDotNetFramework = RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework", StringComparison.Ordinal);

	/// <summary>
	/// The span binary search is missing on .NET Framework, where the array one is used instead.
	/// </summary>
	public static readonly bool UseArrayBinarySearch = IsDotNetFramework;

	/// <summary>
	/// True where the calling assembly cannot be looked up (no dynamic code, e.g. native AOT).
	/// </summary>
	public static readonly bool uvq = !RuntimeFeature.IsDynamicCodeSupported;

	public static CultureInfo InvariantCulture => CultureInfo.InvariantCulture;

	/// <summary>
	/// Milliseconds since the system started.
	/// </summary>
	public static long TickCount => Environment.TickCount64;

	public static CultureInfo GetCurrentCulture()
	{
		return CultureInfo.CurrentCulture;
	}

	/// <summary>
	/// Drops the fraction of a second, as times in certificates and OCSP responses carry none.
	/// </summary>
	public static DateTime Round(DateTime value)
	{
		return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
	}

	public static void CheckNotNull(object value, string name)
	{
		if (value == null)
			throw new ArgumentNullException(name);
	}

	public static void CheckNotEmpty(string value, string name)
	{
		if (value == null)
			throw new ArgumentNullException(name);
		if (value.Length == 0)
			throw new ArgumentException("Value cannot be empty.", name);
	}

	public static void CheckNotNullOrEmpty(string value, string name)
	{
		CheckNotEmpty(value, name);
	}

	public static void CheckPort(int port, string name)
	{
		if (port < 1 || port > 65535)
			throw new ArgumentOutOfRangeException(name, port, "Port must be between 1 and 65535.");
	}

	public static void CheckSegment(ArraySegment<byte> segment, string name)
	{
		if (segment.Array == null)
			throw new ArgumentNullException(name);
	}

	/// <summary>
	/// Checks that offset and count lie within the buffer.
	/// </summary>
	public static void CheckBuffer(byte[] buffer, string bufferName, int offset, string offsetName, int count, string countName)
	{
		if (buffer == null)
			throw new ArgumentNullException(bufferName);
		if (offset < 0 || offset > buffer.Length)
			throw new ArgumentOutOfRangeException(offsetName, offset, "Offset is outside the buffer.");
		if (count < 0 || count > buffer.Length - offset)
			throw new ArgumentOutOfRangeException(countName, count, "Count exceeds the buffer.");
	}

	public static void CheckBufferRange(byte[] buffer, int offset, int count)
	{
		CheckBuffer(buffer, "buffer", offset, "offset", count, "count");
	}

	public static void ValidateBuffer(byte[] buffer, int offset, int count)
	{
		CheckBuffer(buffer, "buffer", offset, "offset", count, "count");
	}

	public static void ValidateBuffer(byte[] buffer, string bufferName, int offset, string offsetName, int count, string countName)
	{
		CheckBuffer(buffer, bufferName, offset, offsetName, count, countName);
	}

	public static void ValidateOutputBuffer(byte[] buffer, int offset, int count)
	{
		CheckBuffer(buffer, "outputBuffer", offset, "outputOffset", count, "outputCount");
	}

	public static void ValidateArrayRange(byte[] array, string arrayName, int offset, string offsetName, int count, string countName)
	{
		CheckBuffer(array, arrayName, offset, offsetName, count, countName);
	}
}
