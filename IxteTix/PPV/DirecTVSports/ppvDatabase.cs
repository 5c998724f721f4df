/*
 * Loads a sports pay-per-view feed, held in DTVSports' static lists of programs, airings and
 * stations, into the SQLite tables programs, schedules, stations and lineupmaps. ImportPPVData
 * runs four steps in order. It drops schedule rows of the package programs, replaces program rows,
 * inserts one schedule row per mapped airing, then removes pay-per-view channels left with no
 * schedules. ImportPPVAirings runs only the middle two. Each step opens and closes its own
 * connection through IxteTixService.OpenDatabase, and strings taken from the feed or database
 * enter the SQL text through SqlText.
 */
using System;
using System.Text;
using System.Collections;
using System.Data;
using IxteTix.PPV.DirecTVSports;
using System.Web;
using System.Data.Common;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Data.SqlClient;
using Finisar.SQLite;

namespace IxteTix.PPV.DirecTVSports
{
    public class PPVPrograms
    {
        public string sProgramID;
        public string sEPGID;
        public string sTitle;
        public string sCategories;
        public string sProgramYear;
        public string sActors;
        public string sDescription;
        public string sStars;
    }

    public class PPVStations
    {
        /// <summary>
        /// Channel number as text; ProcessStationTable fills it from the call sign, and
        /// CleanStations matches it against 700 to 799.
        /// </summary>
        public string sStationNum;
        public string sStationCallSign;
    }


    public class PPVEpisode
    {
        /// <summary>
        /// ProcessEpisodeTable drops the first three characters to get the lineup channel number.
        /// </summary>
        public string sChannel;
        /// <summary>
        /// sDate is a day count and sStartTime seconds into that day; they are combined as
        /// sDate*86400 + sStartTime.
        /// </summary>
        public string sDate;
        public string sStartTime;
        public string sDuration;
        public string sProgramID;

        public PPVPrograms Program;
        public PPVPrograms sEPGID;
        public PPVStations Station;

    }

    public class DTVDatabase
    {
        public static string connectionLock = "0";
        

        public DTVDatabase()
        {
        }

        private static string SqlText(string value)
        {
            // Doubling single quotes keeps a value inside its quoted SQL literal: O'Neil becomes
            // O''Neil, and null becomes an empty string.
            return value == null ? "" : value.Replace("'", "''");
        }

        public void ImportPPVData()
        {
            // CleanSched runs before the programs are replaced and CleanStations runs last, so the
            // station check sees the schedule rows just inserted.
            CleanSched();
            ProcessProgramTable();
            ProcessEpisodeTable();
            CleanStations();
        }

        /// <summary>
        /// The pay-per-view feed's programs and airings alone.
        /// </summary>
        public void ImportPPVAirings()
        {
            ProcessProgramTable();
            ProcessEpisodeTable();
        }

