/// <summary>
/// Argon2 variant; the values are the type numbers of the Argon2 specification.
/// </summary>
internal enum Argon2Type
{
	D = 0,
	I = 1,
	ID = 2,
}
