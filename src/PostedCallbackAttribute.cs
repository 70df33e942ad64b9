using System;

/// <summary>
/// Marks a method that runs as a callback posted to a synchronization context; the number tells
/// how many frames the posting adds. The marker changes nothing at run time.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
internal sealed class PostedCallbackAttribute : Attribute
{
    public PostedCallbackAttribute(int depth)
    {
        Depth = depth;
    }

    public int Depth { get; }
}
