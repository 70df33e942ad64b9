using System;

namespace Rebex.TlsProxy.Util
{
	/// <summary>
	/// Kinds of access to a file or folder that the service account is checked for.
	/// </summary>
	[Flags]
	public enum FileAccessRights
	{
		Read = 1,
		Write = 2,
		Delete = 4,
	}
}
