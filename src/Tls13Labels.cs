/*
 * Holds the fixed strings, byte markers and precomputed hash that TLS 1.3 handshake and
 * key-derivation code compares against or feeds in. Each short label text is joined with the
 * shared "tls13 " prefix and wrapped in a TlsLabel once, when the class is first initialized.
 * Read-only properties then hand out those same instances. The bare text constants stay public
 * alongside them. Nothing here depends on call order beyond type initialization.
 */
using Rebex.Security.Cryptography;

/// <summary>
/// Contains string constants and other values defined by TLS 1.3.
/// </summary>
internal static class Tls13Labels
{
    public const string InvalidExtensionMessage = "Invalid (uninitialized) extension.";

    /// <summary>
    /// The two downgrade markers are eight bytes each and differ only in the final byte (0x01 here,
    /// 0x00 in the next one), so a check must compare all eight bytes to tell them apart.
    /// </summary>
    public static readonly byte[] Tls12DowngradeMarker = new byte[] { 0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x01 };

    public static readonly byte[] Tls11DowngradeMarker = new byte[] { 0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x00 };

    public const string HandshakeKeyChangeMessage = "Handshake messages MUST NOT span key changes.";

    public const string HelloRetryRequestName = "HelloRetryRequest";

    /// <summary>
    /// Computed once at type initialization by hashing the ASCII bytes of HelloRetryRequestName
    /// with SHA-256, which yields a 32-byte value; changing the name constant changes this hash.
    /// </summary>
    public static readonly byte[] HelloRetryRequestHash = HashingAlgorithm.ComputeHash(HashingAlgorithmId.SHA256, System.Text.Encoding.ASCII.GetBytes(HelloRetryRequestName));

    /// <summary>
    /// The trailing space is part of the prefix: for example, LabelPrefix + KeyText gives "tls13
    /// key", nine characters, not "tls13key".
    /// </summary>
    public const string LabelPrefix = "tls13 ";

    public const string ClientEarlyTrafficText = "c e traffic";

    public const string ClientHandshakeTrafficText = "c hs traffic";

    public const string ServerHandshakeTrafficText = "s hs traffic";

    public const string ClientApplicationTrafficText = "c ap traffic";

    public const string ServerApplicationTrafficText = "s ap traffic";

    public const string TrafficUpdateText = "traffic upd";

    public const string DerivedText = "derived";

    public const string KeyText = "key";

    public const string IvText = "iv";

    public const string FinishedText = "finished";

    public const string ResumptionBinderText = "res binder";

    public const string ResumptionMasterText = "res master";

    /// <summary>
    /// ResumptionText, ResumptionMasterText and ResumptionBinderText are three distinct strings, so
    /// the three labels built from them never coincide.
    /// </summary>
    public const string ResumptionText = "resumption";

    /// <summary>
    /// Each label below is built from LabelPrefix plus one text constant declared above, so editing
    /// a text constant also changes the matching label.
    /// </summary>
    [SensitiveData]
    private static TlsLabel clientEarlyTrafficLabel = new TlsLabel(LabelPrefix + ClientEarlyTrafficText);

    [SensitiveData]
    private static TlsLabel clientHandshakeTrafficLabel = new TlsLabel(LabelPrefix + ClientHandshakeTrafficText);

    [SensitiveData]
    private static TlsLabel serverHandshakeTrafficLabel = new TlsLabel(LabelPrefix + ServerHandshakeTrafficText);

    [SensitiveData]
    private static TlsLabel clientApplicationTrafficLabel = new TlsLabel(LabelPrefix + ClientApplicationTrafficText);

    [SensitiveData]
    private static TlsLabel serverApplicationTrafficLabel = new TlsLabel(LabelPrefix + ServerApplicationTrafficText);

    [SensitiveData]
    private static TlsLabel trafficUpdateLabel = new TlsLabel(LabelPrefix + TrafficUpdateText);

    [SensitiveData]
    private static TlsLabel derivedLabel = new TlsLabel(LabelPrefix + DerivedText);

    [SensitiveData]
    private static TlsLabel keyLabel = new TlsLabel(LabelPrefix + KeyText);

    [SensitiveData]
    private static TlsLabel ivLabel = new TlsLabel(LabelPrefix + IvText);

    [SensitiveData]
    private static TlsLabel finishedLabel = new TlsLabel(LabelPrefix + FinishedText);

    [SensitiveData]
    private static TlsLabel resumptionBinderLabel = new TlsLabel(LabelPrefix + ResumptionBinderText);

    [SensitiveData]
    private static TlsLabel resumptionMasterLabel = new TlsLabel(LabelPrefix + ResumptionMasterText);

    [SensitiveData]
    private static TlsLabel resumptionLabel = new TlsLabel(LabelPrefix + ResumptionText);

    /// <summary>
    /// Every getter returns the single object stored in its static field, so all callers share the
    /// same TlsLabel built at initialization.
    /// </summary>
    public static TlsLabel ClientEarlyTrafficLabel
    {
        get { return clientEarlyTrafficLabel; }
    }

    public static TlsLabel ClientHandshakeTrafficLabel
    {
        get { return clientHandshakeTrafficLabel; }
    }

    public static TlsLabel ServerHandshakeTrafficLabel
    {
        get { return serverHandshakeTrafficLabel; }
    }

    public static TlsLabel ClientApplicationTrafficLabel
    {
        get { return clientApplicationTrafficLabel; }
    }

    public static TlsLabel ServerApplicationTrafficLabel
    {
        get { return serverApplicationTrafficLabel; }
    }

    public static TlsLabel TrafficUpdateLabel
    {
        get { return trafficUpdateLabel; }
    }

    public static TlsLabel DerivedLabel
    {
        get { return derivedLabel; }
    }

    public static TlsLabel KeyLabel
    {
        get { return keyLabel; }
    }

    public static TlsLabel IvLabel
    {
        get { return ivLabel; }
    }

    public static TlsLabel FinishedLabel
    {
        get { return finishedLabel; }
    }

    public static TlsLabel ResumptionBinderLabel
    {
        get { return resumptionBinderLabel; }
    }

    public static TlsLabel ResumptionMasterLabel
    {
        get { return resumptionMasterLabel; }
    }

    /// <summary>
    /// Like the others, this returns the label built from "tls13 " + "resumption", which is not the
    /// one built from ResumptionMasterText.
    /// </summary>
    public static TlsLabel ResumptionLabel
    {
        get { return resumptionLabel; }
    }
}
