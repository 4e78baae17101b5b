/*
 * HMAC-SHA1, as SOLNOTECRocketMQ.Sign uses it for the request signature.
 */
using System.Security.Cryptography;

namespace SOLNOTEC.Support {
	public static class CPLLCSHA1 {
		public static byte[] hmac(byte[] key, byte[] data) {
			using(var h = new HMACSHA1(key)) return h.ComputeHash(data);
		}
	}
}
