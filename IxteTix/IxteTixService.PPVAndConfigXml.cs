/*
 * Runs the service's periodic jobs: a retry loop that waits for a file to become writable,
 * two-hour retries of a failed guide update, pay-per-view parsing per configured box, and the
 * regeneration of config.xml from the known replay units. The guide retry state is the static
 * DDAttempt counter together with GuideRecoveryTimer. DoPPV is bracketed by waitForQueue and
 * deQueue. WriteConfigXMLFile combines a registry flag, the replays list, config.wirnsip and doIVS
 * to build the XML.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using Finisar.SQLite;
using Microsoft.Win32;
using IxteTix.Logger;
using IxteTix.Replay;

namespace IxteTix
{
    public partial class IxteTixService : ServiceBase
    {
        /// <summary>
        /// Blocks until the file can be opened for appending with write access, retrying every 100
        /// ms with no limit; if the file does not exist it returns at once.
        /// </summary>
        public static void CheckFileInUse(string fileName)
        {
            if (File.Exists(fileName))
            {
                while (true)
                {
                    try
                    {
                        // Opening the file and closing it straight away is only a test of whether
                        // another handle still blocks write access.
                        FileStream s = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                        s.Close();
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Uses DDAttempt as a retry budget. With DDAttempt at 0 or 1, a one-shot retry is
        /// scheduled. At 2 or more, no timer is created and the counter is reset to 0.
        /// </summary>
        private static void StartGuideRecoveryTimer()
        {
            if (DDAttempt < 2)
            {
                // Stopping and dropping any earlier timer means this method leaves at most one
                // pending retry instead of stacking several.
                if (GuideRecoveryTimer != null)
                {
                    GuideRecoveryTimer.Stop();
                    GuideRecoveryTimer = null;
                }
                IxteTixLogger.Log("IxteTix will attempt another guide update in 2 hours.");
                // The timer fires once and calls GuideRecoveryUpdate.
                GuideRecoveryTimer = new System.Timers.Timer();
                // AutoReset false makes the timer fire only once; another retry needs another call
                // to this method.
                GuideRecoveryTimer.AutoReset = false;
                GuideRecoveryTimer.Interval = 7200000; //2 hours.
                GuideRecoveryTimer.Enabled = true;
                GuideRecoveryTimer.Elapsed +=
                    new ElapsedEventHandler(GuideRecoveryUpdate);
                GuideRecoveryTimer.Start();
            }
            else
            {
                // Resetting here lets a later failure start again with a fresh budget of retries.
                DDAttempt = 0;
            }
        }

        /// <summary>
        /// Runs on a timer thread when the two-hour wait ends. It counts the attempt before
        /// DoGuideUpdate runs, so the next StartGuideRecoveryTimer check sees the raised count.
        /// </summary>
        private static void GuideRecoveryUpdate(object sender, ElapsedEventArgs eArgs)
        {
            DDAttempt++;
            DoGuideUpdate();
        }

        /// <summary>
        /// This function parses PPV for all of the boxes.
        /// </summary>
        private static void DoPPV()
        {
            // Pairs with deQueue at the end of the method, which runs after the catch block, so
            // the queue is released even when parsing throws.
            waitForQueue();

            try
            {
                IxteTixLogger.Log("Parsing PPV Configurations.");
                ArrayList PPVBoxes = new ArrayList();
                SQLiteConnection cnn = OpenDatabase();
                SQLiteCommand command = cnn.CreateCommand();
                SQLLogger.Log("SELECT * FROM ppv");
                command.CommandText = "SELECT * FROM ppv";
                IDataReader reader = command.ExecuteReader();
                // Every row is read into memory first, so the reader and connection are closed
                // before any parser runs. Columns 0 to 2 are read as strings.
                while (reader.Read())
                {
                    PPVBoxes.Add(new[] { reader.GetString(0), reader.GetString(1), reader.GetString(2) });
                }
                reader.Close();
                cnn.Close();

                //string[0] is the description, used to determine what the function to use is.

                for (int i = 0; i < PPVBoxes.Count; i++)
                {
                    string[] f = (string[]) PPVBoxes[i];

                    // Only three descriptions are handled: DISH gets columns 1 and 2 as its
                    // arguments, while the DirecTV handlers take none. Rows with any other
                    // description are skipped silently.
                    switch (f[0])
                    {
                        case "DISH":
                            DoDishPPV(f[1], f[2]);
                            break;
                        case "DTVPPV":
                            DoDirecTVPPV();
                            break;
                        case "DTVSPORTS":
                            DoDirecTVSports();
                            break;
                    }
                }
            }
            catch (Exception exc)
            {
                DebugLogger.Log("IxteTixService.DoPPV(): " + exc);
            }
            deQueue();
        }

        /// <summary>
        /// An instance is constructed before the static fetch is called. Any exception is swallowed
        /// so the remaining PPV rows in DoPPV still run.
        /// </summary>
        private static void DoDirecTVPPV()
        {
            try
            {
                new PPV.DirecTV.DTVParser();
                PPV.DirecTV.DTVParser.GetDTVPPV();
            }
            catch (Exception)
            {
            }
        }

        private static void DoDirecTVSports()
        {
            try
            {
                new PPV.DirecTVSports.DTVSports();
                PPV.DirecTVSports.DTVSports.GetDTVSports();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds config.xml in aPath. A unit with model 4999 is never listed. A unit with model
        /// 4998 is listed only when its IP equals config.wirnsip and doIVS is set. Every other unit
        /// is always listed.
        /// </summary>
        public static void WriteConfigXMLFile()
        {
            RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
            // Convert.ToBoolean accepts "true" or "false" in any letter case and throws on other
            // text; a missing value defaults to "false".
            bool isIVS = Convert.ToBoolean((string) myKey.GetValue("PreferIVSProvider","false"));
            myKey.Close();
       
            string fileLocation = aPath + "\\config.xml";

            // A failed delete is ignored, because File.Create below truncates an existing file
            // anyway.
            try
            {
                if (File.Exists(fileLocation))
                {
                    File.Delete(fileLocation);
                }
            }
            catch (Exception)
            {
            }
            StreamWriter sw = new StreamWriter(File.Create(fileLocation), Encoding.UTF8);
            try
            {
                sw.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                sw.WriteLine(
                    @"<poopli_updater xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">");
                sw.WriteLine("  <devices>");
                for (int i = 0; i < replays.Count; i++)
                {
                    // Each unit is written as one self-closing element with IP, name, serial,
                    // model, isn, port and IVS nickname attributes.
                    if (((ReplayType) replays.GetByIndex(i)).rtvtype != 4999 &&
                        ((ReplayType) replays.GetByIndex(i)).rtvtype != 4998)
                    {
                        // Names and nicknames are XML-escaped, so a quote or ampersand in them keeps the
                        // file well formed.
                        sw.WriteLine("    <unit ip=\"" + ((ReplayType) replays.GetByIndex(i)).ip +
                                     "\" friendlyName=\"" + SecurityElement.Escape(((ReplayType) replays.GetByIndex(i)).name) +
                                     "\" serialNumber=\"" + ((ReplayType) replays.GetByIndex(i)).serial +
                                     "\" modelNumber=\"" + ((ReplayType) replays.GetByIndex(i)).rtvtype + "\" isn=\"" +
                                     ((ReplayType) replays.GetByIndex(i)).isn + "\" port=\"" +
                                     ((ReplayType) replays.GetByIndex(i)).port + "\" ivsNickname=\"" +
                                     SecurityElement.Escape(((ReplayType) replays.GetByIndex(i)).ivsNickname) + "\" />");
                    }
                    else if (((ReplayType) replays.GetByIndex(i)).rtvtype == 4998 &&
                             ((ReplayType) replays.GetByIndex(i)).ip == config.wirnsip && doIVS)
                    {
                        // Same element as above, written for the 4998 unit that matches the IVS
                        // host address.
                        sw.WriteLine("    <unit ip=\"" + ((ReplayType) replays.GetByIndex(i)).ip +
                                     "\" friendlyName=\"" + SecurityElement.Escape(((ReplayType) replays.GetByIndex(i)).name) +
                                     "\" serialNumber=\"" + ((ReplayType) replays.GetByIndex(i)).serial +
                                     "\" modelNumber=\"" + ((ReplayType) replays.GetByIndex(i)).rtvtype + "\" isn=\"" +
                                     ((ReplayType) replays.GetByIndex(i)).isn + "\" port=\"" +
                                     ((ReplayType) replays.GetByIndex(i)).port + "\" ivsNickname=\"" +
                                     SecurityElement.Escape(((ReplayType) replays.GetByIndex(i)).ivsNickname) + "\" />");
                    }
                }
                sw.WriteLine("  </devices>");
                sw.WriteLine("  <updateFrequency>14400000</updateFrequency>");
                sw.WriteLine("  <startHidden>false</startHidden>");
                // The address is written only when the registry prefers the IVS provider;
                // otherwise the element is written empty rather than left out.
                if (isIVS==true)
                {
                    sw.WriteLine("  <rddnsip>" + config.wirnsip + "</rddnsip>");
                }
                else
                {
                    sw.WriteLine("  <rddnsip></rddnsip>");
                }
                sw.WriteLine("</poopli_updater>");
                sw.Flush();
                sw.Close();
            }
            catch (Exception)
            {
                // A write failure leaves whatever was written so far in the file; it is only
                // logged, not thrown.
                sw.Flush();
                sw.Close();
                IxteTixLogger.Log("There was a problem re-creating " + fileLocation + ".");
            }
        }
    }
}
