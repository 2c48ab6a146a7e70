/*
 * Runs whole firmware loads through the main form against the stub modem. Each test checks the
 * status text, the message boxes and the bytes the stub wrote. Images are built at the recognised
 * sizes with their MD2 in place, or are spoiled by size, hash or device kind to reach each failure
 * message. Cancelling is tested both at the login and in the middle of the upload.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MHCoderLite;
using Xunit;

namespace ATFirmwareUpgrade.Tests
{
	public class LoadTests
	{
		static byte[] RandomBytes(int length)
		{
			byte[] bytes = new byte[length];
			new Random().NextBytes(bytes);
			return bytes;
		}

		/// <summary>
		/// An image of the given kind: its MD2 (over all but the hash block) in its second-to-last block.
		/// </summary>
		static byte[] Image(int kind, bool rightHash)
		{
			byte[] image = RandomBytes(MHCoderLite.MHCoderLite.MAX_DATA_SIZE[kind]);
			int block = MHCoderLite.MHCoderLite.BLOCK_SIZE;
			// For kind 0 the image is 2048 bytes; data skips the second-to-last block, so it is
			// the first 2016 bytes plus the last 16, 2032 in all, and the hash then fills bytes
			// 2016 to 2031.
			byte[] data = image.Take(image.Length - 2 * block).Concat(image.Skip(image.Length - block)).ToArray();
			byte[] hash = new MD2().ComputeHash(data, data.Length);
			if (!rightHash)
			{
				// Flipping one bit is enough to make the stored hash disagree with the data.
				hash[0] ^= 1;
			}
			Array.Copy(hash, 0, image, image.Length - 2 * block, block);
			return image;
		}

		[Fact]
		public void LoadsBinaryInCommandMode()
		{
			using (Modem modem = new Modem(""))
			{
				byte[] firmware = RandomBytes(3 * 256 + 100);
				Ui ui = Ui.Load(modem.Port, modem.Write("firmware.bin", firmware));

				Assert.Equal("Load Firmware Succeeded", ui.Status);
				Assert.Empty(ui.Dialogs);
				// The firmware is 868 bytes, so the last of four 256-byte packets holds 100 bytes
				// and the stub's image is expected padded with 156 bytes of 0xFF to 1024.
				byte[] padded = firmware.Concat(Enumerable.Repeat((byte)0xFF, 256 - 100)).ToArray();
				Assert.Equal(padded, File.ReadAllBytes(modem.Image));
			}
		}

		[Fact]
		public void LoadsImageThroughEscapeLoginAndBaudRateChange()
		{
			// The stub starts in data mode with a password and a slower baud rate; the model p900
			// matches the 2048-byte kind 0 image.
			using (Modem modem = new Modem("--baud 9600 --data --password secret --model p900 --version 1.06"))
			{
				byte[] image = Image(0, true);
				Ui ui = Ui.Load(modem.Port, modem.Write("firmware.img", image), "secret");

				string message = Assert.Single(ui.Dialogs);
				Assert.StartsWith("Load Firmware: ", message);
				// 2048 bytes in 256-byte packets gives 8 packets.
				Assert.Contains(string.Format("Firmware upgraded: {0} packets, {1} bytes", image.Length / 256, image.Length), message);
				Assert.Equal(image, File.ReadAllBytes(modem.Image));
			}
		}

		[Fact]
		public void ReadsTheVersionWhateverTheCulture()
		{
			CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
			// de-DE writes decimals with a comma; the load must still succeed with the modem
			// reporting 1.04, and the old default is restored in finally.
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
			try
			{
				using (Modem modem = new Modem("--model p900 --version 1.04"))
				{
					Ui ui = Ui.Load(modem.Port, modem.Write("firmware.img", Image(0, true)));

					Assert.Equal("Load Firmware Succeeded", ui.Status);
					Assert.Empty(ui.Dialogs);
				}
			}
			finally
			{
				CultureInfo.DefaultThreadCurrentCulture = culture;
			}
		}

		[Fact]
		public void FailsWithTheReason()
		{
			// One p2400 modem serves all five loads, and each load ends in its own failure.
			using (Modem modem = new Modem("--model p2400"))
			{
				// 2049 bytes matches none of the recognised sizes.
				byte[] wrongSize = RandomBytes(MHCoderLite.MHCoderLite.MAX_DATA_SIZE[0] + 1);
				Ui ui = Ui.Load(modem.Port, modem.Write("size.img", wrongSize));
				Assert.Equal("Load Firmware FAILED", ui.Status);
				Assert.StartsWith("Load Firmware FAILED: File size invalid.", Assert.Single(ui.Dialogs));

				ui = Ui.Load(modem.Port, modem.Write("hash.img", Image(0, false)));
				Assert.Equal("Load Firmware FAILED", ui.Status);
				Assert.Equal("Load Firmware FAILED: File is corrupted, it failed the hash check.", Assert.Single(ui.Dialogs));

				// A correct 2048-byte image belongs to kind 0 (p900), not to p2400, which expects
				// 3328 bytes.
				ui = Ui.Load(modem.Port, modem.Write("kind.img", Image(0, true)));
				Assert.Equal("Load Firmware FAILED", ui.Status);
				Assert.Equal(string.Format("Load Firmware FAILED: Filesize '{0}' and Connected Device 'p2400' mismatch.", MHCoderLite.MHCoderLite.MAX_DATA_SIZE[0]), Assert.Single(ui.Dialogs));

				// A port path in the folder that no stub serves; no image may be written.
				ui = Ui.Load(Path.Combine(modem.Folder, "ttyNONE"), modem.Write("firmware.bin", RandomBytes(256)));
				Assert.Equal("Load Firmware FAILED", ui.Status);
				Assert.StartsWith("Load Firmware FAILED: ", Assert.Single(ui.Dialogs));
				Assert.False(File.Exists(modem.Image));

				// An empty port name must fail as well.
				ui = Ui.Load("", modem.Write("firmware.bin", RandomBytes(256)));
				Assert.Equal("Load Firmware FAILED", ui.Status);
				Assert.StartsWith("Load Firmware FAILED: ", Assert.Single(ui.Dialogs));
			}
		}

		[Fact]
		public void CancelsAtTheLoginOrDuringTheUpload()
		{
			using (Modem modem = new Modem("--data --password secret"))
			{
				// No password is passed, so Ui presses Cancel on the login dialog.
				Ui ui = Ui.Load(modem.Port, modem.Write("firmware.bin", RandomBytes(256)));

				Assert.Equal("Load Firmware Cancelled", ui.Status);
				Assert.EndsWith("Login cancelled.", Assert.Single(ui.Dialogs));
			}
			using (Modem modem = new Modem(""))
			{
				// 40 packets with a delay of 100 between them leave time for the timer to cancel
				// mid-upload, after which no image file may exist.
				Ui ui = Ui.Load(modem.Port, modem.Write("firmware.bin", RandomBytes(40 * 256)), delay: 100, cancel: true);

				Assert.Equal("Load Firmware Cancelled", ui.Status);
				Assert.False(File.Exists(modem.Image));
			}
		}
	}
}
