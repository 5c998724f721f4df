using System;
using System.Collections;
using System.Net;
using System.Reflection;
using Microsoft.Win32;

namespace IxteTix.PPV.DirecTVSports
{
    /// <summary>
    /// Fetches the DirecTV sports-package tables and stores them through DTVDatabase. Each table
    /// comes from a URL in HKLM\Software\IxteTix\ppv: one row a line, fields separated by '|' in
    /// the order the PPV class declares its string fields.
    /// </summary>
    public class DTVSports
    {
        public static ArrayList aStations = new ArrayList();
        public static ArrayList aPrograms = new ArrayList();
        public static ArrayList aEpisodes = new ArrayList();

        public DTVSports()
        {
        }

        public static void GetDTVSports()
        {
            GetDTVListings("DTVSports");
            new DTVDatabase().ImportPPVData();
        }

        /// <summary>
        /// Reads the values prefix+"StationsURL", prefix+"ProgramsURL" and prefix+"EpisodesURL".
        /// </summary>
        public static void GetDTVListings(string prefix)
        {
            RegistryKey PPVConfigKey = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\ppv");
            aStations = FetchTable((string)PPVConfigKey.GetValue(prefix + "StationsURL"), typeof(PPVStations));
            aPrograms = FetchTable((string)PPVConfigKey.GetValue(prefix + "ProgramsURL"), typeof(PPVPrograms));
            aEpisodes = FetchTable((string)PPVConfigKey.GetValue(prefix + "EpisodesURL"), typeof(PPVEpisode));
            PPVConfigKey.Close();
        }

        private static ArrayList FetchTable(string url, Type rowType)
        {
            ArrayList rows = new ArrayList();
            foreach (string line in new WebClient().DownloadString(url).Split('\n'))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                string[] fields = line.TrimEnd('\r').Split('|');
                object row = Activator.CreateInstance(rowType);
                int i = 0;
                foreach (FieldInfo field in rowType.GetFields())
                {
                    if (field.FieldType == typeof(string))
                    {
                        field.SetValue(row, fields[i++]);
                    }
                }
                rows.Add(row);
            }
            return rows;
        }
    }
}
