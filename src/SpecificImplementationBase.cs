/*
 * Handler base whose Process throws InvalidOperationException unless a derived class overrides it.
 */
using System;

internal class SpecificImplementationBase : HandlerBase
{
    private const string MessageInvalidOperation = "Specific implementation required.";

    public virtual void Process(HandshakeMessage message) => throw new InvalidOperationException(MessageInvalidOperation);
}
