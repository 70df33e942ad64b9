/// <summary>
/// Creates the record decryptors of both sides.
/// </summary>
internal interface IDecryptorFactory : IAeadSizeProvider, IDefaultCipherFactory
{
}
