/*
 * Declares an asynchronous byte transport with read, write and timeout-wait operations, disconnect
 * and closing flags, and a shared buffer segment.
 */
using System;
using System.Net;
using System.Threading.Tasks;

internal interface ITransport
{
    /// <summary>
    /// These default interface members return null, so implementers need not supply endpoints.
    /// </summary>
    EndPoint LocalEndPoint
    {
        get
        {
            return null;
        }
    }

    EndPoint RemoteEndPoint
    {
        get
        {
            return null;
        }
    }

    Task<int> ReadAsync();

    Task WriteAsync(ArraySegment<byte> data);

    Task WaitWithTimeout(Task task, TimeSpan timeout);

    bool IsDisconnected
    {
        get;
    }

    bool IsClosing
    {
        get;
    }

    ArraySegment<byte> Buffer
    {
        get;
    }
}
