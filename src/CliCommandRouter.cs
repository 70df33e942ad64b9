/*
 * Routes a parsed command-line verb object to the matching private or protected Handle overload
 * and resolves the services each command needs from the Castle kernel given to the constructor. A
 * static constructor fixes the list of option types once, adding the install and service-control
 * verbs only when running on Windows. Most handlers act right away and return null. The run
 * handler instead returns the IDisposable produced by starting the proxy listeners.
 */
using Castle.MicroKernel;
using Rebex.Net;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Rebex.TlsProxy.Licensing;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;

internal class CliCommandRouter
{
	/// <summary>
	/// Filled once by the static constructor and exposed unchanged through OptionTypes.
	/// </summary>
	private static readonly Type[] GInterfaces;

	private readonly IKernel _kernel;

	public CliCommandRouter(IKernel kernel)
	{
		if (kernel == null)
		{
			throw new ArgumentNullException("kernel");
		}
		_kernel = kernel;
	}

	/// <summary>
	/// Returns the array built at type initialization, so its contents depend on the operating
	/// system detected at that moment.
	/// </summary>
	public static Type[] OptionTypes => GInterfaces;

	static CliCommandRouter()
	{
		List<Type> types = new List<Type>
		{
			typeof(DefaultCliOptions),
			typeof(RunCliOptions),
			typeof(TunnelAddCliOptions),
			typeof(TunnelListCliOptions),
			typeof(TunnelDeleteCliOptions),
			typeof(CertGenCliOptions),
			typeof(CertInfoCliOptions),
			typeof(IssueFreeCliOptions),
			typeof(IssueProCliOptions),
			typeof(IssueTrialCliOptions)
		};
		// The seven types added here map to handlers marked SupportedOSPlatform("windows"), so
		// they are never offered on other systems.
		if (OperatingSystem.IsWindows())
		{
			types.AddRange(new Type[7]
			{
				typeof(InstallCliOptions),
				typeof(UninstallCliOptions),
				typeof(SvcInstallCliOptions),
				typeof(SvcStartCliOptions),
				typeof(SvcStopCliOptions),
				typeof(SvcRestartCliOptions),
				typeof(SvcUninstallCliOptions)
			});
		}
		GInterfaces = types.ToArray();
	}

	public IDisposable Dispatch(VerbOptionsBase op)
	{
		// The cast to dynamic moves overload resolution to runtime, so the most specific Handle
		// overload for the actual type of op is chosen, including base-class overloads such as
		// SvcInstallCliOptionsBase. A type with no matching overload fails at runtime with a
		// binder exception.
		return Handle((dynamic)op);
	}

	private IDisposable Handle(DefaultCliOptions op)
	{
		// ShowLicense takes precedence over ShowVersion, and help is printed only when neither
		// flag is set.
		if (op.ShowLicense)
		{
			string path = AppPaths.ResolvePath("eula.txt");
			string value = File.ReadAllText(path);
			Console.WriteLine(value);
			LicenseData licenseData = LicenseData.Load(AppPaths.LicenseFilePaths);
			Log.Information("{License:l}", licenseData.ToString());
		}
		else if (op.ShowVersion)
		{
			LicenseData licenseData2 = LicenseData.Load(AppPaths.LicenseFilePaths);
			Console.WriteLine($"{licenseData2.Product} v{AppConstants.AssemblyVersion}");
		}
		else
		{
			VerbOptionsBase.DisplayDefaultHelp();
		}
		return null;
	}

	private IDisposable Handle(RunCliOptions op)
	{
		AppDomain currentDomain = AppDomain.CurrentDomain;
		// Registered each time run is dispatched. The empty catch keeps a failure while logging
		// from masking the original crash.
		currentDomain.UnhandledException += (sender, e) =>
		{
			try
			{
				Log.Fatal((Exception)e.ExceptionObject, "Unhandled exception crashed the application.");
			}
			catch
			{
			}
		};
		TlsProxyConfiguration tlsProxyConfiguration = KernelResolveExtensions.Resolve<TlsProxyConfiguration>(_kernel);
		// Ensures Globals is non-null before the configuration is handed to the settings below.
		if (tlsProxyConfiguration.Globals == null)
		{
			tlsProxyConfiguration.Globals = new GlobalSection();
		}
		IProxySettings settings = KernelResolveExtensions.Resolve<IProxySettings>(_kernel);
		settings.Globals.ghz(tlsProxyConfiguration);
		// The returned IDisposable comes straight from StartListeners, unlike every other handler,
		// which returns null.
		return KernelResolveExtensions.Resolve<ProxyStarter>(_kernel).StartListeners(settings);
	}

