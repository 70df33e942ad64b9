namespace Rebex.TlsProxy.Util
{
	/// <summary>
	/// Format of the client certificate put in the X-SSL-Cert header; None leaves the header out.
	/// </summary>
	public enum HttpHeaderFormat
	{
		None = 0,
		UrlEncoded = 1,
		Base16 = 2,
		Base64 = 3,
	}
}
