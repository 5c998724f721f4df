using System;
using System.Data;
using System.Threading;
using Microsoft.Win32;
using Finisar.SQLite;
using IxteTix.Replay;

namespace IxteTix
{
    /// <summary>
    /// Runs on its own thread, waits for an allowed weekday and the configured minute, then
    /// connects all devices once.
    /// </summary>
    public class NetConnectTimer
    {
        private static NetConnect myNetConnect = null;
        public Thread NCThread;

        public void NetConnectTimerUpdate()
        {
            try
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
            // The value has the form "days|time": a weekday bitmask, then a time that
            // Convert.ToDateTime accepts. A missing or malformed value is logged by the catch below.
            string val = (string)rk.GetValue("NetConnectTime");
            rk.Close();
            string[] vals = val.Split('|');
            string NetConnectTime = vals[1];
            int NetConnectDayz = Convert.ToInt32(vals[0]);
            DateTime tt = Convert.ToDateTime(NetConnectTime);
            string tt1 = string.Format("{0:HH:mm}",tt);
            string TimeFormatted = string.Format("{0:t}",tt);
                if (Convert.ToBoolean(IxteTixService.Setting("NetConnect", "false")))
                {
                    IxteTixService.IxteTixLogger.Log("Configured to force net connects at: " + TimeFormatted + " on " + GetDayz(NetConnectDayz));

                    IxteTixService.UnixTime(tt);
                    // Bit n matches DayOfWeek n with Sunday as 0. A mask of 34 allows Monday (bit
                    // 1) and Friday (bit 5). The day is checked together with the minute;
                    // polling every 30 seconds means the minute cannot be skipped.
                    while ((NetConnectDayz >> (int)DateTime.Now.DayOfWeek & 0x1) != 1 || tt1 != string.Format("{0:HH:mm}",DateTime.Now))
                    {
                        Thread.Sleep(30000);
                    }

                    TriggerNetConnect();

                }
            }
            catch (Exception e)
            {
                IxteTixService.DebugLogger.Log("netconnect timer: " + e);
            }
        }

        /// <summary>
        /// Only single-day masks have a name; a combined mask such as 34 logs an empty string.
        /// </summary>
        private string GetDayz(int days)
        {
            switch (days)
            {
                case 1:
                    return "Sunday";
                case 2:
                    return "Monday";
                case 4:
                    return "Tuesday";
                case 8:
                    return "Wednesday";
                case 16:
                    return "Thursday";
                case 32:
                    return "Friday";
                case 64:
                    return "Saturday";
            }
            return "";
        }
        private void TriggerNetConnect()
        {
            try
            {
                myNetConnect = new NetConnect();
                myNetConnect.ConnectAll();
            }
            catch (Exception ex)
            {
                IxteTixService.DebugLogger.Log("GuideTimer.TriggerGuideUpdate(): " + ex);
            }

        }

        public void Start()
        {
            this.NCThread = new Thread(new ThreadStart(this.NetConnectTimerUpdate));
            NCThread.Start();

        }

        public void Stop()
        {

        }
    }
}
