// The updater's progress window (modMain.DoUpdates): the status lines of an update check, and a Close button
// that stays disabled while the update runs. DoUpdates runs on the UI thread, so each line repaints the form.
using System.Windows.Forms;

namespace ServiceController
{
	public class Updates : Form
	{
		private ListBox statusList = new ListBox();
		private Button closeButton = new Button();

		public Updates()
		{
			Text = "IxteTix Updates";
			Width = 500;
			statusList.Dock = DockStyle.Fill;
			closeButton.Text = "Close";
			closeButton.Dock = DockStyle.Bottom;
			closeButton.Click += delegate { Close(); };
			FormClosing += delegate (object sender, FormClosingEventArgs e) { e.Cancel = !closeButton.Enabled; };
			Controls.Add(statusList);
			Controls.Add(closeButton);
		}

		public void UpdateStatus(string status)
		{
			statusList.Items.Add(status.Replace("\r\n", " "));
			statusList.TopIndex = statusList.Items.Count - 1;
			Refresh();
		}

		public void EnableClose(bool enable)
		{
			closeButton.Enabled = enable;
		}
	}
}
