/*
 * Maps asymmetric algorithm names such as "ecdsa-sha2-nistp256" or "rsa…" to descriptors. Each
 * descriptor bundles a complex name, key info, capability flags, a factory for the algorithm
 * object and a lazily opened BCrypt algorithm handle. Lookups go through
 * TryFindDescriptorByComplexName, or through TryFindDescriptor, which first builds that name from
 * traits. A cache hit is returned as is; on a miss a descriptor is built according to the name's
 * prefix and stored in the shared static cache under that name. Every public lookup returns null
 * before touching the cache when CryptoSettings.IsBCryptSupported is false, because the static
 * constructor creates the cache only when it is true.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Rebex.Security.Cryptography.Cng
{
	internal sealed class BCryptAsymmetricAlgorithmDescriptor
	{
		/// <summary>
		/// Shared cache keyed by the exact name string given to the lookup, compared
		/// case-sensitively. It is null until InitDescriptors succeeds or ReinitDescriptors runs.
		/// Values can be null for EC curves rejected by the support checks.
		/// </summary>
		private static ConcurrentDictionary<string, BCryptAsymmetricAlgorithmDescriptor> _wellKnowDescriptors;
		/// <summary>
		/// Invoked by CreateAlgorithm with this descriptor as its argument, so the created
		/// algorithm can read the name, key info and handle from it.
		/// </summary>
		private readonly Func<BCryptAsymmetricAlgorithmDescriptor, BCryptAsymmetricAlgorithmBase> _algFactory;
		/// <summary>
		/// Opened on first use only, so descriptors that are built and then discarded never open a
		/// native handle.
		/// </summary>
		private readonly Lazy<BCryptAlgorithmHandle> _algorithmHandle;

		/// <summary>
		/// Runs before the first member access, so the lookups can rely on the cache existing
		/// whenever BCrypt is supported.
		/// </summary>
		static BCryptAsymmetricAlgorithmDescriptor()
		{
			InitDescriptors();
		}

		public BCryptAsymmetricAlgorithmDescriptor(BCryptAsymmetricAlgorithmComplexName complexName,
			BCryptAsymmetricAlgorithmKeyInfo keyInfo, Func<BCryptAsymmetricAlgorithmDescriptor, BCryptAsymmetricAlgorithmBase> algFactory,
			BCryptAlgorithmCapability bCryptAlgorithmCapability)
		{
			if (complexName == null) 
				throw new ArgumentNullException(nameof(complexName));
			if (keyInfo == null) 
				throw new ArgumentNullException(nameof(keyInfo));
			if (algFactory == null) 
				throw new ArgumentNullException(nameof(algFactory));
			// An empty flag set is rejected, so every descriptor has at least one capability.
			if (bCryptAlgorithmCapability == 0)
				throw new ArgumentException(nameof(bCryptAlgorithmCapability));

			ComplexName = complexName;
			KeyInfo = keyInfo;
			_algFactory = algFactory;

			// Each flag is tested separately. For RSA, DigitalSignature | EncryptDecrypt gives
			// HasDigitalSignatureCapability and HasEncryptDecryptCapability true and
			// HasDeriveKeyCapability false.
			HasDigitalSignatureCapability = (bCryptAlgorithmCapability & BCryptAlgorithmCapability.DigitalSignature) != 0;
			HasDeriveKeyCapability = (bCryptAlgorithmCapability & BCryptAlgorithmCapability.DeriveKey) != 0;
			HasEncryptDecryptCapability = (bCryptAlgorithmCapability & BCryptAlgorithmCapability.EncryptDecrypt) != 0;

			// ExecutionAndPublication makes concurrent first readers share a single handle. The
			// handle is opened for BCryptAlgorithmName, read from ComplexName at that moment.
			_algorithmHandle = new Lazy<BCryptAlgorithmHandle>(() => new BCryptAlgorithmHandle(BCryptAlgorithmName), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
		}

		public bool HasDigitalSignatureCapability { get; private set; }

		public bool HasDeriveKeyCapability { get; set; }

		public bool HasEncryptDecryptCapability { get; set; }

		/// <summary>
		/// The first read opens the BCrypt algorithm handle. Later reads return the same instance
		/// until ReinitDescriptors disposes it.
		/// </summary>
		public BCryptAlgorithmHandle AlgorithmHandle => _algorithmHandle.Value;

		public BCryptAsymmetricAlgorithmComplexName ComplexName { get; private set; }

		public BCryptAsymmetricAlgorithmKeyInfo KeyInfo { get; private set; }

		public BCryptAlgorithmName BCryptAlgorithmName => ComplexName.BCryptAlgorithmName;

		public AsymmetricKeyAlgorithmId AsymmetricKeyAlgorithmId => ComplexName.AsymmetricKeyAlgorithmId;

		/// <summary>
		/// Leaves the cache untouched when BCrypt is unsupported. Otherwise it disposes any cached
		/// handles and starts with an empty cache, just like ReinitDescriptors.
		/// </summary>
		public static void InitDescriptors()
		{
			if (!CryptoSettings.IsBCryptSupported) return;
			ReinitDescriptors();
		}

		/// <summary>
		/// Returns null when BCrypt is unsupported or the name is not recognised; throws only on a
		/// null name. allowUnsupportedAlgorithms affects only the EC branches.
		/// </summary>
		public static BCryptAsymmetricAlgorithmDescriptor TryFindDescriptorByComplexName(string complexName, bool allowUnsupportedAlgorithms = false)
		{
			if (complexName == null) 
				throw new ArgumentNullException(nameof(complexName));

			if (!CryptoSettings.IsBCryptSupported) return null;

			var trimmedComplexName = complexName;

			// The cache is checked first with the name exactly as given. Names already resolved,
			// including those cached as null, skip the prefix dispatch unless the cached value is
			// null.
			var desc = findDescriptor(trimmedComplexName);

			if (desc != null)
				return desc;

			// The EC prefixes are matched case-sensitively and only the listed curve names
			// succeed. Because "ecdh-" and "ecdsa-" begin with "ec", they never reach the "dh" or
			// "dsa" tests below.
			if (complexName.StartsWith("ecdh-"))
				return tryCreateDynamicECDHDescriptor(complexName, allowUnsupportedAlgorithms);
			if (complexName.StartsWith("ecdsa-"))
				return tryCreateDynamicECDSADescriptor(complexName, allowUnsupportedAlgorithms);

			// The prefix is matched case-insensitively, but the key info lookup decides whether a
			// descriptor is actually created. For example, "dh" alone still returns null if no key
			// info exists for it.
			if (complexName.StartsWith("dh", StringComparison.OrdinalIgnoreCase))
				return tryCreateDynamicDhDescriptor(complexName);
			if (complexName.StartsWith("rsa", StringComparison.OrdinalIgnoreCase))
				return tryCreateDynamicRsaDescriptor(complexName);
			if (complexName.StartsWith("dsa", StringComparison.OrdinalIgnoreCase))
				return tryCreateDynamicDsaDescriptor(complexName);

			return null;
		}

		/// <summary>
		/// Throws for null or invalid traits even when BCrypt is unsupported; the support check
		/// comes only after validation.
		/// </summary>
		public static BCryptAsymmetricAlgorithmDescriptor TryFindDescriptor(BCryptAlgorithmTraits bCryptAlgorithmTraits)
		{
			if (bCryptAlgorithmTraits == null)
				throw new ArgumentNullException(nameof(bCryptAlgorithmTraits));
			if (bCryptAlgorithmTraits.IsInvalid())
				throw new ArgumentException(nameof(bCryptAlgorithmTraits));

			if (!CryptoSettings.IsBCryptSupported) return null;

			var complexName = bCryptAlgorithmTraits.GenerateComplexName();
			// Called without allowUnsupportedAlgorithms, so brainpool, secp256k1 and curve25519
			// descriptors come back only when the platform and FIPS checks allow them.
			return TryFindDescriptorByComplexName(complexName);
		}

		/// <summary>
		/// Each call asks the factory for a new algorithm object bound to this descriptor.
		/// </summary>
		public BCryptAsymmetricAlgorithmBase CreateAlgorithm()
		{
			return _algFactory(this);
		}

		/// <summary>
		/// Cached descriptors keep the handles they opened, so the handles are disposed before the
		/// cache is dropped. The ?. skips the null values that EC lookups can store.
		/// </summary>
		public static void ReinitDescriptors()
		{
			if (_wellKnowDescriptors != null)
			{
				foreach (var descriptor in _wellKnowDescriptors.Values)
					descriptor?.AlgorithmHandle.Dispose();
			}

			// Descriptors handed out earlier stay usable as objects, but they are no longer found
			// by lookups; new lookups build fresh descriptors with new handles.
			_wellKnowDescriptors = new ConcurrentDictionary<string, BCryptAsymmetricAlgorithmDescriptor>();
		}

		public override string ToString()
		{
			return $"{nameof(KeyInfo)}: {KeyInfo}, {nameof(BCryptAlgorithmName)}: {BCryptAlgorithmName}";
		}

		/// <summary>
		/// RSA descriptors carry both signature and encryption capability and no tag; the key size
		/// comes entirely from keyInfo.
		/// </summary>
		private static BCryptAsymmetricAlgorithmDescriptor createRsaDescriptor(BCryptAsymmetricAlgorithmKeyInfo keyInfo)
		{
			return new BCryptAsymmetricAlgorithmDescriptor(new BCryptAsymmetricAlgorithmComplexName("rsa", BCryptAsymmetricAlgorithmTag.None, BCryptAlgorithmName.Rsa, AsymmetricKeyAlgorithmId.RSA),
				keyInfo, BCryptAsymmetricAlgorithmFactories.CreateRSA, BCryptAlgorithmCapability.DigitalSignature | BCryptAlgorithmCapability.EncryptDecrypt);
		}

		/// <summary>
		/// DH descriptors carry only key derivation, with the Diffie–Hellman tag.
		/// </summary>
		private static BCryptAsymmetricAlgorithmDescriptor createDhDescriptor(BCryptAsymmetricAlgorithmKeyInfo keyInfo)
		{
			return new BCryptAsymmetricAlgorithmDescriptor(new BCryptAsymmetricAlgorithmComplexName("dh", BCryptAsymmetricAlgorithmTag.DiffieHellmanTag, BCryptAlgorithmName.Dh, AsymmetricKeyAlgorithmId.DiffieHellman),
				keyInfo, BCryptAsymmetricAlgorithmFactories.CreateDiffieHellman, BCryptAlgorithmCapability.DeriveKey);
		}

		/// <summary>
		/// DSA descriptors carry only signature capability.
		/// </summary>
		private static BCryptAsymmetricAlgorithmDescriptor createDsaDescriptor(BCryptAsymmetricAlgorithmKeyInfo keyInfo)
		{
			return new BCryptAsymmetricAlgorithmDescriptor(new BCryptAsymmetricAlgorithmComplexName("dsa", BCryptAsymmetricAlgorithmTag.None, BCryptAlgorithmName.Dsa, AsymmetricKeyAlgorithmId.DSA),
				keyInfo, BCryptAsymmetricAlgorithmFactories.CreateDSA, BCryptAlgorithmCapability.DigitalSignature);
		}

		private static BCryptAsymmetricAlgorithmKeyInfo createKeyInfoForComplexName(string complexName)
		{
			// Returns null for names with no known key info, which makes the dynamic RSA, DSA and
			// DH builders return null without caching anything.
			return BCryptAsymmetricAlgorithmKeyInfo.TryGetKeyInfoForName(complexName);
		}

		private static BCryptAsymmetricAlgorithmDescriptor tryCreateDynamicRsaDescriptor(string complexAlgName)
		{
			var keyInfo = createKeyInfoForComplexName(complexAlgName);
			if (keyInfo == null) return null;

			// A descriptor is built before the cache insert. Only the stored one has its handle
			// opened on use.
			var desc = createRsaDescriptor(keyInfo);

			// If two threads race on the same name, GetOrAdd keeps the first stored descriptor and
			// both callers get it; the other instance is dropped before its Lazy handle is
			// created.
			return _wellKnowDescriptors.GetOrAdd(complexAlgName, desc);
		}

		private static BCryptAsymmetricAlgorithmDescriptor tryCreateDynamicDsaDescriptor(string complexAlgName)
		{
			var keyInfo = createKeyInfoForComplexName(complexAlgName);
			if (keyInfo == null) return null;

			var desc = createDsaDescriptor(keyInfo);

			return _wellKnowDescriptors.GetOrAdd(complexAlgName, desc);
		}

		private static BCryptAsymmetricAlgorithmDescriptor tryCreateDynamicDhDescriptor(string complexAlgName)
		{
			var keyInfo = createKeyInfoForComplexName(complexAlgName);
			if (keyInfo == null) return null;

			var desc = createDhDescriptor(keyInfo);

			return _wellKnowDescriptors.GetOrAdd(complexAlgName, desc);
		}

		/// <summary>
		/// Builds descriptors for the eight ECDSA curve names. The NIST curves are always built.
		/// The brainpool, secp256k1 and curve25519 curves are built only if the support check
		/// passes or the caller allows unsupported algorithms.
		/// </summary>
		private static BCryptAsymmetricAlgorithmDescriptor tryCreateDynamicECDSADescriptor(string complexAlgName, bool allowUnsupportedAlgorithms)
		{
			BCryptAsymmetricAlgorithmDescriptor descriptor = null;
			var capability = default(BCryptAlgorithmCapability);

			// Fails for any name outside the eight cases below, so the switch never reaches a name
			// without a complex name.
			var (success, complexName) = createECDSAComplexName(complexAlgName);
			if (!success) 
				return null;

			switch (complexAlgName)
			{
			case "ecdsa-sha2-nistp256":
				capability = BCryptAlgorithmCapability.DigitalSignature;
				descriptor = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key256),
					BCryptAsymmetricAlgorithmFactories.CreateECDSA, capability);
				break;
			case "ecdsa-sha2-nistp384":
				capability = BCryptAlgorithmCapability.DigitalSignature;
				descriptor = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key384),
					BCryptAsymmetricAlgorithmFactories.CreateECDSA, capability);
				break;
			case "ecdsa-sha2-nistp521":
				capability = BCryptAlgorithmCapability.DigitalSignature;
				// The P-521 curve uses Key521, while the brainpool 512-bit curve below uses
				// Key512.
				descriptor = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key521),
					BCryptAsymmetricAlgorithmFactories.CreateECDSA, capability);
				break;
			case "ecdsa-sha2-brainpoolp256r1":
				capability = BCryptAlgorithmCapability.DigitalSignature;
				var brainpoolP256R1Desc = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key256),
					BCryptAsymmetricAlgorithmFactories.CreateECDSA, capability);
				// With allowUnsupportedAlgorithms set, the descriptor is returned without being
				// cached. A later lookup without the flag therefore still runs the support check.
				if (!allowUnsupportedAlgorithms)
					descriptor = (isBrainpoolAndSecPk1Supported()) ? brainpoolP256R1Desc : null;
				else
					return brainpoolP256R1Desc;
				break;
			case "ecdsa-sha2-brainpoolp384r1":
				capability = BCryptAlgorithmCapability.DigitalSignature;
				var brainpoolP384R1Desc = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key384),
					BCryptAsymmetricAlgorithmFactories.CreateECDSA, capability);
				if (!allowUnsupportedAlgorithms)
					descriptor = (isBrainpoolAndSecPk1Supported()) ? brainpoolP384R1Desc : null;
				else
					return brainpoolP384R1Desc;
				break;
			case "ecdsa-sha2-brainpoolp512r1":
				capability = BCryptAlgorithmCapability.DigitalSignature;
				var brainpoolP512R1Desc = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key512),
					BCryptAsymmetricAlgorithmFactories.CreateECDSA, capability);
				if (!allowUnsupportedAlgorithms)
					descriptor = (isBrainpoolAndSecPk1Supported()) ? brainpoolP512R1Desc : null;
				else
					return brainpoolP512R1Desc;
				break;
			case "ecdsa-sha2-secp256k1":
				capability = BCryptAlgorithmCapability.DigitalSignature;
				var sep256k1Desc = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key256),
					BCryptAsymmetricAlgorithmFactories.CreateECDSA, capability);
				if (!allowUnsupportedAlgorithms)
					descriptor = (isBrainpoolAndSecPk1Supported()) ? sep256k1Desc : null;
				else
					return sep256k1Desc;
				break;
			case "ecdsa-sha2-curve25519":
				capability = BCryptAlgorithmCapability.DigitalSignature;
				// Curve25519 uses Key255 and its own support check rather than the brainpool one.
				var ecdsaDesc = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key255),
					BCryptAsymmetricAlgorithmFactories.CreateECDSA, capability);
				if (!allowUnsupportedAlgorithms)
					descriptor = (isCurve25519Supported()) ? ecdsaDesc : null;
				else
					return ecdsaDesc;
				break;
			}

			// For NIST curves this caches a real descriptor. For rejected curves it caches null,
			// so the result matches the support check made on the first lookup.
			return _wellKnowDescriptors.GetOrAdd(complexAlgName, descriptor);
		}

		/// <summary>
		/// The ECDH counterpart of the ECDSA builder: the same curve set, the same support rules
		/// and the same caching behaviour, but with DeriveKey capability and the ECDH factory.
		/// </summary>
		private static BCryptAsymmetricAlgorithmDescriptor tryCreateDynamicECDHDescriptor(string complexAlgName, bool allowUnsupportedAlgorithms)
		{
			BCryptAsymmetricAlgorithmDescriptor descriptor = null;
			var capability = default(BCryptAlgorithmCapability);

			var (success, complexName) = createECDHComplexName(complexAlgName);
			if (!success) 
				return null;

			switch (complexAlgName)
			{
			case "ecdh-sha2-nistp256":
				capability = BCryptAlgorithmCapability.DeriveKey;
				descriptor = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key256), BCryptAsymmetricAlgorithmFactories.CreateECDH, capability);
				break;
			case "ecdh-sha2-nistp384":
				capability = BCryptAlgorithmCapability.DeriveKey;
				descriptor = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key384), BCryptAsymmetricAlgorithmFactories.CreateECDH, capability);
				break;
			case "ecdh-sha2-nistp521":
				capability = BCryptAlgorithmCapability.DeriveKey;
				descriptor = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key521), BCryptAsymmetricAlgorithmFactories.CreateECDH, capability);
				break;
			case "ecdh-sha2-brainpoolp256r1":
				capability = BCryptAlgorithmCapability.DeriveKey;
				var brainpoolP256R1Desc = new BCryptAsymmetricAlgorithmDescriptor(
					complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key256),
					BCryptAsymmetricAlgorithmFactories.CreateECDH, capability);
				if (!allowUnsupportedAlgorithms)
					descriptor = (isBrainpoolAndSecPk1Supported()) ? brainpoolP256R1Desc : null;
				else
					return brainpoolP256R1Desc;
				break;
			case "ecdh-sha2-brainpoolp384r1":
				capability = BCryptAlgorithmCapability.DeriveKey;
				var brainpoolP384R1Desc = new BCryptAsymmetricAlgorithmDescriptor(
					complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key384),
					BCryptAsymmetricAlgorithmFactories.CreateECDH, capability);
				if (!allowUnsupportedAlgorithms)
					descriptor = (isBrainpoolAndSecPk1Supported()) ? brainpoolP384R1Desc : null;
				else
					return brainpoolP384R1Desc;
				break;
			case "ecdh-sha2-brainpoolp512r1":
				capability = BCryptAlgorithmCapability.DeriveKey;
				var brainpoolP512R1Desc = new BCryptAsymmetricAlgorithmDescriptor(
					complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key512),
					BCryptAsymmetricAlgorithmFactories.CreateECDH, capability);
				if (!allowUnsupportedAlgorithms)
					descriptor = (isBrainpoolAndSecPk1Supported()) ? brainpoolP512R1Desc : null;
				else
					return brainpoolP512R1Desc;
				break;
			case "ecdh-sha2-secp256k1":
				capability = BCryptAlgorithmCapability.DeriveKey;
				var sec256k1Desc = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key256),
					BCryptAsymmetricAlgorithmFactories.CreateECDH, capability);
				if (!allowUnsupportedAlgorithms)
					descriptor = (isBrainpoolAndSecPk1Supported()) ? sec256k1Desc : null;
				else
					return sec256k1Desc;
				break;
			case "ecdh-sha2-curve25519":
				capability = BCryptAlgorithmCapability.DeriveKey;
				var ecdhDesc = new BCryptAsymmetricAlgorithmDescriptor(complexName, BCryptAsymmetricAlgorithmKeyInfo.ForEccKeyBlob(complexName, BCryptAsymmetricAlgorithmKeySize.Key255),
					BCryptAsymmetricAlgorithmFactories.CreateECDH, capability);
				if (!allowUnsupportedAlgorithms)
					descriptor = (isCurve25519Supported()) ? ecdhDesc : null;
				else
					return ecdhDesc;
				break;
			}

			// As in the ECDSA builder, rejected curves are cached as null and
			// unsupported-but-allowed ones are not cached.
			return _wellKnowDescriptors.GetOrAdd(complexAlgName, descriptor);
		}

		private static BCryptAsymmetricAlgorithmDescriptor findDescriptor(string complexName)
		{
			// A missing key and a cached null both come back as null here, so callers cannot tell
			// them apart.
			_wellKnowDescriptors.TryGetValue(complexName, out var desc);
			return desc;
		}

		/// <summary>
		/// Returns success with the complex name for the eight known ECDSA names, and false with
		/// null for any other string, including names differing only in case.
		/// </summary>
		private static (bool, BCryptAsymmetricAlgorithmComplexName) createECDSAComplexName(string rawComplexName)
		{
			switch (rawComplexName)
			{
			case "ecdsa-sha2-nistp256":
				// The NIST curves use DsaTag, while the other curves below use GenericDsaTag; each
				// maps to its own BCrypt algorithm name.
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.DsaTag, BCryptAlgorithmName.ECDsaP256, AsymmetricKeyAlgorithmId.ECDsa));
			case "ecdsa-sha2-nistp384":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.DsaTag, BCryptAlgorithmName.ECDsaP384, AsymmetricKeyAlgorithmId.ECDsa));
			case "ecdsa-sha2-nistp521":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.DsaTag, BCryptAlgorithmName.ECDsaP521, AsymmetricKeyAlgorithmId.ECDsa));
			case "ecdsa-sha2-brainpoolp256r1":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericDsaTag, BCryptAlgorithmName.ECDSABrainpoolP256R1, AsymmetricKeyAlgorithmId.ECDsa));
			case "ecdsa-sha2-brainpoolp384r1":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericDsaTag, BCryptAlgorithmName.ECDSABrainpoolP384R1, AsymmetricKeyAlgorithmId.ECDsa));
			case "ecdsa-sha2-brainpoolp512r1":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericDsaTag, BCryptAlgorithmName.ECDSABrainpoolP512R1, AsymmetricKeyAlgorithmId.ECDsa));
			case "ecdsa-sha2-secp256k1":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericDsaTag, BCryptAlgorithmName.EcdsaSecP256K1, AsymmetricKeyAlgorithmId.ECDsa));
			case "ecdsa-sha2-curve25519":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericDsaTag, BCryptAlgorithmName.Ecdsa25519, AsymmetricKeyAlgorithmId.ECDsa));
			default:
				return (false, default(BCryptAsymmetricAlgorithmComplexName));
			}
		}

		private static (bool, BCryptAsymmetricAlgorithmComplexName) createECDHComplexName(string rawComplexName)
		{
			switch (rawComplexName)
			{
			case "ecdh-sha2-nistp256":
				// The NIST curves use DiffieHellmanTag, while the other curves below use
				// GenericECDHTag.
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.DiffieHellmanTag, BCryptAlgorithmName.ECDiffieHellmanP256, AsymmetricKeyAlgorithmId.ECDH));
			case "ecdh-sha2-nistp384":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.DiffieHellmanTag, BCryptAlgorithmName.ECDiffieHellmanP384, AsymmetricKeyAlgorithmId.ECDH));
			case "ecdh-sha2-nistp521":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.DiffieHellmanTag, BCryptAlgorithmName.ECDiffieHellmanP521, AsymmetricKeyAlgorithmId.ECDH));
			case "ecdh-sha2-brainpoolp256r1":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericECDHTag, BCryptAlgorithmName.ECDHBrainpoolP256R1, AsymmetricKeyAlgorithmId.ECDH));
			case "ecdh-sha2-brainpoolp384r1":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericECDHTag, BCryptAlgorithmName.ECDHBrainpoolP384R1, AsymmetricKeyAlgorithmId.ECDH));
			case "ecdh-sha2-brainpoolp512r1":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericECDHTag, BCryptAlgorithmName.ECDHBrainpoolP512R1, AsymmetricKeyAlgorithmId.ECDH));
			case "ecdh-sha2-secp256k1":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericECDHTag, BCryptAlgorithmName.EcdhSecP256K1, AsymmetricKeyAlgorithmId.ECDH));
			case "ecdh-sha2-curve25519":
				return (true, new BCryptAsymmetricAlgorithmComplexName(rawComplexName, BCryptAsymmetricAlgorithmTag.GenericECDHTag, BCryptAlgorithmName.Ecdh25519, AsymmetricKeyAlgorithmId.ECDH));
			default:
				return (false, default(BCryptAsymmetricAlgorithmComplexName));
			}
		}

		/// <summary>
		/// FIPS-only mode rejects these curves whatever the platform reports; the platform check
		/// runs only when FIPS-only mode is off.
		/// </summary>
		private static bool isBrainpoolAndSecPk1Supported()
		{
			return !CryptoSettings.UseFipsAlgorithmsOnly && AlgorithmSupport.IsBrainpoolAndSecP256K1Supported();
		}

		private static bool isCurve25519Supported()
		{
			// The same FIPS gate as above, with the platform check for curve25519 instead.
			return !CryptoSettings.UseFipsAlgorithmsOnly && AlgorithmSupport.IsCurve25519Supported();
		}
	}
}
