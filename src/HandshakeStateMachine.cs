using Rebex.Net;

/// <summary>
/// Allows the application to provide its own protocol state machine 
/// </summary>
internal abstract class HandshakeStateMachine {

	/// <summary>
	/// Processes handshake message that was received
	/// </summary>
	/// <param name="handshakeState">Current state</param>
	/// <param name="handshakeMessage">Handshake message</param>
	/// <param name="endPointRole">End point role</param>
	abstract internal Either<AlertMessage, HandshakeState> HandleReceivedHandshake(HandshakeState handshakeState, HandshakeMessage2 handshakeMessage, TlsConnectionEnd endPointRole);

	/// <summary>
	/// Processes handshake message that was sent
	/// </summary>
	/// <param name="handshakeState">Current state</param>
	/// <param name="handshakeMessage">Handshake message</param>
	/// <param name="endPointRole">End point role</param>
	abstract internal Either<AlertMessage, HandshakeState> HandleSentHandshake(HandshakeState handshakeState, HandshakeMessage2 handshakeMessage, TlsConnectionEnd endPointRole);

	/// <summary>
	/// Notify that ChangeCipherSpec message was sent 
	/// </summary>
	/// <param name="handshakeState">Current handshake state</param>
	/// <param name="endPointRole">End point role</param>
	abstract internal Either<AlertMessage, HandshakeState> NotifyChangeCipherSpecSend(HandshakeState handshakeState, TlsConnectionEnd endPointRole);

	/// <summary>
	/// Notify that ChangeCipherSpec message was received
	/// </summary>
	/// <param name="handshakeState">Current handshake state</param>
	/// <param name="endPointRole">End point role</param>
	abstract internal Either<AlertMessage, HandshakeState> NotifyChangeCipherSpecReceived(HandshakeState handshakeState, TlsConnectionEnd endPointRole);

	/// <summary>
	/// Returns the final handshake state of the end point.
	/// </summary>
	/// <param name="handshakeState">Current state</param>
	/// <param name="endPointRole">Current role</param>
	abstract internal Either<AlertMessage, HandshakeState> ResolveStateWithoutMessage(HandshakeState handshakeState, TlsConnectionEnd endPointRole);

	/// <summary>
	/// A process-wide instance shared by all connections; replacing it changes the transition rules
	/// for every later call, and the setter does not reject null.
	/// </summary>
	public static HandshakeStateMachine Instance {
		get { return s_defaultProtocolStateMachine; }
		set { s_defaultProtocolStateMachine = value; }
	}

	/// <summary>
	/// Returns new handshake state under the new circumstances
	/// </summary>
	/// <param name="handshakeState">Current handshake state</param>
	/// <param name="endPointRole">End point role</param>
	public static void AdvanceOnChangeCipherSpec(ref HandshakeState handshakeState, TlsConnectionEnd endPointRole) {
		// The result is read through Right without checking IsLeft, so this path relies on
		// ResolveStateWithoutMessage returning a state; the default implementation always does,
		// moving to ClientClosed or ServerClosed.
		Either<AlertMessage, HandshakeState> resp = Instance.ResolveStateWithoutMessage(handshakeState, endPointRole);
		handshakeState = resp.Right;
	}

	/// <summary>
	/// Returns new handshake state after a handshake or ChangeCipherSpec message was received
	/// </summary>
	/// <param name="handshakeState">Current handshake state</param>
	/// <param name="context">Message that was received</param>
	/// <param name="endPointRole">End point role</param>
	internal static void ProcessReceivedChangeCipherSpec(ref HandshakeState handshakeState, HandshakeContext context, TlsConnectionEnd endPointRole) {
		// The context is cast to HandshakeMessage2 only when Kind says it is a handshake;
		// otherwise it is handled as ChangeCipherSpec.
		bool isHandshake = context.Kind == ContextKind.Handshake;
		Either<AlertMessage, HandshakeState> resp;
		if (isHandshake)
			resp = Instance.HandleReceivedHandshake(handshakeState, (HandshakeMessage2)context, endPointRole);
		else
			resp = Instance.NotifyChangeCipherSpecReceived(handshakeState, endPointRole);
		// A Left result means the message was out of order; the thrown exception carries
		// UnexpectedMessage and the message name, so the state is never updated on failure.
		if (resp.IsLeft)
			ThrowUnexpectedMessage(context, isHandshake);
		// Reached only on success; the caller's state is replaced through the ref parameter.
		handshakeState = resp.Right;
	}

