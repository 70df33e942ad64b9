using System.Threading.Tasks;

/// <summary>
/// A provider of the available data count that always returns zero.
/// </summary>
/// <remarks>
/// Returned data is available at the moment, no need to do any async waiting.
/// </remarks>
internal class ZeroDataProvider : IReadableFlow
{
    /// <summary>
    /// Name of the provider.
    /// </summary>
    private const string ProviderName = "ZeroDataAvailableProvider";
    /// <summary>
    /// There is no instance state, so one shared instance serves every caller.
    /// </summary>
    private static readonly ZeroDataProvider instance = new ZeroDataProvider();

    public static ZeroDataProvider Instance => instance;

    public Task<int> ReceiveAsync() => CompletedTasks.Zero;

    /// <summary>
    /// Reports ProviderName for display, not the class name.
    /// </summary>
    public string DisplayName => ProviderName;
}
