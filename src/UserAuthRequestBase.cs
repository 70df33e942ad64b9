/// <summary>
/// Base class of user authentication requests (internal).
/// </summary>
internal class UserAuthRequestBase : MessageBase
{
	/// <summary>
	/// Adds nothing to MessageBase; it only groups the auth request types.
	/// </summary>
	public UserAuthRequestBase() {
	}
}
