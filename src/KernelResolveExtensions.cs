/// <summary>
/// IKernel utility methods.
/// </summary>
internal static class KernelResolveExtensions
{
	/// <summary>
	/// Resolves the specified component.
	/// </summary>
	public static T Resolve<T>( this Castle.MicroKernel.IKernel kernel )
	{
		// Forwards to the kernel; an unregistered component makes the kernel throw rather than
		// return null.
		return kernel.Resolve<T>();
	}


	/// <summary>
	/// Resolves the specified component by its name.
	/// </summary>
	public static T ResolveNamed<T>( this Castle.MicroKernel.IKernel kernel, string name )
	{
		// The name must match the component's registered name, not its type name.
		return kernel.Resolve<T>( name );
	}
}
