using System.Threading.Tasks;

/// <summary>
/// A unit of work that a dataflow channel runs in turn with its reads and sends.
/// </summary>
internal interface ActionBase
{
    CompletionSource<int> Progress { get; }

    Task RunAsync();

    void OnCompleted();

    IContext GetContext();
}
