/*
 * Manages the tunnel definitions in a shared TlsProxyConfiguration: it adds them, removes them by
 * name or index, logs them as a list, and prints them as fixed-width console tables. Adding and
 * deleting both replace the configuration's Tunnels array with a new array. Each then saves the
 * whole configuration as YAML to the config file path and logs a hint to restart the service.
 * Before adding, the code validates the new tunnel and merges its bindings into the existing
 * tunnels' bindings, grouped by endpoint, and any ValidationException aborts the add. The three
 * table printers share KeepFixedWidth, which pads or truncates each cell so the column borders
 * line up.
 */
using System;
using System.Linq;
using FluentValidation;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Serilog;
using Console = System.Console;

/// <summary>
/// Tunnel commands.
/// </summary>
internal class TunnelConfigCommands
{
    /// <summary>
    /// The same instance is edited by add and delete and then written to disk, so later calls on
    /// this object see the edited tunnel list.
    /// </summary>
    private readonly TlsProxyConfiguration m_config;

    public TunnelConfigCommands(TlsProxyConfiguration config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        m_config = config;
    }

    public void ShowRestartHint()
    {
        Log.Information("");
        Log.Warning("Please restart the service (if installed) to apply the changes (execute '{msg:l}').", VerbParser.GetCommand(typeof(SvcRestartCliOptions)));
    }

    /// <summary>
    /// Add a new tunnel definition.
    /// </summary>
    public void AddTunnel(TlsProxyConfiguration.Tunnel tunnel)
    {
        // Tells the catch block where a ValidationException came from. It is true only while
        // bindings are built from the existing tunnels, so the message can blame the current
        // configuration rather than the new tunnel.
        var checkingCurrent = false;
        try
        {
            TlsProxyConfigurationValidator.Validate(tunnel, new OptionNameMapper(false));

            checkingCurrent = true;
            // Builds bindings for every existing tunnel. A failure here means the saved
            // configuration is already invalid, and the new tunnel is not at fault.
            var tunnels = TunnelBindingBuilder.CreateTunnelBindingsFromArray(m_config.Tunnels, false, null);
            var others = TunnelBindingBuilder.GroupByEndpoint(tunnels, true);
            // Reset before the conflict check, so that errors raised while merging the new tunnel
            // are reported as the new tunnel's own errors.
            checkingCurrent = false;

            // verify no conflicts with current config
            foreach (var other in TunnelBindingBuilder.CreateTunnelBindings(tunnel, m_config.Tunnels.Length, false, null))
            {
                // The new tunnel's index is passed as the current length, which is the position it
                // will take once appended. An endpoint that no existing tunnel uses is skipped.
                // Only a shared InEndPoint goes through AddDefinition, where a conflict can raise
                // a ValidationException.
                var ok = others.TryGetValue(other.InEndPoint, out var you);
                if (ok) you.AddDefinition(other);
            }
        }
        catch (ValidationException ex)
        {
            if (checkingCurrent)
                Log.Error("Cannot add tunnel due to error in current configuration: " + ex.Message + ".");
            else
                Log.Error(ex.Message + ".");

            // Suggests generating a self-signed certificate when the validator reports a missing
            // certificate; otherwise it points to the tunnel list.
            if (!TlsProxyConfigurationValidator.IsCertificateMissing(tunnel))
            {
                Log.Information("Check list of tunnel definitions (execute '{msg:l}').", VerbParser.GetCommand(typeof(TunnelListCliOptions)));
                return;
            }

            Log.Information("If you don't have a certificate, you can issue a self-signed certificate (execute '{msg:l}').", VerbParser.GetCommand(typeof(CertGenCliOptions)));
            return;
        }

        // ok, add the tunnel
        var index = m_config.Tunnels.Length;
        // The index is captured before the append, so it equals the new position; for example,
        // with three tunnels the new one is reported as #3. The array is rebuilt rather than
        // resized in place.
        m_config.Tunnels = m_config.Tunnels.Append(tunnel).ToArray();
        // Persists the entire configuration, not only the new tunnel.
        ConfigHelper.SaveAsYaml(AppPaths.ConfigFilePath, m_config);

        Log.Information("Tunnel definition #" + index + " '" + tunnel.Name + "' added.");

        ShowRestartHint();
    }

