/// <summary>
/// What a TLS stream offers the socket it runs on: its log writer and its StateChanged event.
/// </summary>
internal interface IDataSink
{
	LogWriter2 Logger { get; }

	bool HasStateChangedHandlers { get; }

	void OnStateChanged(StateChangedEventArgs e);
}
