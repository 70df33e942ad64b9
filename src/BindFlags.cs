/// <summary>
/// Options used when binding a private key to a certificate.
/// </summary>
public class BindFlags
{
	/// <summary>
	/// All options start false. Exportable is internal, so only this assembly can set it.
	/// </summary>
	private bool _usePrivateKey;
	private bool _readOnly;
	private bool _exportable;

	public bool UsePrivateKey
	{
		get => _usePrivateKey;
		set => _usePrivateKey = value;
	}

	public bool ReadOnly
	{
		get => _readOnly;
		set => _readOnly = value;
	}

	internal bool Exportable
	{
		get => _exportable;
		set => _exportable = value;
	}

	public BindFlags()
	{
	}
}
