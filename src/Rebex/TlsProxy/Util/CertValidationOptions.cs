using System;

namespace Rebex.TlsProxy.Util
{
	/// <summary>
	/// Server certificate validation options of an outbound TLS endpoint. The low 32 bits carry the
	/// same bits as the chain validation options (see CertValidationExtensions.ToLegacyValue);
	/// AcceptAll lies above them and is handled by the proxy itself.
	/// </summary>
	[Flags]
	public enum CertValidationOptions : long
	{
		None = 0,
		IgnoreInvalidTime = 0x7,
		SkipRevocationCheck = 0xF00,
		IgnoreCommonNameMismatch = 0x8000,
		AcceptAll = 0x100000000L,
	}
}
