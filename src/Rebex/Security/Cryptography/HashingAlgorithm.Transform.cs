namespace Rebex.Security.Cryptography
{
	public partial class HashingAlgorithm
	{
		internal sealed partial class Transform : IHashAlgorithm
		{
		}
	}
}
