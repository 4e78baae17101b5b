/*
 * Wraps AES in ECB mode for one-shot encryption and decryption of a whole array or a byte range,
 * with PKCS7 padding on by default. It also hands out a raw block encryptor for callers that
 * transform blocks themselves. Each one-shot call goes through process, which builds a new Aes and
 * transform and disposes both after a single TransformFinalBlock.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support {
    public static class SOLNOTECAesEcb {
        public static Action<string> onConsole;

        public static byte[] encrypt(byte[] key, byte[] data, bool padding = true) {
            onConsole?.Invoke($"SOLNOTECAesEcb.encrypt data={data?.Length ?? 0} padding={padding}");
            // The whole-array overloads read data.Length, so null data throws here rather than
            // inside AES.
            return process(key, data, 0, data.Length, true, padding);
        }

        public static byte[] encrypt(byte[] key, byte[] data, int offset, int count, bool padding = true) {
            onConsole?.Invoke($"SOLNOTECAesEcb.encrypt offset={offset} count={count} padding={padding}");
            return process(key, data, offset, count, true, padding);
        } //encrypt

        public static byte[] decrypt(byte[] key, byte[] data, bool padding = true) {
            onConsole?.Invoke($"SOLNOTECAesEcb.decrypt data={data?.Length ?? 0} padding={padding}");
            return process(key, data, 0, data.Length, false, padding);
        } //decrypt

        public static byte[] decrypt(byte[] key, byte[] data, int offset, int count, bool padding = true) {
            onConsole?.Invoke($"SOLNOTECAesEcb.decrypt offset={offset} count={count} padding={padding}");
            return process(key, data, offset, count, false, padding);
        } //decrypt

        // A fresh AES/ECB encryptor without padding, one raw block per TransformBlock call.
        public static ICryptoTransform encryptor(byte[] key) {
            onConsole?.Invoke($"SOLNOTECAesEcb.encryptor key={key?.Length ?? 0}");
            // The caller owns the returned transform; each call creates a new Aes object with the
            // given key.
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            return aes.CreateEncryptor();
        } //encryptor

        private static byte[] process(byte[] key, byte[] data, int offset, int count, bool encrypting, bool padding) {
            onConsole?.Invoke($"SOLNOTECAesEcb.process count={count} offset={offset} encrypt={encrypting} padding={padding}");
            using ( Aes aes = Aes.Create() ) {
                aes.Mode = CipherMode.ECB;
                // With PKCS7, a 20-byte input encrypts to 32 bytes, the last 12 added bytes each
                // 0x0C. Without padding, count must be a multiple of 16 or the transform throws.
                aes.Padding = padding ? PaddingMode.PKCS7 : PaddingMode.None;
                aes.Key = key;
                using ( ICryptoTransform transform = encrypting ? aes.CreateEncryptor() : aes.CreateDecryptor() )
                    return transform.TransformFinalBlock(data, offset, count);
            }
        }
    }
}
