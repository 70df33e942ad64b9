/// <summary>
/// Pairs the trust level that ApplyPolicy passes to chain validation with an optional alias; the
/// parameterless constructor gives ExtensionFlags.None and a null alias.
/// </summary>
internal class PolicyEntry
{
	private ExtensionFlags _trustLevel;
	private string _alias;

	public ExtensionFlags TrustLevel
	{
		get => _trustLevel;
		set => _trustLevel = value;
	}

	public string Alias
	{
		get => _alias;
		set => _alias = value;
	}

	internal PolicyEntry(ExtensionFlags trustLevel, string alias)
	{
		TrustLevel = trustLevel;
		Alias = alias;
	}

	public PolicyEntry()
		: this(ExtensionFlags.None, null)
	{
	}
}
