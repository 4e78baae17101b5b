/*
 * Encrypts and decrypts with AES-GCM using a 12-byte IV and a 16-byte tag, built on one ECB
 * encryptor per call. encrypt returns the ciphertext followed by the tag. decrypt splits that
 * layout, recomputes the tag and runs the keystream only when every tag byte matches, returning
 * null otherwise. Both derive the hash key by encrypting a zero block, form J0 from the IV, run
 * gctr for the data and ghash over the AAD and ciphertext, and mask the hash with the encrypted
 * J0.
 */
using System;
using System.Security.Cryptography;

// AES-GCM (NIST SP 800-38D) built on the AES/ECB block primitive:
//   GCTR  : keystream block i = AES(inc32^i(J0)), XORed against the data.
//   GHASH : H = AES(0^128), multiplication in GF(2^128).
namespace SOLNOTEC.Support {
    public static class SOLNOTECAesGcm {
        /// <summary>
        /// tagLength also serves as the AES block size throughout, since both are 16 bytes.
        /// </summary>
        public const int tagLength = 16;
        public const int ivLength = 12;

        public static byte[] encrypt(byte[] key, byte[] iv, byte[] plain, byte[] aad = null) {
            Aes aes = createAes(key);
            try {
                ICryptoTransform encryptor = aes.CreateEncryptor();
                try {
                    byte[] hashKey = encryptBlock(encryptor, new byte[tagLength]);
                    byte[] cipher, j0 = counterBlock(iv);
                    // gctr increments the counter before its first block, so the data starts at
                    // inc32(J0) and J0 itself stays free for masking the tag; null plain yields
                    // only a 16-byte tag.
                    cipher = gctr(encryptor, j0, plain ?? new byte[0]);
                    byte[] tag = encryptBlock(encryptor, j0);
                    byte[] hash = ghash(hashKey, aad ?? new byte[0], cipher);
                    int i;
                    byte[] result = new byte[cipher.Length + tagLength];
                    for ( i = 0; i < tagLength; i++ )
                        tag[i] ^= hash[i];
                    Buffer.BlockCopy(cipher, 0, result, 0, cipher.Length);
                    Buffer.BlockCopy(tag, 0, result, cipher.Length, tagLength);
                    return result;
                } finally {
                    if ( encryptor != null )
                        encryptor.Dispose();
                }
            } finally {
                if ( aes != null )
                    aes.Dispose();
            }
        }

        // Returns null when the tag does not verify.
        public static byte[] decrypt(byte[] key, byte[] iv, byte[] cipherAndTag, byte[] aad = null) {
            // Input shorter than a tag returns null; exactly 16 bytes means empty ciphertext and
            // yields an empty array when the tag verifies.
            if ( cipherAndTag == null || cipherAndTag.Length < tagLength )
                return null;
            int i, diff;
            byte[] cipher, j0, plain;
            Aes aes = createAes(key);
            try {
                ICryptoTransform encryptor = aes.CreateEncryptor();
                byte[] hashKey;
                try {
                    hashKey = encryptBlock(encryptor, new byte[tagLength]);
                    j0 = counterBlock(iv);
                    cipher = new byte[cipherAndTag.Length - tagLength];
                    Buffer.BlockCopy(cipherAndTag, 0, cipher, 0, cipher.Length);
                    byte[] tagMask = encryptBlock(encryptor, j0);
                    byte[] hash = ghash(hashKey, aad ?? new byte[0], cipher);
                    diff = 0;
                    // Every tag byte is compared and the differences are ORed, so the loop does
                    // the same work whether the first or the last byte differs.
                    for ( i = 0; i < tagLength; i++ )
                        diff |= tagMask[i] ^ hash[i] ^ cipherAndTag[cipher.Length + i];
                    plain = null;
                    // The keystream is applied only after the tag check, so ciphertext that fails
                    // the check is never decrypted.
                    if ( diff == 0 )
                        plain = gctr(encryptor, j0, cipher);
                } finally {
                    if ( encryptor != null )
                        encryptor.Dispose();
                }
            } finally {
                if ( aes != null )
                    aes.Dispose();
            }
            return plain;
        }

        // --- AES/ECB/None handle (one raw block per TransformBlock call) -----------------------
        private static Aes createAes(byte[] key) {
            if ( key == null )
                throw new ArgumentNullException("key");
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            return aes;
        }

        private static byte[] encryptBlock(ICryptoTransform encryptor, byte[] block) {
            byte[] result = new byte[tagLength];
            // TransformBlock must return a full block; any other count is treated as failure.
            if ( encryptor.TransformBlock(block, 0, tagLength, result, 0) != tagLength )
                throw new CryptographicException("AES block transform failed");
            return result;
        }

