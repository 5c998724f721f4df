/*
 * Waits for the minute set in the DownloadTimer registry value, then fetches recorded shows listed
 * in a download.tmp file under the service folder. Start runs DownloadTimer on a new thread. That
 * thread polls the clock and stops the service's download timer. When DownloadAll is set, it first
 * asks a server to schedule every show in the database. It then downloads through TriggerDownload
 * and StartDownload. For each listed show, the .ndx, .evt and .mpg files are copied into the show
 * folder unless already there, and the list is then renamed to .old.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Collections;
using IxteTix.Replay;
using Finisar.SQLite;

namespace IxteTix
{
	public class DLTimer 
	{
        public Thread DLThread;
        private static FileStuff fileStuff;

        public void DownloadTimer()
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
            string val = (string)rk.GetValue("DownloadTimer");
            rk.Close();

            // Only the hour and minute matter: a value that parses to 23:05 gives tt1 "23:05",
            // which is compared against the clock as text.
            DateTime tt = Convert.ToDateTime(val);
            string tt1 = string.Format("{0:HH:mm}", tt);
            string TimeFormatted = string.Format("{0:t}", tt);
            IxteTixService.IxteTixLogger.Log("Configured to download shows at: " + TimeFormatted);

            IxteTixService.UnixTime(tt);
            while (tt1 != string.Format("{0:HH:mm}", DateTime.Now))
            {
                Thread.Sleep(5000);
            }
            if (DLThread.IsAlive)
            {
                IxteTixService.myDownloadTimer.Stop();
            }
            // Read through IxteTixService.Setting with "false" as default, so a missing setting
            // means only the existing list is downloaded and this class does not re-arm the timer.
            bool DownloadAll= Convert.ToBoolean(IxteTixService.Setting("DownloadAll", "false"));
            if (DownloadAll)
            {
                ScheduleDownloads();
            }
            TriggerDownload();
            // Re-arming happens only when DownloadAll is on and the service's isDownloading flag
            // is clear; otherwise this thread ends and this class schedules no further run.
            if (!IxteTixService.isDownloading)
            {
                if (DownloadAll)
                {
                    // Waits until the clock leaves the trigger minute, polling every 10 seconds,
                    // so the new thread's first comparison cannot match the same minute and
                    // download twice.
                    while(tt1 == string.Format("{0:HH:mm}",DateTime.Now))
                    {
                        Thread.Sleep(10000);
                    }
                    Start();
                }
            }
        }
        private void TriggerDownload()
        {
            try
            {
                string NowTime = string.Format("{0:t}", DateTime.Now);
                IxteTixService.IxteTixLogger.Log("Attempting to download shows at " + NowTime);
                if (DLThread.IsAlive)
                {
                    IxteTixService.myDownloadTimer.Stop();
                }
                StartDownload();
            }
            catch (Exception ex)
            {
                IxteTixService.DebugLogger.Log("GuideTimer.TriggerDownload(): " + ex);
            }

        }
        public void Start()
        {
            this.DLThread = new Thread(new ThreadStart(this.DownloadTimer));
            DLThread.Start();
        }

        public void Stop()
        {

        }

        /// <summary>
        /// Reads every line of download.tmp before transferring anything; if a line throws, the
        /// exception reaches TriggerDownload and the list is not renamed, so the next run reads it
        /// again.
        /// </summary>
        private void StartDownload()
        {
            long filesiz = 0;
            string downloadlog = IxteTixService.aPath + @"\download.tmp";

            ArrayList fileinfo = new ArrayList();
            string showid = "";
            string ip = "";
            string showname = "";
            string line = null;
            RegistryKey IxteTixKey = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
            string showPath = (string)IxteTixKey.GetValue("ShowPath", IxteTixService.aPath + @"\Shows");
            bool DownloadPowerOff = Convert.ToBoolean(IxteTixKey.GetValue("DownloadPowerOff", "true"));
            IxteTixKey.Close();
            if (!File.Exists(downloadlog))
            {
                IxteTixService.IxteTixLogger.Log(downloadlog + " not found.  Skipping scheduled download.");
                return;
            }

            StreamReader dwn = new StreamReader(downloadlog, Encoding.Default);
            while ((line = dwn.ReadLine()) != null)
            {
                // Each line needs at least three comma-separated fields: address, show id and file
                // name. Extra fields are ignored, and a name containing a comma is cut at that
                // comma.
                string[] dl = line.Split(',');
                fileinfo.Add(new object[3] { dl[0], dl[1], dl[2] });
            }
            dwn.Close();


            for (int i = 0; i <fileinfo.Count; i++)
            {
                object[] o = (object[])fileinfo[i];
                ip = (string)o[0];
                showid = (string)o[1];
                showname = (string)o[2];
                // Names that are empty or contain directory or volume separators are skipped, so
                // the local file name cannot add path segments.
                if (!IsPlainFileName(showname))
                {
                    IxteTixService.IxteTixLogger.Log("Skipping download of " + showname + ": show name is not a valid file name.");
                    continue;
                }
                if (DownloadPowerOff)
                {
                    try
                    {
                        HTTPClient.GetAsString("http://" + ip + "/httputils-sendciomessage?cioc=201");

                    }
                    catch (Exception ex)
                    {
                    }
                }
                IxteTixService.IxteTixLogger.Log("Downloading " + showname);
                // Only the .mpg size is kept, and it is passed to that file's transfer; the size
                // requests are spaced half a second apart.
                filesiz = FileStuff.GetFileSize("/Video/" + showid + ".mpg", ip);
                Thread.Sleep(500);
                FileStuff.GetFileSize("/Video/" + showid + ".evt", ip);
                Thread.Sleep(500);
                FileStuff.GetFileSize("/Video/" + showid + ".ndx", ip);
                Thread.Sleep(500);
                // A file is fetched only when no file of that name exists in showPath, whatever
                // its size, so a rerun skips files already present.
                if (!File.Exists(showPath + "\\" + showname + ".ndx"))
                {
                    fileStuff = new FileStuff("/Video/" + showid + ".ndx", ip, @"\" + showname + ".ndx");
                    fileStuff.DownLoadFile();
                }
                if (!File.Exists(showPath + "\\" + showname + ".evt"))
                {
                    fileStuff = new FileStuff("/Video/" + showid + ".evt", ip, @"\" + showname + ".evt");
                    fileStuff.DownLoadFile();
                }
                if (!File.Exists(showPath + "\\" + showname + ".mpg"))
                {
                    fileStuff = new FileStuff("/Video/" + showid + ".mpg", ip, @"\" + showname + ".mpg", filesiz);
                    fileStuff.DownLoadFile();
                }
                Thread.Sleep(5000);

            }
            if (File.Exists(downloadlog + ".old"))
            {
                File.Delete(downloadlog + ".old");
            }
            File.Move(downloadlog, downloadlog + ".old");
            IxteTixService.IxteTixLogger.Log("Finished downloading shows to " + showPath + ".");
        }

        /// <summary>
        /// Sends one request per row to the configured server's manage page, pairing each guide
        /// entry with the device whose serial number matches; each URL is logged before and after
        /// its request.
        /// </summary>
        private void ScheduleDownloads()
        {
            IxteTixService.IxteTixLogger.Log("Scheduling all shows for download");
            SQLiteConnection sq3con = IxteTixService.OpenDatabase();
            SQLiteCommand createSQ3Cmd = sq3con.CreateCommand();

            createSQ3Cmd.CommandText = "select a.program, a.showid, b.ipaddress, b.name from replayguide as a, replays as b where a.serialnumber = b.serialnumber";

            IxteTixService.SQLLogger.Log(createSQ3Cmd.CommandText);
            IDataReader dr = createSQ3Cmd.ExecuteReader();
            while (dr.Read())
            {
                // The program name is hex-encoded and the replay name URL-encoded, so spaces or "&"
                // cannot break the query.
                string hexmess = "http://" + IxteTixService.config.wirnsip + "/manage/ManageReplayShow?program=" + EncodeHex(dr.GetString(0)) + "&showID=" + dr.GetString(1) + "&replayIP=" + dr.GetString(2) + "&replay=" + Uri.EscapeDataString(dr.GetString(3)) + "&action=1&submit=Submit";
                
                
                
                IxteTixService.SQLLogger.Log(hexmess);
                HTTPClient.Get(hexmess);
                IxteTixService.SQLLogger.Log(hexmess);
            }
        }

        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar }) < 0;
        }

        /// <summary>
        /// Writes each character as two lowercase hex digits, so "Hi" becomes "4869";
        /// Convert.ToByte throws OverflowException for a character above U+00FF.
        /// </summary>
        protected string EncodeHex(string input)
        {
            StringBuilder output = new StringBuilder();

            for (int i = 0; i < input.Length; i++)
            {
                output.AppendFormat("{0:x2}", Convert.ToByte(input.ToCharArray()[i]));
            }

            return output.ToString();
        }


	}
}
