/*
 * Describes a transition target: the next Certificate2 state, its StateId, its ActiveKeySchedule
 * and the handshake messages that go with it, each wrapped in a HandshakeState2. All four values
 * are taken from nextState in the constructor, and equality compares all four.
 */
using System;

struct NextState : IEquatable<NextState>
{
    [SensitiveData] private StateId kind;

    [SensitiveData] private Certificate2 next;

    [SensitiveData] private OneOrMany<HandshakeState2> messages;

    [SensitiveData] private Optional<TrafficKeyStateBase> keys;

    public NextState(Certificate2 nextState) : this(nextState, OneOrManyFactory.Empty<HandshakeState2>())
    {
    }

    public NextState(Certificate2 nextState, OneOrMany<HandshakeMessage3> handshakeMessages)
    {
        if (nextState == null) throw new ArgumentNullException("nextState");
        kind = nextState.StateId;
        next = nextState;
        keys = nextState.ActiveKeySchedule;

        // Each message becomes a non-pending HandshakeState2 bound to nextState.ActiveKeySchedule
        // with the default ownership flag, so disposing those states later disposes neither the
        // keys nor the messages; a single message is stored as a single item rather than a
        // one-element array.
        if (handshakeMessages.IsEmpty)
        {
            messages = OneOrManyFactory.Empty<HandshakeState2>();
        }
        else if (handshakeMessages.IsSingle)
        {
            messages = (OneOrMany<HandshakeState2>)new HandshakeState2(handshakeMessages.SingleItem, nextState.ActiveKeySchedule);
        }
        else
        {
            var states = new HandshakeState2[handshakeMessages.Count];
            for (var i = 0; i < handshakeMessages.Items.Length; i++)
            {
                var message = handshakeMessages[i];
                states[i] = new HandshakeState2(message, nextState.ActiveKeySchedule);
            }

            messages = (OneOrMany<HandshakeState2>)states;
        }
    }

    public NextState(Certificate2 nextState, OneOrMany<HandshakeState2> states)
    {
        if (nextState == null) throw new ArgumentNullException("nextState");
        kind = nextState.StateId;
        next = nextState;
        keys = nextState.ActiveKeySchedule;

        messages = states;
    }

    public StateId Kind => kind;

    public Certificate2 Next => next;

    public OneOrMany<HandshakeState2> Messages => messages;

    public Optional<TrafficKeyStateBase> Keys => keys;

    public bool Equals(NextState other) =>
        kind == other.kind && Equals(next, other.next) && messages.Equals(other.messages) && keys.jsw(other.keys);

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (!(obj is NextState other)) return false;
        return Equals(other);
    }

    /// <summary>
    /// Combines the four parts with a multiply-by-397-then-xor chain; a null next contributes 0,
    /// e.g. a kind with value 2 and a null next gives 2*397 ^ 0 = 794 before the messages hash is
    /// mixed in.
    /// </summary>
    public override int GetHashCode() => (((int)kind * 397 ^ (next != null ? next.GetHashCode() : 0)) * 397 ^ messages.GetHashCode()) * 397 ^ keys.GetHashCode();

    public override string ToString() => StringFormatter.xhg("NextState: {0}", Kind);
}
