using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Text;
using System.Threading;
using Rebex.TlsProxy.Util;
using Serilog;

internal static class CertValidationExtensions
{
    private const CertValidationOptions AllOptionsMask = (CertValidationOptions)4294967295L;

    /// <summary>
    /// True whenever the AcceptAll bit is set, whatever other flags are combined with it.
    /// </summary>
    public static bool IsAcceptAll(this CertValidationOptions options)
    {
        return (options & CertValidationOptions.AcceptAll) != 0;
    }

    /// <summary>
    /// The options are ANDed with AllOptionsMask in long arithmetic, then narrowed to int before
    /// being reinterpreted as ExtensionFlags.
    /// </summary>
    public static ExtensionFlags ToLegacyValue(this CertValidationOptions options)
    {
        return (ExtensionFlags)(int)((long)options & (long)AllOptionsMask);
    }
}

internal static class ExceptionExtensions
{
    private static readonly ReaderWriterLockSlim TrackingLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
    private static readonly List<WeakReference> TrackedExceptions = new List<WeakReference>();

    /// <summary>
    /// Walks the list from the end so RemoveAt never shifts an entry still to be visited, and
    /// prunes collected references on the way. Returns whether the exception is tracked; with
    /// remove set, every matching entry goes, including duplicates from repeated tracking.
    /// </summary>
    public static bool UnregisterTracking(this Exception exception, bool remove)
    {
        TrackingLock.EnterWriteLock();
        bool found = false;
        for (int i = TrackedExceptions.Count - 1; i >= 0; i--)
        {
            WeakReference reference = TrackedExceptions[i];
            if (!reference.IsAlive)
            {
                TrackedExceptions.RemoveAt(i);
            }
            else if (reference.Target == (object)exception)
            {
                found = true;
                if (remove)
                    TrackedExceptions.RemoveAt(i);
            }
        }
        TrackingLock.ExitWriteLock();
        return found;
    }

    /// <summary>
    /// Only the message is logged, without the stack trace. The same instance is returned, so a
    /// caller can write throw ex.LogAndTrack().
    /// </summary>
    public static Exception LogAndTrack(this Exception exception)
    {
        Log.Error<string>("{Message:l}", exception.Message);
        return TrackException(exception);
    }

    /// <summary>
    /// The format and args go to the logger; the exception itself is not passed to the log call.
    /// </summary>
    public static Exception LogFormatted(this Exception exception, string format, params object[] args)
    {
        Log.Error(format, args);
        return TrackException(exception);
    }

    /// <summary>
    /// A WeakReference keeps tracking from holding exceptions alive. Duplicates are allowed, and
    /// dead entries are only cleared by UnregisterTracking.
    /// </summary>
    public static Exception TrackException(this Exception exception)
    {
        TrackingLock.EnterWriteLock();
        TrackedExceptions.Add(new WeakReference(exception));
        TrackingLock.ExitWriteLock();
        return exception;
    }

    /// <summary>
    /// Strips AggregateExceptions that hold exactly one inner exception. For example,
    /// Aggregate(Aggregate(IOException)) yields the IOException, while an aggregate with zero or
    /// two inner exceptions is returned unchanged.
    /// </summary>
    public static Exception UnwrapSingleAggregate(this Exception exception)
    {
        AggregateException aggregate = exception as AggregateException;
        while (aggregate != null)
        {
            if (aggregate.InnerExceptions.Count != 1)
                return aggregate;

            exception = aggregate.InnerException;
            aggregate = exception as AggregateException;
        }
        return exception;
    }

    /// <summary>
    /// Joins type name and message down the InnerException chain with " ---&gt; ". A link whose
    /// message equals the last printed one is skipped. For example, InvalidOperationException
    /// "Failed" wrapping IOException "Failed" wrapping IOException "Disk full" gives
    /// "System.InvalidOperationException: Failed ---&gt; System.IO.IOException: Disk full."
    /// </summary>
    public static string FormatExceptionChain(this Exception exception)
    {
        string previousMessage = null;
        StringBuilder builder = new StringBuilder();
        while (exception != null)
        {
            if (exception.Message != previousMessage)
            {
                if (builder.Length > 0)
                    builder.Append(" ---> ");
                builder.AppendFormat("{0}: {1}", exception.GetType().FullName, exception.Message);
                previousMessage = exception.Message;
            }
            exception = exception.InnerException;
        }

        // A final period is added unless the text already ends with one.
        if (!TaskAndStringExtensions.EndsWithChar(builder, '.'))
            builder.Append('.');

        return builder.ToString();
    }

