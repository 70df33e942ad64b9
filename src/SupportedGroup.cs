/*
 * Represents a named key-exchange group (elliptic curves and finite-field Diffie-Hellman groups)
 * along with a flag saying whether a client key share is generated with the ClientHello. A static
 * constructor builds one shared instance per group, and the static properties expose those
 * instances. Each instance works out its availability lazily through CheckAvailability and caches
 * the result. RefreshAllAvailability rechecks only the groups cached as unavailable. EnumerateAll
 * runs that refresh and then yields the available groups in a fixed preference order. Equality and
 * hashing use the name, compared case-insensitively, and the key-share flag, but not Id.
 */
using System;
using System.Collections.Generic;
using Rebex.Security.Cryptography;

public sealed class SupportedGroup : IEquatable<SupportedGroup> {
	/// <summary>
	/// The name is resolved through TlsHelpers.ParseNamedGroup. If that yields NamedGroup2.None,
	/// the chained constructor throws ArgumentException.
	/// </summary>
	public SupportedGroup(string name, bool generateKeyShareInClientHello = true) : this(name, TlsHelpers.ParseNamedGroup(name), generateKeyShareInClientHello) {
	}

	/// <summary>
	/// Name is stored exactly as given, without normalizing case. Equals and GetHashCode compensate
	/// by ignoring case.
	/// </summary>
	internal SupportedGroup(string name, NamedGroup2 id, bool generateKeyShareInClientHello = true) {
		if (id == NamedGroup2.None) throw new ArgumentException("name");
		this.Name = name;
		this.Id = id;
		this.GenerateKeyShareInClientHello = generateKeyShareInClientHello;
	}

	/// <summary>
	/// The first read runs CheckAvailability and stores the result in isAvailable. Later reads
	/// return the cached value until RefreshAvailability overwrites it. There is no locking, so
	/// concurrent first reads may each run the check, and the last write is kept.
	/// </summary>
	public bool IsAvailable => this.isAvailable ?? (bool)(this.isAvailable = new bool?(this.CheckAvailability())).GetValueOrDefault();

	public string Name {
		get { return this.name; }
		private set { this.name = value; }
	}

	/// <summary>
	/// Indicates whether a key share for the client side will be generated together with <see cref="T:ClientHello" />.
	/// Default value is <see langword="true" />.
	/// </summary>
	public bool GenerateKeyShareInClientHello {
		get { return this.generateKeyShareInClientHello; }
		private set { this.generateKeyShareInClientHello = value; }
	}

	internal NamedGroup2 Id {
		get { return this.id; }
		private set { this.id = value; }
	}
	/// <summary>
	/// These properties return shared instances, and every one of them is created with the
	/// key-share flag set to true. A group built by a caller with the same name in any casing and
	/// the flag true compares equal to the matching shared instance.
	/// </summary>
	public static SupportedGroup Secp256r1 => SupportedGroup.secp256r1;

	public static SupportedGroup Secp384r1 => SupportedGroup.secp384r1;

	public static SupportedGroup Secp521r1 => SupportedGroup.secp521r1;

	public static SupportedGroup X25519 => SupportedGroup.x25519;

	internal static SupportedGroup X448 => SupportedGroup.x448;

	public static SupportedGroup Ffdhe2048 => SupportedGroup.ffdhe2048;

	public static SupportedGroup Ffdhe3072 => SupportedGroup.ffdhe3072;

	public static SupportedGroup Ffdhe4096 => SupportedGroup.ffdhe4096;

	internal static SupportedGroup Ffdhe6144 => SupportedGroup.ffdhe6144;

	internal static SupportedGroup Ffdhe8192 => SupportedGroup.ffdhe8192;

	public static SupportedGroup BrainpoolP256r1 => SupportedGroup.brainpoolP256r1;

	public static SupportedGroup BrainpoolP384r1 => SupportedGroup.brainpoolP384r1;

	public static SupportedGroup BrainpoolP512r1 => SupportedGroup.brainpoolP512r1;

