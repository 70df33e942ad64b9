using System;
using System.Buffers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Rebex.Net.Tls13.Compatibility
{
    /// <summary>
    /// A <see cref="Tls13Exception"/> that is used as a notification engion that the TLS 1.3 channel instance 
    /// cannot complete the TLS 1.3 handshake. Instead, it throws this exception as a signal for the upper layer to 
    /// replace the underlaying channel that can lead to the successfull handshake. 
    /// For example, for TLS 1.0..1,2 TLS/SSL channel instalce.
    /// </summary>
    internal class Tls13DowngradeRequiredException : Tls13Exception
    {
        /// <summary>
        /// The message of this exception.
        /// </summary>
        public const string DowngradeRequiredMessage = "TLS 1.3 - downgrade required.";


        #region Constructor
        /// <summary>
        /// Initializes new instance of <see cref="Tls13DowngradeRequiredException"/> exception class with the specified 
        /// <paramref name="clientHelloRawData"/> that is only a part of the probelm.
        /// </summary>
        /// <param name="endPointRole">Specifies wherher it is a client or server.</param>
        /// <param name="negotiatedProtocolVersion">Specifies the protocol version that should be (re)negotaited instead of the current TLS 1.3 one.</param>
        /// <param name="clientHelloRawData">A plaintext data that has been already received from a remote endpoint.</param>
        /// <param name="replayReceivedData">A decrypted plaintext data that has been already received from a remote endpoint.</param>
        public Tls13DowngradeRequiredException(EndPointRole endPointRole, ProtocolVersion3 negotiatedProtocolVersion, ByteSegment<byte> clientHelloRawData, ByteSegment<byte> replayReceivedData)
            : base(DowngradeRequiredMessage)
        {
            // Unknown is rejected because the layer that catches this must know which side to
            // rebuild the channel for.
            if (endPointRole == EndPointRole.Unknown)
            {
                throw new ArgumentException(nameof(endPointRole));
            }

            // Both segments are checked for IsNull and not for being empty, so a zero-length
            // segment that is not null is accepted.
            if (clientHelloRawData.IsNull)
            {
                throw new ArgumentException(nameof(clientHelloRawData));
            }

            if (replayReceivedData.IsNull)
            {
                throw new ArgumentException(nameof(replayReceivedData));
            }

            EndPointRole = endPointRole;
            // The version is stored as given and is not checked.
            HandshakeOptions = negotiatedProtocolVersion;
            ClientHelloRawData = clientHelloRawData;
            ReplayReceivedData = replayReceivedData;
        }
        #endregion


        #region Properties
        /// <summary>
        /// A plaintext data that has been already received from a remote endpoint.
        /// </summary>
        public ByteSegment<byte> ClientHelloRawData { get; private set; }


        /// <summary>
        /// Gets the exception type.
        /// </summary>
        public override Tls13ErrorKind Type { get => Tls13ErrorKind.TlsDowngradeRequired; }


        /// <summary>
        /// Specifies wherher it is a client or server.
        /// </summary>
        public EndPointRole EndPointRole { get; private set; }


        /// <summary>
        /// Specifies the protocol version that should be (re)negotaited instead of the current TLS 1.3 one.
        /// </summary>
        public ProtocolVersion3 HandshakeOptions { get; private set; }


        /// <summary>
        /// A decrypted plaintext data that has been already received from a remote endpoint.
        /// </summary>
        public ByteSegment<byte> ReplayReceivedData { get; private set; }


        /// <summary>
        /// An active task to finalize the downgrade.
        /// </summary>
        public Task PendingTask { get; internal set; }
        #endregion
    }
}
