using System;
using System.Net;

/// <summary>
/// Accept and disconnect operations of a socket-like transport (the data-connection side of a
/// control connection).
/// </summary>
internal interface IAsyncSocket
{
	IAcceptedSocket Accept();

	IAsyncResult BeginAcceptSocket(ITransport2 controlSocket, AsyncCallback callback, object state);

	EndPoint EndGetEndPoint(IAsyncResult asyncResult);

	IAsyncResult BeginDisconnect(AsyncCallback callback, object state);

	ITransport2 EndAcceptSocket(IAsyncResult asyncResult);

	EndPoint GetPeerEndPoint(ITransport2 controlSocket);

	ITransport2 AcceptSocket();
}