	/// <summary>
	/// Returns new handshake state after a handshake or ChangeCipherSpec message was sent
	/// </summary>
	/// <param name="handshakeState">Current handshake state</param>
	/// <param name="context">Message that was sent</param>
	/// <param name="endPointRole">End point role</param>
	internal static void ProcessSentChangeCipherSpec(ref HandshakeState handshakeState, HandshakeContext context, TlsConnectionEnd endPointRole) {
		bool isHandshake = context.Kind == ContextKind.Handshake;
		Either<AlertMessage, HandshakeState> resp;
		if (isHandshake)
			resp = Instance.HandleSentHandshake(handshakeState, (HandshakeMessage2)context, endPointRole);
		else
			resp = Instance.NotifyChangeCipherSpecSend(handshakeState, endPointRole);
		// Same rule as for received messages: an out-of-order send throws, and the state is
		// updated only on success.
		if (resp.IsLeft)
			ThrowUnexpectedMessage(context, isHandshake);
		handshakeState = resp.Right;
	}

	static void ThrowUnexpectedMessage(HandshakeContext context, bool isHandshake) {
		ThrowUnexpected(GetMessageName(context, isHandshake));
	}

	/// <summary>
	/// Non-handshake contexts are always reported as ChangeCipherSpec; handshake messages are
	/// reported by their HandshakeType name.
	/// </summary>
	static string GetMessageName(HandshakeContext context, bool isHandshake) {
		if (!isHandshake)
			return "ChangeCipherSpec";
		HandshakeType messageType = ((HandshakeMessage2)context).MessageType;
		return messageType.ToString();
	}

	static void ThrowUnexpected(string messageName) {
		throw new TlsException(AlertDescription3.UnexpectedMessage, StringFormatter.Format("Received unexpected {0}.", messageName));
	}

	protected HandshakeStateMachine() { }

	/// <summary>
	/// The built-in rules are in place until Instance is replaced.
	/// </summary>
	static HandshakeStateMachine s_defaultProtocolStateMachine = new DefaultStateMachine();

	class DefaultStateMachine : HandshakeStateMachine {

		/// <summary>
		/// Processes handshake message that was received
		/// </summary>
		/// <param name="handshakeState">Current state</param>
		/// <param name="handshakeMessage">Handshake message</param>
		/// <param name="endPointRole">End point role</param>
		internal override Either<AlertMessage, HandshakeState> HandleReceivedHandshake(HandshakeState handshakeState, HandshakeMessage2 handshakeMessage, TlsConnectionEnd endPointRole) {
			HandshakeState cs = handshakeState;

			// Once a side is closed, any further handshake message is rejected regardless of its
			// type or the role.
			switch (cs) {
				case HandshakeState.ClientClosed:
				case HandshakeState.ServerClosed:
					return SetErrorStateAndReturn();

				default:
					if (EndPointIsClient(endPointRole))
						return GetClientStateOnReceived(handshakeState, handshakeMessage);
					else
						return GetServerStateOnReceived(handshakeState, handshakeMessage);
			}
		}

		/// <summary>
		/// Processes handshake message that was sent
		/// </summary>
		/// <param name="handshakeState">Current state</param>
		/// <param name="handshakeMessage">Handshake message</param>
		/// <param name="endPointRole">End point role</param>
		internal override Either<AlertMessage, HandshakeState> HandleSentHandshake(HandshakeState handshakeState, HandshakeMessage2 handshakeMessage, TlsConnectionEnd endPointRole) {
			HandshakeState cs = handshakeState;

			switch (cs) {
				case HandshakeState.ClientClosed:
				case HandshakeState.ServerClosed:
					return SetErrorStateAndReturn();

				default:
					if (EndPointIsClient(endPointRole))
						return GetClientStateOnSent(handshakeState, handshakeMessage);
					else
						return GetServerStateOnSent(handshakeState, handshakeMessage);
			}
		}

