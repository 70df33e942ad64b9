using System;
using DasMulli.Win32.ServiceUtils;

/// <summary>
/// A service host.
/// Wraps <see cref="AppRunner"/> to work within service manager. Allows for starting and stopping of the service.
///
/// <example>
/// <code>var s = new TlsProxyServiceHost(() => TlsProxy.ConsoleApp.Crosscutting.AppRunner.Create(new [] {"start"}));
/// s.Start(new string[0], () => Console.WriteLine("service stopped"));
/// Thread.Sleep(500);
/// s.Stop();</code>
/// </example>
/// </summary>
public class TlsProxyServiceHost : IWin32Service
{
    /// <summary>
    /// Factory for the long-running runner; called once per Start, and its result is disposed on
    /// Stop.
    /// </summary>
    private readonly Func<IDisposable> _runnerFunc;
    /// <summary />
    public TlsProxyServiceHost(Func<IDisposable> runnerFunc)
    {
        _runnerFunc = runnerFunc ?? throw new ArgumentNullException(nameof(runnerFunc));
    }
    public string ServiceName => "SampleTlsProxy";

    /// <summary>
    /// Starts the service
    /// <param name="startupArguments">CommandLine arguments in this case "start"</param>
    /// <param name="serviceStoppedCallback">callback on service stopped</param>
    /// </summary>
    public void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback)
    {
        // we cannot allow multiple instances.
        if (_runner != null)
        {
            // A second Start while running is ignored rather than creating another runner.
            return;
        }

        // Null is reported as an error below, which leaves _runner null so a later Start calls the
        // factory again.
        _runner = _runnerFunc();

        if (_runner == null)
        {
            throw new InvalidOperationException("We expect long-running action.");
        }
    }

    /// <summary>
    /// Stops the service. Stops console app executed by <see cref="AppRunner"/>.
    /// </summary>
    public void Stop()
    {
        // Stop without a prior Start is a no-op; clearing the field afterwards lets Start run
        // again.
        _runner?.Dispose();
        _runner = null;
    }

    private IDisposable _runner;
}
