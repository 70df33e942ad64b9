/// <summary>
/// Pairs a tag length with a block length; the block length is fixed at construction while the tag
/// length can be replaced.
/// </summary>
internal class TransformParameters
{
	private BlockLength blockLength;

	private TagLength tagLength;

	public TransformParameters(TagLength tagLength, BlockLength blockLength)
	{
		this.TagLength = tagLength;
		this.BlockLength = blockLength;
	}

	public BlockLength BlockLength
	{
		get
		{
			return this.blockLength;
		}
		private set
		{
			this.blockLength = value;
		}
	}

	public TagLength TagLength
	{
		get
		{
			return this.tagLength;
		}
		set
		{
			this.tagLength = value;
		}
	}
}
