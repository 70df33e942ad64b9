/*
 * Wraps a curve name as a value type whose equality and hash ignore case, so "SECP256R1" and
 * "secp256r1" compare equal and hash alike.
 */
using System;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Name of an elliptic curve, such as "secp256r1" or "curve25519".
	/// </summary>
	public struct CurveName : IEquatable<CurveName>
	{
		private readonly string _name;

		public CurveName(string name)
		{
			if (name == null)
				throw new ArgumentNullException("name");
			_name = name;
		}

		public static explicit operator string(CurveName curveName) => curveName._name;

		public bool Equals(CurveName other) => string.Equals(_name, other._name, StringComparison.OrdinalIgnoreCase);

		public override bool Equals(object obj) => obj is CurveName other && Equals(other);

		/// <summary>
		/// A default CurveName has a null name; it hashes to 0 and equals only another default
		/// value.
		/// </summary>
		public override int GetHashCode() => _name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(_name);

		public override string ToString() => _name;
	}
}
