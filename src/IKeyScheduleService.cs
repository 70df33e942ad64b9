/*
 * DeriveEarlyDataSecrets is the only step that needs no earlier state, taking a PSK salt, the
 * endpoint role and an optional record counter instead, so every chain of results starts there and
 * the other steps consume what earlier calls returned.
 */
using System;

using Rebex.Net.Tls13;

/// <summary>
/// The TLS 1.3 key schedule (RFC 8446, 7.1): each step takes the previous key schedule state and
/// returns the next one.
/// </summary>
internal interface IKeyScheduleService : IDisposable
{
	TrafficKeyStateBase DeriveEarlyDataSecrets(EndPointRole role, HkdfSalt psk, HashService hashService, RecordCounter recordCounter = null);

	TrafficKeyStateBase DeriveApplicationSecrets(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService);

	/// <summary>
	/// The limited and full variants take the same inputs; the key pair is optional and the named
	/// group may be null.
	/// </summary>
	TrafficKeyStateBase GenerateLimitedHandshakeSecrets(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService, Optional<KeyMaterial2> privatePublicKeyPair, NamedGroup2? namedGroup, StandardCipherSuite cipherSuite);

	TrafficKeyStateBase GenerateFullHandshakeSecrets(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService, Optional<KeyMaterial2> privatePublicKeyPair, NamedGroup2? namedGroup, StandardCipherSuite cipherSuite);

	/// <summary>
	/// Combines two separately derived results, the handshake and application secrets, into one
	/// state.
	/// </summary>
	TrafficKeyStateBase CreateMasterSecrets(TrafficKeyStateBase handshakeSecrets, TrafficKeyStateBase appSecrets);

	TrafficKeyStateBase ToHandshakeSecrets(TrafficKeyStateBase lastKeyScheduleResult);

	TrafficKeyStateBase DeriveApplicationKeySchedule(TrafficKeyStateBase lastKeyScheduleResult, HashService hashService);

	/// <summary>
	/// Key updates cover both directions at once or one side only.
	/// </summary>
	TrafficKeyStateBase UpdateTrafficKeys(TrafficKeyStateBase lastKeyScheduleResult);

	TrafficKeyStateBase UpdateClientTrafficKeys(TrafficKeyStateBase lastKeyScheduleResult);

	TrafficKeyStateBase UpdateServerTrafficKeys(TrafficKeyStateBase lastKeyScheduleResult);

	TrafficKeyStateBase GetApplicationSecretsEncryptor(TrafficKeyStateBase handshakeSecretsWithAppSecretsEncryptor);
}
