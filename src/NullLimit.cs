/*
 * This is a single shared TlsConnectionInfo in which every property getter, setter and method
 * throws InvalidOperationException with the registration message. Any use of it therefore reports
 * the missing registration immediately instead of returning a misleading default value. The
 * private constructor makes Instance the only object of this type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Rebex.Net;

#pragma warning disable 1591  // XML comment 

/// <summary>
/// Represents a null connection info. Its members throw if you forget to
/// register the proper implementation of <see cref="TlsConnectionInfo"/>.
/// </summary>
[SuppressMessage("Design", "CA1063:Implement IDisposable Correctly", Justification = "The object does not support disposing")]
internal class NullLimit : TlsConnectionInfo
{
    public static readonly NullLimit Instance = new NullLimit();

    private NullLimit() { }

    private const string MissingRegistrationMessage = "You should register ITlsConnectionInfo implementation in the TLS connection scoped services.";

    public Optional<StorePair> ResumptionKey { get => throw createInvalidInstanceException(); set => throw createInvalidInstanceException(); }

    public Optional<TlsCipher> Cipher { get => throw createInvalidInstanceException(); set => throw createInvalidInstanceException(); }

    public SynchronizedList<SessionTicket> Identities => throw createInvalidInstanceException();

    public SessionTicket Context { get => throw createInvalidInstanceException(); set => throw createInvalidInstanceException(); }

    public bool IsLocked => throw createInvalidInstanceException();

    public string IdentityLabel { get => throw createInvalidInstanceException(); set => throw createInvalidInstanceException(); }

    public ByteSegment<byte> Ticket { get => throw createInvalidInstanceException(); set => throw createInvalidInstanceException(); }

    public int SelectedIdentityIndex { get => throw createInvalidInstanceException(); set => throw createInvalidInstanceException(); }

    public int? TicketAge { get => throw createInvalidInstanceException(); set => throw createInvalidInstanceException(); }

    /// <summary>
    /// TryAcquire and TryRelease throw rather than return false. Because of this, a caller cannot
    /// mistake this object for a real info that is simply busy.
    /// </summary>
    public bool TryAcquire() => throw createInvalidInstanceException();

    public bool TryRelease() => throw createInvalidInstanceException();

    /// <summary>
    /// Each call creates a new exception, so the stack trace points at the member that was actually
    /// used.
    /// </summary>
    private static InvalidOperationException createInvalidInstanceException() =>
        new InvalidOperationException(MissingRegistrationMessage);
}
