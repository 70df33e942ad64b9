/*
 * Turns tunnel configuration entries into ProxyEndpoint2 bindings, with one binding per inbound IP
 * address, and can then group those bindings by inbound endpoint. The public CreateTunnelBindings
 * methods all go through the private array overload. That overload names each entry by its index,
 * optionally validates it, and loads its server certificate and optional outbound client
 * certificate through SubscriptionManager.Default. It then expands the inbound address into one or
 * more IPs. The server certificate comes from the Certificate option, then from a legacy store
 * lookup, then from the deprecated path/key/password options. A ChainSelector is installed as the
 * subscription target; it checks that the leaf key can sign and swaps in the configured
 * intermediates.
 */
using FluentValidation;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

public static class TunnelBindingBuilder
{
	/// <summary>
	/// Both mappers are built once and shared by every call; GetOptionNameMapper picks between
	/// them.
	/// </summary>
	private static readonly OptionNameMapper PrimaryMapper = new OptionNameMapper(true);
	private static readonly OptionNameMapper SecondaryMapper = new OptionNameMapper(false);
	/// <summary>
	/// One-byte payload that ChainSelector signs to prove a certificate's private key is usable.
	/// </summary>
	private static readonly byte[] SignatureTestData = new byte[1];

	private static OptionNameMapper GetOptionNameMapper(bool? primaryOptionNames)
	{
		// A null argument selects PrimaryMapper, so callers that pass null still get primary
		// option names.
		return primaryOptionNames.GetValueOrDefault(true) ? PrimaryMapper : SecondaryMapper;
	}

	/// <summary>
	/// Groups the given tunnel bindings by their inbound endpoint.
	/// </summary>
	public static IEnumerable<TunnelGroup> GetTunnelGroups(List<ProxyEndpoint2> tunnels, bool primaryOptionNames = true)
	{
		return GroupByEndpoint(tunnels, primaryOptionNames).Values;
	}

	/// <summary>
	/// Groups the given tunnel bindings by their inbound endpoint. Invalid bindings are logged and skipped.
	/// </summary>
	public static Dictionary<IPEndPoint, TunnelGroup> GroupByEndpoint(List<ProxyEndpoint2> tunnels, bool primaryOptionNames = true)
	{
		var result = new Dictionary<IPEndPoint, TunnelGroup>();

		foreach (var tunnel in tunnels)
		{
			try
			{
				// Bindings sharing an InEndPoint land in the same group; a ValidationException
				// here skips only this binding and grouping continues with the rest.
				if (result.TryGetValue(tunnel.InEndPoint, out var group))
					group.AddDefinition(tunnel);
				else
				{
					var newGroup = new TunnelGroup(tunnel.InEndPoint, GetOptionNameMapper(primaryOptionNames));
					newGroup.AddDefinition(tunnel);
					// The group is stored only after its first definition is accepted, so a
					// rejected first binding leaves no empty group behind.
					result.Add(tunnel.InEndPoint, newGroup);
				}
			}
			catch (ValidationException ex)
			{
				Log.Error($"Invalid tunnel definition {tunnel}: {ex.Message}.");
			}
		}

		return result;
	}


	/// <summary>
	/// Validates tunnels defined by given command-line/conf file item and obtains server certificates - server-cert and (optional) client-cert.
	/// </summary>
	public static List<ProxyEndpoint2> CreateTunnelBindings(TlsProxyConfiguration.Tunnel o, int indexOffset, bool loadCertificates, bool? primaryOptionNames)
	{
		// indexOffset lets a single entry be numbered as if it sat in a larger list, e.g. offset 4
		// gives the friendly name "#4".
		return CreateTunnelBindings(new[] { o }, indexOffset, loadCertificates, primaryOptionNames);
	}

	/// <summary>
	/// Validates tunnels defined by given command-line/conf file item and obtains server certificates - server-cert and (optional) client-cert.
	/// </summary>
	public static List<ProxyEndpoint2> CreateTunnelBindingsFromArray(TlsProxyConfiguration.Tunnel[] tunnels, bool loadCertificates, bool? primaryOptionNames)
	{
		return CreateTunnelBindings(tunnels, 0, loadCertificates, primaryOptionNames);
	}