	static SupportedGroup() {
		SupportedGroup.secp256r1 = new SupportedGroup("secp256r1", NamedGroup2.Secp256r1, true);
		SupportedGroup.secp384r1 = new SupportedGroup("secp384r1", NamedGroup2.Secp384r1, true);
		SupportedGroup.secp521r1 = new SupportedGroup("secp521r1", NamedGroup2.Secp521r1, true);
		SupportedGroup.brainpoolP256r1 = new SupportedGroup("brainpoolP256r1tls13", NamedGroup2.BrainpoolP256r1Tls13, true);
		SupportedGroup.brainpoolP384r1 = new SupportedGroup("brainpoolP384r1tls13", NamedGroup2.BrainpoolP384r1Tls13, true);
		SupportedGroup.brainpoolP512r1 = new SupportedGroup("brainpoolP512r1tls13", NamedGroup2.BrainpoolP512r1Tls13, true);
		SupportedGroup.x25519 = new SupportedGroup("x25519", NamedGroup2.X25519, true);
		SupportedGroup.x448 = new SupportedGroup("x448", NamedGroup2.X448, true);
		SupportedGroup.ffdhe2048 = new SupportedGroup("ffdhe2048", NamedGroup2.Ffdhe2048, true);
		SupportedGroup.ffdhe3072 = new SupportedGroup("ffdhe3072", NamedGroup2.Ffdhe3072, true);
		SupportedGroup.ffdhe4096 = new SupportedGroup("ffdhe4096", NamedGroup2.Ffdhe4096, true);
		SupportedGroup.ffdhe6144 = new SupportedGroup("ffdhe6144", NamedGroup2.Ffdhe6144, true);
		SupportedGroup.ffdhe8192 = new SupportedGroup("ffdhe8192", NamedGroup2.Ffdhe8192, true);
	}

