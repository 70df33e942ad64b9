using System;
using Rebex.Security.Cryptography.Cng;

/// <summary>
/// Holds parameters for initialization of a <see cref="CngTransformBase" />.
/// </summary>
/// <seealso cref="CngTransformBase"/>
class CngTransformParams
{
    /// <summary>
    /// Validates the mode, handle, key and key size, then stores copies of the key and IV so later
    /// changes to the caller's arrays do not affect the transform.
    /// </summary>
    public CngTransformParams(BCryptAlgorithmHandle algorithmHandle,
                              RecordState transformMode,
                              byte[] key,
                              int keySize,
                              byte[] iv,
                              int? blockSize)
    {
        // Only Encrypt and Decrypt are accepted; any other RecordState value throws.
        switch (transformMode)
        {
            case RecordState.Encrypt:
            case RecordState.Decrypt:
                break;
            default:
                throw new ArgumentException(nameof(transformMode));
        }

        if (algorithmHandle == null) throw new ArgumentNullException(nameof(algorithmHandle));

        if (key == null) throw new ArgumentNullException(nameof(key));

        // A zero or negative key size is rejected; it is not checked against the key array length.
        if (keySize <= 0) throw new ArgumentOutOfRangeException(nameof(keySize));


        AlgorithmHandle = algorithmHandle;
        Key = (byte[])key.Clone();
        KeySize = keySize;
        // A null IV stays null, which the transform treats as an IV of length zero.
        Iv = iv == null ? null : (byte[])iv.Clone();
        TransformMode = transformMode;
        // BlockSize is stored as given; null makes the transform query the algorithm for it.
        BlockSize = blockSize;
    }

    #region Properties
    /// <summary>
    /// Gets algorithm handle to that the parameter instance has been initialized.
    /// </summary>
    public BCryptAlgorithmHandle AlgorithmHandle { get; private set; }

    /// <summary>
    /// Gets transformation mode to that the parameter instance has been initialized.
    /// </summary>
    public RecordState TransformMode { get; private set; }

    /// <summary>
    /// Gets key to that the parameter instance has been initialized.
    /// </summary>
    public byte[] Key { get; private set; }

    /// <summary>
    /// Gets key size to that the parameter instance has been initialized.
    /// </summary>
    public int KeySize { get; private set; }

    /// <summary>
    /// Gets or sets block size in bits.
    /// </summary>
    /// <value>The block bit size or <c>null</c> if it is not set.</value>
    public int? BlockSize { get; set; }

    /// <summary>
    /// Gets IV to that the parameter instance has been initialized.
    /// </summary>
    public byte[] Iv { get; private set; }
    #endregion
}