        private static byte[] counterBlock(byte[] iv) {
            if ( iv == null || iv.Length != ivLength )
                throw new ArgumentException("GCM IV must be " + ivLength + " bytes", "iv");
            byte[] j0 = new byte[tagLength];
            Buffer.BlockCopy(iv, 0, j0, 0, ivLength);
            // J0 is the IV followed by the 32-bit counter 1, so its last four bytes are 00 00 00
            // 01.
            j0[tagLength - 1] = 1;
            return j0;
        }

        // --- GCTR counter XOR ------------------------------------------------------------------
        private static byte[] gctr(ICryptoTransform encryptor, byte[] j0, byte[] data) {
            int j, k, i;
            byte[] result = new byte[data.Length];
            byte[] ctr = (byte[])j0.Clone();
            for ( j = 0; j < data.Length; j += tagLength ) {
                // Only the last four bytes form the counter. They increment big-endian with carry
                // and wrap without touching the IV, e.g. a counter ending 00 00 00 FF becomes 00
                // 00 01 00.
                for ( i = tagLength - 1; i >= ivLength; i-- )
                    if ( ++ctr[i] != 0 )
                        break;
                byte[] keystream = encryptBlock(encryptor, ctr);
                // The last block may be short: for 20 bytes of data, the second block uses only
                // the first 4 keystream bytes.
                int count = Math.Min(tagLength, data.Length - j);
                k = 0;
                for ( ; k < count; k++ )
                    result[j + k] = (byte)(data[j + k] ^ keystream[k]);
            }
            return result;
        }

        // --- GHASH ------------------------------------------------------------------------------
        private static byte[] ghash(byte[] hashKey, byte[] aad, byte[] cipher) {
            ulong keyHigh = readUInt64(hashKey, 0), keyLow = readUInt64(hashKey, 8);
            ulong high, low;
            int i;
            byte[] block, result;
            high = 0;
            low = 0;
            foreach ( byte[] part in new byte[][] { aad, cipher } ) {
                for ( i = 0; i < part.Length; i += tagLength ) {
                    block = new byte[tagLength];
                    // The AAD and the ciphertext are each zero-padded to whole blocks on their
                    // own, so no block mixes bytes of both.
                    Buffer.BlockCopy(part, i, block, 0, Math.Min(tagLength, part.Length - i));
                    high ^= readUInt64(block, 0);
                    low ^= readUInt64(block, 8);
                    multiply(ref high, ref low, keyHigh, keyLow);
                }
            }
            // The length block holds bit counts: 5 bytes of AAD and 20 of ciphertext give 40 in
            // the high word and 160 in the low.
            high ^= (ulong)aad.Length * 8UL;
            low ^= (ulong)cipher.Length * 8UL;
            multiply(ref high, ref low, keyHigh, keyLow);
            result = new byte[tagLength];
            writeUInt64(high, result, 0);
            writeUInt64(low, result, 8);
            return result;
        }

        // SP 800-38D 6.3 multiplication in GF(2^128), bit 0 = MSB of the first word.
        private static void multiply(ref ulong high, ref ulong low, ulong keyHigh, ulong keyLow) {
            ulong productHigh = 0, productLow = 0;
            ulong shiftedHigh, shiftedLow;
            int i;
            shiftedHigh = keyHigh;
            shiftedLow = keyLow;
            for ( i = 0; i < 128; i++ ) {
                // Bits of the running value are read from the most significant bit of high down to
                // the least significant bit of low; each set bit adds the current shifted key.
                if ( (i < 64 ? (high >> (63 - i)) & 1 : (low >> (127 - i)) & 1) == 1 ) {
                    productHigh ^= shiftedHigh;
                    productLow ^= shiftedLow;
                }
                // The key shifts right one bit across both words; when a 1 falls off the low end,
                // the top byte is XORed with the reduction value to keep the result in the field.
                ulong bit = shiftedLow & 1;
                shiftedLow = (shiftedLow >> 1) | (shiftedHigh << 63);
                shiftedHigh >>= 1;
                if ( bit == 1 )
                    shiftedHigh ^= 0xE100000000000000UL;
            }
            high = productHigh;
            low = productLow;
        }

        private static ulong readUInt64(byte[] data, int offset) {
            ulong result = 0;
            for ( int i = 0; i < 8; i++ )
                result = (result << 8) | data[offset + i];
            return result;
        }

        private static void writeUInt64(ulong value, byte[] data, int offset) {
            for ( int i = 7; i >= 0; i-- ) {
                data[offset + i] = (byte)value;
                value >>= 8;
            }
        }
    }
}
