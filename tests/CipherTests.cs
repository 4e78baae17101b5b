using System;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    public class CipherTests
    {
        static byte[] Hex(string s) => Convert.FromHexString(s);

        [Fact]
        public void AesEcbMatchesFips197AndRoundTrips()
        {
            // FIPS-197 appendix C.1 (AES-128).
            byte[] key = Hex("000102030405060708090a0b0c0d0e0f");
            byte[] plain = Hex("00112233445566778899aabbccddeeff");
            Assert.Equal(Hex("69c4e0d86a7b0430d8cdb78070b4c55a"), SOLNOTECAesEcb.encrypt(key, plain, false));
            byte[] text = new byte[20];
            byte[] sealedText = SOLNOTECAesEcb.encrypt(key, text);
            Assert.Equal(32, sealedText.Length);
            Assert.Equal(text, SOLNOTECAesEcb.decrypt(key, sealedText));
        }
    }
}
