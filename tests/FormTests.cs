/*
 * Opens the main form on the tests' shared UI thread to check its title and icon. It also checks
 * that the port and inter-packet delay a user sets are stored when the form closes, and that a new
 * form shows them.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using Xunit;

namespace ATFirmwareUpgrade.Tests
{
	public class FormTests
	{
		[Fact]
		public void StartsWithTitleAndVersion()
		{
			Ui.Run(() =>
			{
				frmMain form = new frmMain();
				form.Show();
				Assert.Equal("AT Firmware Upgrade - 1.0", form.Text);
				Assert.NotNull(form.Icon);
				form.Close();
			});
		}

		[Fact]
		public void PortAndDelayAreSavedOnClose()
		{
			// A fresh name on every run, so a value left by an earlier run cannot pass the check.
			string port = "/tmp/tty" + Guid.NewGuid().ToString("N");
			// A multiple of 10 from 0 to 990.
			int delay = new Random().Next(100) * 10;
			Ui.Run(() =>
			{
				frmMain first = new frmMain();
				first.Show();
				Ui.Field<ComboBox>(first, "cboPorts").Text = port;
				Ui.Field<NumericUpDown>(first, "nudInterPacketDelays").Value = delay;
				first.Close();

				// read back what was saved, not what the running program still holds
				ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(frmMain).Assembly
					.GetType("ATFirmwareUpgrade.Properties.Settings").GetProperty("Default").GetValue(null);
				// Reload replaces the in-memory values with the persisted ones before the second
				// form reads them.
				settings.Reload();

				frmMain second = new frmMain();
				second.Show();
				Assert.Equal(port, Ui.Field<ComboBox>(second, "cboPorts").Text);
				Assert.Equal(delay, Ui.Field<NumericUpDown>(second, "nudInterPacketDelays").Value);
				second.Close();
			});
		}
	}
}
