/// <summary>
/// Converts DSA keys over 1024 bits to and from CNG key blobs in the version 2 layout
/// (BCRYPT_DSA_KEY_BLOB_V2), which adds hash algorithm, standard version, seed length and group
/// size to the header.
/// </summary>
internal class ServiceRegistry : ServiceContainer
{
	public ServiceRegistry()
		: base(true)
	{
	}
}
