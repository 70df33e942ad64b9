/// <summary>
/// A gate that is closed once when the guarded work completes or is disposed.
/// </summary>
internal sealed class CompletionGate : AccessGate
{
}