    /// <summary>
    /// If any exception in the chain has a type exactly listed in types, the compact chain is
    /// returned. Subclasses do not match, because Contains compares Type objects. Otherwise the
    /// full ToString, with stack traces, is returned.
    /// </summary>
    public static string FormatExceptionExcluding(this Exception exception, Type[] types)
    {
        Exception current = exception;
        while (current != null)
        {
            if (types.Contains(current.GetType()))
                return FormatExceptionChain(exception);

            current = current.InnerException;
        }
        return exception.ToString();
    }

    public static Exception GetInnermostException(this Exception exception)
    {
        // A null input comes back as null.
        while (exception?.InnerException != null)
            exception = exception.InnerException;

        return exception;
    }
}

internal class TlsProxyLauncher
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string executablePath;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string dllPath;

    public TlsProxyLauncher()
    {
        // When hosted by dotnet.exe (compared case-insensitively), the host is reused and
        // tlsproxy.dll becomes its first argument. Otherwise tlsproxy.exe from the base directory
        // is launched and DllPath stays null.
        string currentFile = Process.GetCurrentProcess().MainModule.FileName;
        bool runsUnderDotnet = currentFile.ToLowerInvariant().EndsWith("dotnet.exe");
        if (runsUnderDotnet)
        {
            executablePath = currentFile;
            dllPath = Path.Combine(AppPaths.BaseDirectory, "tlsproxy.dll");
        }
        else
        {
            executablePath = Path.Combine(AppPaths.BaseDirectory, "tlsproxy.exe");
        }
    }

    public string ExecutablePath
    {
        get => executablePath;
    }

    public string DllPath
    {
        get => dllPath;
    }

    /// <summary>
    /// With dll "tlsproxy.dll" and arguments "start", the result is "\"tlsproxy.dll\" start". Only
    /// the dll path is quoted, so it survives spaces; the arguments pass through as given.
    /// </summary>
    public string BuildArguments(string dll, string arguments)
    {
        return dll != null ? "\"" + dll + "\" " + arguments : arguments;
    }

    public ProcessStartInfo CreateStartInfo(string arguments, bool elevated = false)
    {
        return CreateStartInfo(ExecutablePath, DllPath, arguments, elevated);
    }

    private ProcessStartInfo CreateStartInfo(string fileName, string dll, string arguments, bool elevated = false)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(fileName, BuildArguments(dll, arguments));
        // The runas verb requests elevation, and verbs take effect only through shell execute,
        // hence UseShellExecute.
        if (elevated)
        {
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
        }
        return startInfo;
    }
}

internal static class ResourceScope
{
    /// <summary>
    /// One static stack is shared by every caller.
    /// </summary>
    private static readonly Stack<ProcessingStep> ActiveSteps = new Stack<ProcessingStep>();
    public static string LetterSequence = "abcdef";

    public static bool IsActive(ProcessingStep step)
    {
        return ActiveSteps.Contains(step);
    }

    /// <summary>
    /// Steps are pushed in order, and disposal pops the same count from the top. Scopes must
    /// therefore be disposed in reverse order of creation, as nested using blocks do.
    /// </summary>
    public static IDisposable PushScope(params ProcessingStep[] steps)
    {
        for (int i = 0; i < steps.Length; i++)
            ActiveSteps.Push(steps[i]);

        return Disposable.Create(() =>
        {
            for (int i = 0; i < steps.Length; i++)
                ActiveSteps.Pop();
        });
    }
}

internal static class FileHelpers
{
    public static string ReadFileOrThrow(string path, string description = null)
    {
        // The existence check runs before the read and again after a failure. A file that vanishes
        // in between is then reported as not found rather than as a read error.
        if (!File.Exists(path))
            AppConstants.Fail("The " + AppPaths.FormatDescription(path, description) + " not found");

        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            if (!File.Exists(path))
                AppConstants.Fail("The " + AppPaths.FormatDescription(path, description) + " not found");
            // Any other read failure becomes a validation exception carrying the original message.
            throw AppConstants.CreateValidationException("Cannot read " + AppPaths.FormatDescription(path, description) + ": " + ex.Message);
        }
    }

    public static DateTime GetLastWriteTime(string path)
    {
        // Any exception during the lookup is swallowed and reported as DateTime.MinValue.
        try
        {
            return new FileInfo(path).LastWriteTime;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}
