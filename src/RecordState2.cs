/// <summary>
/// Pairs a sequence with an epoch; the epoch is fixed at construction while the sequence can be
/// replaced.
/// </summary>
internal class RecordState2
{
	private Epoch epoch;

	private RecordSequence sequence;

	public RecordState2(RecordSequence sequence, Epoch epoch)
	{
		this.Sequence = sequence;
		this.Epoch = epoch;
	}

	public Epoch Epoch
	{
		get
		{
			return this.epoch;
		}
		private set
		{
			this.epoch = value;
		}
	}

	public RecordSequence Sequence
	{
		get
		{
			return this.sequence;
		}
		set
		{
			this.sequence = value;
		}
	}
}
