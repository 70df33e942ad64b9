namespace Rebex.Net.Tls13.Compatibility.ChangeCipherSpec
{
	/// <summary>
	/// The change_cipher_spec record sent in TLS 1.3 middlebox compatibility mode (RFC 8446, D.4):
	/// a single byte of value 1.
	/// </summary>
	internal sealed class ChangeCipherSpec
	{
		public static readonly ChangeCipherSpec Instance = new ChangeCipherSpec();

		private ChangeCipherSpec()
		{
		}

		public System.ArraySegment<byte> RawData => new byte[] { 0x01 };
	}
}