        private void CleanSched()
        {
            string programid = "";

            SQLiteConnection connection = IxteTixService.OpenDatabase();
            SQLiteCommand selectCommand = connection.CreateCommand();

            // For each package title the id from the last matching row is kept; an id of two
            // characters or fewer is not used for a delete.
            selectCommand.CommandText = "SELECT id from programs where title = 'NBA League Pass'";
            // Each reader is closed before the same command object runs its next statement, which
            // the reuse of selectCommand needs.
            IDataReader myreader = selectCommand.ExecuteReader();
            while (myreader.Read())
            {
                programid = myreader.GetString(0);
            }
            myreader.Close();
            if (programid.Length > 2)
            {
                selectCommand.CommandText = "DELETE from schedules where program  = '" + SqlText(programid) + "'";
                selectCommand.ExecuteNonQuery();
            }
            selectCommand.CommandText = "SELECT id from programs where title = 'Mega March Mania'";
            myreader = selectCommand.ExecuteReader();
            while (myreader.Read())
            {
                programid = myreader.GetString(0);
            }
            myreader.Close();
            if (programid.Length > 2)
            {
                selectCommand.CommandText = "DELETE from schedules where program  = '" + SqlText(programid) + "'";
                selectCommand.ExecuteNonQuery();
            }
            myreader.Close();
            selectCommand.CommandText = "SELECT id from programs where title = 'NHL Center Ice'";
            myreader = selectCommand.ExecuteReader();
            while (myreader.Read())
            {
                programid = myreader.GetString(0);
            }
            myreader.Close();
            if (programid.Length > 2)
            {
                selectCommand.CommandText = "DELETE from schedules where program  = '" + SqlText(programid) + "'";
                selectCommand.ExecuteNonQuery();
            }
            myreader.Close();
            selectCommand.CommandText = "SELECT id from programs where title = 'MLB Extra Innings'";
            myreader = selectCommand.ExecuteReader();
            while (myreader.Read())
            {
                programid = myreader.GetString(0);
            }
            myreader.Close();
            if (programid.Length > 2)
            {
                selectCommand.CommandText = "DELETE from schedules where program  = '" + SqlText(programid) + "'";
                selectCommand.ExecuteNonQuery();
            }
            myreader.Close();
            selectCommand.CommandText = "SELECT id from programs where title = 'ESPN GamePlan'";
            myreader = selectCommand.ExecuteReader();
            while (myreader.Read())
            {
                programid = myreader.GetString(0);
            }
            myreader.Close();
            if (programid.Length > 2)
            {
                selectCommand.CommandText = "DELETE from schedules where program  = '" + SqlText(programid) + "'";
                selectCommand.ExecuteNonQuery();
            }
            myreader.Close();
            selectCommand.CommandText = "SELECT id from programs where title = 'ESPN Full Court'";
            myreader = selectCommand.ExecuteReader();
            while (myreader.Read())
            {
                programid = myreader.GetString(0);
            }
            myreader.Close();
            if (programid.Length > 2)
            {
                selectCommand.CommandText = "DELETE from schedules where program  = '" + SqlText(programid) + "'";
                selectCommand.ExecuteNonQuery();
            }
            myreader.Close();
            selectCommand.CommandText = "SELECT id from programs where title = 'MLS Shootout'";
            myreader = selectCommand.ExecuteReader();
            while (myreader.Read())
            {
                programid = myreader.GetString(0);
            }
            myreader.Close();
            if (programid.Length > 2)
            {
                selectCommand.CommandText = "DELETE from schedules where program  = '" + SqlText(programid) + "'";
                selectCommand.ExecuteNonQuery();
            }
            myreader.Close();

            connection.Close();
            connection = null;
        }

        /// <summary>
        /// Pay-per-view channels are numbered 700 to 799. Any of them that the sports package lists
        /// and whose station has no schedule row loses both its station row and its lineup mapping;
        /// the pay-per-view feed's channels stay.
        /// </summary>
        private void CleanStations()
        {
            string station = "";

            Int32 channelNumber;
            ArrayList sportsChannels = new ArrayList();
            // Station numbers are compared as text, so they must be plain digits such as "705" to
            // match channelNumber.ToString().
            foreach (PPVStations iStation in DTVSports.aStations)
            {
                sportsChannels.Add(iStation.sStationNum);
            }

            SQLiteConnection connection = IxteTixService.OpenDatabase();
            SQLiteCommand selectCommand = connection.CreateCommand();

            for (channelNumber = 700; channelNumber < 800; channelNumber++)
            {
                if (!sportsChannels.Contains(channelNumber.ToString()))
                {
                    continue;
                }
                // If a channel has several lineupmaps rows, the last one read decides the station.
                selectCommand.CommandText = "SELECT station from lineupmaps where channel = '" + channelNumber + "'";
                IDataReader myreader = selectCommand.ExecuteReader();
                while (myreader.Read())
                {
                    station = myreader.GetString(0);
                }
                myreader.Close();
                selectCommand.CommandText = "SELECT * from schedules where station = '" + SqlText(station) + "'";
                myreader = selectCommand.ExecuteReader();
                // Read returning false means the station has no schedule row at all, so it is
                // removed.
                if (!myreader.Read())
                {
                    myreader.Close();
                    selectCommand.CommandText = "DELETE from stations where id  = '" + SqlText(station) + "'";
                    selectCommand.ExecuteNonQuery();
                    selectCommand.CommandText = "DELETE from lineupmaps where station  = '" + SqlText(station) + "'";
                    selectCommand.ExecuteNonQuery();
                }
                myreader.Close();
            }
            connection.Close();
            connection = null;
        }

