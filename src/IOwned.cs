using System;

/// <summary>
/// A value whose resources belong to the holder, who releases them by disposing it.
/// </summary>
internal interface IOwned<out T> : IDisposable
{
    T Value { get; }
}