	[SupportedOSPlatform("windows")]
	private IDisposable Handle(InstallCliOptions _)
	{
		// Asks for an elevated relaunch with the keypress-wait flag before the installer is
		// resolved and run.
		ElevationHelper.RelaunchElevated("--wait-for-keypress");
		KernelResolveExtensions.Resolve<ServiceInstaller>(_kernel).Install();
		return null;
	}

	[SupportedOSPlatform("windows")]
	private IDisposable Handle(UninstallCliOptions _)
	{
		ElevationHelper.RelaunchElevated("--wait-for-keypress");
		KernelResolveExtensions.Resolve<ServiceInstaller>(_kernel).Uninstall();
		return null;
	}

	[SupportedOSPlatform("windows")]
	protected IDisposable Handle(SvcInstallCliOptionsBase ico)
	{
		// The service manager is resolved by the component name "RebexTlsProxy". The event log
		// source is ensured only after Install returns.
		KernelResolveExtensions.ResolveNamed<ServiceManager2>(_kernel, "RebexTlsProxy").Install(ico);
		TlsProxyLogging.EnsureEventLogSource();
		return null;
	}

	[SupportedOSPlatform("windows")]
	protected IDisposable Handle(SvcUninstallCliOptionsBase _)
	{
		KernelResolveExtensions.ResolveNamed<ServiceManager2>(_kernel, "RebexTlsProxy").Uninstall();
		return null;
	}

	[SupportedOSPlatform("windows")]
	protected IDisposable Handle(SvcStartStopCliOptionsBase op)
	{
		try
		{
			// A System.ServiceProcess timeout prints startup help and is tracked, then the bare
			// throw rethrows it with its original stack.
			op.Run(KernelResolveExtensions.ResolveNamed<ServiceManager2>(_kernel, "RebexTlsProxy"));
		}
		catch (System.ServiceProcess.TimeoutException ex)
		{
			ServiceManager2.ShowStartupFailureHelp("tlsproxy.exe run");
			ExceptionExtensions.TrackException(ex);
			throw;
		}
		return null;
	}

	private IDisposable Handle(TunnelAddCliOptions op)
	{
		Log.Information("Adding tunnel definition '{Name:l}' ...", op.Name);
		// Copies each option onto a new tunnel definition before it is passed to AddTunnel.
		TlsProxyConfiguration.Tunnel tunnel = new TlsProxyConfiguration.Tunnel();
		tunnel.Name = op.Name;
		tunnel.In.Address = op.In.Address;
		tunnel.In.PortValue = op.In.Port;
		tunnel.In.Protocol = op.In.Protocol;
		// TLS versions are stored only for a TLS protocol and are left null otherwise. The same
		// rule applies to the outbound side.
		tunnel.In.TlsVersionsValue = (TlsFormatHelpers.IsTlsProtocol(op.In.Protocol) ? new TlsVersion?(op.In.TlsVersions) : null);
		tunnel.Out.Address = op.Out.Address;
		tunnel.Out.PortValue = op.Out.Port;
		tunnel.Out.Protocol = op.Out.Protocol;
		tunnel.Out.TlsVersionsValue = (TlsFormatHelpers.IsTlsProtocol(op.Out.Protocol) ? new TlsVersion?(op.Out.TlsVersions) : null);
		tunnel.Certificate = op.Certificate;
		tunnel.CertificatePath = op.CertificatePath;
		tunnel.CertificateKeyPath = op.CertificateKeyPath;
		tunnel.CertificatePassword = op.CertificatePassword;
		tunnel.ValidationOptions = op.ValidationOptions;
		tunnel.LogClientHelloInDebug = op.LogClientHelloInDebug;
		tunnel.IdleTimeout = op.IdleTimeout;
		tunnel.ConnectTimeout = op.ConnectTimeout;
		tunnel.NegotiateTimeout = op.NegotiateTimeout;
		tunnel.WaitForNegotiate = op.WaitForNegotiate;
		tunnel.DHKeySize = op.DHKeySize;
		tunnel.ServerNames = op.ServerNames;
		tunnel.SniPreserve = op.SniPreserve;
		tunnel.SniOverride = op.SniOverride;
		tunnel.HttpHostOverride = op.HttpHostOverride;
		tunnel.Http_X_Real_Ip = op.Http_X_Real_Ip;
		tunnel.Http_X_Forwarded_For = op.Http_X_Forwarded_For;
		tunnel.Http_X_Ssl_Cert = op.Http_X_Ssl_Cert;
		tunnel.RequestClientCertificate = op.RequestClientCertificate;
		tunnel.ClientCertificatesFile = op.ClientCertificatesFile;
		tunnel.OutClientCertificate = op.OutClientCertificate;
		tunnel.IgnoreHttpParserErrors = op.IgnoreHttpParserErrors;
		KernelResolveExtensions.Resolve<TunnelConfigCommands>(_kernel).AddTunnel(tunnel);
		return null;
	}

