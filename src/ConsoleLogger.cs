/*
 * Writes log entries to the console, colored by level. Each Write override drops entries that are
 * Off or below the minimum level, then under an instance lock stores the entry's level in current
 * before calling the base writer, so WriteMessage can read it. A static lock serializes console
 * output across instances.
 */
using System;
using Rebex;

internal class ConsoleLogger : LogWriterBase
{
	object SyncRoot = new();

	/// <summary>
	/// Colors stay on unless NOCOLOR is set, to any value, even an empty one.
	/// </summary>
	public bool ColorsEnabled { get; set; } = Environment.GetEnvironmentVariable("NOCOLOR") == null;

	public ConsoleLogger() : this(LogLevel.Info)
	{
	}

	public ConsoleLogger(LogLevel level)
	{
		m_level = level;
	}

	/// <summary>
	/// Only meaningful while SyncRoot is held.
	/// </summary>
	LogLevel current;

	public override void Write(LogLevel level, Type sourceType, int instanceId, string msg, string sid)
	{
		// fast exit
		if (level == LogLevel.Off || level < m_level)
			return;

		lock (SyncRoot)
		{
			current = level;
			try
			{
				base.Write(level, sourceType, instanceId, msg, sid);
			}
			finally
			{
				// Reset so that any later WriteMessage call outside Write is colored as Info, in
				// white.
				current = LogLevel.Info;
			}
		}
	}

	public override void Write(LogLevel level, Type sourceType, int instanceId, string msg, string sid, byte[] data, int offset, int count)
	{
		// fast exit
		if (level == LogLevel.Off || level < m_level)
			return;

		lock (SyncRoot)
		{
			current = level;
			try
			{
				base.Write(level, sourceType, instanceId, msg, sid, data, offset, count);
			}
			finally
			{
				current = LogLevel.Info;
			}
		}
	}

	/// <summary>
	/// Static, so instances sharing one console don't interleave text and color changes.
	/// </summary>
	static object sync = new();

	protected override void WriteMessage(string text)
	{
		lock (sync)
		{
			if (Environment.UserInteractive == false)
			{
				// ignore colors for hidden/service mode
				Console.Write(text);
				return;
			}

			bool useColors = ColorsEnabled;
			// Saved first, so the finally block restores it even if Console.Write throws.
			var originalColors = Console.ForegroundColor;

			try
			{
				if (useColors)
				{
					var newColor = Console.ForegroundColor;

					switch (current)
					{
						case LogLevel.Verbose:
							newColor = ConsoleColor.DarkGreen;
							break;
						case LogLevel.Debug:
							newColor = ConsoleColor.Gray;
							break;
						case LogLevel.Info:
							newColor = ConsoleColor.White;
							break;
						case LogLevel.Error:
							newColor = ConsoleColor.Red;
							break;
						// Levels without a case, such as Warning, print in gray.
						default:
							newColor = ConsoleColor.Gray;
							break;
					}

					Console.ForegroundColor = newColor;
				}

				// msg is formatted
				Console.Write(text);
			}
			finally
			{
				if (useColors)
					Console.ForegroundColor = originalColors;
			}
		}
	}
}
