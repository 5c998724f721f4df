using System;
using System.Threading;
using Microsoft.Win32;

namespace IxteTix
{
	/// <summary>
	/// Runs on its own thread, waits for the configured HH:mm (registry GuideTimer), then updates the
	/// guide. DoGuideUpdate starts a new timer when it ends.
	/// </summary>
	public class GuideTimer
	{
		public Thread GTThread;
		private bool stopped = false;

		public void GuideTimerUpdate()
		{
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
			DateTime tt = Convert.ToDateTime((string)rk.GetValue("GuideTimer", "10:15"));
			rk.Close();
			string tt1 = string.Format("{0:HH:mm}", tt);
			IxteTixService.IxteTixLogger.Log("Configured to update the guide at: " + string.Format("{0:t}", tt));
			// Waits until the minute of a previous run has passed, then for the configured minute.
			while (tt1 == string.Format("{0:HH:mm}", DateTime.Now))
			{
				Thread.Sleep(10000);
			}
			while (tt1 != string.Format("{0:HH:mm}", DateTime.Now))
			{
				Thread.Sleep(5000);
				if (stopped)
				{
					return;
				}
			}
			TriggerGuideUpdate();
		}

		private void TriggerGuideUpdate()
		{
			try
			{
				IxteTixService.IxteTixLogger.Log("Updating the guide at " + string.Format("{0:t}", DateTime.Now));
				IxteTixService.UpdateGuide();
			}
			catch (Exception ex)
			{
				IxteTixService.DebugLogger.Log("GuideTimer.TriggerGuideUpdate(): " + ex);
			}
		}

		public void Start()
		{
			this.GTThread = new Thread(new ThreadStart(this.GuideTimerUpdate));
			GTThread.IsBackground = true;
			GTThread.Start();
		}

		public void Stop()
		{
			stopped = true;
		}
	}
}
