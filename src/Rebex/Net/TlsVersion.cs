using System;

namespace Rebex.Net
{
	/// <summary>
	/// TLS/SSL protocol versions, as a set of flags; a mask can allow several versions at once.
	/// </summary>
	[Flags]
	public enum TlsVersion
	{
		None = 0,
		SSL30 = 1,
		TLS10 = 2,
		TLS11 = 4,
		TLS12 = 8,
		TLS13 = 16,
	}
}
