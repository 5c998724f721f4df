// The web login settings (modMain.DoSecurity) that CheckReg seeds in configuration: DoLogin (the service's
// IxteTixService.doSecurity, read at start) and allowRemoteSecurity.
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ServiceController
{
	public class Security : Form
	{
		private CheckBox doLogin = new CheckBox();
		private CheckBox allowRemoteSecurity = new CheckBox();
		private Button okButton = new Button();

		public Security()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration");
			Text = "IxteTix Security";
			doLogin.Text = "Require web login";
			doLogin.Checked = Convert.ToBoolean(key.GetValue("DoLogin", "false"));
			doLogin.SetBounds(10, 10, 260, 24);
			allowRemoteSecurity.Text = "Allow security settings from remote";
			allowRemoteSecurity.Checked = Convert.ToBoolean(key.GetValue("allowRemoteSecurity", "true"));
			allowRemoteSecurity.SetBounds(10, 40, 260, 24);
			okButton.Text = "OK";
			okButton.SetBounds(10, 75, 80, 26);
			okButton.Click += SaveSettings;
			Controls.AddRange(new Control[] { doLogin, allowRemoteSecurity, okButton });
			key.Close();
		}

		private void SaveSettings(object sender, EventArgs e)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", true);
			key.SetValue("DoLogin", doLogin.Checked.ToString().ToLower());
			key.SetValue("allowRemoteSecurity", allowRemoteSecurity.Checked.ToString().ToLower());
			key.Close();
			Close();
		}
	}
}
