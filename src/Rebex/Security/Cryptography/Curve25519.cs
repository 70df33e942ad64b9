/*
 * Exposes BouncyCastle's RFC 7748 and RFC 8032 routines for X25519 and Ed25519 as byte-array
 * methods. Each method checks that keys are 32 bytes before calling the library and allocates the
 * fixed-size output. Verification reports wrong-size inputs as false instead of throwing.
 */
using System.Security.Cryptography;
using Rfc7748 = Org.BouncyCastle.Math.EC.Rfc7748;
using Rfc8032 = Org.BouncyCastle.Math.EC.Rfc8032;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// X25519 key agreement (RFC 7748) and Ed25519 signatures (RFC 8032), which the platform's
	/// System.Security.Cryptography does not offer on Linux; the arithmetic is the
	/// BouncyCastle.Cryptography package's.
	/// </summary>
	internal static class Curve25519
	{
		private const int KeySize = 32;
		private const int SignatureSize = 64;

		public static byte[] X25519PublicKey(byte[] privateKey)
		{
			CheckKey(privateKey, "Invalid X25519 private key.");
			byte[] result = new byte[KeySize];
			// ScalarMultBase multiplies the private scalar by the curve's base point, giving the
			// public u-coordinate.
			Rfc7748.X25519.ScalarMultBase(privateKey, 0, result, 0);
			return result;
		}

		/// <summary>
		/// The X25519 function of a 32-byte scalar and a 32-byte u-coordinate.
		/// </summary>
		public static byte[] X25519(byte[] scalar, byte[] u)
		{
			CheckKey(scalar, "Invalid X25519 private key.");
			CheckKey(u, "Invalid X25519 public key.");
			byte[] result = new byte[KeySize];
			Rfc7748.X25519.ScalarMult(scalar, 0, u, 0, result, 0);
			return result;
		}

		public static byte[] Ed25519PublicKey(byte[] seed)
		{
			CheckKey(seed, "Invalid Ed25519 private key.");
			byte[] publicKey = new byte[KeySize];
			Rfc8032.Ed25519.GeneratePublicKey(seed, 0, publicKey, 0);
			return publicKey;
		}

		public static byte[] Ed25519Sign(byte[] seed, byte[] publicKey, byte[] message)
		{
			CheckKey(seed, "Invalid Ed25519 private key.");
			// The caller supplies the public key that matches the seed, and it is passed straight
			// to the signer.
			CheckKey(publicKey, "Invalid Ed25519 public key.");
			byte[] signature = new byte[SignatureSize];
			Rfc8032.Ed25519.Sign(seed, 0, publicKey, 0, message, 0, message.Length, signature, 0);
			return signature;
		}

		public static bool Ed25519Verify(byte[] publicKey, byte[] message, byte[] signature)
		{
			// Unlike the other methods, wrong-size keys or signatures return false rather than
			// throwing.
			if (publicKey == null || publicKey.Length != KeySize || signature == null || signature.Length != SignatureSize)
				return false;
			return Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
		}

		private static void CheckKey(byte[] key, string message)
		{
			// Only the length is checked, so any 32 bytes are accepted as a key.
			if (key == null || key.Length != KeySize)
				throw new CryptographicException(message);
		}
	}
}
