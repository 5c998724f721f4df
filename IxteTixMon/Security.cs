// The web login settings (modMain.DoSecurity) that CheckReg seeds in configuration: DoLogin (the service's
// IxteTixService.doSecurity, read at start) and allowRemoteSecurity; and the user and password that the
// service's /manage/Login page checks (LoginUser, LoginPassword).
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ServiceController
{
	public class Security : Form
	{
		private CheckBox doLogin = new CheckBox();
		private CheckBox allowRemoteSecurity = new CheckBox();
		private TextBox user = new TextBox();
		private TextBox password = new TextBox();
		private Button okButton = new Button();

		public Security()
		{
			// This is opened read-only; if the key is missing, the GetValue calls below throw.
			RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration");
			Text = "IxteTix Security";
			doLogin.Text = "Require web login";
			// The flags are stored as the strings "true" and "false"; Convert.ToBoolean parses
			// them without regard to case and throws on any other text. A default applies only
			// when the value is absent.
			doLogin.Checked = Convert.ToBoolean(key.GetValue("DoLogin", "false"));
			doLogin.SetBounds(10, 10, 260, 24);
			allowRemoteSecurity.Text = "Allow security settings from remote";
			allowRemoteSecurity.Checked = Convert.ToBoolean(key.GetValue("allowRemoteSecurity", "true"));
			allowRemoteSecurity.SetBounds(10, 40, 260, 24);
			user.Text = (string)key.GetValue("LoginUser", "");
			user.SetBounds(10, 70, 260, 24);
			password.Text = (string)key.GetValue("LoginPassword", "");
			// The password is only masked on screen; it is read and written as plain registry
			// text.
			password.PasswordChar = '*';
			password.SetBounds(10, 100, 260, 24);
			okButton.Text = "OK";
			okButton.SetBounds(10, 135, 80, 26);
			// Settings are written only when OK is clicked; closing the form any other way
			// discards the edits.
			okButton.Click += SaveSettings;
			Controls.AddRange(new Control[] { doLogin, allowRemoteSecurity, user, password, okButton });
			key.Close();
		}

		private void SaveSettings(object sender, EventArgs e)
		{
			// Opening for write needs write access to HKLM. The flags are stored in lower case to
			// match the format of the defaults read above.
			RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", true);
			key.SetValue("DoLogin", doLogin.Checked.ToString().ToLower());
			key.SetValue("allowRemoteSecurity", allowRemoteSecurity.Checked.ToString().ToLower());
			key.SetValue("LoginUser", user.Text);
			key.SetValue("LoginPassword", password.Text);
			key.Close();
			Close();
		}
	}
}
