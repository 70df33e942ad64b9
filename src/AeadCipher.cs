using System;

/// <summary>
/// Receive and send on a channel that complete through a reusable ResultAwaiter instead of a Task
/// (SocketChannel offers it). Only one receive and one send may be pending at a time, and each
/// result must be read before the next call.
/// </summary>
internal interface AeadCipher
{
    ResultAwaiter<int> BeginReceive(ArraySegment<byte> buffer);

    ResultAwaiter<int> BeginSend(ArraySegment<byte> buffer);
}
