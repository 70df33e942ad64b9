/*
 * Holds validated settings for one TLS 1.3 endpoint: its role, timeouts, allowed protocol versions
 * and provider set. The full constructor checks every argument before storing it, and the shorter
 * ones default to infinite timeouts, TLS 1.3 only and the shared providers. The properties are set
 * only in the constructor.
 */
using System;
using System.Linq;

internal class Tls13Configuration
{
    private static readonly Func<ProtocolVersion3, bool> IsTls13Version = version => version == ProtocolVersion3.Tls13;

    public Tls13Configuration(EndPointRole endPointRole)
        : this(endPointRole, ConnectionTimeouts.Infinite, (OneOrMany<ProtocolVersion3>)ProtocolVersion3.Tls13, ProviderSet.Shared)
    {
    }

    public Tls13Configuration(EndPointRole endPointRole, ConnectionTimeouts timeouts)
        : this(endPointRole, timeouts, (OneOrMany<ProtocolVersion3>)ProtocolVersion3.Tls13, ProviderSet.Shared)
    {
    }

    public Tls13Configuration(EndPointRole endPointRole, ConnectionTimeouts timeouts, OneOrMany<ProtocolVersion3> allowedTlsVersions, ProviderSet scopedServices)
    {
        if (timeouts == null)
        {
            throw new ArgumentNullException("timeouts");
        }

        if (scopedServices == null)
        {
            throw new ArgumentNullException("scopedServices");
        }

        // The default enum value is rejected, so a role must always be chosen explicitly.
        if (endPointRole == default(EndPointRole))
        {
            throw new ArgumentException("endPointRole");
        }

        // TLS 1.3 must be among the allowed versions. An empty set fails, and so does a single
        // version other than TLS 1.3. An array fails only when none of its entries is TLS 1.3, so
        // an array of several versions that includes TLS 1.3 passes.
        if (allowedTlsVersions.IsEmpty
            || (allowedTlsVersions.IsSingle && allowedTlsVersions.SingleItem != ProtocolVersion3.Tls13)
            || (allowedTlsVersions.IsArray && !allowedTlsVersions.AsView.Any(IsTls13Version)))
        {
            throw new ArgumentException("TLS 1.3 is not allowed.", "allowedTlsVersions");
        }

        EndPointRole = endPointRole;
        Timeouts = timeouts;
        AllowedTlsVersions = allowedTlsVersions;
        ScopedServices = scopedServices;
    }

    public ConnectionTimeouts Timeouts { get; private set; }

    public OneOrMany<ProtocolVersion3> AllowedTlsVersions { get; private set; }

    public ProviderSet ScopedServices { get; private set; }

    public EndPointRole EndPointRole { get; private set; }
}
