/// <summary>
/// State of a transport as reported by Accept: whether it is connected.
/// </summary>
public enum IAcceptedSocket
{
    Disconnected = 0,
    Connected = 1,
}