		/// <summary>
		/// Notify that ChangeCipherSpec message was sent 
		/// </summary>
		/// <param name="handshakeState">Current handshake state</param>
		/// <param name="endPointRole">End point role</param>
		internal override Either<AlertMessage, HandshakeState> NotifyChangeCipherSpecSend(HandshakeState handshakeState, TlsConnectionEnd endPointRole) {
			HandshakeState cs = handshakeState;

			switch (cs) {
				case HandshakeState.ClientClosed:
				case HandshakeState.ServerClosed:
					return SetErrorStateAndReturn();

				default:
					if (EndPointIsClient(endPointRole))
						return GetClientStateOnChangeCipherSpecSent(handshakeState);
					else
						return GetServerStateOnChangeCipherSpecSent(handshakeState);
			}
		}

		/// <summary>
		/// Notify that ChangeCipherSpec message was received 
		/// </summary>
		/// <param name="handshakeState">Current handshake state</param>
		/// <param name="endPointRole">End point role</param>
		internal override Either<AlertMessage, HandshakeState> NotifyChangeCipherSpecReceived(HandshakeState handshakeState, TlsConnectionEnd endPointRole) {
			HandshakeState cs = handshakeState;

			switch (cs) {
				case HandshakeState.ClientClosed:
				case HandshakeState.ServerClosed:
					return SetErrorStateAndReturn();

				default:
					if (EndPointIsClient(endPointRole))
						return GetClientStateOnChangeCipherSpecReceived(handshakeState);
					else
						return GetServerStateOnChangeCipherSpecReceived(handshakeState);
			}
		}

		/// <summary>
		/// Returns the final handshake state of the end point
		/// </summary>
		/// <param name="handshakeState">Current handshake state</param>
		/// <param name="endPointRole">End point role</param>
		internal override Either<AlertMessage, HandshakeState> ResolveStateWithoutMessage(HandshakeState handshakeState, TlsConnectionEnd endPointRole) {
			// Moves directly to the closed state for the role, whatever the current state is; this
			// never produces an alert.
			return SetStateAndReturn(EndPointIsClient(endPointRole) ? HandshakeState.ClientClosed : HandshakeState.ServerClosed);
		}

		/// <summary>
		/// Server state machine for received messages
		/// </summary>
		/// <param name="currentState">Current state</param>
		/// <param name="handshake">Handshake message</param>
		Either<AlertMessage, HandshakeState> GetServerStateOnReceived(HandshakeState currentState, HandshakeMessage2 handshake) {
			switch (handshake.MessageType) {
				case HandshakeType.ClientHello:
					switch (currentState) {
						case HandshakeState.ServerStart:
						// Besides a fresh start, a ClientHello is accepted after the server asked
						// for renegotiation, or while connected, which lets the client start
						// renegotiation itself.
						case HandshakeState.HelloRequestSent:
						case HandshakeState.ServerConnected:
							return SetStateAndReturn(HandshakeState.ClientHelloReceived);

						default:
							return SetErrorStateAndReturn();
					}

				case HandshakeType.Certificate:
					// The client's Certificate is accepted only right after ServerHelloDone; it is
					// not required, because ClientKeyExchange is also accepted from
					// ServerHelloDoneSent.
					if (currentState == HandshakeState.ServerHelloDoneSent)
						return SetStateAndReturn(HandshakeState.ClientCertificateReceived);
					return SetErrorStateAndReturn();

				case HandshakeType.ClientKeyExchange:
					switch (currentState) {
						case HandshakeState.ClientCertificateReceived:
						case HandshakeState.ServerHelloDoneSent:
							return SetStateAndReturn(HandshakeState.ClientKeyExchangeReceived);

						default:
							return SetErrorStateAndReturn();
					}

				case HandshakeType.CertificateVerify:
					if (currentState == HandshakeState.ClientKeyExchangeReceived)
						return SetStateAndReturn(HandshakeState.ClientCertificateVerifyReceived);
					return SetErrorStateAndReturn();

				case HandshakeType.Finished:
					if (currentState == HandshakeState.ServerChangeCipherSpecReceived)
						return SetStateAndReturn(HandshakeState.ClientFinishedReceived);
					// The client's Finished in the abbreviated flow is the last message, so the
					// server is connected as soon as it arrives.
					if (currentState == HandshakeState.ServerAbbreviatedChangeCipherSpecReceived)
						return SetStateAndReturn(HandshakeState.ServerConnected);
					return SetErrorStateAndReturn();

				default:
					return SetErrorStateAndReturn();
			}
		}

