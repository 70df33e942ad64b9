using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Util;

/// <summary>
/// Global settings taken from the configuration.
/// </summary>
internal class GlobalSettings
{
	/// <summary>
	/// The configured value is in minutes, so 5 becomes 300 seconds; when the value is unset the
	/// result is 0.
	/// </summary>
	public virtual long CertificateReloadInterval => 60 * RuntimeConfigOrDefault.CertificatesReloadMinutes.GetValueOrDefault(0);

	/// <summary>
	/// The session cache stays enabled unless the configuration sets this switch; TunnelFactory
	/// marks the inbound side with ResponseFlags.Extended when it is set.
	/// </summary>
	public bool ExtendedResponses => RuntimeConfigOrDefault.DisableTlsSessionCache ?? false;

	public int GarbageCollectionInterval => RuntimeConfigOrDefault.GarbageCollectionTimeout ?? 0;

	public CertValidationOptions? DefaultValidationOptions => RuntimeConfigOrDefault.ValidationOptions;
	/// <summary>
	/// Starts from an empty section, so the getters return their defaults before any configuration
	/// is applied.
	/// </summary>
	private GlobalSection RuntimeConfigOrDefault = new GlobalSection();

	public void ghz(TlsProxyConfiguration config)
	{
		// A configuration without a global section resets every global option to its default.
		RuntimeConfigOrDefault = config.Globals ?? new GlobalSection();
	}
}