    /// <summary>
    /// Delete tunnels identified by <paramref name="name"/>.
    /// </summary>
    public void RemoveTunnel(string name)
    {
        var deleted = false;

        // Every tunnel whose name matches exactly, compared case-sensitively, is deleted. Each
        // deletion saves the file and shows the restart hint separately.
        for (var i = 0; i < m_config.Tunnels.Length; i++)
        {
            if (m_config.Tunnels[i].Name != name) continue;

            // Stepping i back is needed because deleting shifts the next tunnel into slot i. For
            // names A,B,B, deleting slot 1 sets i to 0, and the loop's increment then rechecks
            // slot 1, which now holds the second B.
            DeleteTunnel(i--);
            deleted = true;
        }

        if (deleted) return;
        Log.Error("No such tunnel definition found ('" + name + "').");
    }

    /// <summary>
    /// Delete tunnel identified by <paramref name="index"/>.
    /// </summary>
    public void DeleteTunnel(int index)
    {
        // An out-of-range index only logs an error; the configuration and the file are left
        // untouched.
        if (index < 0 || index >= m_config.Tunnels.Length)
        {
            Log.Error($"No such tunnel definition found (#{index}).");
            return;
        }

        var tunnel = m_config.Tunnels[index];

        // Filters by position, so other tunnels with the same name or content are kept.
        m_config.Tunnels = m_config.Tunnels.Where((t, k) => k != index).ToArray();
        ConfigHelper.SaveAsYaml(AppPaths.ConfigFilePath, m_config);
        Log.Information("Tunnel definition #" + index + " '" + tunnel.Name + "' deleted.");

        ShowRestartHint();
    }

    /// <summary>
    /// Log current tunnel definitions to console.
    /// </summary>
    public void ListTunnels(bool longFormat)
    {
        if (m_config.Tunnels.Length == 0)
        {
            Log.Information("No tunnels defined.");
            return;
        }

        for (int i = 0; i <m_config.Tunnels.Length; i++)
        {
            var tunnel = m_config.Tunnels[i];
            var address = GetServerNameText(tunnel);
            var certificate = GetCertificateText(tunnel);

            Log.Information("Tunnel #" + i + ": '" + tunnel.Name + "'");
            // A missing inbound address is shown as empty text. The ':l' format makes Serilog
            // write the string without quotes.
            Log.Information(" *  IN: {address:l}:" + tunnel.In.Port + " (" + tunnel.In.Protocol + GetVersionsText(tunnel.In) + ")", tunnel.In.Address ?? "");
            Log.Information(" * OUT: {address:l}:" + tunnel.Out.Port + " (" + tunnel.Out.Protocol + GetVersionsText(tunnel.Out) + ")", tunnel.Out.Address);

            if (longFormat)
            {
                // Unset optional flags are shown with their display defaults: true for
                // SNI-preserve and false for the two HTTP header options.
                Log.Information(" * Server-names: '" + address + "', SNI-preserve: " + (tunnel.SniPreserve ?? true) + ", SNI-override: '" + tunnel.SniOverride + "'");
                Log.Information(" * Certificate: '" + certificate + "', DH-key-size: '" + tunnel.DHKeySize + "', Idle-timeout: " + tunnel.IdleTimeout);
                Log.Information(" * HTTP-Host-override: '" + tunnel.HttpHostOverride + "', HTTP-X-Real-IP: " + (tunnel.Http_X_Real_Ip ?? false) + ", HTTP-X-Forwarded-For: " + (tunnel.Http_X_Forwarded_For ?? false));
            }
            else
            {
                // In the short format, the server names and certificate lines are printed only
                // when they have text.
                if (address != "") Log.Information(" * Server-names: " + address);
                if (certificate != "") Log.Information(" * Certificate: " + certificate);
            }
        }
    }

    private string GetServerNameText(TlsProxyConfiguration.Tunnel tunnel)
    {
        return !string.IsNullOrWhiteSpace(tunnel.ServerNames) ? tunnel.ServerNames : "";
    }

    /// <summary>
    /// An inline Certificate value takes precedence over CertificatePath; if neither is set, the
    /// result is empty text.
    /// </summary>
    private string GetCertificateText(TlsProxyConfiguration.Tunnel tunnel)
    {
        if (!string.IsNullOrEmpty(tunnel.Certificate))
            return tunnel.Certificate;

        if (!string.IsNullOrEmpty(tunnel.CertificatePath))
            return tunnel.CertificatePath;

        return "";
    }

    private string GetVersionsText(TlsProxyConfiguration.Endpoint endpoint)
    {
        var text = "";
        // Only TLS-type protocols get a version suffix, for example " - " followed by the versions
        // joined with ", ".
        if (TlsFormatHelpers.IsTlsProtocol(endpoint.Protocol))
        {
            text = " - " + TlsFormatHelpers.FormatTlsVersionFlagsWithSeparator(endpoint.TlsVersions, ", ");
        }

        return text;
    }

