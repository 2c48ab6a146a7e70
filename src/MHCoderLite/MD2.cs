/*
 * Computes the 16-byte MD2 digest of the first length bytes of an array with Bouncy Castle's
 * MD2Digest.
 */
using Org.BouncyCastle.Crypto.Digests;

namespace MHCoderLite
{
	/// <summary>
	/// MD2 message digest (RFC 1319).
	/// </summary>
	public class MD2
	{
		public byte[] ComputeHash(byte[] data, int length)
		{
			MD2Digest digest = new MD2Digest();
			digest.BlockUpdate(data, 0, length);
			byte[] hash = new byte[digest.GetDigestSize()];
			digest.DoFinal(hash, 0);
			return hash;
		}
	}
}
