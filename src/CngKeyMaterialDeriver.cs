/*
 * Derives key material from a secret agreement between a stored private key handle and a stored
 * public key handle, through the native DeriveKey call. DeriveKeyMaterial picks one helper per
 * derivation function name. Each helper makes a fresh agreement through CreateSecret and disposes
 * it when the derivation returns. Before that, the helpers that take parameters gather the
 * optional values into a ManagedBuffer array sized by matching Count* checks and pass it with the
 * function name to DeriveKey, which sizes and fills the output in two native calls.
 */
using System;
using System.Security.Cryptography;

internal class CngKeyMaterialDeriver : KeyMaterialDeriver
{
    private readonly BCryptNative.BCryptHandle m_publicKey;
    private readonly BCryptNative.BCryptHandle m_privateKey;
    /// <summary>
    /// Written by CreateSecret as the out target of the agreement call; the same handle is returned
    /// to the calling derive method, which disposes it.
    /// </summary>
    private BCryptNative.BCryptHashHandle m_secret;

    public CngKeyMaterialDeriver(BCryptNative.BCryptHandle privateKey, BCryptNative.BCryptHandle publicKey)
    {
        m_privateKey = privateKey;
        m_publicKey = publicKey;
    }

    private void DisposePublicKey() => m_publicKey.Dispose();

