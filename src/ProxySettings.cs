/// <summary>
/// Provides the default proxy settings.
/// </summary>
internal class ProxySettings : IProxySettings
{
	/// <summary>
	/// One GlobalSettings instance belongs to each ProxySettings and is handed to every
	/// TunnelFactory built from it.
	/// </summary>
	public GlobalSettings Globals => globals;

	/// <summary>
	/// Creates the connection handler.
	/// </summary>
	public IConnectionFactory BuildHandler(ITunnelProvider tunnelProvider) => new TunnelFactory(this, tunnelProvider);

	private readonly GlobalSettings globals = new GlobalSettings();
}
