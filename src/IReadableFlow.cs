using System.Threading.Tasks;

/// <summary>
/// A flow that reads into its own buffer and gives the number of bytes now available.
/// </summary>
internal interface IReadableFlow
{
    Task<int> ReceiveAsync();
}