        private void ProcessStationTable()
        {
            IxteTixService.IxteTixLogger.Log("Processing Station Table...");
            try
            {
                string Station = "";
                string dtvlineup = "";
                string datefrom = "";
                string lineup = "";

                SQLiteConnection connection = IxteTixService.OpenDatabase();
                SQLiteCommand selectCommand = connection.CreateCommand();

                // The last lineup whose first word is "directv", in any letter case, supplies the
                // lineup name for new mappings.
                selectCommand.CommandText = "SELECT name from lineups";
                IDataReader myreader = selectCommand.ExecuteReader();

                while (myreader.Read())
                {
                    lineup = myreader.GetString(0);
                    string[] parsedVar = lineup.Split(' ');
                    if (parsedVar[0].ToLower() == "directv")
                    {
                        dtvlineup = myreader.GetString(0);
                    }
                }
                myreader.Close();

                foreach (PPVStations iStation in DTVSports.aStations)
                {
                    // Station keeps the id of the last station row with this call sign.
                    selectCommand.CommandText = "SELECT id FROM stations WHERE callSign = '" + SqlText(iStation.sStationCallSign) + "'";
                    myreader = selectCommand.ExecuteReader();

                    while (myreader.Read())
                    {
                        Station = myreader.GetString(0);
                    }
                    myreader.Close();
                    // Leading P and V characters are stripped, so PPV705 gives 705. The result is
                    // written back into the shared DTVSports entry that CleanStations later reads.
                    iStation.sStationNum = iStation.sStationCallSign.TrimStart('P','V');

                    selectCommand.CommandText = "SELECT datefrom from lineupmaps where channel = '" + SqlText(iStation.sStationNum) + "'";
                    myreader = selectCommand.ExecuteReader();

                    while (!myreader.Read())
                    {
                        datefrom = myreader.GetString(0);
                        myreader.Close();
                        selectCommand.CommandText = "DELETE from lineupmaps where channel = '" + SqlText(iStation.sStationNum) + "'";
                        selectCommand.ExecuteNonQuery();

                        String values = String.Format("VALUES ('{0}','{1}','{2}','{3}')", SqlText(dtvlineup), SqlText(Station), SqlText(iStation.sStationNum), SqlText(datefrom));
                        selectCommand.CommandText = "INSERT into lineupmaps (name, station, channel, datefrom) " + values;
                        selectCommand.ExecuteNonQuery();

                    }
                    myreader.Close();
                }

                connection.Close();
                connection = null;
            }
            catch (Exception e)
            {
                // Errors are only logged, and "Done." is logged either way.
                IxteTixService.IxteTixLogger.Log(String.Format("Error processing stations: {0}", e.Message));
            }
            IxteTixService.IxteTixLogger.Log("Done.");

        }

        private void ProcessProgramTable()
        {
            //Parse Program Table
            string thisprogramid = "";
            string lastprogramid = "";

            IxteTixService.IxteTixLogger.Log("Processing Program Table...");
            SQLiteConnection connection = null;

            try
            {
                connection = IxteTixService.OpenDatabase();
                SQLiteCommand insertCommand = connection.CreateCommand();

                IDbTransaction transaction = connection.BeginTransaction();

                foreach (PPVPrograms iProgram in DTVSports.aPrograms)
                {
                    thisprogramid = iProgram.sProgramID;
                    // The delete runs only when the id differs from the previous entry, so
                    // consecutive entries sharing an id are all inserted after a single delete.
                    if (thisprogramid != lastprogramid)
                    {
                        String program = String.Format("DELETE FROM programs WHERE id = '{0}'", SqlText(iProgram.sProgramID));
                        insertCommand.CommandText = program;
                        insertCommand.ExecuteNonQuery();
                        lastprogramid = thisprogramid;
                    }

                    // Insert the program
                    string EPGID = iProgram.sEPGID.Substring(1);

                    // Series gets sEPGID without its first character. An empty or null sEPGID
                    // throws into the outer catch, and no program from this run is committed.
                    // Subtitle, runtime and color code are a single space, rating PG-13 and show
                    // type Sports on every row; the eleven values follow the column list in order.
                    string values = String.Format("VALUES ('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}')",
                                SqlText(iProgram.sProgramID), SqlText(EPGID), SqlText(iProgram.sTitle),
                                " ", SqlText(iProgram.sDescription), "PG-13",
                                SqlText(iProgram.sStars), " ", SqlText(iProgram.sProgramYear), "Sports", " ");
                    insertCommand.CommandText = "INSERT into programs (id, series, title, subtitle, description, mpaaRating, starRating, runtime, year, showType, colorCode)" + values;

                    insertCommand.ExecuteNonQuery();
                }
                // All deletes and inserts of this run become visible together here.
                transaction.Commit();

                connection.Close();
                connection = null;
            }
            catch (Exception e)
            {
                // Closing rolls the open transaction back.
                if (connection != null) connection.Close();
                IxteTixService.IxteTixLogger.Log(String.Format("Error processing PROGRAM_TABLE: {0}", e.Message));
            }
 
            IxteTixService.IxteTixLogger.Log("Done.");


        }



