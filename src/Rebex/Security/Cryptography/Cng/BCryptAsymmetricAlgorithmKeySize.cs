/*
 * Represents an asymmetric key length in bits, with the byte length rounded up, and compares,
 * equates and hashes values by bit count alone. Named static properties give common sizes.
 * ParseKeySizeFromName turns a complex algorithm name into a size: it picks the family by
 * predicate, drops the family prefix, parses the rest as an integer, and keeps the result only if
 * it lies in that family's range and is a multiple of 64. A size that does not parse or fails the
 * family's checks yields null.
 */
using System;
using System.Collections.Generic;

namespace Rebex.Security.Cryptography.Cng
{
	internal struct BCryptAsymmetricAlgorithmKeySize : IComparable<BCryptAsymmetricAlgorithmKeySize>, IComparable, IEquatable<BCryptAsymmetricAlgorithmKeySize>
	{
		private const string INVALID_OBJECT_TYPE_ERROR = "Object must be of type BCryptAsymmetricAlgorithmKeySize.";

		public BCryptAsymmetricAlgorithmKeySize( int sizeInBits )
			: this()
		{
			// Negative sizes throw. Zero is allowed, and default(BCryptAsymmetricAlgorithmKeySize)
			// also yields 0 bits and 0 bytes without running this check.
			if ( sizeInBits < 0 )
				throw new ArgumentOutOfRangeException( "sizeInBits" );

			SizeInBits = sizeInBits;
			// Rounds up to whole bytes: 521 bits gives (521 + 7) >> 3 = 66 bytes, 255 gives 32,
			// and 2048 gives 256.
			SizeInBytes = ( sizeInBits + 7 ) >> 3;
		}

		public int SizeInBits { get; private set; }

		public int SizeInBytes { get; private set; }

