/*
 * Raised by DnFormatter when a binary distinguished name is malformed, optionally wrapping an
 * inner exception.
 */
using System;

namespace Rebex.Security.Certificates
{
	internal class DnFormatterException : Exception
	{
		public DnFormatterException(string message)
			: base(message)
		{
		}

		public DnFormatterException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
