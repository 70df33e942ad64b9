/*
 * Turns the loaded configuration into running listeners. Tunnel definitions become bindings, an
 * optional service-memory endpoint is appended, and the bindings are grouped. One server is then
 * built around the groups with an IP filter, log sink and access logger, and started. The started
 * server is returned as the disposable shutdown handle. If starting throws, or nothing is
 * listening while pause control is enabled, the server is disposed and an exception propagates.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using Rebex.TlsProxy.Config;
using Serilog.Events;

/// <summary>
/// A TLS Proxy application which can run tunnels.
/// </summary>
internal class ProxyStarter
{
    private readonly TlsProxyConfiguration m_config;

    /// <inheritdoc />
    public ProxyStarter(TlsProxyConfiguration config)
    {
        m_config = config ?? throw new ArgumentNullException(nameof(config));
    }

    /// <summary>
    /// Starts the (possibly empty) set of listeners and tunnels.
    /// </summary>
    /// <param name="pauseControl">Provides a way to pause the exchange of incoming/outgoing connections without closing the ports/tunnels.</param>
    /// <returns>A handle suitable for shutting the application down.</returns>
    public IDisposable StartListeners(IProxySettings pauseControl)
    {
        // An empty tunnel list only logs a warning, so the service-memory endpoint alone can still
        // give a listener.
        if (m_config.Tunnels.Length == 0)
            Serilog.Log.Warning("No tunnels defined.");

        var configs = TunnelBindingBuilder.CreateTunnelBindingsFromArray(m_config.Tunnels, true, true);
        // The endpoint is appended before grouping, so it is grouped together with the tunnel
        // bindings.
        if (m_config.Globals.ServiceMemoryEndPoint != null)
            configs.Add(new ProxyEndpoint2("Service-Memory", ResultCode.MemoryPort, m_config.Globals.ServiceMemoryEndPoint));

        var listeners = TunnelBindingBuilder.GetTunnelGroups(configs, true);
        var tunnelHandler = new TlsProxyServer(pauseControl, new IpFilter(m_config.IPFilter), CreateLogSink(), new AccessLogger(), listeners);

        try
        {
            tunnelHandler.Start();
        }
        catch (Exception e)
        {
            Serilog.Log.Fatal($"Cannot start Proxy due to {e}");
            // Disposing before the bare rethrow releases whatever started, and the original stack
            // trace is kept.
            tunnelHandler.Dispose();
            throw;
        }

        // If no listener started at all, stop the Proxy.
        if (tunnelHandler.ListenerCount == 0 && pauseControl.IsEnabled)
        {
            // The zero-listener check applies only while pauseControl.IsEnabled; otherwise a
            // server with no listeners is still returned.
            Serilog.Log.Fatal("No listeners started, stopping Proxy.");

            tunnelHandler.Dispose();
            throw ExceptionExtensions.TrackException(new InvalidOperationException("No listeners started."));
        }

        return tunnelHandler;
    }

    private ILogger2 CreateLogSink()
    {
        // The sink's minimum level comes from the lowest level enabled on the global Serilog
        // logger.
        LogEventLevel minLogLevel = TlsProxyLogging.FindLowestEnabledLevel(Serilog.Log.Logger);
        var serilogSink = new RebexLogSink(minLogLevel);

        if (m_config.Logging.Global.UseRebexLog == true)
        {
            try
            {
                // RebexLogLevel, when set, overrides MinLogLevel for the file writer only; the
                // Serilog sink keeps its own level.
                LogEventLevel minSinkLogLevel = m_config.Logging.Global.RebexLogLevel ?? m_config.Logging.Global.MinLogLevel;

                return new CompositeLogWriter(new ILogger2[]
                {
                    new FileLogWriter(Path.Combine(m_config.Logging.Global.Location, "tlsproxy-rebex.log"), TlsProxyLogging.ToRebexLogLevel(minSinkLogLevel)),
                    serilogSink
                });
            }
            catch (Exception e)
            {
                // A failure while building the file writer is logged, and the plain Serilog sink
                // is returned, so startup continues.
                Serilog.Log.Error(e, "Exception occurred while initializing Rebex log.");
            }
        }

        return serilogSink;
    }
}
