/*
 * Describes an asymmetric key algorithm either by key size or by elliptic curve name. Each
 * constructor fills exactly one of the two and sets HasKeySize and HasEllipticCurveName to
 * opposite values, and the private setters keep that pairing fixed from outside the class. The
 * member not chosen keeps its default value, so the matching flag tells whether KeySize or
 * EllipticCurve holds a real value.
 */
using Rebex.Security.Cryptography;

namespace Rebex.Net.Tls13.CryptoServices
{
	internal class AsymmetricKeyAlgorithmInfo
	{
		private bool hasEllipticCurveName;

		private AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId;

		private CurveName ellipticCurve;

		private KeySize2 keySize;

		private bool hasKeySize;

		public AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId, KeySize2 keySize)
		{
			this.AsymmetricKeyAlgorithmId = asymmetricKeyAlgorithmId;
			this.KeySize = keySize;
			this.HasKeySize = true;
			this.HasEllipticCurveName = false;
		}

		/// <summary>
		/// EllipticCurve is set here and KeySize is left at its default.
		/// </summary>
		public AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId, CurveName ellipticCurve)
		{
			this.AsymmetricKeyAlgorithmId = asymmetricKeyAlgorithmId;
			this.EllipticCurve = ellipticCurve;
			this.HasEllipticCurveName = true;
			this.HasKeySize = false;
		}

		public bool HasEllipticCurveName
		{
			get
			{
				return this.hasEllipticCurveName;
			}
			private set
			{
				this.hasEllipticCurveName = value;
			}
		}

		public AsymmetricKeyAlgorithmId AsymmetricKeyAlgorithmId
		{
			get
			{
				return this.asymmetricKeyAlgorithmId;
			}
			private set
			{
				this.asymmetricKeyAlgorithmId = value;
			}
		}

		public CurveName EllipticCurve
		{
			get
			{
				return this.ellipticCurve;
			}
			private set
			{
				this.ellipticCurve = value;
			}
		}

		public KeySize2 KeySize
		{
			get
			{
				return this.keySize;
			}
			private set
			{
				this.keySize = value;
			}
		}

		public bool HasKeySize
		{
			get
			{
				return this.hasKeySize;
			}
			private set
			{
				this.hasKeySize = value;
			}
		}
	}
}
