/// <summary>
/// The server's record encryptor; its IV comes from the server write IV.
/// </summary>
internal interface IServerRecordEncryptor : AeadEncryptor2
{
	void SetKey(ImportedKey key);

	void UpdateIv(IRecordCounterCopy writeRecordStatistics);
}