		/// <summary>
		/// Server state machine for sent messages
		/// </summary>
		/// <param name="currentState">Current state</param>
		/// <param name="handshake">Handshake message</param>
		Either<AlertMessage, HandshakeState> GetServerStateOnSent(HandshakeState currentState, HandshakeMessage2 handshake) {
			switch (handshake.MessageType) {
				case HandshakeType.HelloRequest:
					if (currentState == HandshakeState.ServerConnected)
						return SetStateAndReturn(HandshakeState.HelloRequestSent);
					return SetErrorStateAndReturn();

				case HandshakeType.ServerHello:
					if (currentState == HandshakeState.ClientHelloReceived)
						return SetStateAndReturn(HandshakeState.ServerHelloSent);
					return SetErrorStateAndReturn();

				case HandshakeType.Certificate:
					if (currentState == HandshakeState.ServerHelloSent)
						return SetStateAndReturn(HandshakeState.ServerCertificateSent);
					return SetErrorStateAndReturn();

				case HandshakeType.ServerKeyExchange:
					// The server Certificate is optional here, so ServerKeyExchange may directly
					// follow ServerHello.
					if (currentState == HandshakeState.ServerHelloSent || currentState == HandshakeState.ServerCertificateSent)
						return SetStateAndReturn(HandshakeState.ServerKeyExchangeSent);
					return SetErrorStateAndReturn();

				case HandshakeType.CertificateRequest:
					switch (currentState) {
						case HandshakeState.ServerHelloSent:
						case HandshakeState.ServerCertificateSent:
						case HandshakeState.ServerKeyExchangeSent:
							return SetStateAndReturn(HandshakeState.CertificateRequestSent);

						default:
							return SetErrorStateAndReturn();
					}

				case HandshakeType.ServerHelloDone:
					// Every optional server message may be skipped, so ServerHelloDone is accepted
					// after any of them or directly after ServerHello.
					switch (currentState) {
						case HandshakeState.ServerHelloSent:
						case HandshakeState.ServerCertificateSent:
						case HandshakeState.ServerKeyExchangeSent:
						case HandshakeState.CertificateRequestSent:
							return SetStateAndReturn(HandshakeState.ServerHelloDoneSent);

						default:
							return SetErrorStateAndReturn();
					}

				case HandshakeType.Finished:
					if (currentState == HandshakeState.ServerChangeCipherSpecSend)
						return SetStateAndReturn(HandshakeState.ServerConnected);
					if (currentState == HandshakeState.ServerAbbreviatedChangeCipherSpecSend)
						return SetStateAndReturn(HandshakeState.AbbreviatedServerFinishedSent);
					return SetErrorStateAndReturn();

				default:
					return SetErrorStateAndReturn();
			}
		}

