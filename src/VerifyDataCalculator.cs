/*
 * Computes Finished verify data. baseKey is expanded with Tls13Labels.FinishedLabel and an empty
 * context to the hash's output length, and that key is used to HMAC the transcript hash. With
 * SHA-256, both the finished key and the result are 32 bytes.
 */
using Rebex.Net.Tls13.CryptoServices.Extensions;

internal static class VerifyDataCalculator {

    public static ByteSegment<byte> CalculateVerifyData(HashServiceProvider hashServiceProvider, Secret baseKey, TranscriptHash transcriptHash, Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithmId) {
        var finishedKey = KeySchedule2.ExpandLabel(baseKey, Tls13Labels.FinishedLabel, new LabelContext(Tls13Messages.EmptyBytes), (int)hashingAlgorithmId.GetHashSizeInBytes(), hashingAlgorithmId);

        using (Rebex.Security.Cryptography.HashingAlgorithm hashingAlgorithm = hashServiceProvider.CreateHashingAlgorithm(hashingAlgorithmId)) {
            hashingAlgorithm.KeyMode = Rebex.Security.Cryptography.HashingAlgorithmKeyMode.HMAC;
            hashingAlgorithm.SetKey(finishedKey.Value.ogg());
            return hashingAlgorithm.ComputeHash(transcriptHash.Hash.ogg());
        }
    }
}
