/*
 * Runs known-answer and failure checks on the support library's AES-ECB and AES-GCM helpers, then
 * on the telnet option filter. The filter checks confirm that negotiation bytes are answered and
 * stripped, that escaped 0xFF survives as data, and that a command split across two buffers is
 * finished on the second call.
 */
using System;
using System.Text;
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
            // Passing false makes encrypt add no padding, so one 16-byte block goes in and one
            // 16-byte block comes out, which can be compared with the vector directly.
            Assert.Equal(Hex("69c4e0d86a7b0430d8cdb78070b4c55a"), SOLNOTECAesEcb.encrypt(key, plain, false));
            byte[] text = new byte[20];
            // With the default call, 20 bytes are padded to whole 16-byte blocks, giving 32 bytes.
            // decrypt takes them back to the original 20.
            byte[] sealedText = SOLNOTECAesEcb.encrypt(key, text);
            Assert.Equal(32, sealedText.Length);
            Assert.Equal(text, SOLNOTECAesEcb.decrypt(key, sealedText));
        }

        [Fact]
        public void AesGcmMatchesPublishedVectorAndRefusesAChangedTag()
        {
            // The GCM specification's (McGrew and Viega) test case 4: AES-128, 60 bytes, 20 bytes AAD.
            byte[] key = Hex("feffe9928665731c6d6a8f9467308308");
            byte[] iv = Hex("cafebabefacedbaddecaf888");
            byte[] plain = Hex("d9313225f88406e5a55909c5aff5269a86a7a9531534f7da2e4c303d8a318a721c3c0c95956809532fcf0e2449a6b525b16aedf5aa0de657ba637b39");
            byte[] aad = Hex("feedfacedeadbeeffeedfacedeadbeefabaddad2");
            byte[] expected = Hex("42831ec2217774244b7221b784d0d49ce3aa212f2c02a4e035c17e2329aca12e21d514b25466931c7d8f6a5aac84aa051ba30b396a0aac973d58e091"
                + "5bc94fbc3221a5db94fae95ae7121a47");
            // The sealed output is the ciphertext followed by the tag: 60 bytes plus 16, giving
            // 76.
            byte[] sealedText = SOLNOTECAesGcm.encrypt(key, iv, plain, aad);
            Assert.Equal(expected, sealedText);
            Assert.Equal(plain, SOLNOTECAesGcm.decrypt(key, iv, sealedText, aad));
            // Flipping one bit of the last tag byte must make decrypt return null rather than
            // throw.
            sealedText[sealedText.Length - 1] ^= 1;
            Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, sealedText, aad));
            // Input of 15 bytes is shorter than a 16-byte tag, and it is also refused with null.
            Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, new byte[15]));
        }
    }

    public class TelnetOptionsTests
    {
        const byte IAC = 0xFF, WILL = 0xFB, WONT = 0xFC, DO = 0xFD, DONT = 0xFE, SB = 0xFA, SE = 0xF0;

        [Fact]
        public void RepliesToNegotiationAndCooksTheData()
        {
            var options = new SOLNOTECTelnetOptions();
            // Traced through: WILL 1 is accepted with DO 1, WILL 0x18 is declined with DONT 0x18,
            // DO 3 is agreed with WILL 3, and DO 1 is refused with WONT 1. IAC IAC becomes one
            // 0xFF data byte, the SB…SE block is dropped, and only 'a', 0xFF and 'b' remain.
            byte[] data = { (byte)'a', IAC, WILL, 1, IAC, WILL, 0x18, IAC, DO, 3, IAC, DO, 1, IAC, IAC, IAC, SB, 0x18, 1, IAC, SE, (byte)'b' };
            byte[] cooked = options.Filter(data, out byte[] replies);
            Assert.Equal(new byte[] { (byte)'a', IAC, (byte)'b' }, cooked);
            Assert.Equal(new byte[] { IAC, DO, 1, IAC, DONT, 0x18, IAC, WILL, 3, IAC, WONT, 1 }, replies);
        }

        [Fact]
        public void RefuseAllRefusesEveryOfferAndStateSpansBuffers()
        {
            var options = new SOLNOTECTelnetOptions { refuseAll = true };
            // The buffer stops after IAC WILL, so nothing can be answered yet. The filter must
            // hold that state until the option byte comes in with the next call.
            Assert.Empty(options.Filter(new byte[] { IAC, WILL }, out byte[] first));
            Assert.Empty(first);
            options.Filter(new byte[] { 1, IAC, DO, 3 }, out byte[] replies);
            // With refuseAll, the pending WILL 1 is completed and gets DONT 1, and DO 3 gets WONT
            // 3.
            Assert.Equal(new byte[] { IAC, DONT, 1, IAC, WONT, 3 }, replies);
            Assert.Equal(new byte[] { 1, IAC, IAC, 2 }, SOLNOTECTelnetOptions.Escape(new byte[] { 1, IAC, 2 }));
        }
    }
}
