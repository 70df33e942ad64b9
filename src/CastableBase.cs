/// <summary>
/// Base class for objects which can be cast to another type.
/// </summary>
internal abstract class CastableBase : IObjectResolver
{
	/// <summary>
	/// Returns this instance as the requested type, or null.
	/// </summary>
	public virtual TypeTo As<TypeTo>() where TypeTo : class
	{
		// This returns null when the cast fails. Subclasses may override it to return other
		// objects.
		return this as TypeTo;
	}
}
