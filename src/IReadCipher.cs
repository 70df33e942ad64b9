/// <summary>
/// Decryptor of the server's records (used by the client); its IV comes from the server write IV.
/// </summary>
internal interface IReadCipher : AeadDecryptor2
{
	void SetKey(ImportedKey key);

	void UpdateIv(IRecordCounter readRecordStatistics);
}
