/*
 * Writes connection and session details to the log at Debug and Info levels. Each method returns
 * before building any message when no logger is given or its level would drop the output.
 */
using System;
using System.Runtime.InteropServices;
using Rebex;

internal abstract partial class LogWriterBase
{
    /// <summary>
    /// Logs which component and credential kind a connection runs with.
    /// </summary>
    public static void LogKeyInfo(ILogger2 logger, ProductInfo info, CredentialInfo? credential, Type sourceType, int instanceId)
    {
        // Returns unless the logger's level is at or below Debug, so the strings below are built
        // only when they will be written.
        if (logger == null || logger.Level > LogLevel.Debug) return;
        // A null info logs as "unknown" and a missing credential as "none", so the line always has
        // both fields.
        string component = info == null ? "unknown" : info.ComponentName + " " + info.Version;
        string kind = credential.HasValue ? credential.Value.ToString() : "none";
        logger.Write(LogLevel.Debug, sourceType, instanceId, "Info", StringFormatter.Format("Component: {0}; credential: {1}.", component, kind));
    }

    /// <summary>
    /// Logs the component description and the runtime environment of a session.
    /// </summary>
    public static void WriteEnvironmentInfo(LogWriter2 logger, string description, CredentialInfo? credential, string target, int sessionId, bool includeRuntime)
    {
        if (logger == null || !LogWriter.IsEnabled(logger, LogLevel.Info)) return;
        // The credential clause is added only when a credential is given. For example, session 3
        // with description "X" and no credential writes "Session 3: X.".
        logger.Write(LogLevel.Info, "Info", StringFormatter.Format("Session {0}: {1}{2}.", sessionId, description, credential.HasValue ? "; credential: " + credential.Value : string.Empty));
        if (!string.IsNullOrEmpty(target))
            logger.Write(LogLevel.Info, "Info", StringFormatter.Format("Target: {0}.", target));
        // The runtime line goes out at Debug, while the check at the top only ensured Info, so it
        // needs its own level check.
        if (includeRuntime && LogWriter.IsEnabled(logger, LogLevel.Debug))
            logger.Write(LogLevel.Debug, "Info", StringFormatter.Format("Environment: {0}; {1}; {2}.", RuntimeInformation.OSDescription, RuntimeInformation.FrameworkDescription, RuntimeInformation.ProcessArchitecture));
    }
}
