/// <summary>
/// An OcspNodeBase subclass adding nothing beyond a public parameterless constructor.
/// </summary>
internal class OcspEmptyNodeTwo : OcspNodeBase
{
	public OcspEmptyNodeTwo()
	{
	}
}
