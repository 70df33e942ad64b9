/*
 * Tracks the last day each kind of startup message was seen. ShouldLog returns true for an Info
 * "Assembly: " or "Platform: " line, or a Debug "Culture: " line, whose kind was already seen
 * today. It returns false for the first such line each day and for every other message.
 */
using System;
using Rebex;

/// <summary>
/// Reports startup information log lines that were already written on the current day.
/// </summary>
internal class DailyLogFilter : ILogFilter {
    /// <summary>
    /// Each date starts as DateTime.MinValue, so the first matching message never equals today and
    /// its date is recorded.
    /// </summary>
    private DateTime lastAssemblyDate;

    private DateTime lastPlatformDate;

    private DateTime lastCultureDate;

    public bool ShouldLog(LogLevel level, string message) {
        if (level == LogLevel.Info) {
            if (message.StartsWith("Assembly: ")) {
                if (lastAssemblyDate == DateTime.Now.Date) {
                    return true;
                }
                lastAssemblyDate = DateTime.Now.Date;
                return false;
            }
            if (message.StartsWith("Platform: ")) {
                if (lastPlatformDate == DateTime.Now.Date) {
                    return true;
                }
                lastPlatformDate = DateTime.Now.Date;
                return false;
            }
            return false;
        }

        if (level == LogLevel.Debug && message.StartsWith("Culture: ")) {
            if (lastCultureDate == DateTime.Now.Date) {
                return true;
            }
            lastCultureDate = DateTime.Now.Date;
            return false;
        }
        return false;
    }

    public DailyLogFilter() {
    }

    public static readonly DailyLogFilter Instance = new DailyLogFilter();
}