		public static BCryptAsymmetricAlgorithmKeySize Key256
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 256 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key384
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 384 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key512
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 512 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key521
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 521 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key1024
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 1024 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key2048
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 2048 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key4096
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 4096 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key8192
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 8192 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key16384
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 16384 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key255
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 255 ); }
		}

		public static BCryptAsymmetricAlgorithmKeySize Key3072
		{
			get { return new BCryptAsymmetricAlgorithmKeySize( 3072 ); }
		}

		/// <summary>
		/// The DH test runs first, then RSA, then DSA; a name that none of them accepts gives null.
		/// </summary>
		public static BCryptAsymmetricAlgorithmKeySize? ParseKeySizeFromName( string complexName )
		{
			if ( AlgorithmNamePredicates.IsDiffieHellman( complexName ) )
				return parseDhKeySizeInString( complexName );

			if ( AlgorithmNamePredicates.IsRsa( complexName ) )
				return parseRsaKeySize( complexName );

			if ( AlgorithmNamePredicates.IsDsa( complexName ) )
				return parseDsaKeySize( complexName );

			return null;
		}

		public int CompareTo( BCryptAsymmetricAlgorithmKeySize other )
		{
			return SizeInBits.CompareTo( other.SizeInBits );
		}

		public int CompareTo( object obj )
		{
			// Null sorts before any size, following the IComparable convention; any other object
			// that is not a size throws.
			if ( obj == null )
				return 1;

			if ( !( obj is BCryptAsymmetricAlgorithmKeySize ) )
				throw new ArgumentException( INVALID_OBJECT_TYPE_ERROR );

			return CompareTo( (BCryptAsymmetricAlgorithmKeySize)obj );
		}

		public static bool operator <( BCryptAsymmetricAlgorithmKeySize left, BCryptAsymmetricAlgorithmKeySize right )
		{
			// Comparer.Default resolves to the IComparable<T> CompareTo above, so all four
			// relational operators order by SizeInBits.
			return Comparer<BCryptAsymmetricAlgorithmKeySize>.Default.Compare( left, right ) < 0;
		}

		public static bool operator >( BCryptAsymmetricAlgorithmKeySize left, BCryptAsymmetricAlgorithmKeySize right )
		{
			return Comparer<BCryptAsymmetricAlgorithmKeySize>.Default.Compare( left, right ) > 0;
		}

		public static bool operator <=( BCryptAsymmetricAlgorithmKeySize left, BCryptAsymmetricAlgorithmKeySize right )
		{
			return Comparer<BCryptAsymmetricAlgorithmKeySize>.Default.Compare( left, right ) <= 0;
		}

		public static bool operator >=( BCryptAsymmetricAlgorithmKeySize left, BCryptAsymmetricAlgorithmKeySize right )
		{
			return Comparer<BCryptAsymmetricAlgorithmKeySize>.Default.Compare( left, right ) >= 0;
		}

		public bool Equals( BCryptAsymmetricAlgorithmKeySize other )
		{
			return SizeInBits == other.SizeInBits;
		}

		public override bool Equals( object obj )
		{
			if ( obj == null )
				return false;

			return obj is BCryptAsymmetricAlgorithmKeySize && Equals( (BCryptAsymmetricAlgorithmKeySize)obj );
		}

		/// <summary>
		/// Equality uses only SizeInBits, and SizeInBytes is derived from it, so the bit count
		/// alone gives a consistent hash.
		/// </summary>
		public override int GetHashCode()
		{
			return SizeInBits;
		}

		public static bool operator ==( BCryptAsymmetricAlgorithmKeySize left, BCryptAsymmetricAlgorithmKeySize right )
		{
			return left.Equals( right );
		}

		public static bool operator !=( BCryptAsymmetricAlgorithmKeySize left, BCryptAsymmetricAlgorithmKeySize right )
		{
			return !left.Equals( right );
		}

		public override string ToString()
		{
			return StringFormatter.Format( "Key Size: SizeInBits: {0}, SizeInBytes: {1}", SizeInBits, SizeInBytes );
		}

		private static BCryptAsymmetricAlgorithmKeySize? parseRsaKeySize( string complexName )
		{
			int? keySize = parseKeyToInt( parseKeySize( complexName, "rsa" ) );

			if ( keySize.HasValue && isValidRsaKeySize( keySize.Value ) )
				return new BCryptAsymmetricAlgorithmKeySize( keySize.Value );

			return null;
		}

		private static BCryptAsymmetricAlgorithmKeySize? parseDsaKeySize( string complexName )
		{
			int? keySize = parseKeyToInt( parseKeySize( complexName, "dsa" ) );

			if ( keySize.HasValue && isValidDsaKeySize( keySize.Value ) )
				return new BCryptAsymmetricAlgorithmKeySize( keySize.Value );

			return null;
		}

		private static BCryptAsymmetricAlgorithmKeySize? parseDhKeySizeInString( string complexName )
		{
			int? keySize = parseKeyToInt( parseKeySize( complexName, "dh" ) );

			if ( keySize.HasValue && IsValidDhKeySize( keySize.Value ) )
				return new BCryptAsymmetricAlgorithmKeySize( keySize.Value );

			return null;
		}

		private static string parseKeySize( string complexName, string algName )
		{
			// Only the prefix length is used and its characters are not compared. For example,
			// 'rsa2048' leaves '2048'. The name must be at least as long as algName, or Substring
			// throws.
			return complexName.Substring( algName.Length );
		}

		private static int? parseKeyToInt( string keySizeInString )
		{
			int keySize;

			// The success flag is not used; only a nonzero out value counts as a size, so a text
			// of '0' also gives null.
			StringFormatter.TryParseInt( keySizeInString, out keySize );

			if ( keySize != 0 )
				return keySize;

			return null;
		}

		private static bool isValidDsaKeySize( int keySize )
		{
			// DSA accepts 512 through 1024 bits in steps of 64, so 576 passes and 1088 fails.
			const int minKeySizeInclusive = 512;
			const int maxKeySizeInclusive = 1024;

			return isKeySizeInLimits( keySize, minKeySizeInclusive, maxKeySizeInclusive ) && isKeySizeMultipleOf64( keySize );
		}

		private static bool isValidRsaKeySize( int keySize )
		{
			// RSA allows 512 to 16384 bits and DH (below) allows 512 to 4096, both in 64-bit
			// steps.
			return isKeySizeInLimits( keySize, 512, 16384 ) && isKeySizeMultipleOf64( keySize );
		}

		public static bool IsValidDhKeySize( int keySize )
		{
			return isKeySizeInLimits( keySize, 512, 4096 ) && isKeySizeMultipleOf64( keySize );
		}

		private static bool isKeySizeInLimits( int keySize, int minKeySizeInclusive, int maxKeySizeInclusive )
		{
			// Both bounds are inclusive; negative inputs fail here before the constructor could
			// throw.
			return keySize >= minKeySizeInclusive && keySize <= maxKeySizeInclusive;
		}

		private static bool isKeySizeMultipleOf64( int keySize )
		{
			// The low six bits must all be zero: 2048 & 0x3F is 0, while 1000 & 0x3F is 40, so
			// 1000 is rejected.
			return ( keySize & 0x3F ) == 0;
		}
	}
}
