using System;

namespace Rebex.IO
{
    /// <summary>
    /// Occurs when a packet is shorter than its reader expects or otherwise malformed.
    /// </summary>
    internal class PacketStreamException : Exception
    {
        public PacketStreamException(string message)
            : base(message)
        {
        }

        public PacketStreamException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
