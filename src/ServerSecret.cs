/*
 * Holds a server Secret alongside an OptionalInt that must equal the secret's byte length, and
 * rejects a mismatch with ArgumentException. Callers get the bytes through the implicit Secret or
 * byte-segment conversions, each of which calls ThrowIfInvalid, so a default-constructed value
 * cannot be used that way. The Value and HashAlgorithm properties skip that check. Equality and
 * hashing use the wrapped secret and the OptionalInt but not the validity flag.
 */
using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Server secret of the TLS 1.3 key schedule, kept together with the hash size it was derived for.
/// </summary>
internal struct ServerSecret : IEquatable<ServerSecret>
{
    [SensitiveData]
    private readonly Secret secret;

    [SensitiveData]
    private readonly OptionalInt hashAlgorithm;

    [SensitiveData]
    private readonly bool isValid;

    public ServerSecret(Secret secret, OptionalInt hashAlgorithm)
    {
        secret.ThrowIfInvalid();
        hashAlgorithm.ThrowIfNoValue();

        this.secret = secret;
        this.hashAlgorithm = hashAlgorithm;

        // For instance, an OptionalInt of 32 accepts only a 32-byte secret; a 48-byte one throws
        // here, before isValid is set.
        if (secret.Value.Length != (int)hashAlgorithm)
            throw new ArgumentException(nameof(secret));

        this.isValid = true;
    }

    public bool IsValid => this.isValid;

    public void ThrowIfInvalid()
    {
        if (!this.IsValid)
            ExceptionHelper2.ThrowInvalidObject<ServerSecret>();
    }

    public ByteSegment<byte> Value => this.secret.Value;

    public OptionalInt HashAlgorithm => this.hashAlgorithm;

    public bool Equals(ServerSecret other)
    {
        return this.secret.Equals(other.secret) 
            && this.hashAlgorithm.Equals(other.hashAlgorithm);
    }

    public override bool Equals(object obj)
        => obj is ServerSecret && Equals((ServerSecret)obj);

    public override int GetHashCode() 
        => (this.secret.GetHashCode() * 397) ^ this.hashAlgorithm.GetHashCode();

    public override string ToString() => $"{nameof(ServerSecret)}: HashHashSizeInBytes: {this.hashAlgorithm}, Secret: {this.secret}";

    public static implicit operator Secret(ServerSecret serverSecret)
    {
        serverSecret.ThrowIfInvalid();
        return serverSecret.secret;
    }

    public static implicit operator ByteSegment<byte>(ServerSecret serverSecret)
    {
        serverSecret.ThrowIfInvalid();
        return serverSecret.Value;
    }
}