	private IDisposable Handle(TunnelListCliOptions op)
	{
		// Table values 80, 120 and 160 select the narrow, medium and wide layouts. Any other
		// value, or no value, falls back to ListTunnels with the Verbose flag.
		if (op.Table.HasValue)
		{
			switch (op.Table.GetValueOrDefault())
			{
			case 80:
				KernelResolveExtensions.Resolve<TunnelConfigCommands>(_kernel).PrintTunnelTableNarrow();
				break;
			case 120:
				KernelResolveExtensions.Resolve<TunnelConfigCommands>(_kernel).PrintTunnelTableMedium();
				break;
			case 160:
				KernelResolveExtensions.Resolve<TunnelConfigCommands>(_kernel).PrintTunnelTableWide();
				break;
			default:
				KernelResolveExtensions.Resolve<TunnelConfigCommands>(_kernel).ListTunnels(op.Verbose);
				break;
			}
		}
		else
		{
			KernelResolveExtensions.Resolve<TunnelConfigCommands>(_kernel).ListTunnels(op.Verbose);
		}
		return null;
	}

	private IDisposable Handle(TunnelDeleteCliOptions op)
	{
		// Name wins over Index when both are given. If neither is given, NotSupportedException is
		// thrown.
		if (op.Name != null)
		{
			Log.Information("Deleting tunnel definition '{Name:l}' ...", op.Name);
			KernelResolveExtensions.Resolve<TunnelConfigCommands>(_kernel).RemoveTunnel(op.Name);
			return null;
		}
		if (op.Index.HasValue)
		{
			Log.Information("Deleting tunnel definition #{Index:l} ...", op.Index.ToString());
			KernelResolveExtensions.Resolve<TunnelConfigCommands>(_kernel).DeleteTunnel(op.Index.Value);
			return null;
		}
		throw new NotSupportedException("Name or Index required.");
	}

	private IDisposable Handle(CertGenCliOptions op)
	{
		KernelResolveExtensions.Resolve<CertGenHandler>(_kernel).Handle(op);
		return null;
	}

	private IDisposable Handle(CertInfoCliOptions op)
	{
		KernelResolveExtensions.Resolve<CertInfoHandler>(_kernel).Handle(op);
		return null;
	}

	private IDisposable Handle(IssueLicenseCliOptions opts)
	{
		// The license kind follows the runtime type of opts. For Pro, a missing EndOfSupport
		// defaults to one year after the current local time.
		LicenseData license = opts switch
		{
			IssueFreeCliOptions issueFreeCliOptions => FreeLicense.Create(issueFreeCliOptions.Version),
			IssueProCliOptions issueProCliOptions => ProLicense.Create(issueProCliOptions.Version, issueProCliOptions.Company, issueProCliOptions.Email, issueProCliOptions.Machines, issueProCliOptions.EndOfSupport ?? DateTime.Now.AddYears(1)),
			IssueTrialCliOptions issueTrialCliOptions => TrialLicense.Create(issueTrialCliOptions.Version, issueTrialCliOptions.ValidUntil),
			_ => throw new NotSupportedException(),
		};
		LicenseData license2 = license;
		// The issued text is printed to the console whether or not the file write below succeeds.
		string text = license2.Issue(opts.MasterKeyFile);
		Console.WriteLine(text);
		// An existing output file is never overwritten. The error goes to stderr and the handler
		// still returns normally.
		if (File.Exists(opts.Output))
		{
			Console.Error.WriteLine("Unable to write license to " + opts.Output + " - file already exists.");
		}
		else
		{
			File.WriteAllText(opts.Output, text);
			Console.WriteLine("License written to " + opts.Output + ".");
		}
		return null;
	}
}
