using System;

/// <summary>
/// Receive and send on a channel that complete through a reusable ResultAwaiter instead of a Task
/// (SocketChannel offers it). Only one receive and one send may be pending at a time.
/// </summary>
internal interface AeadCipher
{
    ResultAwaiter<int> mek(ArraySegment<byte> buffer);

    ResultAwaiter<int> mel(ArraySegment<byte> buffer);
}
