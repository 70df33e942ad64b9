using System;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asymmetric;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Asymmetric key of one algorithm (RSA, DSA, ECDSA, ECDH, finite-field Diffie-Hellman, EdDSA):
	/// key generation and import, signatures and key agreement. RSA, DSA and the NIST and
	/// Brainpool curves are computed by the platform's System.Security.Cryptography; X25519 and
	/// Ed25519, which the platform lacks, by <see cref="Curve25519"/>; finite-field Diffie-Hellman
	/// by modular exponentiation.
	/// </summary>
	public partial class AsymmetricKeyAlgorithm : IDisposable
	{
		internal const string RsaOid = "1.2.840.113549.1.1.1";
		internal const string DsaOid = "1.2.840.10040.4.1";
		internal const string EcPublicKeyOid = "1.2.840.10045.2.1";
		internal const string X25519Oid = "1.3.101.110";
		internal const string Ed25519Oid = "1.3.101.112";

		private AsymmetricKeyAlgorithmId _algorithm;
		private AsymmetricAlgorithm _key;
		private bool _ownsKey;
		private KeyMaterial _dh;
		private byte[] _rawPrivateKey;
		private byte[] _rawPublicKey;
		private string _curveOid;
		private bool _hasKey;
		private bool _publicOnly;
		private bool _disposed;

		public AsymmetricKeyAlgorithm()
		{
		}

		/// <summary>
		/// Wraps a platform key (RSA, DSA, ECDsa or ECDiffieHellman); ownsAlgorithm makes Dispose
		/// dispose it too.
		/// </summary>
		public static AsymmetricKeyAlgorithm CreateFrom(AsymmetricAlgorithm algorithm, bool ownsAlgorithm)
		{
			if (algorithm == null)
				throw new ArgumentNullException(nameof(algorithm));

			var result = new AsymmetricKeyAlgorithm();
			if (algorithm is RSA)
				result._algorithm = AsymmetricKeyAlgorithmId.RSA;
			else if (algorithm is DSA)
				result._algorithm = AsymmetricKeyAlgorithmId.DSA;
			else if (algorithm is ECDsa ecdsa)
			{
				result._algorithm = AsymmetricKeyAlgorithmId.ECDsa;
				result._curveOid = ecdsa.ExportParameters(false).Curve.Oid?.Value;
			}
			else if (algorithm is ECDiffieHellman ecdh)
			{
				result._algorithm = AsymmetricKeyAlgorithmId.ECDH;
				result._curveOid = ecdh.ExportParameters(false).Curve.Oid?.Value;
			}
			else
				throw new CryptographicException("Unsupported algorithm.");

			result._key = algorithm;
			result._ownsKey = ownsAlgorithm;
			result._hasKey = true;
			result._publicOnly = !HasPrivateKey(algorithm);
			return result;
		}

		public AsymmetricKeyAlgorithmId Algorithm
		{
			get
			{
				EnsureKey();
				return _algorithm;
			}
		}

		/// <summary>
		/// True when only the public part of the key is present.
		/// </summary>
		public bool PublicOnly
		{
			get
			{
				EnsureKey();
				return _publicOnly;
			}
		}

		/// <summary>
		/// Key size in bits.
		/// </summary>
		public int KeySize
		{
			get
			{
				EnsureKey();
				if (_key != null)
					return _key.KeySize;
				if (_algorithm == AsymmetricKeyAlgorithmId.DiffieHellman)
					return GetBitLength(_dh.blt);
				return 256;
			}
		}

		/// <summary>
		/// Generates an RSA, DSA or finite-field Diffie-Hellman key of the given size in bits, or an
		/// ECDSA/ECDH key on the NIST curve of that size.
		/// </summary>
		public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, int keySize)
		{
			switch (algorithm)
			{
				case AsymmetricKeyAlgorithmId.RSA:
					SetKey(algorithm, RSA.Create(keySize == 0 ? 2048 : keySize), false);
					break;
				case AsymmetricKeyAlgorithmId.DSA:
					SetKey(algorithm, DSA.Create(keySize == 0 ? 2048 : keySize), false);
					break;
				case AsymmetricKeyAlgorithmId.ECDsa:
				case AsymmetricKeyAlgorithmId.ECDH:
					switch (keySize)
					{
						case 0:
						case 256: GenerateKey(algorithm, "1.2.840.10045.3.1.7"); break;
						case 384: GenerateKey(algorithm, "1.3.132.0.34"); break;
						case 521: GenerateKey(algorithm, "1.3.132.0.35"); break;
						default: throw new CryptographicException("Unsupported key size.");
					}
					break;
				case AsymmetricKeyAlgorithmId.EdDsa:
					GenerateKey(algorithm, Ed25519Oid);
					break;
				default:
					throw new CryptographicException("Unsupported algorithm.");
			}
		}

		/// <summary>
		/// Generates an ECDSA, ECDH or EdDSA key on the named curve; the curve is an OID or a name
		/// such as "secp256r1", "nistp256", "brainpoolp256r1", "curve25519" or "ed25519".
		/// </summary>
		public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, string curve)
		{
			if (curve == null)
				throw new ArgumentNullException(nameof(curve));
			string oid = GetCurveOid(curve);
			if (oid == null)
				throw new CryptographicException("Unsupported curve (" + curve + ").");

			switch (algorithm)
			{
				case AsymmetricKeyAlgorithmId.ECDsa:
				case AsymmetricKeyAlgorithmId.ECDH:
				case AsymmetricKeyAlgorithmId.EdDsa:
					break;
				default:
					throw new CryptographicException("Unsupported algorithm.");
			}

			if (oid == X25519Oid || oid == Ed25519Oid)
			{
				if ((oid == X25519Oid) != (algorithm == AsymmetricKeyAlgorithmId.ECDH))
					throw new CryptographicException("Curve does not match the algorithm.");
				byte[] privateKey = new byte[32];
				RandomNumberGenerator.Fill(privateKey);
				SetRawKey(algorithm, oid, privateKey,
					oid == X25519Oid ? Curve25519.X25519PublicKey(privateKey) : Curve25519.Ed25519PublicKey(privateKey));
				return;
			}

			if (algorithm == AsymmetricKeyAlgorithmId.EdDsa)
				throw new CryptographicException("Curve does not match the algorithm.");

			ECCurve ecCurve = ECCurve.CreateFromValue(oid);
			AsymmetricAlgorithm key;
			try
			{
				key = algorithm == AsymmetricKeyAlgorithmId.ECDsa ? ECDsa.Create(ecCurve) : (AsymmetricAlgorithm)ECDiffieHellman.Create(ecCurve);
			}
			catch (Exception e) when (!(e is CryptographicException))
			{
				throw new CryptographicException("Unable to generate key.", e);
			}
			SetKey(algorithm, key, false);
			_curveOid = oid;
		}

		/// <summary>
		/// keySize is not used; the curve determines it.
		/// </summary>
		public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, string curve, int keySize)
		{
			GenerateKey(algorithm, curve);
		}

		/// <summary>
		/// Imports finite-field Diffie-Hellman parameters: a key with a private value (blv), a public
		/// value (blw), or with neither a new key of the group (blt, blu).
		/// </summary>
		public void ImportKey(KeyMaterial parameters)
		{
			if (parameters.blt == null || parameters.blt.Length == 0 || parameters.blu == null || parameters.blu.Length == 0)
				throw new CryptographicException("Diffie-Hellman prime and generator are required.");

			BigInteger p = ToBigInteger(parameters.blt);
			BigInteger g = ToBigInteger(parameters.blu);
			var dh = new KeyMaterial { blt = (byte[])parameters.blt.Clone(), blu = (byte[])parameters.blu.Clone() };
			bool publicOnly = false;
			if (parameters.blv != null && parameters.blv.Length != 0)
			{
				dh.blv = (byte[])parameters.blv.Clone();
				dh.blw = ToBytes(BigInteger.ModPow(g, ToBigInteger(dh.blv), p), parameters.blt.Length);
			}
			else if (parameters.blw != null && parameters.blw.Length != 0)
			{
				dh.blw = (byte[])parameters.blw.Clone();
				publicOnly = true;
			}
			else
			{
				// The private exponent is a random value of twice the strength of the group,
				// at least 512 bits, below p - 1.
				int bits = Math.Min(Math.Max(512, GetBitLength(parameters.blt) / 4), GetBitLength(parameters.blt) - 2);
				BigInteger x;
				do
				{
					byte[] random = new byte[(bits + 7) / 8];
					RandomNumberGenerator.Fill(random);
					x = ToBigInteger(random);
				} while (x < 2);
				dh.blv = ToBytes(x, (bits + 7) / 8);
				dh.blw = ToBytes(BigInteger.ModPow(g, x, p), parameters.blt.Length);
			}

			Reset();
			_algorithm = AsymmetricKeyAlgorithmId.DiffieHellman;
			_dh = dh;
			_hasKey = true;
			_publicOnly = publicOnly;
		}

		/// <summary>
		/// Finite-field Diffie-Hellman parameters of this key; the private value only when asked
		/// for and present.
		/// </summary>
		public KeyMaterial ExportParameters(bool includePrivateParameters)
		{
			EnsureKey();
			if (_algorithm != AsymmetricKeyAlgorithmId.DiffieHellman)
				throw new CryptographicException("Not a Diffie-Hellman key.");
			var result = _dh;
			if (!includePrivateParameters)
				result.blv = null;
			return result;
		}

		/// <summary>
		/// The public key in the form that key exchange messages carry: the uncompressed point
		/// 04 | X | Y for ECDH and ECDSA, the 32-byte u-coordinate or point for X25519 and Ed25519,
		/// the public value for Diffie-Hellman and the modulus for RSA.
		/// </summary>
		public byte[] GetRawPublicKey()
		{
			EnsureKey();
			switch (_algorithm)
			{
				case AsymmetricKeyAlgorithmId.DiffieHellman:
					return (byte[])_dh.blw.Clone();
				case AsymmetricKeyAlgorithmId.RSA:
					return ((RSA)_key).ExportParameters(false).Modulus;
				case AsymmetricKeyAlgorithmId.DSA:
					return ((DSA)_key).ExportParameters(false).Y;
			}

			if (_rawPublicKey != null)
				return (byte[])_rawPublicKey.Clone();

			ECParameters parameters = ExportECParameters(false);
			return EncodePoint(parameters.Q, GetFieldSize(parameters));
		}

		/// <summary>
		/// Raw shared secret with the peer's raw public key (see <see cref="GetRawPublicKey"/>):
		/// the x-coordinate of the shared point for ECDH, the u-coordinate for X25519, the
		/// unpadded shared value for Diffie-Hellman.
		/// </summary>
		public byte[] GetSharedSecret(byte[] otherRawPublicKey)
		{
			if (otherRawPublicKey == null)
				throw new ArgumentNullException(nameof(otherRawPublicKey));
			EnsurePrivateKey();

			switch (_algorithm)
			{
				case AsymmetricKeyAlgorithmId.DiffieHellman:
				{
					BigInteger p = ToBigInteger(_dh.blt);
					BigInteger y = ToBigInteger(otherRawPublicKey);
					if (y <= BigInteger.One || y >= p - BigInteger.One)
						throw new CryptographicException("Invalid Diffie-Hellman public key.");
					BigInteger z = BigInteger.ModPow(y, ToBigInteger(_dh.blv), p);
					return z.ToByteArray(true, true);
				}
				case AsymmetricKeyAlgorithmId.ECDH:
					if (_curveOid == X25519Oid)
					{
						if (otherRawPublicKey.Length != 32)
							throw new CryptographicException("Invalid X25519 public key.");
						byte[] shared = Curve25519.X25519(_rawPrivateKey, otherRawPublicKey);
						int nonZero = 0;
						for (int i = 0; i < shared.Length; i++)
							nonZero |= shared[i];
						if (nonZero == 0)
							throw new CryptographicException("Invalid X25519 public key.");
						return shared;
					}
					using (var ecdh = CoreECDHAsymmetricAlgorithm.TryCreateFrom(_key, false))
					{
						return ecdh.TryGetSharedSecret(otherRawPublicKey)
							?? throw new CryptographicException("Key agreement is not supported on this platform.");
					}
				default:
					throw new CryptographicException("Key agreement is not supported by this algorithm.");
			}
		}

		/// <summary>
		/// Key derivation over the shared secret with the peer's raw public key; see
		/// <see cref="HashKeyMaterialDeriver"/> for the functions.
		/// </summary>
		public KeyMaterialDeriver GetKeyMaterialDeriver(byte[] otherRawPublicKey)
		{
			return new HashKeyMaterialDeriver(GetSharedSecret(otherRawPublicKey), HashingAlgorithmId.SHA256);
		}

		public byte[] SignMessage(byte[] message)
		{
			return SignMessage(message, new SignatureOptions());
		}

		/// <summary>
		/// Signs a message: EdDSA signs the message itself, the others its hash by
		/// options.HashAlgorithm. With no hash algorithm (0), as in TLS 1.0 and 1.1, RSA signs the
		/// MD5 and SHA-1 hashes side by side and DSA/ECDSA the SHA-1 hash.
		/// </summary>
		public byte[] SignMessage(byte[] message, SignatureOptions options)
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));
			if (options == null)
				throw new ArgumentNullException(nameof(options));
			EnsurePrivateKey();
			if (_algorithm == AsymmetricKeyAlgorithmId.EdDsa)
				return Curve25519.Ed25519Sign(_rawPrivateKey, _rawPublicKey, message);
			return SignHash(ComputeMessageHash(message, options), options);
		}

		public bool VerifyMessage(byte[] message, byte[] signature)
		{
			return VerifyMessage(message, signature, new SignatureOptions());
		}

		public bool VerifyMessage(byte[] message, byte[] signature, SignatureOptions options)
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));
			if (signature == null)
				throw new ArgumentNullException(nameof(signature));
			if (options == null)
				throw new ArgumentNullException(nameof(options));
			EnsureKey();
			if (_algorithm == AsymmetricKeyAlgorithmId.EdDsa)
				return Curve25519.Ed25519Verify(_rawPublicKey, message, signature);
			return VerifyHash(ComputeMessageHash(message, options), signature, options);
		}

		private byte[] ComputeMessageHash(byte[] message, SignatureOptions options)
		{
			if (options.HashAlgorithm != 0)
				return HashingAlgorithm.ComputeHash(options.HashAlgorithm, message);
			if (_algorithm != AsymmetricKeyAlgorithmId.RSA)
				return SHA1.HashData(message);
			byte[] hash = new byte[36];
			MD5.HashData(message).CopyTo(hash, 0);
			SHA1.HashData(message).CopyTo(hash, 16);
			return hash;
		}

		/// <summary>
		/// Signs a hash computed by options.HashAlgorithm. RSA uses PKCS#1 v1.5 or, with
		/// SignaturePaddingScheme.Pss, PSS with a salt as long as the hash; with no hash algorithm
		/// (0) RSA signs the hash bytes as they are, with PKCS#1 v1.5 padding and no DigestInfo
		/// (the MD5+SHA-1 hash of TLS 1.0 and 1.1). DSA and ECDSA give r | s for
		/// SignatureFormat.Unspecified and Raw, or DER SEQUENCE { r, s } for Pkcs/Asn1.
		/// </summary>
		public byte[] SignHash(byte[] hash, SignatureOptions options)
		{
			if (hash == null)
				throw new ArgumentNullException(nameof(hash));
			if (options == null)
				throw new ArgumentNullException(nameof(options));
			EnsurePrivateKey();

			switch (_algorithm)
			{
				case AsymmetricKeyAlgorithmId.RSA:
					if (options.HashAlgorithm == 0)
						return SignRawPkcs1((RSA)_key, hash);
					return ((RSA)_key).SignHash(hash, HashingAlgorithm.GetName(options.HashAlgorithm), GetRsaPadding(options));
				case AsymmetricKeyAlgorithmId.DSA:
					return ((DSA)_key).CreateSignature(hash, GetDsaFormat(options));
				case AsymmetricKeyAlgorithmId.ECDsa:
					using (var ecdsa = CoreECDsaAsymmetricAlgorithm.TryCreateFrom(_key, false))
					{
						byte[] signature = ecdsa.SignHash(hash, EcdsaParameters);
						return GetDsaFormat(options) == DSASignatureFormat.Rfc3279DerSequence ? EncodeDerSignature(signature) : signature;
					}
				default:
					throw new CryptographicException("Signing is not supported by this algorithm.");
			}
		}

		public bool VerifyHash(byte[] hash, byte[] signature, SignatureOptions options)
		{
			if (hash == null)
				throw new ArgumentNullException(nameof(hash));
			if (signature == null)
				throw new ArgumentNullException(nameof(signature));
			if (options == null)
				throw new ArgumentNullException(nameof(options));
			EnsureKey();
			if (_algorithm != AsymmetricKeyAlgorithmId.RSA && _algorithm != AsymmetricKeyAlgorithmId.DSA && _algorithm != AsymmetricKeyAlgorithmId.ECDsa)
				throw new CryptographicException("Signing is not supported by this algorithm.");

			try
			{
				switch (_algorithm)
				{
					case AsymmetricKeyAlgorithmId.RSA:
						if (options.HashAlgorithm == 0)
							return VerifyRawPkcs1((RSA)_key, hash, signature);
						return ((RSA)_key).VerifyHash(hash, signature, HashingAlgorithm.GetName(options.HashAlgorithm), GetRsaPadding(options));
					case AsymmetricKeyAlgorithmId.DSA:
						return ((DSA)_key).VerifySignature(hash, signature, GetDsaFormat(options));
					default:
						using (var ecdsa = CoreECDsaAsymmetricAlgorithm.TryCreateFrom(_key, false))
						{
							if (GetDsaFormat(options) == DSASignatureFormat.Rfc3279DerSequence)
								signature = DecodeDerSignature(signature, (ecdsa.KeySize + 7) / 8);
							return ecdsa.VerifyHash(hash, signature, EcdsaParameters);
						}
				}
			}
			catch (CryptographicException)
			{
				// A malformed signature does not verify.
				return false;
			}
		}

		/// <summary>
		/// Whether keys of the algorithm, on the curve (OID or name) or of the size, are available
		/// on this platform.
		/// </summary>
		internal static AlgorithmSupportResult GetSupportState(AsymmetricKeyAlgorithmId algorithm, string curve, int keySize)
		{
			return IsSupported(algorithm, curve, keySize) ? AlgorithmSupportResult.Supported : AlgorithmSupportResult.NotSupported;
		}

		public static bool IsSupported(AsymmetricKeyAlgorithmId algorithm, string curve, int keySize)
		{
			switch (algorithm)
			{
				case AsymmetricKeyAlgorithmId.RSA:
				case AsymmetricKeyAlgorithmId.DiffieHellman:
					return true;
				case AsymmetricKeyAlgorithmId.DSA:
					return keySize <= 3072;
				case AsymmetricKeyAlgorithmId.EdDsa:
					return curve == null || GetCurveOid(curve) == Ed25519Oid;
				case AsymmetricKeyAlgorithmId.ECDsa:
				case AsymmetricKeyAlgorithmId.ECDH:
					break;
				default:
					return false;
			}

			string oid = curve != null ? GetCurveOid(curve) : keySize == 0 || keySize == 256 ? "1.2.840.10045.3.1.7" : keySize == 384 ? "1.3.132.0.34" : keySize == 521 ? "1.3.132.0.35" : null;
			if (oid == null || oid == Ed25519Oid)
				return false;
			if (oid == X25519Oid)
				return algorithm == AsymmetricKeyAlgorithmId.ECDH;
			return IsCurveSupported(oid);
		}

		private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _curveSupport =
			new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

		/// <summary>
		/// Brainpool and other curves depend on the platform's cryptography library, so a key is
		/// made once per curve to find out.
		/// </summary>
		private static bool IsCurveSupported(string oid)
		{
			return _curveSupport.GetOrAdd(oid, o =>
			{
				try
				{
					using (ECDiffieHellman.Create(ECCurve.CreateFromValue(o)))
						return true;
				}
				catch (Exception)
				{
					return false;
				}
			});
		}

		/// <summary>
		/// OID of a named curve given by OID or by one of its names; null when unknown.
		/// </summary>
		internal static string GetCurveOid(string curve)
		{
			if (curve == null)
				return null;
			switch (curve.ToLowerInvariant())
			{
				case "1.2.840.10045.3.1.7":
				case "secp256r1":
				case "prime256v1":
				case "nistp256":
				case "p-256":
				case "ecdh_p256":
				case "ecdsa_p256":
					return "1.2.840.10045.3.1.7";
				case "1.3.132.0.34":
				case "secp384r1":
				case "nistp384":
				case "p-384":
				case "ecdh_p384":
				case "ecdsa_p384":
					return "1.3.132.0.34";
				case "1.3.132.0.35":
				case "secp521r1":
				case "nistp521":
				case "p-521":
				case "ecdh_p521":
				case "ecdsa_p521":
					return "1.3.132.0.35";
				case "1.3.132.0.10":
				case "secp256k1":
					return "1.3.132.0.10";
				case "1.3.36.3.3.2.8.1.1.7":
				case "brainpoolp256r1":
				case "brainpoolp256r1tls13":
					return "1.3.36.3.3.2.8.1.1.7";
				case "1.3.36.3.3.2.8.1.1.11":
				case "brainpoolp384r1":
				case "brainpoolp384r1tls13":
					return "1.3.36.3.3.2.8.1.1.11";
				case "1.3.36.3.3.2.8.1.1.13":
				case "brainpoolp512r1":
				case "brainpoolp512r1tls13":
					return "1.3.36.3.3.2.8.1.1.13";
				case X25519Oid:
				case "curve25519":
				case "x25519":
					return X25519Oid;
				case Ed25519Oid:
				case "ed25519":
					return Ed25519Oid;
				default:
					return null;
			}
		}

		/// <summary>
		/// OID of the curve of an ECDSA, ECDH or EdDSA key.
		/// </summary>
		internal string CurveOid
		{
			get
			{
				EnsureKey();
				return _curveOid;
			}
		}

		/// <summary>
		/// Imports a DER-encoded SubjectPublicKeyInfo. An id-ecPublicKey key becomes ECDsa unless
		/// ECDH is asked for.
		/// </summary>
		internal void ImportSubjectPublicKeyInfo(byte[] spki, AsymmetricKeyAlgorithmId? algorithm)
		{
			if (spki == null)
				throw new ArgumentNullException(nameof(spki));

			string oid;
			byte[] parameters;
			byte[] keyBytes;
			{
				var reader = new AsnReader(spki, AsnEncodingRules.DER);
				var sequence = reader.ReadSequence();
				ReadAlgorithmIdentifier(sequence, out oid, out parameters);
				keyBytes = sequence.ReadBitString(out _);
			}

			switch (oid)
			{
				case RsaOid:
				case DsaOid:
				case EcPublicKeyOid:
				{
					AsymmetricAlgorithm key = CreatePlatformKey(oid, algorithm, out AsymmetricKeyAlgorithmId id);
					key.ImportSubjectPublicKeyInfo(spki, out _);
					SetKey(id, key, true);
					if (oid == EcPublicKeyOid)
						_curveOid = ReadCurveOid(parameters);
					break;
				}
				case X25519Oid:
					SetRawKey(AsymmetricKeyAlgorithmId.ECDH, oid, null, keyBytes);
					break;
				case Ed25519Oid:
					SetRawKey(AsymmetricKeyAlgorithmId.EdDsa, oid, null, keyBytes);
					break;
				default:
					throw new CryptographicException("Unsupported key algorithm (" + oid + ").");
			}
		}

		/// <summary>
		/// Imports a DER-encoded PKCS#8 PrivateKeyInfo (unencrypted).
		/// </summary>
		internal void ImportPkcs8PrivateKey(byte[] pkcs8, AsymmetricKeyAlgorithmId? algorithm)
		{
			if (pkcs8 == null)
				throw new ArgumentNullException(nameof(pkcs8));

			string oid;
			byte[] parameters;
			byte[] privateKey;
			byte[] algorithmIdentifier;
			{
				var reader = new AsnReader(pkcs8, AsnEncodingRules.BER);
				var sequence = reader.ReadSequence();
				sequence.ReadInteger();
				algorithmIdentifier = sequence.PeekEncodedValue().ToArray();
				ReadAlgorithmIdentifier(sequence, out oid, out parameters);
				privateKey = sequence.ReadOctetString();
			}

			// The platform reads version 0 PrivateKeyInfo only, so a version 1 key (with its public
			// key attached) is passed on as version, algorithm and private key alone.
			{
				var writer = new AsnWriter(AsnEncodingRules.DER);
				using (writer.PushSequence())
				{
					writer.WriteInteger(0);
					writer.WriteEncodedValue(algorithmIdentifier);
					writer.WriteOctetString(privateKey);
				}
				pkcs8 = writer.Encode();
			}

			switch (oid)
			{
				case RsaOid:
				case DsaOid:
				case EcPublicKeyOid:
				{
					AsymmetricAlgorithm key = CreatePlatformKey(oid, algorithm, out AsymmetricKeyAlgorithmId id);
					key.ImportPkcs8PrivateKey(pkcs8, out _);
					SetKey(id, key, false);
					if (oid == EcPublicKeyOid)
						_curveOid = ReadCurveOid(parameters) ?? ExportECParameters(false).Curve.Oid?.Value;
					break;
				}
				case X25519Oid:
				case Ed25519Oid:
				{
					// CurvePrivateKey ::= OCTET STRING, inside the PrivateKeyInfo's OCTET STRING.
					byte[] seed = new AsnReader(privateKey, AsnEncodingRules.BER).ReadOctetString();
					if (seed.Length != 32)
						throw new CryptographicException("Invalid private key.");
					SetRawKey(oid == X25519Oid ? AsymmetricKeyAlgorithmId.ECDH : AsymmetricKeyAlgorithmId.EdDsa, oid, seed,
						oid == X25519Oid ? Curve25519.X25519PublicKey(seed) : Curve25519.Ed25519PublicKey(seed));
					break;
				}
				default:
					throw new CryptographicException("Unsupported key algorithm (" + oid + ").");
			}
		}

		/// <summary>
		/// The public key as a DER-encoded SubjectPublicKeyInfo.
		/// </summary>
		internal byte[] ExportSubjectPublicKeyInfo()
		{
			EnsureKey();
			if (_key != null)
				return _key.ExportSubjectPublicKeyInfo();
			if (_rawPublicKey != null)
			{
				var writer = new AsnWriter(AsnEncodingRules.DER);
				using (writer.PushSequence())
				{
					using (writer.PushSequence())
						writer.WriteObjectIdentifier(_curveOid);
					writer.WriteBitString(_rawPublicKey);
				}
				return writer.Encode();
			}
			throw new CryptographicException("Key cannot be exported.");
		}

		/// <summary>
		/// The private key as a DER-encoded PKCS#8 PrivateKeyInfo.
		/// </summary>
		internal byte[] ExportPkcs8PrivateKey()
		{
			EnsurePrivateKey();
			if (_key != null)
			{
				try
				{
					return _key.ExportPkcs8PrivateKey();
				}
				catch (CryptographicException) when (_key is RSA rsa)
				{
					// Keys marked non-exportable still export their parameters on some platforms.
					using (var copy = RSA.Create(rsa.ExportParameters(true)))
						return copy.ExportPkcs8PrivateKey();
				}
			}
			if (_rawPrivateKey != null)
			{
				var inner = new AsnWriter(AsnEncodingRules.DER);
				inner.WriteOctetString(_rawPrivateKey);
				var writer = new AsnWriter(AsnEncodingRules.DER);
				using (writer.PushSequence())
				{
					writer.WriteInteger(0);
					using (writer.PushSequence())
						writer.WriteObjectIdentifier(_curveOid);
					writer.WriteOctetString(inner.Encode());
				}
				return writer.Encode();
			}
			throw new CryptographicException("Key cannot be exported.");
		}

		/// <summary>
		/// RSA key parameters; the private ones only when asked for.
		/// </summary>
		internal RSAParameters ExportRsaParameters(bool includePrivateParameters)
		{
			EnsureKey();
			if (!(_key is RSA rsa))
				throw new CryptographicException("Not an RSA key.");
			return rsa.ExportParameters(includePrivateParameters);
		}

		internal void ImportRsaParameters(RSAParameters parameters)
		{
			SetKey(AsymmetricKeyAlgorithmId.RSA, RSA.Create(parameters), parameters.D == null);
		}

		public void Dispose()
		{
			Reset();
			_disposed = true;
			GC.SuppressFinalize(this);
		}

		private void Reset()
		{
			if (_key != null && _ownsKey)
				_key.Dispose();
			_key = null;
			if (_rawPrivateKey != null)
				Array.Clear(_rawPrivateKey, 0, _rawPrivateKey.Length);
			if (_dh.blv != null)
				Array.Clear(_dh.blv, 0, _dh.blv.Length);
			_rawPrivateKey = null;
			_rawPublicKey = null;
			_dh = default(KeyMaterial);
			_curveOid = null;
			_hasKey = false;
			_publicOnly = false;
		}

		/// <summary>
		/// The platform key object for an RSA, DSA or EC key; an EC key is for ECDH when asked for, else ECDSA.
		/// </summary>
		private static AsymmetricAlgorithm CreatePlatformKey(string oid, AsymmetricKeyAlgorithmId? algorithm, out AsymmetricKeyAlgorithmId id)
		{
			switch (oid)
			{
				case RsaOid:
					id = AsymmetricKeyAlgorithmId.RSA;
					return RSA.Create();
				case DsaOid:
					id = AsymmetricKeyAlgorithmId.DSA;
					return DSA.Create();
				default:
					if (algorithm == AsymmetricKeyAlgorithmId.ECDH)
					{
						id = AsymmetricKeyAlgorithmId.ECDH;
						return ECDiffieHellman.Create();
					}
					id = AsymmetricKeyAlgorithmId.ECDsa;
					return ECDsa.Create();
			}
		}

		private void SetKey(AsymmetricKeyAlgorithmId algorithm, AsymmetricAlgorithm key, bool publicOnly)
		{
			ThrowIfDisposed();
			Reset();
			_algorithm = algorithm;
			_key = key;
			_ownsKey = true;
			_hasKey = true;
			_publicOnly = publicOnly;
		}

		private void SetRawKey(AsymmetricKeyAlgorithmId algorithm, string curveOid, byte[] privateKey, byte[] publicKey)
		{
			ThrowIfDisposed();
			if (publicKey == null || publicKey.Length != 32)
				throw new CryptographicException("Invalid public key.");
			Reset();
			_algorithm = algorithm;
			_curveOid = curveOid;
			_rawPrivateKey = privateKey;
			_rawPublicKey = (byte[])publicKey.Clone();
			_hasKey = true;
			_publicOnly = privateKey == null;
		}

		private void ThrowIfDisposed()
		{
			if (_disposed)
				throw new ObjectDisposedException(GetType().Name);
		}

		private void EnsureKey()
		{
			ThrowIfDisposed();
			if (!_hasKey)
				throw new CryptographicException("No key has been generated or imported.");
		}

		private void EnsurePrivateKey()
		{
			EnsureKey();
			if (_publicOnly)
				throw new CryptographicException("Private key is not available.");
		}

		private static bool HasPrivateKey(AsymmetricAlgorithm algorithm)
		{
			try
			{
				switch (algorithm)
				{
					case RSA rsa: return rsa.ExportParameters(true).D != null;
					case DSA dsa: return dsa.ExportParameters(true).X != null;
					case ECDsa ecdsa: return ecdsa.ExportParameters(true).D != null;
					case ECDiffieHellman ecdh: return ecdh.ExportParameters(true).D != null;
				}
			}
			catch (CryptographicException)
			{
				// Non-exportable platform keys can still sign.
				return true;
			}
			return false;
		}

		private ECParameters ExportECParameters(bool includePrivateParameters)
		{
			switch (_key)
			{
				case ECDsa ecdsa: return ecdsa.ExportParameters(includePrivateParameters);
				case ECDiffieHellman ecdh: return ecdh.ExportParameters(includePrivateParameters);
				default: throw new CryptographicException("Not an elliptic curve key.");
			}
		}

		/// <summary>
		/// The platform ECDSA wrapper takes no padding and gives r | s only.
		/// </summary>
		private static SignVerifyParameters EcdsaParameters => new SignVerifyParameters { PaddingScheme = KeyExchangeStatus.NotApplicable };

		/// <summary>
		/// r | s as DER SEQUENCE { INTEGER r, INTEGER s }.
		/// </summary>
		private static byte[] EncodeDerSignature(byte[] signature)
		{
			int half = signature.Length / 2;
			var writer = new AsnWriter(AsnEncodingRules.DER);
			using (writer.PushSequence())
			{
				writer.WriteInteger(new BigInteger(signature.AsSpan(0, half), isUnsigned: true, isBigEndian: true));
				writer.WriteInteger(new BigInteger(signature.AsSpan(half), isUnsigned: true, isBigEndian: true));
			}
			return writer.Encode();
		}

		/// <summary>
		/// DER SEQUENCE { INTEGER r, INTEGER s } as r | s, each of the field size.
		/// </summary>
		private static byte[] DecodeDerSignature(byte[] signature, int size)
		{
			BigInteger r, s;
			try
			{
				var reader = new AsnReader(signature, AsnEncodingRules.DER);
				var sequence = reader.ReadSequence();
				r = sequence.ReadInteger();
				s = sequence.ReadInteger();
				sequence.ThrowIfNotEmpty();
				reader.ThrowIfNotEmpty();
			}
			catch (AsnContentException e)
			{
				throw new CryptographicException("Invalid signature.", e);
			}
			if (r.Sign < 0 || s.Sign < 0)
				throw new CryptographicException("Invalid signature.");
			byte[] result = new byte[2 * size];
			ToBytes(r, size).CopyTo(result, 0);
			ToBytes(s, size).CopyTo(result, size);
			return result;
		}

		private static int GetFieldSize(ECParameters parameters) => parameters.Q.X.Length;

		private static byte[] EncodePoint(ECPoint point, int size)
		{
			byte[] result = new byte[1 + 2 * size];
			result[0] = 4;
			point.X.CopyTo(result, 1 + size - point.X.Length);
			point.Y.CopyTo(result, 1 + 2 * size - point.Y.Length);
			return result;
		}

		private static RSASignaturePadding GetRsaPadding(SignatureOptions options) =>
			options.PaddingScheme == SignaturePaddingScheme.Pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;

		private static DSASignatureFormat GetDsaFormat(SignatureOptions options) =>
			options.Format == SignatureFormat.Pkcs ? DSASignatureFormat.Rfc3279DerSequence : DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

		/// <summary>
		/// EMSA-PKCS1-v1_5 without DigestInfo: 00 01 FF..FF 00 | hash, raised to the private
		/// exponent.
		/// </summary>
		private static byte[] SignRawPkcs1(RSA rsa, byte[] hash)
		{
			RSAParameters parameters = rsa.ExportParameters(true);
			int k = parameters.Modulus.Length;
			if (hash.Length > k - 11)
				throw new CryptographicException("Hash is too long for the key.");
			byte[] block = new byte[k];
			block[1] = 1;
			for (int i = 2; i < k - hash.Length - 1; i++)
				block[i] = 0xFF;
			hash.CopyTo(block, k - hash.Length);
			BigInteger n = ToBigInteger(parameters.Modulus);
			BigInteger s = BigInteger.ModPow(ToBigInteger(block), ToBigInteger(parameters.D), n);
			Array.Clear(parameters.D, 0, parameters.D.Length);
			return ToBytes(s, k);
		}

		private static bool VerifyRawPkcs1(RSA rsa, byte[] hash, byte[] signature)
		{
			RSAParameters parameters = rsa.ExportParameters(false);
			int k = parameters.Modulus.Length;
			BigInteger n = ToBigInteger(parameters.Modulus);
			BigInteger s = ToBigInteger(signature);
			if (signature.Length > k || s >= n)
				return false;
			byte[] block = ToBytes(BigInteger.ModPow(s, ToBigInteger(parameters.Exponent), n), k);
			if (hash.Length > k - 11 || block[0] != 0 || block[1] != 1 || block[k - hash.Length - 1] != 0)
				return false;
			for (int i = 2; i < k - hash.Length - 1; i++)
				if (block[i] != 0xFF)
					return false;
			return CryptographicOperations.FixedTimeEquals(block.AsSpan(k - hash.Length), hash);
		}

		private static void ReadAlgorithmIdentifier(AsnReader sequence, out string oid, out byte[] parameters)
		{
			var algorithm = sequence.ReadSequence();
			oid = algorithm.ReadObjectIdentifier();
			parameters = algorithm.HasData ? algorithm.ReadEncodedValue().ToArray() : null;
		}

		private static string ReadCurveOid(byte[] parameters)
		{
			if (parameters == null)
				return null;
			var reader = new AsnReader(parameters, AsnEncodingRules.DER);
			return reader.PeekTag().HasSameClassAndValue(Asn1Tag.ObjectIdentifier) ? reader.ReadObjectIdentifier() : null;
		}

		internal static BigInteger ToBigInteger(byte[] bigEndian) => new BigInteger(bigEndian, true, true);

		internal static byte[] ToBytes(BigInteger value, int length)
		{
			byte[] bytes = value.ToByteArray(true, true);
			if (bytes.Length == length)
				return bytes;
			if (bytes.Length > length)
				throw new CryptographicException("Value is too long.");
			byte[] result = new byte[length];
			bytes.CopyTo(result, length - bytes.Length);
			return result;
		}

		private static int GetBitLength(byte[] bigEndian) => (int)ToBigInteger(bigEndian).GetBitLength();
	}
}
