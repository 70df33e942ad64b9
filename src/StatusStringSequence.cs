/// <summary>
/// Adds only a public parameterless constructor to StatusStringList.
/// </summary>
internal class StatusStringSequence : StatusStringList, IAsn1Node
{
    public StatusStringSequence()
    {
    }
}
