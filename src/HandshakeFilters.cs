using System;

/// <summary>
/// Steps of the TLS 1.3 handshake pipeline that stop what does not belong to the endpoint's role:
/// a received message only the peer's role may send, or a state of the other role.
/// </summary>
internal static class HandshakeFilters
{
	public const string UnexpectedMessageFormat = "Unexpected handshake message {0} for {1}.";
	public const string UnexpectedStateFormat = "Handshake state {0} does not belong to {1}.";

	/// <summary>
	/// Received messages the peer's role does not send fail with unexpected_message; errors pass
	/// unchanged.
	/// </summary>
	public static Func<Tls13Result<HandshakeMessage3>, Unit, IContext, OutputBatch<Unit, Tls13Result<HandshakeMessage3>>> CreateMessageFilter(HandshakeFilterSettings settings)
	{
		if (settings == null) throw new ArgumentNullException(nameof(settings));

		return (message, state, context) =>
		{
			if (message.HasValue && !settings.AcceptsIncoming(message.Value.Header.MessageType))
			{
				string text = StringFormatter.Format(UnexpectedMessageFormat, TlsHelpers.GetHandshakeTypeName(message.Value.Header.MessageType), settings.Role);
				return DeferredExtensions.CreatePair(state, (Tls13Result<HandshakeMessage3>)Tls13Error.UnexpectedMessage(text));
			}

			return DeferredExtensions.CreatePair(state, message);
		};
	}

	/// <summary>
	/// A next state of the other role is an internal error; errors pass unchanged.
	/// </summary>
	public static Func<Tls13Result<NextState>, Unit, IContext, OutputBatch<Unit, Tls13Result<NextState>>> CreateStateFilter(HandshakeFilterSettings settings)
	{
		if (settings == null) throw new ArgumentNullException(nameof(settings));

		return (next, state, context) =>
		{
			if (next.HasValue && next.Value.Next != null && next.Value.Next.EndPointRole != settings.Role)
			{
				string text = StringFormatter.Format(UnexpectedStateFormat, next.Value.Kind, settings.Role);
				return DeferredExtensions.CreatePair(state, (Tls13Result<NextState>)Tls13Error.InternalError(new InvalidOperationException(text)));
			}

			return DeferredExtensions.CreatePair(state, next);
		};
	}
}
