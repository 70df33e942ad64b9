/// <summary>
/// An OcspNodeBase subclass that adds only a public parameterless constructor.
/// </summary>
internal class OcspEmptyNodeOne : OcspNodeBase
{
	public OcspEmptyNodeOne()
	{
	}
}
