/*
 * Turns an exception raised while processing a request into a TLS 1.3 error result. Each branch
 * logs the exception with the request, adds it to the request through AddException, and returns a
 * Tls13Error. A Tls13Exception keeps its alert, and a PacketStreamException is wrapped as a
 * Tls13SyntaxException that carries its message. Any other exception is cast directly to
 * Tls13Error.
 */
using System;
using Rebex;
using Rebex.IO;
using Rebex.Net.Tls13;

internal class HandshakeErrorMapper
{
	public static Tls13Result<TResult> MapException<TResult>(Exception exception, IDataRequest record, IScopedLogger log)
	{
		Tls13Exception ex = exception as Tls13Exception;
		bool flag = ex != null;
		if (flag)
		{
			HandshakeErrorMapper.LogException(log, exception, record);
			Tls13Error error = new Tls13Error(ex.Tls13Alert, ex, false);
			record.AddException(ex);
			return error;
		}
		PacketStreamException ex2 = exception as PacketStreamException;
		bool flag2 = ex2 != null;
		if (flag2)
		{
			HandshakeErrorMapper.LogException(log, ex2, record);
			Tls13Error error2 = new Tls13SyntaxException(ex2.Message, ex2);
			record.AddException(ex2);
			return error2;
		}
		HandshakeErrorMapper.LogException(log, exception, record);
		Tls13Error error3 = (Tls13Error)exception;
		record.AddException(exception);
		return error3;
	}

	public static void LogException(IScopedLogger log, Exception exception, IDataRequest record)
	{
		LogWriter.nrs(log, LogLevel.Error, "TLS", HandshakeErrorMapper.ProcessingErrorFormat, record, exception);
	}

	public const string PartialProcessingFormat = "Request processed only partially by dataflow ({0}).";

	public const string ProcessingErrorFormat = "An error occurred during processing request: {0}\n{1}";
}
