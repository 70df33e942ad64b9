using System;
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;

/// <summary>
/// Formatting extensions for StringBuilder.
/// </summary>
internal static class StringBuilderExtensions
{
	/// <summary>
	/// Appends a formatted string using <see cref="CultureInfo.InvariantCulture"/>.
	/// </summary>
	/// <param name="builder">String builder.</param>
	/// <param name="format">A composite format string.</param>
	/// <param name="arg0">An object to format.</param>
	public static void AppendInvariant(this StringBuilder builder, string format, object arg0)
	{
		// Checked here because AppendFormat would otherwise be called on a null receiver.
		if (builder == null)
			throw new ArgumentNullException("builder");

		// Invariant culture keeps numbers and dates formatted the same regardless of the thread's
		// current culture.
		builder.AppendFormat(CultureInfo.InvariantCulture, format, arg0);
	}
	/// <summary>
	/// Appends a formatted string using <see cref="CultureInfo.InvariantCulture"/>.
	/// </summary>
	/// <param name="builder">String builder.</param>
	/// <param name="format">A composite format string.</param>
	/// <param name="arg0">First object to format.</param>
	/// <param name="arg1">Second object to format.</param>
	public static void AppendInvariant(this StringBuilder builder, string format, object arg0, object arg1)
	{
		if (builder == null)
			throw new ArgumentNullException("builder");

		builder.AppendFormat(CultureInfo.InvariantCulture, format, arg0, arg1);
	}
	/// <summary>
	/// Appends a formatted string using <see cref="CultureInfo.InvariantCulture"/>.
	/// </summary>
	/// <param name="builder">String builder.</param>
	/// <param name="format">A composite format string.</param>
	/// <param name="args">The objects to format.</param>
	public static void AppendInvariant(this StringBuilder builder, string format, params object[] args)
	{
		if (builder == null)
			throw new ArgumentNullException("builder");

		builder.AppendFormat(CultureInfo.InvariantCulture, format, args);
	}
	/// <summary>
	/// Appends an object formatted using <see cref="CultureInfo.InvariantCulture"/>.
	/// </summary>
	/// <param name="builder">String builder.</param>
	/// <param name="arg0">An object to format.</param>
	public static void AppendValue(this StringBuilder builder, object arg0)
	{
		// No null check of its own; the null builder is rejected by AppendInvariant with the same
		// exception.
		builder.AppendInvariant("{0}", arg0);
	}
}