		/// <summary>
		/// Client state machine for received messages
		/// </summary>
		/// <param name="currentState">Current state</param>
		/// <param name="handshake">Handshake message</param>
		Either<AlertMessage, HandshakeState> GetClientStateOnReceived(HandshakeState currentState, HandshakeMessage2 handshake) {
			switch (handshake.MessageType) {
				case HandshakeType.HelloRequest:
					if (currentState == HandshakeState.ClientConnected)
						return SetStateAndReturn(HandshakeState.ClientStart);
					// A HelloRequest outside ClientConnected is accepted and leaves the state
					// unchanged, so a client mid-handshake does not fail on it; only a connected
					// client restarts at ClientStart.
					return SetStateAndReturn(currentState);

				case HandshakeType.ServerHello: {
					if (currentState == HandshakeState.ClientHelloSent) {
						ServerHelloMessage serverHello = (ServerHelloMessage)handshake;
						// IsSessionResumed is nullable; only an explicit true selects the
						// abbreviated path, and both null and false continue the full handshake.
						if (serverHello.IsSessionResumed.HasValue && serverHello.IsSessionResumed.Value)
							return SetStateAndReturn(HandshakeState.AbbreviatedServerHelloReceived);

						return SetStateAndReturn(HandshakeState.ServerHelloReceived);
					}
					return SetErrorStateAndReturn();
				}

				case HandshakeType.Certificate:
					if (currentState == HandshakeState.ServerHelloReceived)
						return SetStateAndReturn(HandshakeState.ServerCertificateReceived);
					return SetErrorStateAndReturn();

				case HandshakeType.CertificateStatus:
					// CertificateStatus is accepted only right after the server Certificate.
					if (currentState == HandshakeState.ServerCertificateReceived)
						return SetStateAndReturn(HandshakeState.CertificateStatusReceived);
					return SetErrorStateAndReturn();

				case HandshakeType.ServerKeyExchange:
					switch (currentState) {
						case HandshakeState.ServerHelloReceived:
						case HandshakeState.ServerCertificateReceived:
						case HandshakeState.CertificateStatusReceived:
							return SetStateAndReturn(HandshakeState.ServerKeyExchangeReceived);

						default:
							return SetErrorStateAndReturn();
					}

				case HandshakeType.CertificateRequest:
					switch (currentState) {
						case HandshakeState.ServerKeyExchangeReceived:
						case HandshakeState.ServerHelloReceived:
						case HandshakeState.ServerCertificateReceived:
						case HandshakeState.CertificateStatusReceived:
							return SetStateAndReturn(HandshakeState.CertificateRequestReceived);

						default:
							return SetErrorStateAndReturn();
					}

				case HandshakeType.ServerHelloDone:
					// Mirrors the server's send rules: Certificate, CertificateStatus,
					// ServerKeyExchange and CertificateRequest are each optional before
					// ServerHelloDone.
					switch (currentState) {
						case HandshakeState.ServerKeyExchangeReceived:
						case HandshakeState.ServerCertificateReceived:
						case HandshakeState.CertificateRequestReceived:
						case HandshakeState.CertificateStatusReceived:
						case HandshakeState.ServerHelloReceived:
							return SetStateAndReturn(HandshakeState.ServerHelloDoneReceived);

						default:
							return SetErrorStateAndReturn();
					}

				case HandshakeType.Finished:
					if (currentState == HandshakeState.ClientChangeCipherSpecReceived)
						return SetStateAndReturn(HandshakeState.ClientConnected);
					if (currentState == HandshakeState.ClientAbbreviatedChangeCipherSpecReceived)
						return SetStateAndReturn(HandshakeState.AbbreviatedServerFinishedReceived);
					return SetErrorStateAndReturn();

				default:
					return SetErrorStateAndReturn();
			}
		}

		/// <summary>
		/// Client state machine for sent messages
		/// </summary>
		/// <param name="currentState">Current state</param>
		/// <param name="handshake">Handshake message</param>
		Either<AlertMessage, HandshakeState> GetClientStateOnSent(HandshakeState currentState, HandshakeMessage2 handshake) {
			switch (handshake.MessageType) {
				case HandshakeType.ClientHello:
					// ClientConnected is allowed here so that a connected client can renegotiate.
					if (currentState == HandshakeState.ClientStart || currentState == HandshakeState.ClientConnected)
						return SetStateAndReturn(HandshakeState.ClientHelloSent);
					return SetErrorStateAndReturn();

				case HandshakeType.Certificate:
					if (currentState == HandshakeState.ServerHelloDoneReceived)
						return SetStateAndReturn(HandshakeState.ClientCertificateSent);
					return SetErrorStateAndReturn();

				case HandshakeType.ClientKeyExchange:
					switch (currentState) {
						case HandshakeState.ServerHelloDoneReceived:
						case HandshakeState.ClientCertificateSent:
							return SetStateAndReturn(HandshakeState.ClientKeyExchangeSent);

						default:
							return SetErrorStateAndReturn();
					}

				case HandshakeType.CertificateVerify:
					if (currentState == HandshakeState.ClientKeyExchangeSent)
						return SetStateAndReturn(HandshakeState.ClientCertificateVerifySent);
					return SetErrorStateAndReturn();

				case HandshakeType.Finished:
					if (currentState == HandshakeState.ClientChangeCipherSpecSend)
						return SetStateAndReturn(HandshakeState.ClientFinishedSent);
					// In the abbreviated flow the client's Finished closes the handshake, so it
					// goes straight to ClientConnected.
					if (currentState == HandshakeState.ClientAbbreviatedChangeCipherSpecSend)
						return SetStateAndReturn(HandshakeState.ClientConnected);
					return SetErrorStateAndReturn();

				default:
					return SetErrorStateAndReturn();
			}
		}

