/*
 * Wraps a Rebex ILogger2 so that each tunnel's messages are re-leveled, relabeled and passed on to
 * a shared logger. Messages that arrive through the ILogger2 Write methods first go through the
 * current forwarder, which can rewrite both level and text by reference. Log or LogBytes then put
 * the client address in front of messages at or above the reduced error level. Every underlying
 * write carries this instance's prefix and line number. SelectForwarder switches the forwarder as
 * the tunnel changes phase, ResetOptions turns later output toward Debug, and LogException picks a
 * level from the exception type.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Rebex;
using Rebex.Net;

/// <summary>
/// The <see cref="TunnelLogger"/> logger.
/// </summary>
internal class TunnelLogger : ILogger2
{
	private const string ClosingLabel = "(closing)";

	/// <summary>
	/// Level between Info and Error used for expected connection errors.
	/// </summary>
	private const LogLevel ReducedErrorLevel = (LogLevel)35;

	/// <summary>
	/// Level assigned to messages the filter suppresses.
	/// </summary>
	private const LogLevel SuppressedLevel = (LogLevel)(-1);

	/// <summary>
	/// Decides which messages are suppressed.
	/// </summary>
	private readonly ILogFilter filter;

	/// <summary>
	/// Underlying logger.
	/// </summary>
	private readonly ILogger2 logger;

	/// <summary>
	/// Passed as the thread id of every underlying write, so this tunnel and its children share one
	/// number.
	/// </summary>
	private readonly int line;

	private readonly IPAddress client;

	/// <summary>
	/// The prefix for log lines.
	/// </summary>
	private string prefix;

	/// <summary>
	/// Replaced by SelectForwarder; runs on every message that arrives through ILogger2.Write.
	/// </summary>
	private ForwardAction forwarder;

	/// <summary>
	/// Gets or sets the value indicating whether verbose output is enabled.
	/// </summary>
	public bool Enabled { get; set; }

	/// <summary>
	/// Gets a value indicating whether errors are downgraded to debug messages.
	/// </summary>
	public bool DowngradeErrors { get; private set; }

	/// <summary>
	/// Gets a value indicating whether full exception details are shown.
	/// </summary>
	public bool ShowDetails { get; private set; }

	/// <summary>
	/// Gets the label put in front of messages.
	/// </summary>
	public string Label { get; private set; }

	/// <summary>
	/// Initializes a new instance of the <see cref="TunnelLogger"/> class.
	/// </summary>
	/// <param name="logger">The logger.</param>
	/// <param name="filter">The filter.</param>
	/// <param name="line">The line.</param>
	/// <param name="host">The host.</param>
	/// <param name="session">The session.</param>
	/// <param name="client">The client.</param>
	/// <exception cref="ArgumentNullException"><paramref name="logger"/> or <paramref name="filter"/> was null. </exception>
	public TunnelLogger(ILogger2 logger, ILogFilter filter, int line, string host, string session, IPAddress client)
	{
		this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
		this.filter = filter ?? throw new ArgumentNullException(nameof(filter));
		this.line = line;
		this.client = client;
		SetPrefix(host, session);
		// Initial has no arm of its own in SelectForwarder, so the forwarder starts as
		// TraceDefault.
		SelectForwarder(ForwardMode.Initial);
	}

	/// <summary> 
	/// Sets host. 
	/// </summary>
	public void SetPrefix(string name, string session)
	{
		// Name web with session 7 gives [web][7]; a null session gives [web].
		prefix = session is null ? "[" + name + "]" : $"[{name}][{session}]";
	}

	/// <summary>
	/// Afterwards TraceGeneral lowers Write errors to Debug and scrubs every enabled message, and
	/// LogException writes only Debug entries.
	/// </summary>
	public void ResetOptions()
	{
		DowngradeErrors = true;
		ShowDetails = true;
		Label = ClosingLabel;
	}

	/// <summary>
	/// The child shares the logger, filter, line and client, but starts with Enabled false, no
	/// label and the default forwarder.
	/// </summary>
	public TunnelLogger CreateChild(string name, string session)
	{
		return new TunnelLogger(logger, filter, line, name, session, client);
	}

	/// <summary>
	/// Gets or sets log level.
	/// </summary>
	public LogLevel Level {
		get {
			// With Enabled set, an underlying Debug level is reported as Verbose, so Verbose
			// messages pass IsEnabledFor.
			return Enabled && logger.Level == LogLevel.Debug ? LogLevel.Verbose : logger.Level;
		}
		set => throw new InvalidOperationException("Cannot set level on Tunnel logger.");
	}

	public bool IsEnabledFor(LogLevel level)
	{
		return this.Level <= level;
	}

	/// <summary>
	/// The forwarder rewrites level and args, and Log then writes args as the message.
	/// </summary>
	void ILogger2.Write(LogLevel level, Type caller, int threadId, string text, string args)
	{
		forwarder.Invoke(ref level, ref args);
		Log(level, args);
	}

	void ILogger2.Write(LogLevel level, Type caller, int threadId, string area, string text, byte[] bytes, int offset, int length)
	{
		forwarder.Invoke(ref level, ref text);
		LogBytes(level, text, bytes, offset, length);
	}

	private void LogText(LogLevel level, string text)
	{
		logger.Write(level, typeof(TlsProxyLogging.Tunnel), line, prefix, text);
	}

	private void LogTextWithBytes(LogLevel level, string text, byte[] data, int offset, int length)
	{
		logger.Write(level, typeof(TlsProxyLogging.Tunnel), line, prefix, text, data, offset, length);
	}

	#region ILogger Members

	public void Log(LogLevel level, String text)
	{
		if (level >= ReducedErrorLevel && IsEnabledFor(level))
		{
			text = Prepared(text);
		}
		LogText(level, text);
	}

	public void LogBytes(LogLevel level, String text, byte[] data, Int32 offset, Int32 length)
	{
		if (level >= ReducedErrorLevel && IsEnabledFor(level))
		{
			text = Prepared(text);
		}
		LogTextWithBytes(level, text, data, offset, length);
	}

	public void LogException(Exception exception, string text)
	{
		// Unwrapped first, so the type test below sees the result.
		exception = ExceptionExtensions.UnwrapSingleAggregate(exception);

		// After ResetOptions only a labelled Debug entry is written; without ShowDetails,
		// TransientExceptionTypes are left out.
		if (DowngradeErrors)
		{
			if (IsEnabledFor(LogLevel.Debug))
			{
				LogText(LogLevel.Debug, $"{Prefixed(null)}{text}: {(ShowDetails ? ExceptionExtensions.FormatExceptionChain(exception) : ExceptionExtensions.FormatExceptionExcluding(exception, TlsProxyLogging.TransientExceptionTypes))}");
			}
			return;
		}

		// TLS, socket and timeout failures go to the reduced level instead of Error, and the chain
		// is formatted once for both entries.
		if (exception is TlsException or SocketException or TimeoutException)
		{
			string errorString = IsEnabledFor(ReducedErrorLevel) || IsEnabledFor(LogLevel.Debug)
				? ExceptionExtensions.FormatExceptionChain(exception)
				: null;

			if (IsEnabledFor(ReducedErrorLevel))
			{
				LogText(ReducedErrorLevel, $"{Prepared(Label)}{text}: {errorString}");
			}

			if (IsEnabledFor(LogLevel.Debug))
			{
				var exceptionMsg = ShowDetails ? errorString : ExceptionExtensions.FormatExceptionExcluding(exception, TlsProxyLogging.TransientExceptionTypes);
				// Strings compare by value, so the Debug entry appears only when the shortened
				// form differs; with ShowDetails it never does.
				if (exceptionMsg != errorString)
				{
					LogText(LogLevel.Debug, $"{Prefixed(null)}{text}: {exceptionMsg}");
				}

			}
		}
		else
		{
			// Any other exception becomes an Error entry with the client address and label in
			// front.
			if (IsEnabledFor(LogLevel.Error))
			{
				LogText(LogLevel.Error, $"{Prepared(Label)}{text}: {(ShowDetails ? ExceptionExtensions.FormatExceptionChain(exception) : ExceptionExtensions.FormatExceptionExcluding(exception, TlsProxyLogging.TransientExceptionTypes))}");
			}
		}

	}

	/// <summary>
	/// The parameters are by reference so a forwarder can change both values before the caller logs
	/// them.
	/// </summary>
	private delegate void ForwardAction(ref LogLevel level, ref string text);

	public void SelectForwarder(ForwardMode mode)
	{
		forwarder = mode switch
		{
			ForwardMode.InboundOpened => TraceInbound,
			ForwardMode.OutboundOpened => TraceOutbound,
			ForwardMode.Established => TraceEstablished,
			_ => TraceDefault,
		};
	}

	private void TraceDefault(ref LogLevel level, ref string text)
	{
		if (TraceGeneral(ref level, ref text))
		{
			return;
		}

		if (level != LogLevel.Error || !IsEnabledFor(LogLevel.Error))
		{
			return;
		}

		// A TLS or socket error gets an extra reduced-level entry, and the original is then
		// written at Debug.
		Logged(ref level, ref text, CommonFilterLogLevel);
	}

	private void TraceInbound(ref LogLevel level, ref string text)
	{
		if (TraceGeneral(ref level, ref text))
		{
			return;
		}

		if (level != LogLevel.Error || !IsEnabledFor(LogLevel.Error))
		{
			return;
		}

		// A DowngradeRequiredException error becomes Info; otherwise the handshake list is checked
		// the same way as outbound.
		if (Logged(LogLevel.Info, ref level, ref text, FilterLogLevel))
		{
			return;
		}
		Logged(ref level, ref text, HandshakeException);
	}

	private void TraceOutbound(ref LogLevel level, ref string text)
	{
		if (TraceGeneral(ref level, ref text))
		{
			return;
		}

		if (level != LogLevel.Error || !IsEnabledFor(LogLevel.Error))
		{
			return;
		}

		Logged(ref level, ref text, HandshakeException);
	}

	private void TraceEstablished(ref LogLevel level, ref string text)
	{
		// TraceGeneral may put the label in front of text, so the Alert check uses the text as
		// received.
		string originalText = text;
		if (TraceGeneral(ref level, ref text))
		{
			return;
		}

		if (level == LogLevel.Info)
		{
			if (!IsEnabledFor(LogLevel.Info))
			{
				return;
			}

			// With downgraded errors, Info messages starting with Alert drop to Debug.
			if (DowngradeErrors && originalText.StartsWith("Alert ", StringComparison.Ordinal))
			{
				level = LogLevel.Debug;
			}
			return;
		}

		if (level != LogLevel.Error || !IsEnabledFor(LogLevel.Error))
		{
			return;
		}

		// Canceled or timeout errors go to the reduced level; otherwise TLS and socket errors get
		// the extra entry.
		if (Logged(ReducedErrorLevel, ref level, ref text, IgnorableExceptions))
		{
			return;
		}
		Logged(ref level, ref text, CommonFilterLogLevel);
	}


	/// <summary>
	/// Shared first step of every forwarder; returning true means the level and text are final.
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "historic")]
	private bool TraceGeneral(ref LogLevel level, ref string text)
	{
		bool logged = false;
		LogLevel originalLevel = level;

		// When the filter's ShouldLog returns true, the message is given SuppressedLevel and
		// nothing else is done.
		if (filter.ShouldLog(level, text))
		{
			level = SuppressedLevel;
			return true;
		}

		if (Enabled && level == LogLevel.Verbose)
		{
			level = LogLevel.Debug;
			logged = true;
		}

		if (DowngradeErrors && level == LogLevel.Error)
		{
			level = LogLevel.Debug;
			logged = true;
		}

		if (IsEnabledFor(level))
		{
			LogLevel targetLevel = level == LogLevel.Error ? ReducedErrorLevel : level;
			if (ShowDetails)
			{
				text = MessageScrubber.Scrub(text);
				// With ShowDetails every enabled message is scrubbed and counts as handled; only
				// ignorable exceptions change its level.
				if (ContainsAny(text, IgnorableExceptions))
				{
					level = targetLevel;
				}
				logged = true;
			}
			else
			{
				logged |= Logged(targetLevel, ref level, ref text, IgnorableExceptions);
			}
		}

		if (Label != null && IsEnabledFor(level))
		{
			// Uses the level before the changes above: the label goes only on messages that
			// arrived as errors, or as debug messages mentioning Exception.
			if (originalLevel == LogLevel.Error || originalLevel == LogLevel.Debug && text.Contains("Exception"))
			{
				text = Prefixed(text);
			}
		}
		return logged;
	}

	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "historic")]
	private string Prefixed(string text)
	{
		// With label (closing), text x gives (closing) x; Prefixed(null) under an empty label
		// yields null, which interpolates as nothing.
		return string.IsNullOrEmpty(Label)
			? text
			: (Label + " " + (text));
	}

	private string Prepared(string text)
	{
		// Empty text keeps the trailing space, so LogException can append the label directly.
		return string.IsNullOrEmpty(text)
			? $"({client}) "
			: $"({client}) {text}";
	}

	/// <summary>
	/// On a match, writes a scrubbed copy at the reduced level through Log, then lowers the
	/// original to Debug so it is written again.
	/// </summary>
	private bool Logged(ref LogLevel logLevel, ref string text, string[] tagToCheck)
	{
		if (!ContainsAny(text, tagToCheck))
		{
			return false;
		}

		if (IsEnabledFor(ReducedErrorLevel))
		{
			Log(ReducedErrorLevel, MessageScrubber.Scrub(text));
		}
		logLevel = LogLevel.Debug;
		return true;
	}

	/// <summary>
	/// On a match, only moves the level and scrubs if that level is enabled; no extra entry is
	/// written.
	/// </summary>
	private bool Logged(LogLevel direction, ref LogLevel level, ref string text, string[] tagToCheck)
	{
		if (!ContainsAny(text, tagToCheck))
		{
			return false;
		}

		if (IsEnabledFor(direction))
		{
			text = MessageScrubber.Scrub(text);
		}
		level = direction;
		return true;
	}

	/// <summary>
	/// An ordinal substring test, so case must match exactly, and an empty list never matches.
	/// </summary>
	private bool ContainsAny(string text, string[] tagToCheck)
	{
		foreach (string unwantedException in tagToCheck)
		{
			if (text.IndexOf(unwantedException, StringComparison.Ordinal) >= 0)
			{
				return true;
			}
		}
		return false;
	}

	private static readonly string[] FilterLogLevel = new string[] { "DowngradeRequiredException" };

	private static readonly string[] HandshakeException = new string[] { "TlsException", "SocketException", "HandshakeException" };
	private static readonly string[] CommonFilterLogLevel = new string[] { "TlsException", "SocketException" };
	private static readonly string[] IgnorableExceptions = new string[] { "CanceledException", "TimeoutException" };

	#endregion
}
