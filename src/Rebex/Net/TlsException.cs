using System;
using System.Threading.Tasks;

namespace Rebex.Net
{
	/// <summary>
	/// The exception thrown when a TLS/SSL operation fails. It carries the alert that was sent or
	/// received, if any, and the category of the failure.
	/// </summary>
	public class TlsException : Exception
	{
		private const string TimeoutMessage = "The operation was not completed within the specified time limit.";

		public TlsException(string message)
			: base(message)
		{
		}

		public TlsException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		internal TlsException(AlertDescription3 description)
			: this(AlertLevel.Fatal, description, null, null)
		{
		}

		internal TlsException(AlertDescription3 description, string message)
			: this(AlertLevel.Fatal, description, message, null)
		{
		}

		internal TlsException(AlertDescription3 description, Exception innerException)
			: this(AlertLevel.Fatal, description, null, innerException)
		{
		}

		/// <summary>
		/// A local alert: the category is LocalAlert. A null message is replaced by the alert's name.
		/// </summary>
		internal TlsException(AlertLevel level, AlertDescription3 description, string message, Exception innerException)
			: base(message ?? AlertMessage.GetDescriptionName(description), innerException)
		{
			Alert = new AlertMessage((byte)level, (byte)description);
			Category = ErrorCategory.LocalAlert;
		}

		/// <summary>
		/// The alert sent or received, or null when the failure carried no alert.
		/// </summary>
		internal AlertMessage Alert { get; set; }

		/// <summary>
		/// True when the alert came from the peer.
		/// </summary>
		public bool IsRemote { get; internal set; }

		internal ErrorCategory Category { get; set; }

		/// <summary>
		/// A cancelled task inside a TLS operation means the operation's time limit ran out; the
		/// cancellation is reported as a TlsException of the Timeout category.
		/// </summary>
		internal static TlsException Wrap(TaskCanceledException exception)
		{
			return new TlsException(TimeoutMessage, exception) { Category = ErrorCategory.Timeout };
		}
	}
}
