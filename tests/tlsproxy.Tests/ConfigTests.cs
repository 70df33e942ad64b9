/*
 * Checks configuration text as ConfigHelper reads and writes it with the program's YAML
 * converters. A full sample is parsed, written back, parsed again and checked field by field.
 * Unset settings must stay unwritten, and a second write must match the first. Malformed values
 * raise YamlException, and a bad log path raises ValidationException. An empty section, a
 * comment-only text or a missing file all give defaults.
 */
using System;
using System.IO;
using System.Linq;
using FluentValidation;
using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Util;
using Serilog;
using Serilog.Events;
using Xunit;
using YamlDotNet.Core;

/// <summary>
/// config.yaml as the tunnel commands read and write it: ConfigHelper with the program's YAML converters.
/// </summary>
[Collection("Program")]
public class ConfigTests
{
    /// <summary>
    /// Uses spellings that differ from the CLI: 'TLS10, TLS13' with a space, and "URL-encoded". IP
    /// filters are given as a CIDR block, a dash range and a single address.
    /// </summary>
    private const string Full = @"globals:
  serviceMemoryEndPoint: '[::1]:9999'
  validationOptions: IgnoreInvalidTime,IgnoreCommonNameMismatch
  certificatesReloadMinutes: 5
tunnels:
- name: web
  in: { protocol: HTTPS, port: 8443, tlsVersions: 'TLS10, TLS13' }
  out: { protocol: HTTP, address: backend.example, port: 80 }
  certificate: server.pfx
  httpXSslCert: URL-encoded
  httpXForwardedFor: true
  validationOptions: AcceptAll
  waitForNegotiate: true
- name: plain
  in: { address: 127.0.0.1, port: 7001 }
  out: { address: 10.0.0.1, port: 25 }
ipFilter:
  allow: [ 10.0.0.0/8, 192.168.1.1-192.168.1.20 ]
  deny: [ 10.1.2.3 ]
logging:
  global: { location: logs, minLevel: Debug }
";

    [Fact]
    public void ConfigSurvivesSaveAndLoadWithEveryConverter()
    {
        TlsProxyConfiguration first = ConfigHelper.Parse(Full);
        string yaml = ConfigHelper.ToYaml(first);
        // Values are asserted after one save-and-reload, so each converter must both write and
        // read its type.
        TlsProxyConfiguration c = ConfigHelper.Parse(yaml);

        Assert.Equal("[::1]:9999", c.Globals.ServiceMemoryEndPoint.ToString());
        Assert.Equal(CertValidationOptions.IgnoreInvalidTime | CertValidationOptions.IgnoreCommonNameMismatch, c.Globals.ValidationOptions);
        Assert.Equal(5, c.Globals.CertificatesReloadMinutes);

        TlsProxyConfiguration.Tunnel web = c.Tunnels[0];
        Assert.Equal(Protocol.HTTPS, web.In.Protocol);
        Assert.Equal(TlsVersion.TLS10 | TlsVersion.TLS13, web.In.TlsVersions);
        Assert.Equal(8443, web.In.Port);
        Assert.Equal(HttpHeaderFormat.UrlEncoded, web.Http_X_Ssl_Cert);
        Assert.True(web.Http_X_Forwarded_For);
        Assert.Equal(CertValidationOptions.AcceptAll, web.ValidationOptions);
        Assert.True(web.WaitForNegotiate);

        // Settings left out stay left out (no tlsVersions on a Plain side, no nulls written).
        TlsProxyConfiguration.Tunnel plain = c.Tunnels[1];
        Assert.Null(plain.In.TlsVersionsValue);
        // With no stored value, TlsVersions reports TLS12 | TLS13.
        Assert.Equal(TlsVersion.TLS12 | TlsVersion.TLS13, plain.In.TlsVersions);
        Assert.Equal("127.0.0.1", plain.In.Address);
        Assert.DoesNotContain("sniPreserve", yaml);
        Assert.DoesNotContain("intermediateCertificates", yaml);
        // Only the web tunnel's tlsVersions is written back.
        Assert.Single(yaml.Split('\n'), l => l.Contains("tlsVersions"));

        Assert.Equal(new[] { "10.0.0.0 - 10.255.255.255", "192.168.1.1 - 192.168.1.20" }, c.IPFilter.Allow.Select(r => r.ToString()));
        Assert.Equal("10.1.2.3", Assert.Single(c.IPFilter.Deny).ToString());
        Assert.Equal(LogEventLevel.Debug, c.Logging.Global.MinLogLevel);
        Assert.Equal("logs", c.Logging.Global.LocationValue);
        // The access log is absent from the YAML and defaults to Information.
        Assert.Equal(LogEventLevel.Information, c.Logging.Access.MinLogLevel);

        // Writing the reloaded config must give identical text, so the output is stable.
        Assert.Equal(yaml, ConfigHelper.ToYaml(c));
    }

    [Fact]
    public void BadConfigIsRefusedAndAMissingFileGivesDefaults()
    {
        ILogger oldLogger = Log.Logger;
        // Logger.None silences whatever the refusals log; finally restores the previous logger.
        Log.Logger = Serilog.Core.Logger.None;
        try
        {
            Assert.Throws<YamlException>(() => ConfigHelper.Parse("tunnels:\n- in: { port: abc }\n"));
            Assert.Throws<YamlException>(() => ConfigHelper.Parse("tunnels:\n- in: { protocol: FTP }\n"));
            Assert.Throws<YamlException>(() => ConfigHelper.Parse("tunnels:\n- in: { tlsVersions: TLS14 }\n"));
            // An IPv4 prefix has at most 32 bits, so /33 is refused.
            Assert.Throws<YamlException>(() => ConfigHelper.Parse("ipFilter:\n  allow: [ 10.0.0.0/33 ]\n"));
            Assert.Throws<YamlException>(() => ConfigHelper.Parse("globals:\n  serviceMemoryEndPoint: nowhere\n"));

            // In YAML, "\0" inside double quotes is a NUL character. The YAML itself parses, so
            // the bad path is caught by validation instead.
            var ex = Assert.Throws<ValidationException>(() => ConfigHelper.Parse("logging:\n  access: { location: \"a\\0b\" }\n"));
            Assert.Contains("'Logging.Access.location' contains invalid characters for path.", ex.Message);
        }
        finally
        {
            Log.Logger = oldLogger;
        }

        // An empty section, an empty file or a missing one gives defaults.
        Assert.Empty(ConfigHelper.Parse("tunnels:\n").Tunnels);
        Assert.Empty(ConfigHelper.Parse("# nothing but a comment\n").Tunnels);
        TlsProxyConfiguration missing = ConfigHelper.LoadOrDefault(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config.yaml"));
        Assert.Empty(missing.Tunnels);
        // A missing file gives empty tunnels and null Globals, but IPFilter.Allow is still an
        // empty list, not null.
        Assert.Null(missing.Globals);
        Assert.NotNull(missing.IPFilter.Allow);
    }
}
