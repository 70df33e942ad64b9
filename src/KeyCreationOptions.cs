/// <summary>
/// Where a CNG key is created: the key container name and whether it is in the machine store.
/// </summary>
internal class KeyCreationOptions
{
	public string ContainerName { get; set; }

	public bool MachineKeyStore { get; set; }
}