    /// <summary>
    /// When disposing, the public key handle is released before the base dispose runs; on the
    /// finalizer path nothing is released here.
    /// </summary>
    internal override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposePublicKey();
        }
        base.Dispose(disposing);
    }

    public override byte[] DeriveKeyMaterial(KeyDerivationParameters parameters)
    {
        // Names are matched exactly and case-sensitively; any other value, including a null name,
        // falls to default and throws CryptographicException.
        switch (parameters.KeyDerivationFunction)
        {
            case "HASH":
                return DeriveHash(parameters);
            case "HMAC":
                return DeriveHmac(parameters);
            case "TLS_PRF":
                return DeriveTlsPrf(parameters);
            case "TRUNCATE":
                return DeriveTruncate();
            default:
                throw new CryptographicException("Unsupported key derivation function.");
        }
    }

    /// <summary>
    /// TRUNCATE reads no parameters, so the native call gets the default empty buffer set.
    /// </summary>
    private byte[] DeriveTruncate()
    {
        using (BCryptNative.BCryptHashHandle secret = CreateSecret())
        {
            return DeriveKey(Memory<ManagedBuffer>.Empty, secret, "TRUNCATE");
        }
    }

    private byte[] DeriveHmac(KeyDerivationParameters parameters)
    {
        using (BCryptNative.BCryptHashHandle secret = CreateSecret())
        {
            // A null or zero-length HMAC key counts as absent and adds no buffer.
            bool hasHmacKey = parameters.HmacKey != null && parameters.HmacKey.Length != 0;
            // The array gets one slot per value that the Add calls below will append, because the
            // Count and Add helpers test the same conditions; e.g. a nonzero HashAlgorithm, an
            // empty SecretPrepend, a non-empty SecretAppend and a null HmacKey give 1 + 0 + 1 + 0
            // = 2.
            int count = CountHashAlgorithm(parameters) + CountSecretPrepend(parameters) + CountSecretAppend(parameters) + CountIf(hasHmacKey);
            // With no optional values, no array is allocated and DeriveKey passes the default
            // empty buffer set.
            if (count == 0)
                return DeriveKey(Memory<ManagedBuffer>.Empty, secret, "HMAC");

            Memory<ManagedBuffer> buffers = new ManagedBuffer[count].AsMemory();
            LightList2<ManagedBuffer, NullAllocator<ManagedBuffer>> list = CollectionFactory.CreateSetFromSpan<ManagedBuffer>(buffers.Span);
            // The buffers are appended in this order: hash algorithm, secret prepend, secret
            // append, then the HMAC key.
            AddHashAlgorithm(parameters, ref list);
            AddSecretPrepend(parameters, ref list);
            AddSecretAppend(parameters, ref list);
            if (hasHmacKey)
            {
                ManagedBuffer hmacKey = new ManagedBuffer(BCryptNative.BufferKind.HmacKey, parameters.HmacKey);
                list.Add(hmacKey);
            }
            return DeriveKey(buffers, secret, "HMAC");
        }
    }

    private byte[] DeriveTlsPrf(KeyDerivationParameters parameters)
    {
        // Label and seed are checked before any secret agreement, so missing input throws without
        // creating a native handle.
        if (parameters.Label == null || parameters.Label.Length == 0)
            throw new CryptographicException("Label required.");
        if (parameters.Seed == null || parameters.Seed.Length == 0)
            throw new CryptographicException("Seed required.");

        using (BCryptNative.BCryptHashHandle secret = CreateSecret())
        {
            bool hasProtocol = parameters.TlsProtocol != 0;
            // Label and seed always take two slots; e.g. a nonzero TlsProtocol with a zero
            // HashAlgorithm gives 2 + 0 + 1 = 3.
            int count = 2 + CountHashAlgorithm(parameters) + CountIf(hasProtocol);

            Memory<ManagedBuffer> buffers = new ManagedBuffer[count].AsMemory();
            LightList2<ManagedBuffer, NullAllocator<ManagedBuffer>> list = CollectionFactory.CreateSetFromSpan<ManagedBuffer>(buffers.Span);
            ManagedBuffer label = new ManagedBuffer(BCryptNative.BufferKind.TlsPrfLabel, parameters.Label);
            list.Add(label);
            ManagedBuffer seed = new ManagedBuffer(BCryptNative.BufferKind.TlsPrfSeed, parameters.Seed);
            list.Add(seed);
            if (hasProtocol)
            {
                ManagedBuffer protocol = new ManagedBuffer(BCryptNative.BufferKind.TlsPrfProtocol, parameters.TlsProtocol);
                list.Add(protocol);
            }
            AddHashAlgorithm(parameters, ref list);
            return DeriveKey(buffers, secret, "TLS_PRF");
        }
    }

    private int CountIf(bool condition) => condition ? 1 : 0;

    /// <summary>
    /// Wraps the buffers in a native buffer set, unless the buffers are empty, and calls the native
    /// derivation twice: first to learn the output length, then to fill an array of that length.
    /// </summary>
    private static byte[] DeriveKey(Memory<ManagedBuffer> buffers, BCryptNative.BCryptHashHandle secret, string kdf)
    {
        // When buffers is empty, bufferArray is null and the using statement disposes nothing.
        using (ManagedBufferArray bufferArray = buffers.IsEmpty ? null : new ManagedBufferArray(buffers))
        {
            BCryptNative.BCryptBufferSet bufferSet = bufferArray != null ? bufferArray.BuildNativeArray() : ManagedBufferArray.DefaultStruct;
            uint size;
            // A null output and a zero length make this call report only the required size.
            CheckStatus(BCryptNative.DeriveKey(secret, kdf, ref bufferSet, null, 0u, out size, 0u));
            byte[] result = new byte[(int)size];
            // The same buffer set is reused, so it must stay valid until this second call returns,
            // which the enclosing using ensures.
            CheckStatus(BCryptNative.DeriveKey(secret, kdf, ref bufferSet, result, size, out size, 0u));
            return result;
        }
    }

    private byte[] DeriveHash(KeyDerivationParameters parameters)
    {
        using (BCryptNative.BCryptHashHandle secret = CreateSecret())
        {
            // Same buffers as HMAC but without a key; with none set, the empty buffer set is used.
            int count = CountHashAlgorithm(parameters) + CountSecretPrepend(parameters) + CountSecretAppend(parameters);
            if (count == 0)
                return DeriveKey(Memory<ManagedBuffer>.Empty, secret, "HASH");

            Memory<ManagedBuffer> buffers = new ManagedBuffer[count].AsMemory();
            LightList2<ManagedBuffer, NullAllocator<ManagedBuffer>> list = CollectionFactory.CreateSetFromSpan<ManagedBuffer>(buffers.Span);
            AddHashAlgorithm(parameters, ref list);
            AddSecretPrepend(parameters, ref list);
            AddSecretAppend(parameters, ref list);
            return DeriveKey(buffers, secret, "HASH");
        }
    }

    private int CountSecretAppend(KeyDerivationParameters parameters)
    {
        return parameters.SecretAppend != null && parameters.SecretAppend.Length != 0 ? 1 : 0;
    }

    private int CountSecretPrepend(KeyDerivationParameters parameters)
    {
        return parameters.SecretPrepend != null && parameters.SecretPrepend.Length != 0 ? 1 : 0;
    }

    /// <summary>
    /// A HashAlgorithm value of zero means no algorithm buffer is sent.
    /// </summary>
    private int CountHashAlgorithm(KeyDerivationParameters parameters) => parameters.HashAlgorithm != 0 ? 1 : 0;

    private static void AddSecretAppend(KeyDerivationParameters parameters, ref LightList2<ManagedBuffer, NullAllocator<ManagedBuffer>> list)
    {
        if (parameters.SecretAppend == null || parameters.SecretAppend.Length == 0)
            return;

        ManagedBuffer buffer = new ManagedBuffer(BCryptNative.BufferKind.SecretAppend, parameters.SecretAppend);
        list.Add(buffer);
    }

    private static void AddSecretPrepend(KeyDerivationParameters parameters, ref LightList2<ManagedBuffer, NullAllocator<ManagedBuffer>> list)
    {
        if (parameters.SecretPrepend == null || parameters.SecretPrepend.Length == 0)
            return;

        ManagedBuffer buffer = new ManagedBuffer(BCryptNative.BufferKind.SecretPrepend, parameters.SecretPrepend);
        list.Add(buffer);
    }

    private static void AddHashAlgorithm(KeyDerivationParameters parameters, ref LightList2<ManagedBuffer, NullAllocator<ManagedBuffer>> list)
    {
        if (parameters.HashAlgorithm != 0)
        {
            // The algorithm goes to the native side as the text from its ToString.
            ManagedBuffer buffer = new ManagedBuffer(BCryptNative.BufferKind.HashAlgorithm, parameters.HashAlgorithm.ToString());
            list.Add(buffer);
        }
    }

    private static void CheckStatus(uint status) => BCryptNative.CheckStatus(status);

    /// <summary>
    /// A failing agreement status throws through CheckStatus before any handle is returned.
    /// </summary>
    private BCryptNative.BCryptHashHandle CreateSecret()
    {
        CheckStatus(BCryptNative.SecretAgreement(m_privateKey, m_publicKey, out m_secret, 0u));
        return m_secret;
    }
}
