/*
 * Produces an HMAC-keyed byte stream in the TLS P_hash pattern. Each round hashes the previous
 * chain value to get the next one, then hashes that value followed by the label-and-seed bytes
 * into an output block that is queued for callers.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

internal class HmacPrfDeriveBytes : DeriveBytes
{
	private byte[] currentSeed;
	private byte[] labelSeed;
	private IHashAlgorithm transform;
	private ByteQueue output;

	public HmacPrfDeriveBytes(HashingAlgorithmId alg, byte[] secret, byte[] label_seed)
	{
		HashingAlgorithm hash = new HashingAlgorithm(alg);
		hash.KeyMode = HashingAlgorithmKeyMode.HMAC;
		hash.SetKey(secret);
		transform = hash.CreateTransform();
		labelSeed = label_seed;
		output = new ByteQueue();
		Reset();
	}

	public override void Reset()
	{
		output.Clear();
		currentSeed = labelSeed;
	}

	public override byte[] GetBytes(int count)
	{
		// Whole blocks are appended until enough bytes are queued. Surplus bytes stay in the queue
		// and are returned first by the next call.
		while (output.Length < count)
		{
			transform.Process(currentSeed, 0, currentSeed.Length);
			currentSeed = transform.GetHash();
			// Resetting after every GetHash makes the next HMAC start from the key alone instead
			// of continuing the earlier input.
			transform.Reset();

			transform.Process(currentSeed, 0, currentSeed.Length);
			transform.Process(labelSeed, 0, labelSeed.Length);
			byte[] block = transform.GetHash();
			transform.Reset();

			output.Write(block, 0, block.Length);
		}

		byte[] result = output.GetBytes(0, count);
		output.Consume(count);
		return result;
	}

	public void ReleaseTransform()
	{
		transform.Dispose();
		currentSeed = null;
		labelSeed = null;
	}
}
