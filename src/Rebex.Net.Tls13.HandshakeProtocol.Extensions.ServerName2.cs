/*
 * Holds one server name with its name type, and uses IsValid to track whether the constructor
 * built it, since the constructor rejects null or empty names. A default instance therefore has
 * IsValid false and a null Value. Converting such an instance to string throws, while a plain
 * string converts implicitly with the default name type.
 */
using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct ServerName2 : IEquatable<ServerName2>
{
    [SensitiveData]
    private ConnectionMode _nameType;

    public ServerName2(string name, ConnectionMode type) : this()
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("name");

        _nameType = type;
        Value = name;
        IsValid = true;
    }

    public ServerName2(string name) : this(name, default(ConnectionMode))
    {
    }

    public bool IsValid { get; private set; }

    public string Value { get; private set; }

    public int Length => Value.Length;

    public ConnectionMode NameType => _nameType;

    public static implicit operator string(ServerName2 serverName)
    {
        if (!serverName.IsValid)
            throw new ArgumentException("serverName");

        return serverName.Value;
    }

    public static implicit operator ServerName2(string serverName) => new ServerName2(serverName);

    public bool Equals(ServerName2 other)
    {
        // Equality and hashing use only IsValid and Value, so two names that differ only in
        // NameType compare equal.
        return IsValid == other.IsValid && string.Equals(Value, other.Value);
    }

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        return obj is ServerName2 && Equals((ServerName2) obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return (IsValid.GetHashCode() * 397) ^ (Value != null ? Value.GetHashCode() : 0);
        }
    }

    public override string ToString() => Value;
}