        /// <summary>
        /// Inserts one schedule row per airing whose channel maps to a station; a malformed airing
        /// is skipped. All rows are committed together, or none are if the database fails.
        /// </summary>
        private void ProcessEpisodeTable()
        {
            string Station = "";
            IxteTixService.IxteTixLogger.Log("Processing Episode Table...");
            SQLiteConnection connection = null;

            try
            {
                connection = IxteTixService.OpenDatabase();
                SQLiteCommand insertCommand = connection.CreateCommand();

                IDbTransaction transaction = connection.BeginTransaction();

                String sSQL;
                foreach (PPVEpisode iEpisode in DTVSports.aEpisodes)
                {
                    try
                {
                    // Example: sDate 14000 and sStartTime 3600 give 14000*86400+3600 = 1209603600.
                    Int32 allSeconds = Convert.ToInt32(iEpisode.sDate) * 86400 + Convert.ToInt32(iEpisode.sStartTime);

                    // The offset is scaled by 3600, so it is taken in hours, and half an hour is
                    // subtracted first: an offset of -5 adds -5.5*3600 = -19800, giving
                    // 1209583800.
                    allSeconds += Convert.ToInt32((IxteTixService.getMyTimeZoneOffset() - 0.5) * 60 * 60);

                    DateTime dt = IxteTixService.MakeTime(allSeconds);

                    // The Z is appended literally to whatever MakeTime returns for the shifted
                    // seconds.
                    string sqlDate = string.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", dt);

    

                    // Reset for each airing, so a station found for an earlier airing is not
                    // reused when this channel has no mapping.
                    Station = "";
                    // A channel shorter than three characters throws ArgumentOutOfRangeException,
                    // and the filtered catch skips that airing.
                    insertCommand.CommandText = "SELECT * FROM lineupmaps where channel = '" + SqlText(iEpisode.sChannel.Substring(3)) + "'";
                    IDataReader r = insertCommand.ExecuteReader();

                    while (r.Read())
                    {
                        // Column 1 of lineupmaps is taken as the station id; with several rows the
                        // last one wins.
                        Station = r.GetString(1);
                    }
                    r.Close();

                    // An empty Station means the channel has no mapping, so the airing is not
                    // stored.
                    if (Station.Length > 1)
                    {
                        // sDuration is read as seconds here, and the same text is stored unchanged
                        // in unixduration.
                        Int32 thisduration = Convert.ToInt32(iEpisode.sDuration);

                        DateTime duration = IxteTixService.MakeTime(thisduration);

                        // The hours and minutes of MakeTime's result form the duration text as
                        // PTxxHyyM.
                        string sqlDuration = string.Format("PT{0:HH}H{0:mm}M", duration);


                        // unixtime holds the offset-adjusted seconds rather than the raw feed
                        // time.
                        sSQL = String.Format("VALUES ('{0}','{1}','{2}','{3}','{4}','{5}')", SqlText(iEpisode.sProgramID), SqlText(Station), allSeconds, sqlDate, SqlText(iEpisode.sDuration), sqlDuration);

                        insertCommand.CommandText = "INSERT into schedules (program, station, unixtime, time, unixduration, duration)" + sSQL;

                        insertCommand.ExecuteNonQuery();

                    }
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentOutOfRangeException)
                    {
                        // A malformed airing is skipped; the others are still stored.
                        IxteTixService.IxteTixLogger.Log(String.Format("Skipped episode {0}|{1}: {2}", iEpisode.sChannel, iEpisode.sDate, e.Message));
                    }
                }
                 // Commit happens only after every airing is handled. An exception outside the
                 // three filtered types jumps to the outer catch, which closes the connection
                 // without committing.
                 transaction.Commit();

                connection.Close();
                connection = null;
            }
            catch (Exception e)
            {
                if (connection != null) connection.Close();
                IxteTixService.IxteTixLogger.Log(String.Format("Error processing episodes: {0}", e.Message));
            }
            IxteTixService.IxteTixLogger.Log("Done.");

        }
    }
}
