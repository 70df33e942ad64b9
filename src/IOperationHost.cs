/// <summary>
/// A finished send: the operation and the number of bytes it sent.
/// </summary>
internal interface IOperationHost
{
    SendOperation Self { get; }

    int Length { get; }
}
