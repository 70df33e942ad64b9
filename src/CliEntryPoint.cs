/*
 * Program entry point: parses the command-line verbs, builds the Windsor container and dispatches
 * the chosen command, either inside a Windows service host or in the console. For the run command
 * it loads the configuration, replaces the startup system logger with a file logger, adds a
 * console logger when not running as a service, and sets the audit logger. Other verbs get a
 * minimal logger. Any failure ends with exit code -1 and success with 0, and the log is flushed in
 * every case before an optional key-press pause. In console mode Wait keeps the dispatched command
 * alive until Ctrl+C or an input line, then disposes it.
 */
using Castle.MicroKernel.ComponentActivator;
using DasMulli.Win32.ServiceUtils;
using FluentValidation;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Serilog;
using System;
using System.Reflection;
using System.Threading.Tasks;

internal class CliEntryPoint
{
    private static int Main(string[] args)
    {
        // A system logger is set before parsing so that failures in parsing and container setup
        // are logged; it is replaced below once the verb is known.
        Log.Logger = TlsProxyLogging.CreateSystemLogger(VerbParser.RunAsService(args));

        bool pause = false;

        try
        {
            VerbOptionsBase? runOptions = null;

            try
            {
                runOptions = VerbParser.Parse<VerbOptionsBase>(CliCommandRouter.OptionTypes, args);

                // A null parse result returns -1 before any container is built.
                if (runOptions is null)
                {
                    return -1;
                }

                var kernel = WindsorRegistrations.BuildContainer().Kernel;

                var cliApp = new CliCommandRouter(kernel);

                bool runAsCli = runOptions is Rebex.TlsProxy.ConsoleApp.Cli.RunCliOptions;

                System.IDisposable? cli;

                Rebex.TlsProxy.Config.TlsProxyConfiguration config;

                if (runAsCli)
                {
                    Log.Information("Running: {Location:l} on {MachineName:l}.", AppPaths.TlsProxyExecutablePath, System.Environment.MachineName);

                    Log.Information("Loading config: {Config:l}.", AppPaths.ConfigFilePath);

                    config = KernelResolveExtensions.Resolve<Rebex.TlsProxy.Config.TlsProxyConfiguration>(kernel);

                    // As a service the log goes to the file only; otherwise file and console
                    // output are merged with the console's chosen level.
                    if (runOptions.RunAsService)
                    {
                        Log.Logger = TlsProxyLogging.CreateFileLogger(config.Logging, "tlsproxy-{Date}.log");
                    }
                    else
                    {
                        Log.Logger = TlsProxyLogging.MergeLoggers(new[]
                        {
                            TlsProxyLogging.CreateFileLogger(config.Logging, "tlsproxy-{Date}.log"),
                            TlsProxyLogging.CreateConsoleLogger(runOptions.LogLevel, "{Timestamp:HH:mm:ss} {Level:u3} {Message}{NewLine}{Exception}"),
                        });
                    }

                    AccessLogger.DefaultLogger = TlsProxyLogging.CreateAuditFileLogger(config.Logging, "tlsproxy-audit-{Date}.log");
                }
                else
                {
                    Log.Logger = TlsProxyLogging.CreateMinimalLogger(runOptions.LogLevel);
                }

                // On Windows, service mode hands the dispatch to the service host, which runs the
                // lambda later. Elsewhere the service flag only makes Wait block on Ctrl+C instead
                // of reading input.
                if (runOptions.RunAsService && System.OperatingSystem.IsWindows())
                {
                    var service = new TlsProxyServiceHost(() => cliApp.Dispatch(runOptions));
                    var serviceHost = new Win32ServiceHost(service);
                    serviceHost.Run();
                }
                else
                {
                    // pause is set only on this path, so the service host path never waits for a
                    // key at exit.
                    pause = runOptions.WaitForKeyPressUponExit;
                    cli = cliApp.Dispatch(runOptions);
                    Wait(cli, runOptions.RunAsService);
                }
            }
            catch (ComponentActivatorException ex)
            {
                // Unwraps a chain whose levels must be exactly ComponentActivatorException, then
                // exactly Exception, then exactly TargetInvocationException, taking the inner
                // exception at each step. If any level differs, the chain yields null and the
                // original exception is logged.
                var fatalEx = GetInnerExceptionOf<TargetInvocationException>(GetInnerExceptionOf<Exception>(GetInnerExceptionOf<ComponentActivatorException>(ex))) ?? ex;

                Log.Error(fatalEx, "An exception occurred during initialization of required services");

                return -1;
            }
            catch (ValidationException ex)
            {
                if (!ExceptionExtensions.UnregisterTracking(ex, true))
                    Log.Error("{ValidationError:l}", ex.Message);

                return -1;
            }
            catch (Exception ex)
            {
                if (!ExceptionExtensions.UnregisterTracking(ex, true))
                    Log.Error(ex, ex.Message);

                return -1;
            }
        }
        finally
        {
            // Flushing comes before the pause so that buffered log lines are written before the
            // process waits on the keyboard.
            Log.CloseAndFlush();

            if (pause)
            {
                Console.WriteLine("Press any key to exit");
                Console.ReadKey(true);
            }
        }

        return 0;
    }

    /// <summary>
    /// The loop body runs at most once and leaves through the early return or the break. A null cli
    /// means nothing is running, so nothing is awaited or disposed.
    /// </summary>
    private static void Wait(System.IDisposable? cli, bool runsAsService)
    {
        TaskCompletionSource ended;

        while (true)
        {
            if (cli is null)
            {
                return;
            }

            ended = new TaskCompletionSource();

            Console.WriteLine("Press Ctrl+C to exit ...");

            // Setting Cancel keeps Ctrl+C from ending the process; the handler only ends the wait
            // by cancelling the task.
            Console.CancelKeyPress += (o, e) =>
            {
                e.Cancel = true;
                ended.TrySetCanceled();
            };

            bool stdioIsOccupied = runsAsService;

            if (stdioIsOccupied)
            {
                // Waiting on a cancelled task throws, and the empty catch absorbs that.
                try
                {
                    ended.Task.Wait();
                }
                catch
                {
                }
            }
            else
            {
                // This is a Console.ReadLine.  It cannot be cancelled any other way than by writing a newline to the standard input.
                // Since we do not "own" the standard input, we must abandon it and do not dispose it.
                Task readingConsoleInput = Task.Run(() =>
                {
                    // A line entered ends the wait; so does a null line, which means standard
                    // input was closed.
                    Console.ReadLine();
                });

                try
                {
                    // Whichever task finishes first ends the wait.
                    Task.WaitAny(ended.Task, readingConsoleInput);
                }
                catch
                {
                }
            }

            break;
        }

        try
        {
            // Exceptions thrown by Dispose are swallowed, so Main still reaches its return of 0.
            cli.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Compares the exact runtime type, not derived types: an ArgumentNullException passed with T
    /// as Exception gives null.
    /// </summary>
    internal static Exception? GetInnerExceptionOf<T>(Exception? exception)
    {
        if (exception is not null && exception.GetType() == typeof(T))
        {
            return exception.InnerException;
        }

        return null;
    }
}