    /// <summary>
    /// Create a compact text table of tunnels summarizing it to fit console window.
    /// </summary>
    public void PrintTunnelTableNarrow()
    {
        // The dash runs of 16, 21 and 39 match the cell widths passed to KeepFixedWidth below,
        // which keeps the rows aligned with the borders.
        var line = "+----------------+---------------------+---------------------------------------+";
        Console.WriteLine(line);
        Console.WriteLine("|Tunnel          |IN                   |OUT                                    |");
        Console.WriteLine(line);

        for (var i = 0; i < m_config.Tunnels.Length; i++)
        {
            var tunnel = m_config.Tunnels[i];
            Console.WriteLine("|{0}|{1}|{2}|"
                , KeepFixedWidth(tunnel.Name, 16)
                , FlattenTunnelEndpoint(tunnel.In, 21)
                , FlattenTunnelEndpoint(tunnel.Out, 39)
                );
        }

        Console.WriteLine(line);
    }

    /// <summary>
    /// Create a text table of tunnels summarizing it to fit console window.
    /// </summary>
    public void PrintTunnelTableMedium()
    {
        var line = "+--------------------+----------------------------------------+--------------------------------------------------------+";
        Console.WriteLine(line);
        Console.WriteLine("|Tunnel              |IN                                      |OUT                                                     |");
        Console.WriteLine(line);

        for (var i = 0; i < m_config.Tunnels.Length; i++)
        {
            var tunnel = m_config.Tunnels[i];
            Console.WriteLine("|{0}|{1}|{2}|"
                , KeepFixedWidth(tunnel.Name, 20)
                , FlattenTunnelEndpoint(tunnel.In, 40)
                , FlattenTunnelEndpoint(tunnel.Out, 56)
                );
        }

        Console.WriteLine(line);
    }

    /// <summary>
    /// Create a text table of tunnels summarizing it to fit console window.
    /// </summary>
    public void PrintTunnelTableWide()
    {
        var line = "+------------------------------+----------------------------------------------------------+--------------------------------------------------------------------+";
        Console.WriteLine(line);
        Console.WriteLine("|Tunnel                        |IN                                                        |OUT                                                                 |");
        Console.WriteLine(line);

        for (var i = 0; i < m_config.Tunnels.Length; i++)
        {
            var tunnel = m_config.Tunnels[i];
            Console.WriteLine("|{0}|{1}|{2}|"
                , KeepFixedWidth(tunnel.Name, 30)
                , FlattenTunnelEndpoint(tunnel.In, 58)
                , FlattenTunnelEndpoint(tunnel.Out, 68)
                );
        }

        Console.WriteLine(line);
    }

    /// <summary>
    /// Flatten tunnel endpoint in single line of text.
    /// </summary>
    private static string FlattenTunnelEndpoint(TlsProxyConfiguration.Endpoint endpoint, int width)
    {
        var text = endpoint.Address + ":" + endpoint.Port;
        var versionsText = TlsFormatHelpers.FormatTlsVersionFlags(endpoint.TlsVersions);
        // Narrow columns drop the space after the protocol tag. In the narrow table, both the IN
        // (21) and OUT (39) cells omit it, while the medium table's 40 and 56 keep it.
        var separator = width < 40 ? "" : " ";
        switch (endpoint.Protocol)
        {
            case Protocol.Plain:
                text = $"{text}";
                break;
            case Protocol.HTTP:
                text = $"(HTTP){separator}{text}";
                break;
            case Protocol.TLS:
                text = $"({versionsText}){separator}{text}";
                break;
            case Protocol.HTTPS:
                text = $"(HTTPS:{versionsText}){separator}{text}";
                break;
            case Protocol.SMTPE:
                text = $"(SMTPE:{versionsText}){separator}{text}";
                break;
            default:
                // Any other protocol value throws, which stops the table part way through the
                // rows.
                throw new ArgumentOutOfRangeException("type");
        }

        return KeepFixedWidth(text, width);
    }
    /// <summary>
    /// Turns any value into text with ToString and then applies the string overload's padding or
    /// truncation.
    /// </summary>
    private static string KeepFixedWidth(object text, int width)
    {
        var full = text.ToString();
        return KeepFixedWidth(full, width);
    }

    /// <summary>
    /// Normalize text to match column of given width, shorten it if longer or extend it if shorter.
    /// </summary>
    private static string KeepFixedWidth(string text, int width)
    {
        // A null string becomes a blank cell of the full width, so the row stays aligned.
        if (text == null) return new string(' ', width);
        // Keeps width minus 2 characters and adds "..", so the result is exactly width long; a
        // 20-character name in a 16-wide cell becomes its first 14 characters plus "..".
        if (text.Length > width) return text.Substring(0, width - 2) + "..";
        return text.PadRight(width);
    }
}
