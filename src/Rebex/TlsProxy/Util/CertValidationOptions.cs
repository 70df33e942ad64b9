using System;

namespace Rebex.TlsProxy.Util
{
	/// <summary>
	/// Server certificate validation options of an outbound TLS endpoint. The low 32 bits carry the
	/// same bits as the chain validation options (ExtensionFlags IgnoreTimeNotValid, IgnoreCnNotMatch and
	/// SkipRevocationCheck; see CertValidationExtensions.ToLegacyValue);
	/// AcceptAll lies above them and is handled by the proxy itself.
	/// </summary>
	[Flags]
	public enum CertValidationOptions : long
	{
		None = 0,
		IgnoreInvalidTime = 0x1,
		IgnoreCommonNameMismatch = 0x2,
		SkipRevocationCheck = 0x100,
		AcceptAll = 0x100000000L,
	}
}
