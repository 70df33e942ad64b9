using System;

internal partial class BlockStreamCipher
{
    /// <summary>
    /// Loads the ChaCha20 state: the "expand 32-byte k" constants and the key words (only when a
    /// key is given), the block counter and the nonce words. clearOneTimeKey drops a one-time key
    /// taken from an earlier key stream.
    /// </summary>
    private void voy(byte[] key, byte[] nonce, int counter, bool clearOneTimeKey)
    {
        if (key != null)
        {
            var keyWords = new WordReader(key);
            state00 = 0x61707865;
            state01 = 0x3320646e;
            state02 = 0x79622d32;
            state03 = 0x6b206574;
            state04 = keyWords[0];
            state05 = keyWords[1];
            state06 = keyWords[2];
            state07 = keyWords[3];
            state08 = keyWords[4];
            state09 = keyWords[5];
            state10 = keyWords[6];
            state11 = keyWords[7];
        }

        var nonceWords = new WordReader(nonce);
        state12 = (uint)counter;
        state13 = nonceWords[0];
        state14 = nonceWords[1];
        state15 = nonceWords[2];

        if (clearOneTimeKey)
            oneTimeKey = default(KeyBlock);
    }
}