	private static List<ProxyEndpoint2> CreateTunnelBindings(TlsProxyConfiguration.Tunnel[] tunnels, int indexOffset, bool loadCertificates, bool? primaryOptionNames)
	{
		var mapper = GetOptionNameMapper(primaryOptionNames);

		var result = new List<ProxyEndpoint2>();
		for (var index = 0; index < tunnels.Length; index++)
		{
			var entry = tunnels[index];

			// Example: indexOffset 2, index 1 and Name "web" give "#3 'web'"; without a name it is
			// just "#3".
			var tunnelId = indexOffset + index;
			string tunnelFriendlyName;
			if (!string.IsNullOrEmpty(entry.Name))
				tunnelFriendlyName = $"#{tunnelId} '{entry.Name}'";
			else
				tunnelFriendlyName = $"#{tunnelId}";

			try
			{
				// Validation runs only when primaryOptionNames has a value; null skips validation
				// but still uses primary option names.
				ProcessTunnel(entry, tunnelFriendlyName, result, loadCertificates, mapper, primaryOptionNames.HasValue);
			}
			catch (ValidationException ex)
			{
				// Only ValidationException is caught, so the failing entry is skipped and later
				// entries are still processed; any other exception stops the loop.
				Log.Error($"Invalid tunnel definition {tunnelFriendlyName}: {ex.Message}.");
			}
		}

		return result;
	}

	private static void ProcessTunnel(TlsProxyConfiguration.Tunnel tunnel, string tunnelFriendlyName, List<ProxyEndpoint2> addOut, bool loadCertificates, OptionNameMapper mapper, bool validate)
	{
		if (validate)
		{
			// A ValidationException from here is caught by the array overload of
			// CreateTunnelBindings, which logs it and drops the entry.
			TlsProxyConfigurationValidator.Validate(tunnel, mapper);

			// The deprecated-option warnings are only logged and do not stop processing; the
			// legacy values are still honoured by LoadCertificate.
			if (!string.IsNullOrEmpty(tunnel.CertificatePath))
				Log.Warning("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", mapper.GetOptionName("CertificatePath"), mapper.GetOptionName("Certificate"), VerbParser.GetCommand(typeof(CertInfoCliOptions)) + " -?");
			if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
				Log.Warning("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", mapper.GetOptionName("CertificateKeyPath"), mapper.GetOptionName("Certificate"), VerbParser.GetCommand(typeof(CertInfoCliOptions)) + " -?");
			if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
				Log.Warning("The {key} is deprecated. Use {cert} instead (run '{help:l}' for syntax details).", mapper.GetOptionName("CertificatePassword"), mapper.GetOptionName("Certificate"), VerbParser.GetCommand(typeof(CertInfoCliOptions)) + " -?");
		}

		ProxyEndpoint cert = null, outCert = null;

		if (loadCertificates)
		{
			// A null result is acceptable unless the inbound protocol is TLS, where a certificate
			// is mandatory.
			cert = LoadCertificate(tunnel, mapper);

			if (TlsFormatHelpers.IsTlsProtocol(tunnel.In.Protocol))
			{
				if (cert?.Certificate == null)
					AppConstants.Fail("No suitable certificate found - certificate is required for inbound connections using TLS");

				// An invalid server-authentication status only produces a warning; the tunnel is
				// still created with that certificate.
				var verificationResult = TaskAndStringExtensions.ValidateOrUnknown(cert.Certificate, ExtensionFlags.ServerAuthentication);

				if (!verificationResult.IsValid)
					Log.Warning($"Tunnel definition {tunnelFriendlyName} specified invalid certificate ({verificationResult.Status}).");
			}

			if (!string.IsNullOrEmpty(tunnel.OutClientCertificate))
			{
				try
				{
					var parameters = new SubscriptionOptions();
					// The TLS 1.3 key option mirrors whether the outbound TlsVersions include the
					// full TLS13 mask: set when they do, cleared otherwise.
					if ((tunnel.Out.TlsVersions & TlsVersion.TLS13) == TlsVersion.TLS13)
						parameters.KeyOptions |= KeyUsageFlags.Tls13;
					else
						parameters.KeyOptions &= ~KeyUsageFlags.Tls13;

					outCert = SubscriptionManager.Default.Subscribe(tunnel.OutClientCertificate, parameters);
				}
				catch (CertificateLoadException ex)
				{
					AppConstants.Fail($"{ex.Message.TrimEnd('.')} ({mapper.GetOptionName("OutClientCertificate")}: {tunnel.OutClientCertificate})");
				}
			}
		}

		// An empty or "localhost" address yields two IPs, so one entry can add two bindings that
		// share the same certificate objects.
		var vals = GetAddresses(tunnel.In.Address);
		foreach (var ip in vals)
			addOut.Add(CreateProps(tunnel, tunnelFriendlyName, ip, cert, outCert));
	}

