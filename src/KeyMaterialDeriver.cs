using System;

/// <summary>
/// Represents key derivation function (KDF)
/// </summary>
public abstract class KeyMaterialDeriver : IDisposable
{
    /// <summary>
    /// Derive key material from input key. 
    /// </summary>
    public abstract byte[] DeriveKeyMaterial(KeyDerivationParameters parameters);

    /// <summary>
    /// The internal constructor means only types in this assembly can derive from this class.
    /// </summary>
    internal KeyMaterialDeriver() { }

    internal virtual void Dispose(bool disposing) { }

    ~KeyMaterialDeriver()
    {
        // The finalizer passes false, so overrides must skip managed resources on this path.
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        // After an explicit dispose, the finalizer is no longer needed.
        GC.SuppressFinalize(this);
    }
}
