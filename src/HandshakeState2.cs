/*
 * Pairs one HandshakeMessage3 with an optional key schedule and the message's name, and records
 * whether the pairing is pending; Complete clears that flag. After Dispose the Message, Keys and
 * Label getters throw, while IsPending stays readable.
 */
using System;

sealed class HandshakeState2 : IDisposable
{
    [SensitiveData] private HandshakeMessage3 message;

    [SensitiveData] private bool ownsMessage;

    [SensitiveData] private Optional<TrafficKeyStateBase> keys;

    bool disposed;

    [SensitiveData] private string label;

    bool isPending;

    public bool IsPending
    {
        get => isPending;
        private set => isPending = value;
    }

    public HandshakeMessage3 Message
    {
        get
        {
            EnsureNotDisposed();
            return message;
        }
    }

    public Optional<TrafficKeyStateBase> Keys
    {
        get
        {
            EnsureNotDisposed();
            return keys;
        }
    }

    public string Label
    {
        get
        {
            EnsureNotDisposed();
            return label;
        }
    }

    public HandshakeState2(HandshakeMessage3 handshakeMessage, Optional<TrafficKeyStateBase> keySchedule, bool pending = false, bool ownsHandshakeMessage = false)
    {
        if (handshakeMessage == null) throw new ArgumentNullException("handshakeMessage");

        IsPending = pending;
        ownsMessage = ownsHandshakeMessage;
        message = handshakeMessage;
        // For a pending state whose keySchedule.qfv is true, the stored value is the result of
        // GetSelf on keySchedule.jsp(); in every other case keySchedule is stored unchanged.
        keys = pending && keySchedule.qfv ? (Optional<TrafficKeyStateBase>)keySchedule.jsp().GetSelf() : keySchedule;
        label = handshakeMessage.GetName();
        disposed = false;
    }

    public void Complete()
    {
        EnsureNotDisposed();
        IsPending = false;
    }

    public void Dispose()
    {
        if (disposed) return;
        // Keys are released only while the state is still pending, so calling Complete first
        // leaves them undisposed; the message is released only when the constructor was told it
        // owns it.
        if (IsPending)
        {
            if (keys.qfv) keys.jsp().Dispose();
        }

        if (ownsMessage)
        {
            message.Dispose();
        }

        disposed = true;
    }

    private void EnsureNotDisposed()
    {
        if (disposed) ExceptionHelper2.ThrowDisposed(GetType());
    }
}
