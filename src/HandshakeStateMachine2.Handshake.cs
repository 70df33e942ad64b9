internal static class HandshakeStateMachine2
{
    /// <summary>
    /// Applies incoming handshake message to initial state, produces target state and Handshake messages need to be sent.
    /// </summary>
    /// <param name="initialState">The initial state.</param>
    /// <param name="context">The handshake context.</param>
    /// <param name="handshakeStateMachineDescriptor">The handshake state machine descriptor.</param>
    /// <exception cref="System.ArgumentNullException">if initial state or handshake state machine descriptor is null.</exception>
    /// <exception cref="System.ArgumentException">if initial state has an error.</exception>
    public static System.Func<HandshakeMessage3, Certificate2, OutputBatch<Certificate2, Tls13Result<NextState>>> CreateStateMachine(
        Certificate2 initialState,
        HandshakeContext3 context,
        Reserved handshakeStateMachineDescriptor)
    {
        if (initialState is null)
            throw new System.ArgumentNullException(nameof(initialState));
        if (handshakeStateMachineDescriptor is null)
            throw new System.ArgumentNullException(nameof(handshakeStateMachineDescriptor));

        // Entering the initial state once up front lets a bad starting state fail at construction
        // instead of on the first message.
        var initialStateResult = EntryStatePseudoMessage.Instance.Dispatch(initialState);

        if (initialStateResult.HasError)
        {
            throw new System.ArgumentException(initialStateResult.Error.Message, nameof(initialState));
        }

        return (message, state) =>
        {
            // A null state means the first call, so the machine starts from the initial state.
            state ??= initialState;

            Optional<HandshakeMessage3> nextMessage = message;
            var bestState = state;

            var nextResult = NoResult;

            while (true)
            {
                // The loop never reaches this point with no message, because every path that
                // clears nextMessage also breaks.
                var current = nextMessage.GetValue();
                nextResult = current.Dispatch(bestState);
                if (nextResult.HasError)
                {
                    // Failure keeps the state held before this message, because the dispatch
                    // produced no candidate state.
                    bestState = EnterFailedState(nextResult.Error, context, bestState);
                    break;
                }

                var next = nextResult.Value;
                var candidateState = next.Next;

                if (!handshakeStateMachineDescriptor.IsValid(bestState, candidateState, current))
                {
                    nextResult = CreateInvalidTransitionError(bestState, candidateState, current);
                    // Here the failed state is taken from the previous state, not the candidate,
                    // because the candidate was produced but not allowed.
                    bestState = EnterFailedState(nextResult.Error, context, bestState);
                    break;
                }

                // A state change is replayed as an entry pseudo message, so the new state handles
                // its own entry before the loop goes on.
                if (!candidateState.Equals(bestState))
                {
                    nextMessage = new EntryStatePseudoMessage(next);
                    bestState = candidateState;

                    continue;
                }

                var actions = next.Messages;
                // A single pseudo action is fed back in as the next input; real messages end the
                // loop and are left for sending.
                if (actions.IsSingle)
                {
                    if (actions.SingleItem.Message.IsPseudoMessage)
                    {
                        nextMessage = actions.SingleItem.Message;
                        bestState = candidateState;
                        continue;
                    }
                }

                nextMessage = Optional<HandshakeMessage3>.None;
                bestState = candidateState;
                break;
            }

            return DeferredExtensions.CreatePair(bestState, nextResult);
        };
    }

    /// <summary>
    /// Used only as a placeholder before the first dispatch and always replaced once the loop runs.
    /// </summary>
    private static readonly Tls13Result<NextState> NoResult = new Tls13Result<NextState>(Tls13Error.InternalError(Optional<System.Exception>.None));

    private static Certificate2 EnterFailedState(
        Tls13Error error,
        HandshakeContext3 context,
        Certificate2 state)
    {
        // Already failed states are returned as they are, so repeated errors do not change state
        // again.
        if (state.StateId == StateId.Failed)
            return state;

        // A client moves to AlertPending instead of Failed directly.
        if (state.EndPointRole == EndPointRole.Client)
        {
            state = context.CreateNextState(state, StateId.AlertPending);
        }
        else
        {
            state = context.CreateNextState(state, StateId.Failed);
        }

        var handshakeFailure = new NextState(state);
        // The result of the entry is discarded; only the changed state is returned.
        new EntryStatePseudoMessage(handshakeFailure).Dispatch(state);
        return state;
    }

    private static Tls13Result<NextState> CreateInvalidTransitionError(
        Certificate2 initialState,
        Certificate2 targetState,
        HandshakeMessage3 message)
    {
        return OutcomeExtensions.CastFailure<NextState>(Tls13Error.InternalError(
            new Rebex.Net.Tls13.Tls13HandshakeException(
                StringFormatter.Format(InvalidTransitionMessage, initialState.StateId, targetState.StateId, message.GetName()))));
    }

    /// <summary>
    /// The unexpected message
    /// Initial State: {0} - Target State: {1} - Message: {2}.
    /// </summary>
    public const string InvalidTransitionMessage = "Handshake transition is not allowed: Initial state {0} - target state {1} - message {2}.";

    /// <summary>
    /// Determines whether the result is an error or a message other than an alert.
    /// </summary>
    /// <param name="result">The result.</param>
    /// <param name="context">The context.</param>
    /// <returns>true if the result is an error or not an alert; otherwise false.</returns>
    public static bool MatchesHandshakeTransition(
        Tls13Result<HandshakeMessage3> result,
        IContext context)
    {
        return result.Match(
               _ => true,
               msg => msg.Header.MessageType != HandshakeType2.Alert);
    }
}
