/// <summary>
/// Holds process-wide mutable switches for TLS features: strict, extended, session tickets,
/// renegotiation, early data, post-handshake auth, key update and ALPN start enabled, while legacy
/// versions, compatibility mode and hello retry start disabled.
/// </summary>
internal static class FeatureFlags2
{
    public static bool EnableStrictMode = true;
    public static bool EnableExtendedMode = true;
    public static bool EnableSessionTickets = true;
    public static bool EnableRenegotiation = true;
    public static bool EnableEarlyData = true;
    public static bool AllowLegacyVersions = false;
    public static bool UseCompatibilityMode = false;
    public static bool EnableHelloRetry = false;
    public static bool EnablePostHandshakeAuth = true;
    public static bool EnableKeyUpdate = true;
    public static bool EnableAlpnNegotiation = true;
}
