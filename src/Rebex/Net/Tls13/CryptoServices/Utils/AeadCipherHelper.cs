/*
 * Turns a record counter into the per-record AEAD nonce in place, as TLS 1.3 does. The counter is
 * written big-endian into the last eight bytes of lastIv's buffer, the bytes before it are zeroed,
 * and the static IV is XORed over the front. Example: with 12-byte IVs and counter 1, bytes 0 to
 * 10 become 0 and byte 11 becomes 1, so the result is the static IV with the low bit of its last
 * byte flipped.
 */
using System.Runtime.CompilerServices;

namespace Rebex.Net.Tls13.CryptoServices.Utils {

    internal static class AeadCipherHelper {

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void TransformIv(ByteSegment<byte> staticIv, ByteSegment<byte> lastIv, ulong recordCounter) {
            var staticIvBytes = staticIv.ots;
            var iv = lastIv.ots;
            // Requires lastIv's buffer to hold at least 8 bytes and staticIv.otu to be no larger
            // than it, or the indexing throws.
            var counterOffset = iv.Length - 8;

            iv[counterOffset] = (byte)(recordCounter >> 56);
            iv[counterOffset + 1] = (byte)(recordCounter >> 48);
            iv[counterOffset + 2] = (byte)(recordCounter >> 40);
            iv[counterOffset + 3] = (byte)(recordCounter >> 32);
            iv[counterOffset + 4] = (byte)(recordCounter >> 24);
            iv[counterOffset + 5] = (byte)(recordCounter >> 16);
            iv[counterOffset + 6] = (byte)(recordCounter >> 8);
            iv[counterOffset + 7] = (byte)recordCounter;

            for (var i = 0; i < counterOffset; i++) {
                iv[i] = 0;
            }

            for (var i = 0; i < staticIv.otu; i++) {
                iv[i] ^= staticIvBytes[i];
            }
        }
    }
}
