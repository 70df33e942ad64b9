/// <summary>
/// Decryptor of the client's records (used by the server); its IV comes from the client write IV.
/// </summary>
internal interface IReadKeySetter : AeadDecryptor2
{
	void SetKey(InitVector iv);

	void UpdateIv(IRecordCounter readRecordStatistics);
}
