/*
 * Holds fixed message texts for exceptions about socket state, proxy negotiation over SOCKS4,
 * SOCKS5 and HTTP, name resolution and timeouts. Every member is a const string, so its value is
 * copied into calling code at compile time. Two entries are composite format strings that need
 * format arguments; the others contain no placeholders.
 */
#pragma warning disable SA1600 // Elements should be documented, as the documentation is waste of space for internal classes.

internal class SocketMessages
{
	public const string ControlNotConnectedMessage = "Control socket is not connected.";
	public const string SocketNotConnectedMessage = "Socket is not connected.";
	public const string AlreadyConnectedMessage = "The socket is already connected or listening.";
	public const string NotListeningMessage = "The socket is not listening.";
	public const string NoLongerAcceptingMessage = "The socket is no longer accepting connections.";
	public const string UnsupportedProtocolMessage = "Unsupported protocol.";
	public const string UnsupportedEndpointMessage = "Unsupported endpoint.";
	public const string OperationNotAllowedMessage = "Operation is not allowed in the current state.";
	public const string HostResolveFailedMessage = "Unable to resolve hostname.";
	public const string HostResolveTimeoutMessage = "Timed out while resolving hostname.";
	/// <summary>
	/// Worded for the case where a second socket must match the first in socket type and settings.
	/// </summary>
	public const string ControlSocketTypeMismatchMessage = "A socket of a same socket type and settings must be used as a control socket.";
	public const string StreamSocketsOnlyMessage = "Only stream sockets are supported.";
	public const string NonBlockingNotSupportedMessage = "Non-blocking sockets are not supported.";
	public const string TcpSocketsOnlyMessage = "Only TCP sockets are supported.";
	public const string SocketClosedMessage = "Socket has been closed.";
	public const string SocketAlreadyClosedMessage = "The socket has been already closed.";
	public const string Socks4IPv4OnlyMessage = "Socks4 only supports IPv4 protocol.";
	public const string Socks5IPProtocolsMessage = "Socks5 only supports IPv4 and IPv6 protocols.";
	/// <summary>
	/// Has one placeholder, {0}, for the failure code, so a format call must supply at least one
	/// argument or it throws a FormatException.
	/// </summary>
	public const string Socks4RequestFailedMessage = "Socks4 request failed with code {0}.";
	/// <summary>
	/// These Socks4-named texts and the unreachable, refused, TTL, command and address-type texts
	/// that follow carry no reply code of their own. Which proxy reply each one is paired with
	/// depends on where it is used.
	/// </summary>
	public const string Socks4GeneralFailureMessage = "General server failure.";
	public const string Socks4RulesetDeniedMessage = "Connection not allowed by ruleset.";
	public const string NetworkUnreachableMessage = "Network unreachable.";
	public const string HostUnreachableMessage = "Host unreachable.";
	public const string ConnectionRefusedMessage = "Connection refused.";
	public const string TtlExpiredMessage = "TTL expired.";
	public const string CommandNotSupportedMessage = "Command not supported.";
	public const string AddressTypeNotSupportedMessage = "Address type not supported.";
	public const string UnknownErrorMessage = "Unknown error.";
	public const string UnknownAddressTypeMessage = "Unknown address type.";
	public const string InvalidSocks5ResponseMessage = "Invalid Socks5 response.";
	public const string AuthenticationFailedMessage = "Authentication failed.";
	public const string NoAcceptableAuthMessage = "No acceptable authentication method found.";
	public const string Socks5NotSupportedMessage = "Socks5 not supported by the Socks server.";
	public const string HttpProxyMethodNotSupportedMessage = "This method is not supported by a HTTP proxy.";
	public const string InvalidHttpResponseMessage = "Invalid HTTP response.";
	/// <summary>
	/// Placeholder order differs from reading order: argument {1} is shown first as the error code
	/// and argument {0} appears in the parentheses. Two arguments are therefore required, even
	/// though the text displays them in reverse order.
	/// </summary>
	public const string HttpProxyErrorMessage = "Error {1} returned by a HTTP proxy ({0}).";
	public const string IncompleteBlockSentMessage = "An incomplete block of data was sent.";
	public const string ConnectTimedOutMessage = "Connection attempt timed out.";
	public const string OperationTimedOutMessage = "An operation timed out.";
}
