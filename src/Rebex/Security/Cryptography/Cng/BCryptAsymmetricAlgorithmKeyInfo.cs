/*
 * Describes how a key of one asymmetric algorithm and size moves in and out of BCrypt: the blob
 * type names used to export and import private and public keys, plus an optional CngKeyConverter.
 * Instances come only from the static factories, which choose the blob names and converter for
 * each algorithm. TryGetKeyInfoForName parses a complex algorithm name into a size and routes it
 * to the matching factory. Import blob ids default to the export ids unless a factory sets them,
 * and an instance is not changed after it is returned.
 */
namespace Rebex.Security.Cryptography.Cng
{
	internal class BCryptAsymmetricAlgorithmKeyInfo
	{
		[SensitiveData]
		private readonly BCryptAsymmetricAlgorithmKeySize _keySize;
		/// <summary>
		/// Null here means the import id follows the export id; only the six-argument getKeyInfoFor
		/// sets these.
		/// </summary>
		private string _importBCryptPrivateKeyBlobId;
		private string _importBCryptPublicKeyBlobId;

		private BCryptAsymmetricAlgorithmKeyInfo( BCryptAsymmetricAlgorithmKeySize keySize, string bCryptPrivateBlobId, string bCryptPublicBlobId, CngKeyConverter keyConverter )
		{
			_keySize = keySize;
			// Null blob ids become empty strings, so the export id getters never return null.
			ExportBCryptPublicKeyBlobId = bCryptPublicBlobId ?? string.Empty;
			ExportBCryptPrivateKeyBlobId = bCryptPrivateBlobId ?? string.Empty;
			KeyConverter = keyConverter;
		}

		public BCryptAsymmetricAlgorithmKeySize KeySize
		{
			get { return _keySize; }
		}

		public string ExportBCryptPublicKeyBlobId { get; private set; }

		public string ExportBCryptPrivateKeyBlobId { get; private set; }

		public string ImportBCryptPrivateKeyBlobId
		{
			get { return _importBCryptPrivateKeyBlobId ?? ExportBCryptPrivateKeyBlobId; }
			private set { _importBCryptPrivateKeyBlobId = value; }
		}

		public string ImportBCryptPublicKeyBlobId
		{
			get { return _importBCryptPublicKeyBlobId ?? ExportBCryptPublicKeyBlobId; }
			private set { _importBCryptPublicKeyBlobId = value; }
		}

		public CngKeyConverter KeyConverter { get; private set; }

		public bool HasKeyConverter
		{
			get { return KeyConverter != null; }
		}

		public override string ToString()
		{
			return StringFormatter.Format( "KeySize: {0}, ExportBCryptPublicKeyBlobId: {1}, ExportBCryptPrivateKeyBlobId: {2}, ImportBCryptPrivateKeyBlobId: {3}, ImportBCryptPublicKeyBlobId: {4}", KeySize, ExportBCryptPublicKeyBlobId, ExportBCryptPrivateKeyBlobId, ImportBCryptPrivateKeyBlobId, ImportBCryptPublicKeyBlobId );
		}

		public static BCryptAsymmetricAlgorithmKeyInfo ForEccKeyBlob( BCryptAsymmetricAlgorithmComplexName complexName, BCryptAsymmetricAlgorithmKeySize keySize )
		{
			// ECC is the one family whose converter is built per call from the curve name and
			// size; the other families share SingletonHolder instances.
			return getKeyInfoFor( "ECCPRIVATEBLOB", "ECCPUBLICBLOB", keySize, new CngKeyBlobConverter( complexName, keySize ) );
		}

		public static BCryptAsymmetricAlgorithmKeyInfo ForDhKeyBlob( BCryptAsymmetricAlgorithmComplexName complexName, BCryptAsymmetricAlgorithmKeySize keySize )
		{
			return getKeyInfoFor( "DHPRIVATEBLOB", "DHPUBLICBLOB", keySize, SingletonHolder.Quinary );
		}

		public static BCryptAsymmetricAlgorithmKeyInfo ForRsaKeyBlob( BCryptAsymmetricAlgorithmKeySize keySize )
		{
			// RSA exports private keys as RSAFULLPRIVATEBLOB but imports them as RSAPRIVATEBLOB;
			// the public blob name is the same both ways.
			return getKeyInfoFor( "RSAFULLPRIVATEBLOB", "RSAPUBLICBLOB", "RSAPRIVATEBLOB", "RSAPUBLICBLOB", keySize, SingletonHolder.Primary );
		}

