namespace Rebex.TlsProxy.Service
{
	/// <summary>
	/// State of a Windows service, as the service commands report it.
	/// </summary>
	public enum ServiceStatus
	{
		/// <summary>
		/// No service of that name is installed.
		/// </summary>
		NotFound,
		Stopped,
		Starting,
		Started,
		Stopping,
	}
}
