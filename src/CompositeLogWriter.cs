using System;
using System.Collections.Generic;
using System.Diagnostics;

using Rebex;

/// <summary>
/// Composite trace writer.
/// </summary>
/// <remarks>
/// <b>CompositeLogWriter</b> redirects trace to multiple destination trace writers.
/// This writer does not buffer data in any kind, it is broadcasting all data it receives from common logging
/// infrastructure to the all registered child trace writers.
/// </remarks>
internal class CompositeLogWriter : ILogger2, IDisposable
{
	/// List of child trace log writers.
	private List<ILogger2> childWriters;

	private LogLevel level;
	/// <summary>
	/// Level of trace output. Trace is logged only if operation level of the message is greater or equal to this level.
	/// Setting this value also sets the level of all child writers.
	/// </summary>
	public LogLevel Level
	{
		get { return level; }
		set
		{
			level = value;

			// Pushing the level down keeps every child filtering at the same threshold as the
			// composite.
			foreach (ILogger2 w in childWriters)
			{
				w.Level = level;
			}
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CompositeLogWriter"/> class.
	/// </summary>
	/// <param name="writers">The child logging writers.</param>
	public CompositeLogWriter(IEnumerable<ILogger2> writers)
	{
		if (writers == null)
			throw new ArgumentNullException(nameof(writers), "At least one writer is required.");

		// The list is a copy, so later changes to the caller's collection do not affect which
		// children receive entries.
		childWriters = new List<ILogger2>(writers);
		// Starts at Off and drops to the lowest child level, so the composite reports the most
		// verbose level any child accepts; with no children it stays Off.
		level = LogLevel.Off;

		foreach (ILogger2 writer in writers)
		{
			// A null child fails construction here rather than on the first write.
			if (writer == null)
				throw new InvalidOperationException("One of the supplied writers is null.");

			if (writer.Level < level)
				level = writer.Level;
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CompositeLogWriter"/> class.
	/// </summary>
	/// <param name="writers">The array of child logging objects.</param>
	public CompositeLogWriter(params ILogger2[] writers)
		: this((IEnumerable<ILogger2>)writers)
	{
	}

	/// <summary>
	/// Logs a string.
	/// </summary>
	///
	/// <param name="level">The verbosity level of the log entry.</param>
	/// <param name="sourceType">The source of the log entry.</param>
	/// <param name="sourceLines">The source line of the log entry.</param>
	/// <param name="data">The content of the log entry.</param>
	/// <param name="details">Additional information appended to the log entry.</param>
	public void Write(LogLevel level, Type sourceType, int sourceLines, string data, string details)
	{
		// No level check here: every entry goes to every child in list order, and each child
		// applies its own level.
		foreach (ILogger2 writer in childWriters)
		{
			writer.Write(level, sourceType, sourceLines, data, details);
		}
	}

	/// <summary>
	/// Logs data from a buffer by passing it to all child writers.
	/// </summary>
	///
	/// <param name="level">The verbosity level of the log entry.</param>
	/// <param name="sourceType">The source of the log entry.</param>
	/// <param name="sourceLines">The source line of the log entry.</param>
	/// <param name="prefix">The prefix to use for each new line.</param>
	/// <param name="suffix">The suffix to use for each new line.</param>
	///
	/// <param name="buffer">The buffer from which there is data to log.</param>
	/// <param name="offset">The position in the buffer at which to start logging data.</param>
	/// <param name="count">The number of bytes in the buffer to log.</param>
	public void Write(LogLevel level, Type sourceType, int sourceLines, string prefix, string suffix, byte[] buffer, int offset, int count)
	{
		foreach (ILogger2 writer in childWriters)
		{
			writer.Write(level, sourceType, sourceLines, prefix, suffix, buffer, offset, count);
		}
	}

	///<summary>
	///Disposes all child writers that are disposable.
	///</summary>
	public void Dispose()
	{
		// Children that are not disposable are skipped; the list itself is kept after disposal.
		foreach (object childObject in childWriters)
		{
			var disposeObject = childObject as IDisposable;

			if (disposeObject != null)
			{
				disposeObject.Dispose();
			}
		}
	}
}
