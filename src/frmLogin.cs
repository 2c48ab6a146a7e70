/*
 * Shows a password dialog headed by the given message; Password returns what was typed.
 */
using System;
using System.Windows.Forms;

namespace ATFirmwareUpgrade
{
	public partial class frmLogin : Form
	{
		public frmLogin(string message)
		{
			InitializeComponent();

			lblMessage.Text = message;
		}

		public string Password
		{
			get { return txtPassword.Text; }
		}
	}
}
