/*
 * Runs the command-line program end to end by calling CliEntryPoint's non-public static Main
 * through reflection, returning its exit code and console text, and also calls
 * TunnelConfigCommands, TlsProxyConfigurationValidator and TunnelBindingBuilder directly. Each
 * test gets a fresh temp base directory holding the docs markdown, eula.txt and config.yaml copied
 * from the repository's src folder. The constructor points AppPaths.BaseDirectory there, and
 * Dispose restores it and deletes the folder. AppPaths.BaseDirectory, Console.Out and Log.Logger
 * are process-wide, so every helper swaps them and puts them back, and the "Program" collection
 * keeps xUnit from running these tests in parallel with others in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using FluentValidation;
using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Licensing;
using Rebex.TlsProxy.Util;
using Serilog;
using Xunit;

/// <summary>
/// The command-line jobs help, version/licence and tunnel add/list/delete, run through the program's
/// own Main against a temp folder that stands beside the executable (AppPaths.BaseDirectory).
/// </summary>
[Collection("Program")]
public class CliJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own folder and config file.
    /// </summary>
    private readonly string dir;
    /// <summary>
    /// The BaseDirectory in force before the constructor replaced it; Dispose puts it back.
    /// </summary>
    private readonly string oldBase;

    public CliJobsTests()
    {
        string src = Path.Combine(FindRepoRoot(), "src");
        // A Guid in "N" format is 32 hex digits with no hyphens, so parallel or leftover runs
        // never share a folder.
        dir = Path.Combine(Path.GetTempPath(), "tlsproxy-cli-" + Guid.NewGuid().ToString("N"));
        // Paths are taken relative to src, so src/docs/a/b.md lands at dir/docs/a/b.md and the
        // "docs" prefix is kept.
        foreach (string file in Directory.GetFiles(Path.Combine(src, "docs"), "*.md", SearchOption.AllDirectories))
        {
            string target = Path.Combine(dir, Path.GetRelativePath(src, file));
            // CreateDirectory makes every missing parent folder and does nothing if the folder
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        File.Copy(Path.Combine(src, "eula.txt"), Path.Combine(dir, "eula.txt"));
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        // Job3 expects its first added tunnel to be #0 and the only one, so it relies on this
        // shipped config defining no tunnels.
        File.Copy(Path.Combine(src, "config", "config.yaml"), Path.Combine(dir, "config", "config.yaml"));

        // Read before the assignment below, or Dispose would restore the temp path instead of the
        // real one.
        oldBase = AppPaths.BaseDirectory;
        AppPaths.BaseDirectory = dir;
    }

    public void Dispose()
    {
        // Restored before the delete so a failing delete cannot leave later tests pointing at a
        // removed folder.
        AppPaths.BaseDirectory = oldBase;
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Walks up from the test binaries' folder until one contains src/tlsproxy.csproj, and throws
    /// if it reaches the filesystem root without finding it.
    /// </summary>
    internal static string FindRepoRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "src", "tlsproxy.csproj")))
            d = d.Parent;
        // d is null only when the loop ran past the root.
        return d?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }

    /// <summary>Runs the program's Main and returns its exit code and everything it wrote to the console.</summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        // Main is looked up as non-public static. An exception thrown inside it reaches the caller
        // wrapped in TargetInvocationException.
        MethodInfo main = typeof(CliEntryPoint).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        TextWriter oldOut = Console.Out;
        // Saved so any logger set during Main does not outlive this call.
        ILogger oldLogger = Log.Logger;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The string array is wrapped in an object array so it arrives as Main's single
            // parameter. Run() with no arguments passes an empty array.
            int code = (int)main.Invoke(null, new object[] { args });
            // The captured text is read here, before finally swaps Console.Out back.
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Log.Logger = oldLogger;
        }
    }

    private string ConfigPath => Path.Combine(dir, "config", "config.yaml");

    private TlsProxyConfiguration LoadConfig() => ConfigHelper.LoadOrDefault(ConfigPath);

    private void WriteConfig(string yaml) => File.WriteAllText(ConfigPath, yaml);

    /// <summary>
    /// Three definitions: two share the name "plain-one" (#0 and #2) so a delete by name removes
    /// both, and the long name forces truncation in the 80-column table.
    /// </summary>
    private const string ThreeTunnels = @"tunnels:
- name: plain-one
  in: { port: 7001 }
  out: { address: backend.example, port: 80 }
- name: tls-two-with-a-rather-long-name
  in: { protocol: TLS, address: 127.0.0.1, port: 7443, tlsVersions: 'TLS12,TLS13' }
  out: { protocol: HTTP, address: web.example, port: 8080 }
  certificate: server.pfx
  serverNames: a.example
  httpXRealIp: true
- name: plain-one
  in: { port: 7003 }
  out: { address: other.example, port: 25, protocol: SMTPE, tlsVersions: TLS13 }
";

    [Fact]
    public void Job1_HelpShowsProgramAndVerbPages()
    {
        // With no arguments the program prints its main help page.
        var (_, noArgs) = Run();
        Assert.Contains("tlsproxy <command> [options]", noArgs);
        Assert.Contains("tunnel add", noArgs);

        var (_, help) = Run("--help");
        // "--help" must print exactly the same text as no arguments.
        Assert.Equal(noArgs, help);

        var (_, addHelp) = Run("tunnel", "add", "--help");
        Assert.Contains("TLSPROXY TUNNEL ADD", addHelp);
        Assert.Contains("--wait-for-negotiate", addHelp);

        // "-?" is accepted as a help switch alongside "--help".
        var (_, listHelp) = Run("tunnel", "list", "-?");
        Assert.Contains("TLSPROXY TUNNEL LIST", listHelp);
    }

    [Fact]
    public void Job2_VersionAndLicenseRefuseWithoutAVerifiableLicence()
    {
        // The temp folder holds no licence file, so version output is refused with exit code -1.
        var (code, version) = Run("--version");
        Assert.Equal(-1, code);
        Assert.Contains("License file not found in any probing location.", version);

        var (licenseCode, license) = Run("--license");
        Assert.Equal(-1, licenseCode);
        // --license still prints the EULA text copied in the constructor before reporting the
        // missing licence.
        Assert.Contains("END-USER LICENCE AGREEMENT", license);
        Assert.Contains("License file not found in any probing location.", license);

        // A licence text is present, but no embedded key can verify it.
        LicenseData.LicenseOverride = "Product: anything\nSignature: none";
        // LicenseOverride is static, so finally clears it even when an assertion fails.
        try
        {
            var (overrideCode, refused) = Run("--version");
            Assert.Equal(-1, overrideCode);
            Assert.Contains("Master key not found.", refused);
            // No version text of the form " v…" may leak out when verification fails.
            Assert.DoesNotContain(" v", refused);
        }
        finally
        {
            LicenseData.LicenseOverride = null;
        }
    }

    [Fact]
    public void Job3_TunnelAddWritesEveryOptionToConfig()
    {
        // Uses short forms -i, -o, -n, -c and -t together with the long forms, covering every add
        // option.
        var (code, output) = Run("tunnel", "add", "-i", ":7443", "-o", "backend.example:443", "-n", "web",
            "--in-protocol", "TLS", "--in-tls-versions", "TLS11,TLS13", "-c", "server.pfx",
            "--out-protocol", "HTTPS", "--out-tls-versions", "TLS13", "--server-names", "a.example,b.example",
            "--wait-for-negotiate", "true", "--sni-preserve", "false", "--http-x-ssl-cert", "URLencode",
            "--validation-options", "AcceptAll,SkipRevocationCheck", "--negotiate-timeout", "7", "-t", "30");

        Assert.Equal(0, code);
        // The new tunnel is announced under its zero-based index in the file.
        Assert.Contains("Tunnel definition #0 'web' added.", output);

        TlsProxyConfiguration.Tunnel t = Assert.Single(LoadConfig().Tunnels);
        Assert.Equal("web", t.Name);
        // ":7443" gives a port with no address, so Address stays null.
        Assert.Null(t.In.Address);
        Assert.Equal(7443, t.In.Port);
        Assert.Equal(Protocol.TLS, t.In.Protocol);
        // A comma-separated value is combined into one flags value: TLS11 | TLS13.
        Assert.Equal(TlsVersion.TLS11 | TlsVersion.TLS13, t.In.TlsVersions);
        Assert.Equal("backend.example", t.Out.Address);
        Assert.Equal(Protocol.HTTPS, t.Out.Protocol);
        Assert.Equal(TlsVersion.TLS13, t.Out.TlsVersions);
        Assert.Equal("server.pfx", t.Certificate);
        Assert.Equal("a.example,b.example", t.ServerNames);
        Assert.True(t.WaitForNegotiate);
        Assert.False(t.SniPreserve);
        // The CLI spelling "URLencode" maps to HttpHeaderFormat.UrlEncoded.
        Assert.Equal(HttpHeaderFormat.UrlEncoded, t.Http_X_Ssl_Cert);
        Assert.Equal(CertValidationOptions.AcceptAll | CertValidationOptions.SkipRevocationCheck, t.ValidationOptions);
        Assert.Equal(7, t.NegotiateTimeout);
        // -t maps to IdleTimeout.
        Assert.Equal(30, t.IdleTimeout);

        // A Plain side keeps no TLS versions, and the name defaults to "<in port>-<out host>:<out port>".
        Assert.Equal(0, Run("tunnel", "add", "-i", "localhost:7080", "-o", "10.0.0.2:80").Code);
        // The second add is appended at index 1.
        TlsProxyConfiguration.Tunnel plain = LoadConfig().Tunnels[1];
        Assert.Equal("7080-10.0.0.2:80", plain.Name);
        Assert.Equal("localhost", plain.In.Address);
        // TlsVersionsValue is the stored setting; it stays null on a Plain side even though
        // TlsVersions reports a default.
        Assert.Null(plain.In.TlsVersionsValue);
        // Options not given are stored as null, not as false.
        Assert.Null(plain.WaitForNegotiate);
    }

    [Fact]
    public void Job3_TunnelAddRefusesBadOptionsAndLeavesConfigAlone()
    {
        // Seeds a tunnel on port 7001 so a later add on the same port is refused.
        Assert.Equal(0, Run("tunnel", "add", "-i", ":7001", "-o", "a.example:1").Code);
        string before = File.ReadAllText(ConfigPath);

        (string[] Args, string Message)[] refusals =
        {
            (new[] { "tunnel", "add", "-o", "x.example:1" }, "Required option -i|--in is missing."),
            (new[] { "tunnel", "add", "-i", "7002", "-o", "x.example:1" }, "Value of option --in is invalid (format is :port or localhost:port or IPaddress:port)."),
            (new[] { "tunnel", "add", "-i", ":7002", "-o", ":1" }, "Value of option --out is invalid (format is hostname:port or IPaddress:port)."),
            (new[] { "tunnel", "add", "-i", ":7002", "-o", "x.example:1", "--in-protocol", "SMTPE" }, "Value of option --in-protocol is invalid (supported values: Plain|TLS|HTTP|HTTPS)."),
            (new[] { "tunnel", "add", "-i", ":7002", "-o", "x.example:1", "--in-tls-versions", "TLS14" }, "Value of option --in-tls-versions is invalid"),
            (new[] { "tunnel", "add", "-i", ":7002", "-o", "x.example:1", "--sni-preserve", "yes" }, "Value of option --sni-preserve is invalid (supported values: true|false)."),
            (new[] { "tunnel", "list", "--table", "100" }, "Value of option --table is invalid (supported values: 80|120|160)."),
            (new[] { "tunnel", "delete" }, "Either --name or --index is required."),
            (new[] { "tunnel", "delete", "-n", "x", "-i", "0" }, "Specify either --name or --index."),
            (new[] { "tunnel", "delete", "-i", "first" }, "Value of option --index is invalid (only numbers are allowed)."),
        };
        // Every refusal exits with -1. Messages are matched with Contains, so trailing text after
        // a listed message is allowed. In "tunnel delete", -i means --index, not --in.
        foreach (var (args, message) in refusals)
        {
            var (code, output) = Run(args);
            Assert.Equal(-1, code);
            Assert.Contains(message, output);
        }

        // Refusals found after parsing (port taken by another tunnel, a missing certificate) are
        // reported and the file is not written.
        var (_, taken) = Run("tunnel", "add", "-i", ":7001", "-o", "b.example:2", "-n", "dup");
        // The refused tunnel would have been #1, after the seeded #0. Both are Plain inbound on
        // port 7001.
        Assert.Contains("Cannot activate tunnel definition #1 'dup'. Multiple tunnel definitions (using serverNames) are allowed only for tunnels using TLS or HTTPS for inbound protocol.", taken);
        // The message must not be followed by a second full stop.
        Assert.DoesNotContain("protocol..", taken);
        // HTTPS inbound without -c is refused, and the message points to certgen.
        var (_, noCert) = Run("tunnel", "add", "-i", ":7002", "-o", "b.example:2", "--in-protocol", "HTTPS");
        Assert.Contains("'--certificate' must be specified if using 'HTTPS' for inbound connection.", noCert);
        Assert.Contains("tlsproxy certgen", noCert);

        // None of the refusals above may change the file byte for byte.
        Assert.Equal(before, File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void Job4_TunnelListShowsListVerboseAndTables()
    {
        // Replaces the shipped config for this test only.
        WriteConfig(ThreeTunnels);

        var (code, list) = Run("tunnel", "list");
        Assert.Equal(0, code);
        // List indices are zero-based, matching the indices used by add and delete.
        Assert.Contains("Tunnel #1: 'tls-two-with-a-rather-long-name'", list);
        Assert.Contains(" *  IN: 127.0.0.1:7443 (TLS - TLS12, TLS13)", list);
        // The third tunnel's outbound side shows protocol and versions as "(SMTPE - TLS13)".
        Assert.Contains(" * OUT: other.example:25 (SMTPE - TLS13)", list);
        Assert.Contains(" * Server-names: a.example", list);
        // The plain list omits SNI details; --verbose adds them.
        Assert.DoesNotContain("SNI-preserve", list);

        var (_, verbose) = Run("tunnel", "list", "--verbose");
        // SNI-preserve reads True although ThreeTunnels never sets it.
        Assert.Contains(" * Server-names: 'a.example', SNI-preserve: True, SNI-override: ''", verbose);
        Assert.Contains(" * HTTP-Host-override: '', HTTP-X-Real-IP: True, HTTP-X-Forwarded-For: False", verbose);

        foreach (int width in new[] { 80, 120, 160 })
        {
            var (_, table) = Run("tunnel", "list", "--table", width.ToString());
            // Splitting on '\n' and trimming '\r' accepts both Unix and Windows line endings.
            string[] lines = table.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
            // Every table width gives seven non-empty lines for the three tunnels, each exactly as
            // wide as requested.
            Assert.Equal(7, lines.Length);
            Assert.All(lines, l => Assert.Equal(width, l.Length));
        }
        var (_, narrow) = Run("tunnel", "list", "-t", "80");
        // At 80 columns the row is 1+16+1+21+1+39+1 = 80. The name is cut to 14 chars plus "..",
        // the inbound side to "127.0...", and versions sit right before the address with no space.
        Assert.Contains("|tls-two-with-a..|(TLS12,TLS13)127.0...|" + "(HTTP)web.example:8080".PadRight(39) + "|", narrow);
        // A Plain inbound with no address shows just ":7003", padded to its 21-char column.
        Assert.Contains("|plain-one       |:7003                |" + "(SMTPE:TLS13)other.example:25".PadRight(39) + "|", narrow);
        var (_, wide) = Run("tunnel", "list", "-t", "160");
        // At 160 columns the versions and the full address are separated by a space.
        Assert.Contains("|(TLS12,TLS13) 127.0.0.1:7443 ", wide);

        WriteConfig("tunnels: []\n");
        // An empty tunnel list prints a message instead of an empty table.
        Assert.Contains("No tunnels defined.", Run("tunnel", "list").Output);
    }

    [Fact]
    public void Job5_TunnelDeleteByNameAndIndex()
    {
        WriteConfig(ThreeTunnels);

        // Every tunnel of that name goes, each announced under the index it had when deleted.
        var (code, byName) = Run("tunnel", "delete", "-n", "plain-one");
        // Deleting by name succeeds with exit code 0.
        Assert.Equal(0, code);
        Assert.Contains("Tunnel definition #0 'plain-one' deleted.", byName);
        // The second "plain-one" was #2 in the file but is reported as #1 because #0 was removed
        // first.
        Assert.Contains("Tunnel definition #1 'plain-one' deleted.", byName);
        Assert.Equal(new[] { "tls-two-with-a-rather-long-name" }, LoadConfig().Tunnels.Select(t => t.Name));

        // The remaining tunnel has moved down to index 0.
        var (_, byIndex) = Run("tunnel", "delete", "-i", "0");
        Assert.Contains("Tunnel definition #0 'tls-two-with-a-rather-long-name' deleted.", byIndex);
        Assert.Empty(LoadConfig().Tunnels);
    }

    [Fact]
    public void Job5_TunnelDeleteOfUnknownTunnelChangesNothing()
    {
        WriteConfig(ThreeTunnels);
        string before = File.ReadAllText(ConfigPath);

        var (code, unknown) = Run("tunnel", "delete", "-n", "nosuch");
        // An unknown name is reported but still exits with 0.
        Assert.Equal(0, code);
        Assert.Contains("No such tunnel definition found ('nosuch').", unknown);

        var (_, outOfRange) = Run("tunnel", "delete", "-i", "3");
        // Index 3 is one past the last definition (#0–#2).
        Assert.Contains("No such tunnel definition found (#3).", outOfRange);

        // Neither miss may rewrite the file.
        Assert.Equal(before, File.ReadAllText(ConfigPath));
    }

    /// <summary>Runs an action with the program's console logger attached and returns what it printed.</summary>
    private static string Capture(Action action)
    {
        TextWriter oldOut = Console.Out;
        ILogger oldLogger = Log.Logger;
        var output = new StringWriter();
        Console.SetOut(output);
        // Unlike Run, Capture installs the program's minimal logger so messages logged by direct
        // calls appear in the captured text.
        Log.Logger = TlsProxyLogging.CreateMinimalLogger();
        try
        {
            action();
            return output.ToString();
        }
        finally
        {
            Console.SetOut(oldOut);
            Log.Logger = oldLogger;
        }
    }

    /// <summary>
    /// Builds a definition with a fixed outbound side, backend.example:443, setting ports through
    /// PortValue.
    /// </summary>
    private static TlsProxyConfiguration.Tunnel Tunnel(string name, string address, int port, Protocol protocol = Protocol.Plain, string serverNames = null)
    {
        var t = new TlsProxyConfiguration.Tunnel { Name = name, ServerNames = serverNames };
        t.In.Address = address;
        t.In.PortValue = port;
        t.In.Protocol = protocol;
        // Every protocol except Plain and HTTP gets a certificate (TLS, HTTPS and SMTPE alike), so
        // validation does not refuse the tunnel for a missing certificate.
        if (protocol != Protocol.Plain && protocol != Protocol.HTTP)
            t.Certificate = "server.pfx";
        t.Out.Address = "backend.example";
        t.Out.PortValue = 443;
        return t;
    }

    [Fact]
    public void AddTunnelAllowsASharedInboundEndpointOnlyForDistinctServerNamesOfOneProtocol()
    {
        // An in-memory config with Plain on all addresses at 7001, and TLS at 7443 with server
        // name a.example.
        var config = new TlsProxyConfiguration
        {
            Tunnels = new[] { Tunnel("plain", "", 7001), Tunnel("sni-a", "", 7443, Protocol.TLS, "a.example") },
        };
        var commands = new TunnelConfigCommands(config);
        // The file holds the copied shipped config, which no refused add may touch.
        string before = File.ReadAllText(AppPaths.ConfigFilePath);

        (TlsProxyConfiguration.Tunnel Tunnel, string Refusal)[] cases =
        {
            (Tunnel("plain-again", null, 7001), "Multiple tunnel definitions (using serverNames) are allowed only for tunnels using TLS or HTTPS"),
            (Tunnel("same-name", "", 7443, Protocol.TLS, "a.example"), "already specified the same serverNames = 'a.example'"),
            (Tunnel("other-protocol", "", 7443, Protocol.HTTPS, "c.example"), "already defined different inbound 'protocol'"),
            (Tunnel("catch-all", "", 7443, Protocol.TLS), "because another definition using the same inbound address:port exists (#1 'sni-a')"),
        };
        // Each case is logged as refused and not appended, so the count stays at 2. A null address
        // conflicts with the empty one on 7001.
        foreach (var (tunnel, refusal) in cases)
        {
            string output = Capture(() => commands.AddTunnel(tunnel));
            Assert.Contains(refusal, output);
            Assert.Equal(2, config.Tunnels.Length);
        }
        Assert.Equal(before, File.ReadAllText(AppPaths.ConfigFilePath));

        // Another server name on the same endpoint, or the same port on a single address, is accepted.
        Capture(() => commands.AddTunnel(Tunnel("sni-b", "", 7443, Protocol.TLS, "b.example")));
        Capture(() => commands.AddTunnel(Tunnel("loopback", "127.0.0.1", 7002)));
        // Accepted tunnels keep their order of addition.
        Assert.Equal(new[] { "plain", "sni-a", "sni-b", "loopback" }, config.Tunnels.Select(t => t.Name));
        // The saved file now holds all four, because the whole in-memory config is written.
        Assert.Equal(4, ConfigHelper.LoadOrDefault(AppPaths.ConfigFilePath).Tunnels.Length);
    }

    [Fact]
    public void TunnelValidationRefusesBadEndpointsAndProtocols()
    {
        var mapper = new OptionNameMapper(false);
        // Each refusal must throw ValidationException whose message contains the expected text.
        void Refused(TlsProxyConfiguration.Tunnel t, string message)
        {
            var ex = Assert.Throws<ValidationException>(() => TlsProxyConfigurationValidator.Validate(t, mapper));
            Assert.Contains(message, ex.Message);
        }

        var smtpeIn = Tunnel("t", "", 1);
        smtpeIn.In.Protocol = Protocol.SMTPE;
        Refused(smtpeIn, "'SMTPE' is not valid for inbound 'Protocol'");

        // Inbound HTTPS with outbound SMTPE is refused; only Plain or TLS inbound may pair with
        // it.
        var smtpeOut = Tunnel("t", "", 1, Protocol.HTTPS);
        smtpeOut.Out.Protocol = Protocol.SMTPE;
        Refused(smtpeOut, "'SMTPE' outbound protocol must be paired with either 'plain' or 'TLS' inbound protocol");

        var noCert = Tunnel("t", "", 1, Protocol.TLS);
        noCert.Certificate = null;
        Refused(noCert, "'--certificate' must be specified if using 'TLS' for inbound connection");

        // Server names on a Plain inbound are refused.
        Refused(Tunnel("t", "", 1, Protocol.Plain, "a.example"), "can be used only when using TLS or HTTPS for inbound protocols");
        Refused(Tunnel("t", "", 1, Protocol.TLS, "*.example"), "names with asterisk '*' are not supported");
        Refused(Tunnel("t", "example.org", 1), "Inbound 'Address' must be either empty or 'localhost' or valid IP address");
        // Ports 0 and 65536 lie just outside the accepted range 1–65535.
        Refused(Tunnel("t", "", 0), "Inbound 'Port' must be a number between 1 and 65535");
        Refused(Tunnel("t", "", 65536), "Inbound 'Port' must be a number between 1 and 65535");

        var noOut = Tunnel("t", "", 1);
        // An address of only whitespace counts as not specified.
        noOut.Out.Address = " ";
        Refused(noOut, "Outbound 'Address' must be specified");

        var badDh = Tunnel("t", "", 1);
        // 2000 is not one of the listed key sizes.
        badDh.DHKeySize = 2000;
        Refused(badDh, "'--dh-key-size' must be either empty or one of: 1024,2048,3072,4096,6144,8192");

        var zeroTimeout = Tunnel("t", "", 1);
        zeroTimeout.ConnectTimeout = 0;
        Refused(zeroTimeout, "must be greater than 0");

        // The accepted edges: IPv6 loopback, port 65535, and a bare "*" server name, although
        // "*.example" is refused.
        TlsProxyConfigurationValidator.Validate(Tunnel("t", "::1", 65535, Protocol.TLS, "*"), mapper);
        // "localhost" is matched regardless of letter case.
        TlsProxyConfigurationValidator.Validate(Tunnel("t", "LocalHost", 1), mapper);
    }

    [Fact]
    public void TunnelBindingsExpandTheInboundAddress()
    {
        // Builds bindings for one Plain tunnel on port 7001 and returns the inbound end points as
        // text.
        static string[] Bound(string address) =>
            TunnelBindingBuilder.CreateTunnelBindings(Tunnel("t", address, 7001), 0, false, null)
                .Select(b => b.InEndPoint.ToString()).ToArray();

        // No address binds both IPv4 and IPv6 any-address, localhost binds both loopbacks, and a
        // literal IP binds only itself.
        Assert.Equal(new[] { "0.0.0.0:7001", "[::]:7001" }, Bound(null));
        Assert.Equal(new[] { "127.0.0.1:7001", "[::1]:7001" }, Bound("localhost"));
        Assert.Equal(new[] { "192.0.2.1:7001" }, Bound("192.0.2.1"));

        // With validation on, a bad definition is logged and left out; the others stay.
        var tunnels = new[] { Tunnel("ok", "", 7001), Tunnel("bad", "", 0) };
        string output = Capture(() => Assert.Equal(2, TunnelBindingBuilder.CreateTunnelBindingsFromArray(tunnels, false, true).Count));
        // The log names the refused definition by its index in the array.
        Assert.Contains("Invalid tunnel definition #1 'bad': Inbound 'Port' must be a number between 1 and 65535.", output);
    }
}
