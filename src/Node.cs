/// <summary>
/// A node of a virtual file-system tree, as IEventBinderExtended names it.
/// </summary>
internal abstract class Node
{
}
