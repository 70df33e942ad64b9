/// <summary>
/// Parameters of an authenticated block cipher transform (AES-GCM): the tag size (ppt, also named
/// PreferredAuthTagSizeInBytes) and the block size (ppu), in bytes.
/// </summary>
internal class CipherParameters
{
	public CipherParameters()
	{
		ppt = 16;
		ppu = 16;
	}

	public int ppt { get; set; }

	public int ppu { get; set; }

	public int PreferredAuthTagSizeInBytes
	{
		get { return ppt; }
		set { ppt = value; }
	}
}
