/*
 * Reads a check time and an interval in days from the registry, sleeps on its own thread until
 * that moment, then runs an update check and schedules itself again. Start spawns the thread that
 * runs UpdateTimerUpdate. A thread that finds the static timerStarted flag already set returns
 * without waiting. TriggerUpdateCheck calls Stop to clear the flag before Start, so the next run
 * can wait and check.
 */
namespace IxteTix
{
    using System;
    using System.Threading;
    using Microsoft.Win32;

    public class UpdateTimer
    {
        private static bool timerStarted = false;
        public Thread UTUThread;

        public void UpdateTimerUpdate()
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\updates", true);
            string tmpst = (string)rk.GetValue("TimeToCheck");
            // TimeToCheck is read as two digits of hours at position 0 and two digits of minutes
            // at position 3, so "07:30" gives 7 and 30.
            double hString = Convert.ToDouble((tmpst).Substring(0, 2));
            double mString = Convert.ToDouble((tmpst).Substring(3, 2));
            double cInterval = Convert.ToDouble(rk.GetValue("CheckInterval"));
            rk.Close();

            // The target is midnight today plus CheckInterval days plus that time, so an interval
            // of 1 with "07:30" gives tomorrow at 07:30.
            DateTime cal = DateTime.Today;
            cal = cal.AddDays(cInterval);
            cal = cal.AddHours(hString);
            DateTime timerTime = cal.AddMinutes(mString);
            // A target already past (the time of day has gone by) moves on a day, so the timeout is never negative.
            if (timerTime < DateTime.Now) timerTime = timerTime.AddDays(1);

            string schesTime = string.Format("{0:t}", timerTime);
            string schesDate = string.Format("{0:d}", timerTime);

            TimeSpan difference = timerTime.Subtract(DateTime.Now);

            if (timerStarted == false)
            {
                timerStarted = true;
                IxteTixService.IxteTixLogger.Log("Configured to check for updates at: " + schesTime + " on " + schesDate);
                // A wait past the int milliseconds Thread.Sleep takes (about 24 days) is slept in parts.
                while (difference.TotalMilliseconds > int.MaxValue - 1)
                {
                    Thread.Sleep(int.MaxValue - 1);
                    difference = timerTime.Subtract(DateTime.Now);
                }
                Thread.Sleep(((int)difference.TotalMilliseconds) + 1);
                TriggerUpdateCheck();
            }
        }

        private void TriggerUpdateCheck()
        {
            IxteTixService.IxteTixLogger.Log("Checking for IxteTix Updates");
            IxteTixService.CheckForUpdates(true);
            Stop();
            Start();
        }

        public void Start()
        {
            UTUThread = new Thread(new ThreadStart(this.UpdateTimerUpdate));
            UTUThread.Start();
        }

        public void Stop()
        {
            timerStarted = false;
        }
    }
}