	/// <summary>
	/// Id is not compared here. For example, "X25519" and "x25519" with both flags true are equal,
	/// while the same name with flags true and false is not.
	/// </summary>
	public bool Equals(SupportedGroup other) {
		bool result;
		if ((object)other == null) {
			result = false;
		} else if (object.ReferenceEquals(this, other)) {
			result = true;
		} else if (!string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase)) {
			result = false;
		} else {
			result = (this.GenerateKeyShareInClientHello == other.GenerateKeyShareInClientHello);
		}
		return result;
	}

	public override bool Equals(object obj) {
		bool result;
		if (obj == null) {
			result = false;
		} else if (object.ReferenceEquals(this, obj)) {
			result = true;
		} else if (obj.GetType() != this.GetType()) {
			result = false;
		} else {
			result = this.Equals((SupportedGroup)obj);
		}
		return result;
	}

	/// <summary>
	/// This agrees with Equals because both use OrdinalIgnoreCase on Name plus the flag. The
	/// multiplication by 397 may overflow, and in the default unchecked context it wraps instead of
	/// throwing.
	/// </summary>
	public override int GetHashCode() => (StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name) * 397 ^ this.GenerateKeyShareInClientHello.GetHashCode());

	public override string ToString() => StringFormatter.Format("Name: {0}, GenerateKeyShareInClientHello: {1}", new object[]{
		this.Name,
		this.GenerateKeyShareInClientHello
	});

	/// <summary>
	/// Passes the numeric Id, not Name, so the resulting settings do not depend on how the name was
	/// cased.
	/// </summary>
	internal GroupSelection CreateKeyShareSettings() => new GroupSelection(this.Id, this.GenerateKeyShareInClientHello);

	/// <summary>
	/// This checks only x25519, the secp curves and the brainpool curves; x448 and the ffdhe groups
	/// are ignored. Evaluation stops at the first available group, so availability for the
	/// remaining groups may stay uncomputed.
	/// </summary>
	internal static bool IsAnyGroupAvailable() => SupportedGroup.x25519.IsAvailable || (SupportedGroup.secp256r1.IsAvailable || (SupportedGroup.secp384r1.IsAvailable || (SupportedGroup.secp521r1.IsAvailable || (SupportedGroup.brainpoolP256r1.IsAvailable || (SupportedGroup.brainpoolP384r1.IsAvailable || SupportedGroup.brainpoolP512r1.IsAvailable)))));

	/// <summary>
	/// Overwrites the cache unconditionally, whatever value it held before.
	/// </summary>
	internal void RefreshAvailability() => this.isAvailable = new bool?(this.CheckAvailability());

	/// <summary>
	/// This is an iterator, so RefreshAllAvailability runs only when enumeration starts, not when
	/// the method is called. It runs again on every new enumeration. The yield order differs from
	/// the order used in IsAnyGroupAvailable.
	/// </summary>
	internal static IEnumerable<SupportedGroup> EnumerateAll() {
		SupportedGroup.RefreshAllAvailability();
		if (SupportedGroup.x25519.IsAvailable) {
			yield return SupportedGroup.x25519;
		}
		if (SupportedGroup.secp256r1.IsAvailable) {
			yield return SupportedGroup.secp256r1;
		}
		if (SupportedGroup.secp384r1.IsAvailable) {
			yield return SupportedGroup.secp384r1;
		}
		if (SupportedGroup.secp521r1.IsAvailable) {
			yield return SupportedGroup.secp521r1;
		}
		if (SupportedGroup.x448.IsAvailable) {
			yield return SupportedGroup.x448;
		}
		if (SupportedGroup.brainpoolP256r1.IsAvailable) {
			yield return SupportedGroup.brainpoolP256r1;
		}
		if (SupportedGroup.brainpoolP384r1.IsAvailable) {
			yield return SupportedGroup.brainpoolP384r1;
		}
		if (SupportedGroup.brainpoolP512r1.IsAvailable) {
			yield return SupportedGroup.brainpoolP512r1;
		}
		if (SupportedGroup.ffdhe2048.IsAvailable) {
			yield return SupportedGroup.ffdhe2048;
		}
		if (SupportedGroup.ffdhe3072.IsAvailable) {
			yield return SupportedGroup.ffdhe3072;
		}
		if (SupportedGroup.ffdhe4096.IsAvailable) {
			yield return SupportedGroup.ffdhe4096;
		}
		if (SupportedGroup.ffdhe6144.IsAvailable) {
			yield return SupportedGroup.ffdhe6144;
		}
		if (SupportedGroup.ffdhe8192.IsAvailable) {
			yield return SupportedGroup.ffdhe8192;
		}
		yield break;
	}

	/// <summary>
	/// A group already cached as available is never rechecked and stays available. For a group not
	/// yet checked, reading IsAvailable computes it first, and if that result is false it is
	/// checked a second time straight away.
	/// </summary>
	internal static void RefreshAllAvailability() {
		if (!SupportedGroup.x25519.IsAvailable) {
			SupportedGroup.x25519.RefreshAvailability();
		}
		if (!SupportedGroup.secp256r1.IsAvailable) {
			SupportedGroup.secp256r1.RefreshAvailability();
		}
		if (!SupportedGroup.secp384r1.IsAvailable) {
			SupportedGroup.secp384r1.RefreshAvailability();
		}
		if (!SupportedGroup.secp521r1.IsAvailable) {
			SupportedGroup.secp521r1.RefreshAvailability();
		}
		if (!SupportedGroup.x448.IsAvailable) {
			SupportedGroup.x448.RefreshAvailability();
		}
		if (!SupportedGroup.brainpoolP256r1.IsAvailable) {
			SupportedGroup.brainpoolP256r1.RefreshAvailability();
		}
		if (!SupportedGroup.brainpoolP384r1.IsAvailable) {
			SupportedGroup.brainpoolP384r1.RefreshAvailability();
		}
		if (!SupportedGroup.brainpoolP512r1.IsAvailable) {
			SupportedGroup.brainpoolP512r1.RefreshAvailability();
		}
		if (!SupportedGroup.ffdhe2048.IsAvailable) {
			SupportedGroup.ffdhe2048.RefreshAvailability();
		}
		if (!SupportedGroup.ffdhe3072.IsAvailable) {
			SupportedGroup.ffdhe3072.RefreshAvailability();
		}
		if (!SupportedGroup.ffdhe4096.IsAvailable) {
			SupportedGroup.ffdhe4096.RefreshAvailability();
		}
		if (!SupportedGroup.ffdhe6144.IsAvailable) {
			SupportedGroup.ffdhe6144.RefreshAvailability();
		}
		if (!SupportedGroup.ffdhe8192.IsAvailable) {
			SupportedGroup.ffdhe8192.RefreshAvailability();
		}
	}

	/// <summary>
	/// Any exception from a probe is treated as unavailable. That false value is then cached until
	/// the next refresh.
	/// </summary>
	private bool CheckAvailability() {
		try {
			switch (this.Id) {
			// None, Ffdhe6144 and Ffdhe8192 are always reported unavailable, whatever the platform
			// supports.
			case NamedGroup2.None:
			case NamedGroup2.Ffdhe6144:
			case NamedGroup2.Ffdhe8192:
				return false;
			case NamedGroup2.Secp256r1:
				// The curve groups are probed for TLS 1.3 using the matching algorithm identifier.
				return TlsHelloWriter.IsCurveSupported(TlsProtocolVersion.Tls13, AlgorithmIds.EcdhNistP256);
			case NamedGroup2.Secp384r1:
				return TlsHelloWriter.IsCurveSupported(TlsProtocolVersion.Tls13, AlgorithmIds.EcdhNistP384);
			case NamedGroup2.Secp521r1:
				return TlsHelloWriter.IsCurveSupported(TlsProtocolVersion.Tls13, AlgorithmIds.EcdhNistP521);
			case NamedGroup2.X25519:
				return TlsHelloWriter.IsCurveSupported(TlsProtocolVersion.Tls13, AlgorithmIds.Curve25519);
			case NamedGroup2.BrainpoolP256r1Tls13:
				return TlsHelloWriter.IsCurveSupported(TlsProtocolVersion.Tls13, AlgorithmIds.EcdhBrainpoolP256R1);
			case NamedGroup2.BrainpoolP384r1Tls13:
				return TlsHelloWriter.IsCurveSupported(TlsProtocolVersion.Tls13, AlgorithmIds.EcdhBrainpoolP384R1);
			case NamedGroup2.Ffdhe2048:
				// While FeatureFlags2.EnableSessionTickets is true, the finite-field groups report
				// unavailable regardless of Diffie-Hellman support. The same check guards 3072 and
				// 4096.
				if (FeatureFlags2.EnableSessionTickets) {
					return false;
				}
				// The key size passed is the group's bit length, for example 2048 for ffdhe2048.
				return AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.DiffieHellman, null, 2048);
			case NamedGroup2.Ffdhe3072:
				if (FeatureFlags2.EnableSessionTickets) {
					return false;
				}
				return AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.DiffieHellman, null, 3072);
			case NamedGroup2.BrainpoolP512r1Tls13:
				return TlsHelloWriter.IsCurveSupported(TlsProtocolVersion.Tls13, AlgorithmIds.EcdhBrainpoolP512R1);
			// X448 is always reported unavailable, even though EnumerateAll and
			// RefreshAllAvailability still query it.
			case NamedGroup2.X448:
				return false;
			case NamedGroup2.Ffdhe4096:
				if (FeatureFlags2.EnableSessionTickets) {
					return false;
				}
				return AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.DiffieHellman, null, 4096);
			}
			// Any Id not listed above falls through to unavailable.
			return false;
		} catch {
			return false;
		}
	}

	/// <summary>
	/// These static fields are assigned once in the static constructor and shared by all callers.
	/// </summary>
	private static SupportedGroup secp256r1;

	private static SupportedGroup secp384r1;

	private static SupportedGroup secp521r1;

	private static SupportedGroup brainpoolP256r1;

	private static SupportedGroup brainpoolP384r1;

	private static SupportedGroup brainpoolP512r1;

	private static SupportedGroup x25519;

	private static SupportedGroup x448;

	private static SupportedGroup ffdhe2048;

	private static SupportedGroup ffdhe3072;

	private static SupportedGroup ffdhe4096;

	private static SupportedGroup ffdhe6144;

	private static SupportedGroup ffdhe8192;

	/// <summary>
	/// Null means availability has not been checked yet; otherwise it holds the last checked
	/// result.
	/// </summary>
	private bool? isAvailable;

	private string name;

	private bool generateKeyShareInClientHello;

	/// <summary>
	/// Id is set only by the constructor and is not part of equality or the hash code.
	/// </summary>
	private NamedGroup2 id;
}
