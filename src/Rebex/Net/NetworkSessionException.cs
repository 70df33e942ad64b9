using System;

namespace Rebex.Net
{
    /// <summary>
    /// Base of the exceptions of a network session; Category tells what kind of failure it was.
    /// </summary>
    public class NetworkSessionException : Exception
    {
        public NetworkSessionException(string message) : base(message)
        {
        }

        public NetworkSessionException(string message, Exception inner) : base(message, inner)
        {
        }

        internal ErrorCategory Category { get; set; }
    }
}
