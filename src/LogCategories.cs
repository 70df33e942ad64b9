/// <summary>
/// Fixed category names, kept as string constants, for tagging log output by its source.
/// </summary>
internal class LogCategories
{
    /// <summary>
    /// Being const, each value is compiled into the code that uses it, so changing one requires
    /// recompiling its users.
    /// </summary>
    public const string CategoryInfo = "Info";

    public const string CategoryCommand = "Command";

    public const string CategoryResponse = "Response";

    public const string CategorySocksServer = "SocksServer";

    public const string CategoryBatch = "Batch";

    public const string CategoryProxy = "Proxy";

    /// <summary>
    /// These values are upper-case, unlike the mixed-case ones around them, so case-sensitive
    /// comparisons must match that case exactly.
    /// </summary>
    public const string CategoryDeflate = "DEFLATE";

    public const string CategoryCert = "CERT";

    public const string CategoryHttp = "HTTP";

    public const string CategoryCrl = "CRL";

    public const string CategoryOcsp = "OCSP";

    public const string CategoryEws = "EWS";

    public const string CategoryTls = "TLS";

    public const string CategorySsh = "SSH";

    public const string CategoryZip = "ZIP";

    public const string CategoryWebSocket = "WebSocket";

    public const string CategoryFileTransfer = "FileTransfer";

    public const string CategoryScripting = "Scripting";

    public const string CategoryGraph = "Graph";
}