		/// <summary>
		/// returns the server state after the server sent the ChangeCipherSpec message
		/// </summary>
		/// <param name="currentState">Current handshake state</param>
		Either<AlertMessage, HandshakeState> GetServerStateOnChangeCipherSpecSent(HandshakeState currentState) {
			switch (currentState) {
				case HandshakeState.ClientFinishedReceived:
					return SetStateAndReturn(HandshakeState.ServerChangeCipherSpecSend);

				// On resumption the server sends ChangeCipherSpec directly after ServerHello, with
				// no certificate, key exchange or ServerHelloDone in between.
				case HandshakeState.ServerHelloSent:
					return SetStateAndReturn(HandshakeState.ServerAbbreviatedChangeCipherSpecSend);

				default:
					return SetErrorStateAndReturn();
			}
		}

		/// <summary>
		/// returns the server state after the server received the ChangeCipherSpec message
		/// </summary>
		/// <param name="currentState">Current handshake state</param>
		Either<AlertMessage, HandshakeState> GetServerStateOnChangeCipherSpecReceived(HandshakeState currentState) {
			switch (currentState) {
				// In the abbreviated flow the client's ChangeCipherSpec is expected only after the
				// server's Finished was sent.
				case HandshakeState.AbbreviatedServerFinishedSent:
					return SetStateAndReturn(HandshakeState.ServerAbbreviatedChangeCipherSpecReceived);

				// CertificateVerify is optional, so ChangeCipherSpec is accepted after
				// ClientKeyExchange with or without it.
				case HandshakeState.ClientKeyExchangeReceived:
				case HandshakeState.ClientCertificateVerifyReceived:
					return SetStateAndReturn(HandshakeState.ServerChangeCipherSpecReceived);

				default:
					return SetErrorStateAndReturn();
			}
		}

		/// <summary>
		/// returns the client state after the client sent the ChangeCipherSpec message
		/// </summary>
		/// <param name="currentState">Current handshake state</param>
		Either<AlertMessage, HandshakeState> GetClientStateOnChangeCipherSpecSent(HandshakeState currentState) {
			switch (currentState) {
				// Mirrors the server side: CertificateVerify may or may not have been sent before
				// ChangeCipherSpec.
				case HandshakeState.ClientKeyExchangeSent:
				case HandshakeState.ClientCertificateVerifySent:
					return SetStateAndReturn(HandshakeState.ClientChangeCipherSpecSend);

				case HandshakeState.AbbreviatedServerFinishedReceived:
					return SetStateAndReturn(HandshakeState.ClientAbbreviatedChangeCipherSpecSend);

				default:
					return SetErrorStateAndReturn();
			}
		}

		/// <summary>
		/// returns the client state after the client received the ChangeCipherSpec message
		/// </summary>
		/// <param name="currentState">Current handshake state</param>
		Either<AlertMessage, HandshakeState> GetClientStateOnChangeCipherSpecReceived(HandshakeState currentState) {
			switch (currentState) {
				case HandshakeState.ClientFinishedSent:
					// Full handshake: the client has already sent its Finished, so the server's
					// ChangeCipherSpec comes next and its Finished then moves the client to
					// ClientConnected.
					return SetStateAndReturn(HandshakeState.ClientChangeCipherSpecReceived);

				// Resumed session: the server sends ChangeCipherSpec right after ServerHello,
				// before anything from the client, so this is reached straight from
				// AbbreviatedServerHelloReceived.
				case HandshakeState.AbbreviatedServerHelloReceived:
					return SetStateAndReturn(HandshakeState.ClientAbbreviatedChangeCipherSpecReceived);

				default:
					return SetErrorStateAndReturn();
			}
		}

		/// <summary>
		/// Returns whether the end point is client
		/// </summary>
		/// <param name="endPointRole"></param>
		bool EndPointIsClient(TlsConnectionEnd endPointRole) {
			// Any role other than Client is handled by the server rules.
			return endPointRole == TlsConnectionEnd.Client;
		}

		/// <summary>
		/// Only wraps the state as the Right result; nothing is stored in this object, so the
		/// machine keeps no state between calls.
		/// </summary>
		Either<AlertMessage, HandshakeState> SetStateAndReturn(HandshakeState handshakeState) {
			return (Either<AlertMessage, HandshakeState>)handshakeState;
		}

		/// <summary>
		/// Every rejected transition produces the same fatal UnexpectedMessage alert, whatever the
		/// message or state.
		/// </summary>
		Either<AlertMessage, HandshakeState> SetErrorStateAndReturn() {
			return (Either<AlertMessage, HandshakeState>)new AlertMessage(AlertLevel.Fatal, AlertDescription3.UnexpectedMessage);
		}
	}
}
