/*
 * Configures AES-GCM over a BCrypt algorithm handle and builds AesGcmTransform instances. It keeps
 * a default tag, associated data and a preferred tag size (1 to 16 bytes, 16 by default), and
 * CreateTransform passes all of these on. The four factory methods take only the key and the tag
 * size from CipherParameters and leave IV, tag and associated data to the transform's setters.
 * Both paths meet in createCryptoTransform, which packs everything into AesGcmTransformParams.
 */
using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Cng
{
/// <summary>
///     Represents the AES cipher algorithm implemented via BCrypt library with Galois/Counter mode of operation.
/// </summary>
internal class AesGcmBCryptAlgorithm : BCryptSymmetricAlgorithmBase, ICipherFactory
{
    public const string AES_NONCE_LENGTH_ERROR = "AesGcmBCryptAlgorithm - Nonce (IV) should have size 12 bytes.";

    private int _preferredAuthTagSize;
    private byte[] authTag;
    private byte[] associatedData;

    /// <summary>
    /// Initializes a new instance of the <see cref="AesGcmBCryptAlgorithm"/> class using AES in GCM mode.
    /// </summary>
    public AesGcmBCryptAlgorithm() : base(
            BCryptSymmetricAlgorithmDescriptor.TryFindDescriptor(BCryptAlgorithmName.Aes, "ChainingModeGCM")
    )
    {
        // Starts with no tag and a 16-byte preferred tag size.
        initAesGcm();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AesGcmBCryptAlgorithm"/> class with the given algorithm descriptor.
    /// </summary>
    public AesGcmBCryptAlgorithm(BCryptSymmetricAlgorithmDescriptor descriptor) : base(descriptor)
    {
        initAesGcm();
    }

    public virtual byte[] AuthTag
    {
        get { return authTag; }
        set { authTag = value; }
    }
    public virtual int PreferredAuthTagSizeInBytes
    {
        get { return _preferredAuthTagSize; }
        set
        {
            // The allowed range 1 to 16 matches the largest tag AesGcmTransform accepts, its
            // 16-byte block size.
            if (value <= 0 || value > 16)
                throw new ArgumentOutOfRangeException("value");

            _preferredAuthTagSize = value;
        }
    }
    public virtual byte[] AssociatedData
    {
        get { return associatedData; }
        set { associatedData = value; }
    }

    public virtual IEncryptor CreateEncryptor(byte[] rgbKey, CipherParameters parameters)
    {
        return createGcmTransform<IEncryptor>(RecordState.Decrypt, rgbKey, parameters);
    }

    public virtual IDecryptor CreateDecryptor(byte[] rgbKey, CipherParameters parameters)
    {
        return createGcmTransform<IDecryptor>(RecordState.Encrypt, rgbKey, parameters);
    }

    public ISimpleEncryptor CreateSimpleEncryptor(byte[] rgbKey, CipherParameters parameters)
    {
        return createGcmTransform<ISimpleEncryptor>(RecordState.Decrypt, rgbKey, parameters);
    }
    public ISimpleDecryptor CreateSimpleDecryptor(byte[] rgbKey, CipherParameters parameters)
    {
        return createGcmTransform<ISimpleDecryptor>(RecordState.Encrypt, rgbKey, parameters);
    }

    public override void GenerateIV()
    {
        IV = AlgorithmDescriptor.GenerateIV(12);
    }

    protected override bool IsValidIv(byte[] value)
    {
        // Null is accepted for an IV that has not been set yet. Otherwise only a 96-bit nonce is
        // valid.
        return value == null || value.Length == 12; // 96bit nonce.
    }

    internal override ICryptoTransform CreateTransform(RecordState transformMode, byte[] key, byte[] iv)
    {
        // generateAuthTag is consulted only when no tag has been stored.
        byte[] authTagBytes = AuthTag ?? generateAuthTag(transformMode);

        return this.createCryptoTransform(transformMode, key, iv, PreferredAuthTagSizeInBytes, authTagBytes, AssociatedData);
    }

    private byte[] generateAuthTag(RecordState transformMode)
    {
        byte[] authTag = this.AuthTag;

        // For Encrypt mode this returns the stored tag, which may be null. Other modes without a
        // stored tag get 16 random bytes, a length IsValidAuthTagSize accepts.
        if (authTag != null || transformMode == RecordState.Encrypt)
        {
            return AuthTag;
        }

        return AlgorithmDescriptor.GenerateRandomBytes(16);
    }
    private void initAesGcm()
    {
        AuthTag = null;
        PreferredAuthTagSizeInBytes = 16;
    }
    private TGcmTransform createGcmTransform<TGcmTransform>(RecordState transformMode, byte[] rgbKey, CipherParameters parameters)
        where TGcmTransform : class
    {
        if (rgbKey == null)
            throw new ArgumentNullException("rgbKey");

        // The key size is checked in bits, so a 32-byte key is checked as 256.
        AlgorithmDescriptor.CheckKeySize(CngNativeHelpers.BytesToBits(rgbKey.Length));

        // AesGcmTransform implements all four requested interfaces, so the "as" cast yields the
        // transform rather than null.
        return this.createCryptoTransform(transformMode, rgbKey, null, parameters.PreferredAuthTagSizeInBytes, null, null) as TGcmTransform;
    }
    private CngTransformBase createCryptoTransform(RecordState transformMode, byte[] key, byte[] iv, 
        int preferredAuthTagSizeInBytes, byte[] authTag, byte[] associatedData) 
    {
        AesGcmTransformParams bCryptAesGcmTransformParams = new AesGcmTransformParams(
            new CngTransformParams(
                    this.AlgorithmDescriptor.AlgorithmHandle, transformMode, key, key.Length, iv, 16
                ), 
                authTag, preferredAuthTagSizeInBytes, associatedData
            );
        // transformMode picks the BCryptNative mode struct that parameterizes AesGcmTransform, and
        // with it the native routine ProcessSegments calls.
        if (transformMode == RecordState.Decrypt)
        {
            return new AesGcmTransform<BCryptNative.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_EncryptALGO>(bCryptAesGcmTransformParams);
        }
        else
        {
            return new AesGcmTransform<BCryptNative.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_DecryptALGO>(bCryptAesGcmTransformParams);
        }
    }
}
}
