/// <summary>
/// A ClientHello that one core received and another core must replay: the raw hello message and
/// the bytes received after it.
/// </summary>
internal sealed class ClientHelloState
{
	public ClientHelloState(ByteSegment<byte> clientHelloRawData, ByteSegment<byte> receivedData)
	{
		ClientHelloRawData = clientHelloRawData;
		ReceivedData = receivedData;
	}

	public ByteSegment<byte> ClientHelloRawData { get; private set; }

	public ByteSegment<byte> ReceivedData { get; private set; }
}
