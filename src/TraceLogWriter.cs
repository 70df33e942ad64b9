#define TRACE

using System;
using System.Diagnostics;

using Rebex;

/// <summary>
/// Trace writer that delegates trace to .NET <see cref="System.Diagnostics.Trace"/> mechanism.
/// </summary>
/// <remarks>
/// <para>
/// <b>Trace</b> class is typically suitable for redirecting trace to the console output (in console applications)
/// or to the debugger (output window of Visual Studio). Please see MSDN documentation for more details
/// about the <see cref="System.Diagnostics.Trace"/> class.
/// </para>
/// </remarks>
internal class TraceLogWriter : LogWriterBase
{
	/// <summary>
	/// Set only after the base disposal finishes, so a second Dispose call returns early.
	/// </summary>
	private bool disposed;

	/// <summary>
	/// Initializes a new instance of the <see cref="TraceLogWriter"/> class.
	/// </summary>
	public TraceLogWriter()
		: this(LogLevel.Info)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="TraceLogWriter"/> class.
	/// </summary>
	///
	/// <param name="level">Initial logging level.</param>
	public TraceLogWriter(LogLevel level)
	{
		Level = level;
	}

	/// <summary>
	/// Checks whether the log is disposed.
	/// </summary>
	protected override bool IsDisposed
	{
		get { return disposed; }
	}

	/// <summary>
	/// Disposes the resources used by this object.
	/// </summary>
	///
	/// <param name="disposing">True if we are disposing, false if we are finalizing.</param>
	protected override void Dispose(bool disposing)
	{
		if (IsDisposed)
			return;

		// Flushes buffered listener output before the base class releases its resources.
		Trace.Flush();
		base.Dispose(disposing);
		disposed = true;
	}

	/// <summary>
	/// Does the actual logging.
	/// This function is called only if trace is enabled and if the level
	/// of the message is greater or equal than the level of this writer.
	/// </summary>
	///
	/// <param name="text">The text to log.</param>
	protected override void WriteText(string text)
	{
		// Writing after disposal throws instead of silently sending text to the trace listeners.
		if (IsDisposed)
			throw new ObjectDisposedException(GetType().Name);

		// Trace.Write is conditional on the TRACE symbol, which is why the file defines it at the
		// top; without it the call would be dropped.
		Trace.Write(text);
	}
}
