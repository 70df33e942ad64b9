/*
 * Exercises the Windows service pieces without registering a real service. It covers parsing of
 * the svc install verb, the service definition ServiceManager2 is built from, the mapping of
 * account names to service credentials, and the start and stop lifecycle of TlsProxyServiceHost.
 * Off Windows, it shows the install path stops at its elevation check and leaves both the
 * definition and the service list unchanged.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Xunit;

[Collection("Program")]
public class ServiceTests
{
    [Fact]
    public void SvcInstallDefinitionRunsTheProgramAsServiceAndInstallStopsAtTheWindowsElevationCheck()
    {
        // The "svc" verbs, which CliCommandRouter offers on Windows only, parse the command line.
        Type[] verbs = CliCommandRouter.OptionTypes.Union(new[] { typeof(SvcInstallCliOptions), typeof(SvcUninstallCliOptions) }).ToArray();
        // '--su' fills ServiceUser, and '--startup Manual' parses into ServiceStartMode.Manual.
        var options = (SvcInstallCliOptions)VerbParser.Parse<VerbOptionsBase>(verbs, new[] { "svc", "install", "--su", "LocalService", "--startup", "Manual" });
        Assert.Equal(("LocalService", ServiceStartMode.Manual), (options.ServiceUser, options.StartMode));

        // Built as WindsorRegistrations registers the "svc" verbs' ServiceManager2 on Windows.
        var manager = new ServiceManager2(ServiceRegistration.Definition);
        ServiceDefinition definition = manager.Definition;

        // The executable path is quoted so a path with spaces stays one argument, followed by the
        // run verb with --run-as-service.
        Assert.Equal("\"" + AppPaths.License.ExecutablePath + "\" run --run-as-service", definition.BinaryPath);
        Assert.EndsWith("tlsproxy.exe", AppPaths.License.ExecutablePath);
        // The definition's own defaults are LocalSystem and automatic start. The LocalService and
        // Manual choices parsed above are not part of it.
        Assert.Equal(Win32ServiceCredentials.LocalSystem, definition.Credentials);
        Assert.True(definition.AutoStart);

        if (OperatingSystem.IsWindows())
            return; // there Install relaunches the process elevated

        // Install first asks whether the process runs elevated (WindowsIdentity, Windows only), so
        // here it stops before the account and start mode are set or the service manager is called.
        Assert.Throws<PlatformNotSupportedException>(() => manager.Install(options));
        // Install failed before changing anything: no service under this name was added, and the
        // defaults still stand.
        Assert.False(Win32ServiceManager.Services.ContainsKey(definition.ServiceName));
        Assert.Equal(Win32ServiceCredentials.LocalSystem, definition.Credentials);
        Assert.True(definition.AutoStart);
    }

    [Fact]
    public void ServiceAccountsMapBuiltInNamesWithoutAPasswordAndAskOneForOtherUsers()
    {
        // Any request for a password fails the call, which proves that the built-in names below
        // never ask for one.
        Func<string> noPassword = () => throw new InvalidOperationException("a built-in account needs no password");

        Assert.Equal(Win32ServiceCredentials.NetworkService, ServiceAccounts.GetServiceCredentials(SvcInstallCliOptionsBase.DefaultSvcUser, noPassword));
        // Names match regardless of case, as the lower-case and upper-case NT AUTHORITY forms
        // show.
        Assert.Equal(Win32ServiceCredentials.NetworkService, ServiceAccounts.GetServiceCredentials("nt authority\\network service", noPassword));
        Assert.Equal(Win32ServiceCredentials.LocalService, ServiceAccounts.GetServiceCredentials("NT AUTHORITY\\LOCAL SERVICE", noPassword));
        Assert.Equal(Win32ServiceCredentials.LocalSystem, ServiceAccounts.GetServiceCredentials("LocalSystem", noPassword));
        // Any other name takes its password from the callback.
        Assert.Equal(new Win32ServiceCredentials("svcuser", "secret"), ServiceAccounts.GetServiceCredentials("svcuser", () => "secret"));
        Assert.Equal("SYSTEM", ServiceRegistration.Definition.GetAccountName());
    }

    [Fact]
    public void ServiceHostStartsOneRunnerAndDisposesItOnStop()
    {
        int started = 0, disposed = 0;
        var host = new TlsProxyServiceHost(() => { started++; return new Disposer(() => disposed++); });

        // A second Start while running does not call the factory again, and the second Stop below
        // disposes nothing more.
        host.Start(Array.Empty<string>(), () => { });
        host.Start(Array.Empty<string>(), () => { });
        Assert.Equal((1, 0), (started, disposed));
        host.Stop();
        host.Stop();
        Assert.Equal((1, 1), (started, disposed));

        // A factory that returns null makes Start throw InvalidOperationException.
        var idle = new TlsProxyServiceHost(() => null);
        Assert.Throws<InvalidOperationException>(() => idle.Start(Array.Empty<string>(), () => { }));
    }

    private sealed class Disposer : IDisposable
    {
        private readonly Action onDispose;

        public Disposer(Action onDispose) => this.onDispose = onDispose;

        public void Dispose() => onDispose();
    }
}
