/*
 * Checks CRC16 against the CRC-16/XMODEM check value for "123456789", and checks MD2 when the
 * length is shorter than its array.
 */
using System;
using System.Text;
using MHCoderLite;
using Xunit;

namespace ATFirmwareUpgrade.Tests
{
	public class MHCoderLiteTests
	{
		[Fact]
		public void Crc16AndMd2GiveTheirCheckValues()
		{
			CRC16 crc = new CRC16();
			crc.Value = 0x0000;
			foreach (byte b in Encoding.ASCII.GetBytes("123456789"))
			{
				crc.AddValue(b);
			}
			Assert.Equal(0x31C3, crc.Value);

			// the length limits the hash to the first bytes
			byte[] hash = new MD2().ComputeHash(Encoding.ASCII.GetBytes("abcdef"), 3);
			// Only "abc" is hashed; the digest is compared as lower-case hex without dashes.
			Assert.Equal("da853b0d3f88d99b30283a69e6ded6bb", BitConverter.ToString(hash).Replace("-", "").ToLower());
		}
	}
}
