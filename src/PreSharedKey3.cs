using System;

internal struct PreSharedKey3
{
    #region Instance field declarations

    public PreSharedKey3(ByteSegment<byte> pskValue)
    {
        // Assigning default first clears both fields before any other assignment in the
        // constructor.
        this = default;
        // An empty key is rejected, so any instance built through this constructor always carries
        // a value.
        if (pskValue.IsEmpty)
            throw new ArgumentException(nameof(pskValue));
        Value = pskValue;
        /* Always true */
        IsValid = true;
    }

    [SensitiveData]
    private ByteSegment<byte> psk;
    [SensitiveData]
    private bool isInitialized;

    #endregion

    #region Instance properties/indexers

    /// <summary>
    /// The setter is public, so IsValid can be cleared or set outside the constructor. A default
    /// instance starts as false.
    /// </summary>
    public bool IsValid
    {
        get { return isInitialized; }
        set { isInitialized = value; }
    }

    public ByteSegment<byte> Value
    {
        get { return psk; }
        private set { psk = value; }
    }

    #endregion

    #region Instance methods

    /// <summary>
    /// Operator overloading for implicit conversion from <see cref="PreSharedKey3"/> to <see cref="Secret"/>.
    /// </summary>
    public static implicit operator Secret (PreSharedKey3 psk)
    {
        // Converting a default or cleared instance throws instead of producing an empty secret.
        if (!psk.IsValid)
            ExceptionHelper2.ThrowInvalidObject<PreSharedKey3>();
        return new Secret(psk.Value);
    }

    /// <summary>
    /// Operator overloading for implicit conversion from <see cref="PreSharedKey3"/> to <see cref="HkdfSalt"/>.
    /// </summary>
    public static implicit operator HkdfSalt (PreSharedKey3 psk)
    {
        // This carries the same guard as the Secret conversion, because the same bytes serve as
        // the HKDF salt.
        if (!psk.IsValid)
            ExceptionHelper2.ThrowInvalidObject<PreSharedKey3>();
        return new HkdfSalt(psk.Value);
    }

    #endregion
}