		public static BCryptAsymmetricAlgorithmKeyInfo ForDsaKeyBlob( BCryptAsymmetricAlgorithmKeySize keySize )
		{
			// Sizes up to and including 1024 bits take the Secondary converter and larger ones
			// take the Tertiary, so 1024 gives Secondary and 2048 gives Tertiary.
			CngKeyConverter keyConverter = (keySize <= BCryptAsymmetricAlgorithmKeySize.Key1024) ? SingletonHolder.Secondary : SingletonHolder.Tertiary;

			return getKeyInfoFor( "DSAPRIVATEBLOB", "DSAPUBLICBLOB", keySize, keyConverter );
		}

		/// <summary>
		/// Returns null when the name matches none of the three predicates, or when its size part
		/// fails to parse or validate. The checks run in DH, RSA, DSA order and the first match
		/// wins.
		/// </summary>
		public static BCryptAsymmetricAlgorithmKeyInfo TryGetKeyInfoForName( string complexName )
		{
			if ( AlgorithmNamePredicates.IsDiffieHellman( complexName ) )
				return tryCreateFromDhName( complexName );

			if ( AlgorithmNamePredicates.IsRsa( complexName ) )
				return tryCreateFromRsaName( complexName );

			if ( AlgorithmNamePredicates.IsDsa( complexName ) )
				return tryCreateFromDsaName( complexName );

			return null;
		}

		private static BCryptAsymmetricAlgorithmKeyInfo tryCreateFromRsaName( string complexName )
		{
			BCryptAsymmetricAlgorithmKeySize? keySize = BCryptAsymmetricAlgorithmKeySize.ParseKeySizeFromName( complexName );

			if ( keySize.HasValue )
				return ForRsaKeyBlob( keySize.Value );

			return null;
		}

		private static BCryptAsymmetricAlgorithmKeyInfo tryCreateFromDhName( string complexName )
		{
			BCryptAsymmetricAlgorithmKeySize? keySize = BCryptAsymmetricAlgorithmKeySize.ParseKeySizeFromName( complexName );

			if ( keySize.HasValue )
				return ForDhKeyBlob( keySize.Value );

			return null;
		}

		/// <summary>
		/// Gives the same key info as the public two-argument overload; the name-based path calls
		/// this one because only the size is parsed from the name.
		/// </summary>
		private static BCryptAsymmetricAlgorithmKeyInfo ForDhKeyBlob( BCryptAsymmetricAlgorithmKeySize keySize )
		{
			return getKeyInfoFor( "DHPRIVATEBLOB", "DHPUBLICBLOB", keySize, SingletonHolder.Quinary );
		}

		private static BCryptAsymmetricAlgorithmKeyInfo tryCreateFromDsaName( string complexName )
		{
			BCryptAsymmetricAlgorithmKeySize? keySize = BCryptAsymmetricAlgorithmKeySize.ParseKeySizeFromName( complexName );

			if ( keySize.HasValue )
				return ForDsaKeyBlob( keySize.Value );

			return null;
		}

		private static BCryptAsymmetricAlgorithmKeyInfo getKeyInfoFor( string bcryptPrivateBlobName, string bcryptPublicBlobName, BCryptAsymmetricAlgorithmKeySize keySize, CngKeyConverter keyConverter )
		{
			return new BCryptAsymmetricAlgorithmKeyInfo( keySize, bcryptPrivateBlobName, bcryptPublicBlobName, keyConverter );
		}

		/// <summary>
		/// Used only by RSA, the one family whose import blob names differ from its export names.
		/// </summary>
		private static BCryptAsymmetricAlgorithmKeyInfo getKeyInfoFor( string bcryptPrivateBlobName, string bcryptPublicBlobName, string importBCryptPrivateBlobName, string importBCryptPublicBlobName, BCryptAsymmetricAlgorithmKeySize keySize, CngKeyConverter keyConverter )
		{
			var keyInfo = new BCryptAsymmetricAlgorithmKeyInfo( keySize, bcryptPrivateBlobName, bcryptPublicBlobName, keyConverter );

			keyInfo.ImportBCryptPrivateKeyBlobId = importBCryptPrivateBlobName;
			keyInfo.ImportBCryptPublicKeyBlobId = importBCryptPublicBlobName;

			return keyInfo;
		}
	}
}
