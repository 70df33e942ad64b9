/// <summary>
/// An object that reports TLS information events (TlsClientSocket, TlsStream) and carries the
/// session options its connections use.
/// </summary>
internal interface IInformationSource
{
	bool HasSubscribers { get; }

	void OnInformationReceived(InformationEventArgs e);

	SessionCache Cache { get; }
}
