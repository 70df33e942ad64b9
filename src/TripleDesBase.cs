using System.Security.Cryptography;

/// <summary>
/// Base of the library's Triple DES implementations; key and IV generation use the platform's
/// random number generator.
/// </summary>
internal abstract class TripleDesBase : TripleDES
{
	public override void GenerateIV()
	{
		IVValue = RandomNumberGenerator.GetBytes(BlockSizeValue / 8);
	}

	public override void GenerateKey()
	{
		KeyValue = RandomNumberGenerator.GetBytes(KeySizeValue / 8);
	}
}
