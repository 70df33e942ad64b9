/// <summary>
/// The client's record encryptor; its IV comes from the client write IV.
/// </summary>
internal interface IRecordEncryptor : AeadEncryptor2
{
	void SetKey(InitVector iv);

	void UpdateIv(IRecordCounterCopy writeRecordStatistics);
}
