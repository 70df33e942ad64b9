/*
 * Socket-shaped contract that a TLS engine implements so a TlsSocket can forward calls to it.
 * Sending and receiving come as Socket-style overloads, connecting comes in blocking and Begin/End
 * forms, and negotiation comes in blocking and Task forms. The session, cipher, server name and
 * both certificate chains are read back from the core.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Socket = System.Net.Sockets.Socket;

/// <summary>
/// What a TlsSocket delegates to: a TLS engine (classic, TLS 1.3 or the channel context) over the
/// socket's transport. Before negotiation a core passes bytes through unencrypted.
/// </summary>
internal interface ITlsCore
{
	int Timeout { get; set; }

	int SendBufferSize { get; set; }

	int ReceiveBufferSize { get; set; }

	ConnectionTarget TlsSettings { get; set; }

	LogWriter2 LogWriter { get; set; }

	IInformationSource Callbacks { get; set; }

	/// <summary>
	/// The shorter Send and Receive overloads mirror those of Socket; the full form with offset,
	/// size and flags is the same one ITransport2 declares.
	/// </summary>
	int Send(byte[] buffer);

	int Send(byte[] buffer, SocketFlags socketFlags);

	int Send(byte[] buffer, int size, SocketFlags socketFlags);

	int Send(byte[] buffer, int offset, int size);

	int Send(ArraySegment<byte> buffer);

	int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);

	int Receive(byte[] buffer);

	int Receive(byte[] buffer, SocketFlags socketFlags);

	int Receive(byte[] buffer, int size, SocketFlags socketFlags);

	int Receive(byte[] buffer, int offset, int size);

	int Receive(ArraySegment<byte> buffer);

	int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);

	void Connect(EndPoint remoteEP);

	void Connect(string serverName, int serverPort);

	IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state);

	IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state);

	/// <summary>
	/// Completes a connect started by either BeginConnect overload, following the usual Begin/End
	/// pattern.
	/// </summary>
	void EndConnect2(IAsyncResult asyncResult);

	void Negotiate();

	/// <summary>
	/// Runs the handshake and returns the negotiated TlsVersion inside a Tls13Result;
	/// HandshakeAsync does the same as a Task.
	/// </summary>
	Tls13Result<TlsVersion> Handshake();

	Task<Tls13Result<TlsVersion>> HandshakeAsync();

	Task<int> ReadAsync(ArraySegment<byte> buffer);

	Task<int> WriteAsync(ArraySegment<byte> buffer);

	void Flush();

	Task FlushAsync();

	void Shutdown(SocketShutdown how);

	bool Poll(int microSeconds, SelectMode2 mode);

	/// <summary>
	/// Returns the IAcceptedSocket state, either Connected or Disconnected.
	/// </summary>
	IAcceptedSocket Accept();

	TlsSessionCache Session { get; }

	TlsCipher Cipher { get; }

	string ServerName { get; }

	/// <summary>The certificate chain this side sent.</summary>
	CertificateChain BytesSent { get; }

	/// <summary>The certificate chain the peer sent.</summary>
	CertificateChain BytesReceived { get; }
}
