/*
 * Describes one asymmetric algorithm by a display name, a specific tag, a generic tag, a BCrypt
 * algorithm name and a key algorithm id. The constructor checks the inputs and then stores them.
 * It derives the generic tag from the specific one through EcKeyBlobConverter.ToGenericTag. All
 * values are set only in the constructor, because every setter is private.
 */
using System;
using Rebex.Security.Cryptography.Cng;

namespace Rebex.Security.Cryptography.Cng
{
	internal class BCryptAsymmetricAlgorithmComplexName
	{
		private string _name;

		private BCryptAsymmetricAlgorithmTag _algorithmTag;

		private BCryptAsymmetricAlgorithmTag _genericAlgorithmTag;

		[SensitiveData]
		private BCryptAlgorithmName _bCryptAlgorithmName;

		private AsymmetricKeyAlgorithmId _asymmetricKeyAlgorithmId;

		public string Name
		{
			get
			{
				return _name;
			}
			private set
			{
				_name = value;
			}
		}

		public BCryptAsymmetricAlgorithmTag AlgorithmTag
		{
			get
			{
				return _algorithmTag;
			}
			private set
			{
				_algorithmTag = value;
			}
		}

		public BCryptAsymmetricAlgorithmTag GenericAlgorithmTag
		{
			get
			{
				return _genericAlgorithmTag;
			}
			private set
			{
				_genericAlgorithmTag = value;
			}
		}

		public BCryptAlgorithmName BCryptAlgorithmName => _bCryptAlgorithmName;

		public AsymmetricKeyAlgorithmId AsymmetricKeyAlgorithmId
		{
			get
			{
				return _asymmetricKeyAlgorithmId;
			}
			private set
			{
				_asymmetricKeyAlgorithmId = value;
			}
		}

		public BCryptAsymmetricAlgorithmComplexName(string name, BCryptAsymmetricAlgorithmTag algorithmTag, BCryptAlgorithmName bCryptAlgorithmName, AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("name");
			}
			// RSA and DSA may pass BCryptAsymmetricAlgorithmTag.None, but any other algorithm name
			// must come with a tag.
			if (!IsRsaOrDsa(bCryptAlgorithmName) && algorithmTag == BCryptAsymmetricAlgorithmTag.None)
			{
				throw new ArgumentException("algorithmTag");
			}
			// Rejects integers cast to AsymmetricKeyAlgorithmId that match no defined member.
			if (!Enum.IsDefined(typeof(AsymmetricKeyAlgorithmId), asymmetricKeyAlgorithmId))
			{
				throw new ArgumentException("asymmetricKeyAlgorithmId");
			}
			Name = name;
			// Computed from the specific tag rather than passed in, so the two tags always come
			// from the same input.
			GenericAlgorithmTag = EcKeyBlobConverter.ToGenericTag(algorithmTag);
			_bCryptAlgorithmName = bCryptAlgorithmName;
			AsymmetricKeyAlgorithmId = asymmetricKeyAlgorithmId;
			AlgorithmTag = algorithmTag;
		}

		private static bool IsRsaOrDsa(BCryptAlgorithmName bCryptAlgorithmName)
		{
			if (!bCryptAlgorithmName.Equals(Rebex.Security.Cryptography.Cng.BCryptAlgorithmName.Rsa))
			{
				return bCryptAlgorithmName.Equals(Rebex.Security.Cryptography.Cng.BCryptAlgorithmName.Dsa);
			}
			return true;
		}

		/// <summary>
		/// Shows only the name and leaves out the tags and ids.
		/// </summary>
		public override string ToString()
		{
			return StringFormatter.Format("Name: {0}", Name);
		}
	}
}