	private static ProxyEndpoint2 CreateProps(TlsProxyConfiguration.Tunnel tunnel, string tunnelFriendlyName, IPAddress ip, ProxyEndpoint cert, ProxyEndpoint outCert)
	{
		// A null tunnel name is stored as an empty string.
		return new ProxyEndpoint2(tunnel, tunnelFriendlyName, tunnel.Name ?? String.Empty, ip, tunnel.Out.Address, cert, outCert);
	}

	/// <returns>The certificate source, or <c>null</c> if no certificate is configured.</returns>
	private static ProxyEndpoint LoadCertificate(TlsProxyConfiguration.Tunnel tunnel, OptionNameMapper mapper)
	{
		ProxyEndpoint result;

		var intermediates = new List<CertificateInfo>();
		// A null IntermediateCertificates list is treated as empty.
		foreach (var file in tunnel.IntermediateCertificates ?? Array.Empty<string>())
			intermediates.Add(CertificateInfo.FromFile(file));

		// The inbound TLS 1.3 flag drives both the PSS signing test in ChainSelector and the TLS
		// 1.3 key option.
		var tls13 = (tunnel.In.TlsVersions & TlsVersion.TLS13) == TlsVersion.TLS13;
		var parameters = new SubscriptionOptions { Target = CreateChainSelector(intermediates, tls13, DescribeCertificate(tunnel, mapper)) };
		if (tls13) parameters.KeyOptions |= KeyUsageFlags.Tls13; else parameters.KeyOptions &= ~KeyUsageFlags.Tls13;

		// The Certificate option takes precedence; the deprecated CertificatePath options are
		// consulted only when it yields nothing.
		var cert = ProcessCertificate(tunnel, mapper, parameters);
		if (cert != null)
			result = cert;
		else if (!string.IsNullOrEmpty(tunnel.CertificatePath))
		{
			// use legacy/deprecated parameters
			var cc = AppPaths.QuoteIfNeeded(tunnel.CertificatePath);

			if (!string.IsNullOrEmpty(tunnel.CertificateKeyPath))
			{
				cc += $"; key={AppPaths.QuoteIfNeeded(tunnel.CertificateKeyPath)}";
			}

			if (!string.IsNullOrEmpty(tunnel.CertificatePassword))
			{
				cc += $"; pwd={AppPaths.QuoteIfNeeded(tunnel.CertificatePassword)}";
			}

			try
			{
				var loaded = SubscriptionManager.Default.Subscribe(cc, parameters);
				// Subscriptions report reloads through OnCertificateReloaded.
				loaded.ConnectionHandler = OnCertificateReloaded;
				result = loaded;
			}
			catch (CertificateLoadException ex)
			{
				// Specific error codes are checked first, each with a message naming the relevant
				// file; the generic message follows for any other code.
				if (ex.ErrorCode == StatusCode.NoPrivateKey)
					AppConstants.Fail($"The specified certificate has no associated private key, which is required for Server Authentication '{tunnel.CertificatePath}'");
				if (ex.ErrorCode == StatusCode.KeyFileNotFound || ex.ErrorCode == StatusCode.KeyLoadFailed)
					AppConstants.Fail($"{ex.Message.TrimEnd('.')} '{tunnel.CertificateKeyPath}'");
				if (ex.ErrorCode == StatusCode.NotFound)
					AppConstants.Fail($"No suitable certificate found '{tunnel.CertificatePath}'");

				AppConstants.Fail($"{ex.Message.TrimEnd('.')} '{tunnel.CertificatePath}'");

				result = null;
			}
		}
		else
		{
			result = null;
		}

		return result;
	}

	/// <returns>A certificate source (physical or store) - if tunnel.Certificate is specified and usable, <c>null</c> if not.</returns>
	private static ProxyEndpoint ProcessCertificate(TlsProxyConfiguration.Tunnel tunnel, OptionNameMapper mapper, SubscriptionOptions parameters)
	{
		// An empty Certificate returns null so that LoadCertificate can fall back to the
		// deprecated options.
		if (string.IsNullOrEmpty(tunnel.Certificate))
			return null;

		try
		{
			var cert = SubscriptionManager.Default.Subscribe(tunnel.Certificate, parameters);
			cert.ConnectionHandler = OnCertificateReloaded;
			return cert;
		}
		catch (CertificateLoadException ex)
		{
			// When the reference parses as a file provider or a rooted path, the failure is
			// reported directly. For other references, only a warning is logged and the deprecated
			// store lookup is tried.
			if (CertificateUri.TryParse(tunnel.Certificate, out var parsedRef, null))
			{
				if (parsedRef.CertificateProvider == ToggleMode.File || Path.IsPathRooted(parsedRef.Source))
				{
					if (ex.ErrorCode == StatusCode.NotFound) AppConstants.Fail("No suitable certificate found " + DescribeCertificate(tunnel, mapper));
					AppConstants.Fail($"{ex.Message.TrimEnd('.')} {DescribeCertificate(tunnel, mapper)}");
				}
			}

			Log.Warning("No suitable certificate found " + DescribeCertificate(tunnel, mapper) + ", trying to locate certificate using deprecated logic.");
		}

		try
		{
			// A null result means the deprecated lookup found no matching certificate either.
			var store1 = LegacyCertFilteringCertificateStore(tunnel.Certificate);
			if (store1 == null)
				AppConstants.Fail("No suitable certificate found " + DescribeCertificate(tunnel, mapper));

			var cert2 = SubscriptionManager.Default.AddSubscription(store1, parameters);
			cert2.ConnectionHandler = OnCertificateReloaded;
			return cert2;
		}
		catch (CertificateLoadException ex)
		{
			if (ex.ErrorCode == StatusCode.NotFound) AppConstants.Fail("No suitable certificate found " + DescribeCertificate(tunnel, mapper));
			AppConstants.Fail($"{ex.Message.TrimEnd('.')} {DescribeCertificate(tunnel, mapper)}");
		}

		return null;
	}


	/// <returns>A human readable and insightful string describing the certificate source certificate, location or file.</returns>
	private static string DescribeCertificate(TlsProxyConfiguration.Tunnel tunnel, OptionNameMapper mapper)
	{
		string result;

		if (string.IsNullOrEmpty(tunnel.Certificate))
			return $"({mapper.KeyLabel} '{mapper.GetOptionName("Certificate")}')";

		// Only the text before the first ';' is echoed, so "a.pfx; pwd=x" is shown as "a.pfx;
		// ...", keeping extra options such as a password out of messages.
		var i = tunnel.Certificate.IndexOf(';');
		if (i < 0)
			result = $"({mapper.KeyLabel} '{mapper.GetOptionName("Certificate")}', value: '{tunnel.Certificate}')";
		else
			result = $"({mapper.KeyLabel} '{mapper.GetOptionName("Certificate")}', value: '{tunnel.Certificate.Substring(0, i)}; ...')";

		return result;
	}

	private static void OnCertificateReloaded(CertificateValidationArgs args)
	{
		// The reload log line shows the original reference, the new leaf thumbprint and the new
		// leaf subject.
		ResourceReleaser.TrackHolder(args.ClientCertificate);
		Log.Information("Certificate '{location:l}' reloaded. Using new certificate {thumb:l}: {cert:l}.",
			args.Handle.Address.OriginalValue,
			args.ServerCertificate.LeafCertificate.Thumbprint,
			args.ServerCertificate.LeafCertificate.GetSubject());
	}

	/// <summary>
	/// usePss receives the inbound TLS 1.3 flag, and location is only used in the warning logged
	/// when a chain is rejected.
	/// </summary>
	private static ExpressionTransform CreateChainSelector(List<CertificateInfo> intermediates, bool usePss, string location)
	{
		var selector = new ChainSelector();
		selector.Location = location;
		selector.Intermediates = intermediates;
		selector.UsePss = usePss;
		return new ExpressionTransform(selector.SelectChain);
	}

	private static IEnumerable<IPAddress> GetAddresses(string host)
	{
		// Blank input means both IPv4 and IPv6 wildcard addresses, and "localhost" in any letter
		// case means both loopback addresses. Since this is an iterator, the invalid-address
		// failure is reached only when the result is enumerated.
		if (string.IsNullOrWhiteSpace(host))
		{
			yield return IPAddress.Any;
			yield return IPAddress.IPv6Any;
		}
		else if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
		{
			yield return IPAddress.Loopback;
			yield return IPAddress.IPv6Loopback;
		}
		else if (IPAddress.TryParse(host, out var ip)) yield return ip;
		else AppConstants.Fail($"Not a valid IP address ({host})");
	}

	/// <summary>
	/// Locates the certificate in a certificate store using the deprecated lookup logic.
	/// </summary>
	/// <returns>The store reference of the certificate, or <c>null</c> if it was not found.</returns>
	private static CertificateUri LegacyCertFilteringCertificateStore(string epsilon)
	{
		CertificateUri result;

		// The registry is disposed in the finally block whether or not a certificate is found.
		var tmp = new CertificateRegistry();
		try
		{
			var (cert, location) = CertificateSelection.FindCertificate(tmp, epsilon);

			if (cert == null)
				return null;

			// Only the location of the found certificate is kept; e.g. location L and value V
			// produce the reference "cert:/L/My/V".
			cert.Dispose();
			result = CertificateUri.Parse($"cert:/{location}/My/{epsilon}", null);
		}
		finally { ((IDisposable)tmp).Dispose(); }

		return result;
	}

	private sealed class ChainSelector
	{
		public bool UsePss;
		public string Location;
		public List<CertificateInfo> Intermediates;

		internal CertificateChain SelectChain(CertificateUri uri, IList<CertificateChain> chains)
		{
			// Default selection runs first; a null chain or one without a leaf is passed through
			// unchanged.
			var chain = CertificateUri.DefaultChainSelector(uri, chains);

			if (chain == null || chain.LeafCertificate == null)
				return chain;

			try
			{
				var options = new SignatureOptions();
				// RSA keys are tested with PSS padding when TLS 1.3 is enabled inbound; for any
				// other key, default signature options are used.
				if (UsePss && chain.LeafCertificate.KeyAlgorithm == KeyAlgorithm.RSA)
					options.PaddingScheme = SignaturePaddingScheme.Pss;
				chain.LeafCertificate.SignData(SignatureTestData, options);
			}
			catch (Exception ex)
			{
				// An unusable key disposes the chain and returns null, so the subscription gets no
				// chain.
				Log.Warning("Certificate {location:l} not usable: {err:l}", Location, ex.Message);
				chain.Dispose();
				return null;
			}

			// With configured intermediates, a new chain is built from the selected leaf followed
			// by those intermediates in list order, replacing any intermediates from the selected
			// chain.
			if (Intermediates.Count == 0)
				return chain;

			var newResult = new CertificateChain();
			newResult.Add(chain.LeafCertificate);
			foreach (var intermediate in Intermediates)
				newResult.Add(intermediate);

			return newResult;
		}
	}
}
