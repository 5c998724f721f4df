using System;
using System.Collections;
using System.Data;
using System.ServiceProcess;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using Finisar.SQLite;
using System.Web;

using IxteTix.Logger;
using IxteTix.Replay;

namespace IxteTix
{
    public partial class IxteTixService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Pushes all todo programs to an ArrayList
        /// </summary>
        public static void LoadTodoData()
        {
            // Holds the database queue for the whole read. Because the catch below swallows
            // errors, deQueue at the end is still reached when the query fails.
            waitForQueue();
            SQLiteConnection todoDatabase = OpenDatabase();
            SQLiteCommand todoQuery = todoDatabase.CreateCommand();
            // The shared list is replaced before the query runs, so a failed read leaves realTodo
            // empty or holding only the rows read before the error.
            realTodo = new ArrayList();

            try
            {
                todoQuery.CommandText = "SELECT * FROM todo";
                IDataReader reader = todoQuery.ExecuteReader();
                while (reader.Read())
                {
                    // Each row becomes a 13-element object array in column order: string,
                    // unescaped string, string, four ints, string, five ints. Code that reads
                    // realTodo depends on these positions.
                    realTodo.Add(new object[] { reader.GetString(0), sqlUnEscape(reader.GetString(1)), reader.GetString(2), reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5), reader.GetInt32(6), reader.GetString(7), reader.GetInt32(8), reader.GetInt32(9), reader.GetInt32(10), reader.GetInt32(11), reader.GetInt32(12) });
                }
                reader.Close();
                todoDatabase.Close();
            }
            catch (Exception)
            {
                // The error is dropped without logging, and rows already added stay in realTodo.
                todoDatabase.Close();
            }
            deQueue();
        }

        /// <summary>
        /// Doubles single quotes so a value can be placed inside a SQL string literal
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // Only single quotes change, so the result fits between '...' in a SQL statement: it's
            // becomes it''s. Null is returned as null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Adds all Manual Recordings as database entries
        /// </summary>
        private static void AddManualShows()
        {
            // Counts inserted schedule rows, not program rows, so a repeating entry can add
            // several.
            int count = 0;
            SQLiteConnection my_connection = OpenDatabase();
            SQLiteCommand my_command = my_connection.CreateCommand();
            // All inserts from every replay share one transaction, committed once at the end.
            IDbTransaction myTrans = my_connection.BeginTransaction();
            IxteTixLogger.Log("Checking Manual Recordings.");

            try
            {
                for (int j = 0; j < replays.Count; j++)
                {
                    ReplayType replay = (ReplayType)replays.GetByIndex(j);
                    // Entries whose rtvtype is 4998 or 4999 are skipped entirely. AutoAdd stores
                    // those two model numbers for its server-type entries.
                    if (replay.rtvtype != 4998 && replay.rtvtype != 4999 )
                    {
                        for (int k = 0; k < replay.guideEntries.Count; k++)
                        {
                            ReplayGuideEntry loopEntry = (ReplayGuideEntry)replay.guideEntries[k];
                            // Only guide entries with autorecord equal to 0 are handled, and only
                            // for channelType 1 (expanded over 13 days) or 3 (a single
                            // occurrence).
                            if (loopEntry.autorecord == 0)
                            {
                                if (loopEntry.channelType == 1 || loopEntry.channelType == 3 )
                                {
                                    // The length in minutes is turned into seconds. The hours and
                                    // minutes of the DateTime that MakeTime returns for it are
                                    // then written in ISO 8601 duration form,
                                    // PT{hours}H{minutes}M.
                                    DateTime glength = MakeTime(loopEntry.showDuration * 60);
                                    string duration = String.Format("PT{0:HH}H{0:mm}M", glength);

                                    DateTime localshow;
                                    DateTime today_univ = DateTime.Today;
                                    DateTime utcshow = DateTime.Today;

                                    // Type 1 entries are expanded into one candidate occurrence
                                    // per day for today and the next 12 days, i running from 0 to
                                    // 12.
                                    if (loopEntry.channelType == 1)
                                    {
                                        for (int i = 0; i < 13; i++)
                                        {
                                            // what date are we dealing with
                                            localshow = MakeTime(loopEntry.showTime).ToLocalTime();
                                            today_univ = DateTime.Today.AddDays(i).ToUniversalTime();
                                            // The date comes from today plus i converted to UTC,
                                            // and the hour and minute come from the show's local
                                            // start. The new DateTime has Unspecified kind, so the
                                            // ToUniversalTime call below treats it as local time.
                                            today_univ = new DateTime(today_univ.Year, today_univ.Month, today_univ.Day, localshow.Hour, localshow.Minute, 0, 0);
                                            utcshow = today_univ.ToUniversalTime();

                                            // generate a programid for this day of the week iteration
                                            string t1 = String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", utcshow);
                                            Random random = new Random();
                                            // The start time, day mask, tuning value and a random
                                            // number from 0 to 9998 are added together. Characters
                                            // 4 to 7 of the decimal result are kept, so the sum
                                            // must have at least eight digits or Substring throws
                                            // and the catch ends the whole pass.
                                            string tempid = Convert.ToString((UnixTime(utcshow) + loopEntry.daysOfWeek + loopEntry.realTuning + random.Next(0, 9999))).Substring(4, 4);
                                            // The id is "MR", then the day mask and tuning value
                                            // as text, then the four digits from tempid.
                                            string pid = "MR" + loopEntry.daysOfWeek + loopEntry.realTuning + tempid;

                                            SQLLogger.Log("AddManualShows programs: SELECT id from programs where id = '" + pid + "'");
                                            my_command.CommandText = "SELECT id from programs where id = '" + pid + "'";
                                            IDataReader reader = my_command.ExecuteReader();
                                            // A program row is written only when the id is new.
                                            // Its title doubles as its description. The program
                                            // row is inserted whether or not the day bit below
                                            // matches.
                                            if (!reader.Read())
                                            {
                                                reader.Close();
                                                SQLLogger.Log("AddManualShows programs: INSERT INTO programs (id, title, description) VALUES ('" + pid + "','" + loopEntry.showTitle + "','" + loopEntry.showTitle + "')");
                                                my_command.CommandText = "INSERT INTO programs (id, title, description) VALUES ('" + pid + "','" + sqlEscape(loopEntry.showTitle) + "','" + sqlEscape(loopEntry.showTitle) + "')";
                                                my_command.ExecuteNonQuery();
                                            }
                                            else
                                                reader.Close();
                                            // Bit n of daysOfWeek stands for DayOfWeek value n,
                                            // where Sunday is 0 and Saturday is 6. For example, a
                                            // mask of 62 (bits 1 to 5) schedules only the
                                            // Monday-to-Friday dates of the 13.
                                            if (((loopEntry.daysOfWeek >> (int)utcshow.ToLocalTime().DayOfWeek) & 1) == 1)
                                            {
                                                SQLLogger.Log("Added repeat manual recording: " + loopEntry.showTitle + " scheduled for: " + utcshow.ToLocalTime() + " Unix Start Time: " + UnixTime(utcshow));
                                                SQLLogger.Log("INSERT INTO schedules (program, station, unixtime, time, unixduration, duration) VALUES ('" + pid + "','" + loopEntry.tmsid + "','" + UnixTime(utcshow) + "','" + t1 + "','" + (loopEntry.showDuration * 60) + "','" + duration + "')");
                                                // The schedule row stores the start twice, as Unix
                                                // seconds and as an ISO timestamp. It stores the
                                                // length twice, as seconds and as the PT duration.
                                                my_command.CommandText = "INSERT INTO schedules (program, station, unixtime, time, unixduration, duration) VALUES ('" + pid + "','" + loopEntry.tmsid + "','" + UnixTime(utcshow) + "','" + t1 + "','" + (loopEntry.showDuration * 60) + "','" + duration + "')";
                                                my_command.ExecuteNonQuery();
                                                count++;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A type 3 entry is a single occurrence. Its local start
                                        // is rebuilt with seconds zeroed and then converted back
                                        // to UTC.
                                        DateTime localtime = MakeTime(loopEntry.showTime).ToLocalTime();
                                        DateTime local_universal = new DateTime(localtime.Year, localtime.Month, localtime.Day, localtime.Hour, localtime.Minute, 0, 0);
                                        DateTime new_univ = local_universal.ToUniversalTime();
                                        string time1 = String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", new_univ);
                                        // The id depends only on the start time, so two manual
                                        // entries with the same start share one program row.
                                        string pid1 = "MR" + UnixTime(new_univ);

                                        SQLLogger.Log("AddManualShows programs: SELECT id from programs where id = '" + pid1 + "'");
                                        my_command.CommandText = "SELECT id from programs where id = '" + pid1 + "'";
                                        IDataReader reader = my_command.ExecuteReader();
                                        if (!reader.Read())
                                        {
                                            reader.Close();
                                            SQLLogger.Log("INSERT INTO programs (id, title, description) VALUES ('" + pid1 + "','" + loopEntry.showTitle + "','" + loopEntry.showTitle + "')");
                                            my_command.CommandText = "INSERT INTO programs (id, title, description) VALUES ('" + pid1 + "','" + sqlEscape(loopEntry.showTitle) + "','" + sqlEscape(loopEntry.showTitle) + "')";
                                            my_command.ExecuteNonQuery();
                                        }
                                        else
                                            reader.Close();
                                        // The same day-bit test applies to a single occurrence. If
                                        // its weekday bit is clear, the program row exists but no
                                        // schedule is added.
                                        if (((loopEntry.daysOfWeek >> (int)new_univ.ToLocalTime().DayOfWeek) & 1) == 1)
                                        {
                                            SQLLogger.Log("Added manual recording: " + loopEntry.showTitle + " scheduled for: " + new_univ.ToLocalTime() + " Unix Start Time: " + UnixTime(new_univ));
                                            SQLLogger.Log("INSERT INTO schedules (program, station, unixtime, time, unixduration, duration) VALUES ('" + pid1 + "','" + loopEntry.tmsid + "','" + MakeTime(new_univ) + "','" + time1 + "','" + (loopEntry.showDuration * 60) + "','" + duration + "')");
                                            my_command.CommandText = "INSERT INTO schedules (program, station, unixtime, time, unixduration, duration) VALUES ('" + pid1 + "','" + loopEntry.tmsid + "','" + UnixTime(new_univ) + "','" + time1 + "','" + (loopEntry.showDuration * 60) + "','" + duration + "')";
                                            my_command.ExecuteNonQuery();
                                            count++;
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                // The commit runs on success and also in the catch below, so rows inserted before
                // a failure are kept rather than rolled back.
                myTrans.Commit();
                my_connection.Close();
            }
            catch (Exception)
            {
                myTrans.Commit();
                my_connection.Close();
            }
            // The summary line is logged only when at least one schedule row was added.
            if (count > 0)
            {
                IxteTixLogger.Log("Added " + count + " Manual Recordings to the database.");
            }
        }
        /// <summary>
        /// Rebuilds the schedules of every PPV station in the named provider's lineup from freshly
        /// fetched Dish listings. The old rows are deleted and new ones inserted inside one
        /// transaction, so on error the rollback keeps the old schedules.
        /// </summary>
        private static void DoDishPPV(string providerName, string timezone)
        {
            // Runs inside DoPPV, which holds the database queue until it is done.
            ixtetixStatus = "Processing Dish PPV";
            SQLiteConnection my_connection = OpenDatabase();
            SQLiteCommand my_command = my_connection.CreateCommand();
            IDbTransaction myTrans = my_connection.BeginTransaction();
            try
            {
                IxteTixLogger.Log("Fetching DishNetwork PPV");
                PPV.DishNetwork.DishParser p = new PPV.DishNetwork.DishParser();
                // The parser gets the timezone before fetching, so the listing times it returns
                // follow that setting.
                p.Timezone = timezone;
                IxteTix.Xmltv.Listings l = p.FetchListings();
                p.FreeMemory();

                // With no listings, the connection is closed without a commit, and no schedules
                // are deleted or added.
                if (l != null)
                {
                    SortedList providerList = new SortedList();
                    // Only stations in this lineup whose callsign begins with PPV are selected,
                    // and the provider name is quote-escaped.
                    string query = "select a.station,a.channel,b.callsign from lineupmaps as a, stations as b where a.name='" + EscapeSqlLiteral(providerName) + "' and b.id=a.station and b.callsign like 'PPV%'";
                    SQLLogger.Log(query);
                    my_command.CommandText = query;
                    IDataReader reader = my_command.ExecuteReader();
                    while (reader.Read())
                    {
                        int StationID = reader.GetInt32(0);
                        int Channel = reader.GetInt32(1);
                        string Callsign = reader.GetString(2);
                        // Entries are keyed by channel number. A second row with the same channel
                        // makes SortedList.Add throw, which rolls back the whole run.
                        providerList.Add(Channel, new object[] { StationID, Callsign });
                    }
                    reader.Close();

                    // Channels are visited in ascending numeric order because the SortedList keeps
                    // its keys sorted.
                    for (int i = 0; i < providerList.Count; i++)
                    {
                        int channel = (int)providerList.GetKey(i);
                        object[] channel_data = (object[])providerList.GetByIndex(i);

                        int stationId = (int)channel_data[0];
                        string cName = (string)channel_data[1];

                        SQLLogger.Log("DISHPPV - DELETE FROM schedules WHERE station=" + stationId);
                        // All existing schedules for the station are removed before the new
                        // listings are inserted, so the listings fully replace them.
                        my_command.CommandText = "DELETE FROM schedules WHERE station=" + stationId;
                        my_command.ExecuteNonQuery();

                        for (int j = 0; j < l.Programs.Length; j++)
                        {
                            Xmltv.Programme p1 = l.Programs[j];
                            // The PPV suffix after the number stops channel 1 from matching
                            // listings for channel 10, because "C1PPV" is not a prefix of
                            // "C10PPV".
                            if (p1.channelId.StartsWith("C" + channel + "PPV"))
                            {
                                SQLLogger.Log("DISHPPV - SELECT id FROM programs WHERE id='" + sqlEscape(String.Format("PV{0:0000000}000", p1.programId)) + "'");
                                // When programId is numeric, it is zero-padded to seven digits
                                // between PV and 000. For example, 1234 gives PV0001234000.
                                my_command.CommandText = "SELECT id FROM programs WHERE id='" + sqlEscape(String.Format("PV{0:0000000}000", p1.programId)) + "'";
                                reader = my_command.ExecuteReader();
                                if (!reader.Read())
                                {
                                    reader.Close();
                                    SQLLogger.Log("DISHPPV - INSERT INTO programs (id, series, title, subtitle, description, mpaaRating, starRating, runtime, year, showType, colorCode)VALUES ('" + sqlEscape(String.Format("PV{0:0000000}000", p1.programId)) + "','" + sqlEscape(p1.seriesId.ToString()) + "','" + sqlEscape(p1.programmeTitle) + "',null,'" + sqlEscape(p1.programmeDescription) + "','" + p1.rating + "','" + p1.starrating + "',null,null,null,null)");
                                    my_command.CommandText = "INSERT INTO programs (id, series, title, subtitle, description, mpaaRating, starRating, runtime, year, showType, colorCode)VALUES ('" + sqlEscape(String.Format("PV{0:0000000}000", p1.programId)) + "','" + sqlEscape(p1.seriesId.ToString()) + "','" + sqlEscape(p1.programmeTitle) + "',null,'" + sqlEscape(p1.programmeDescription) + "','" + p1.rating + "','" + p1.starrating + "',null,'" + p1.year + "',null,null)";
                                    my_command.ExecuteNonQuery();
                                }
                                else
                                {
                                    // An existing program is left unchanged. The reader is read to
                                    // its end before closing so the command can be reused.
                                    do
                                    {
                                    }
                                    while (reader.Read());
                                    reader.Close();
                                }

                                SQLLogger.Log("DISHPPV - INSERT INTO schedules (program, station, unixtime, time, unixduration, duration, repeat, stereo, subtitled, hdtv, closeCaptioned, tvRating, partNumber, partTotal) VALUES ('" + sqlEscape(String.Format("PV{0:0000000}000", p1.programId)) + "','" + sqlEscape(stationId.ToString()) + "','" + UnixTimeFromXmlTv(p1.startTime) + "',null,'" + UnixTimeFromXmlTvDuration(p1.startTime, p1.stopTime) + "',null,null,null,NULL,null,null,null,null,null)");
                                // A schedule row is inserted for each matching listing, with start
                                // and length in seconds from the XMLTV start and stop times. The
                                // other columns are null.
                                my_command.CommandText = "INSERT INTO schedules (program, station, unixtime, time, unixduration, duration, repeat, stereo, subtitled, hdtv, closeCaptioned, tvRating, partNumber, partTotal) VALUES ('" + sqlEscape(String.Format("PV{0:0000000}000", p1.programId)) + "','" + sqlEscape(stationId.ToString()) + "','" + UnixTimeFromXmlTv(p1.startTime) + "',null,'" + UnixTimeFromXmlTvDuration(p1.startTime, p1.stopTime) + "',null,null,null,NULL,null,null,null,null,null)";
                                my_command.ExecuteNonQuery();

                            }
                        }
                    }
                    // The deletes and inserts for every channel become visible together at this
                    // commit. The references are then cleared and the connection closed.
                    myTrans.Commit();
                    p = null;
                    l = null;
                    providerList = null;
                    my_connection.Close();
                    IxteTixLogger.Log("Finished processing DishNetwork PPV");
                }
                else
                {
                    my_connection.Close();
                }
            }
            catch (Exception err)
            {
                // Any failure, including a listing fetch that throws, undoes all deletes and
                // inserts made so far in this run.
                myTrans.Rollback();
                my_connection.Close();
                IxteTixLogger.Log("IxteTixService.DoDishPPV(): " + err);
            }
        }

        /// <summary>
        /// Convinience Funciton to display what days BINARY recording is on
        /// </summary>
        /// <param name="days_of_week"></param>
        /// <returns></returns>
        public static string GetRecordDays(int days_of_week)
        {
            // Bits 0 to 6 map to Sun to Sat in order, and higher bits are ignored. For example, 62
            // gives "Mon, Tues, Wed, Thurs, Fri", and 0 gives an empty string.
            string days = "";
            if (((days_of_week >> 0) & 1) == 1)
            {
                days = "Sun, ";
            }
            if (((days_of_week >> 1) & 1) == 1)
            {
                days += "Mon, ";
            }
            if (((days_of_week >> 2) & 1) == 1)
            {
                days += "Tues, ";
            }
            if (((days_of_week >> 3) & 1) == 1)
            {
                days += "Wed, ";
            }
            if (((days_of_week >> 4) & 1) == 1)
            {
                days += "Thurs, ";
            }
            if (((days_of_week >> 5) & 1) == 1)
            {
                days += "Fri, ";
            }
            if (((days_of_week >> 6) & 1) == 1)
            {
                days += "Sat, ";
            }
            // Only the exact value 127 (all seven bits) reads as "any day". A value such as 255
            // still gets the full list of day names.
            if (days_of_week == 127)
            {
                days = "any day";
            }
            // The trailing ", " left by the last day is removed.
            if (days.Length > 1 && days.Substring(days.Length - 2, 2) == ", ")
            {
                days = days.Substring(0, days.Length - 2);
            }
            return days;
        }
        /// <summary>
        /// Waits for the ui to go ready then opens the page
        /// </summary>
        public static void StartReplayPageThread()
        {
            // The wait runs on its own thread so the caller isn't blocked while the UI starts.
            Thread thread = new Thread(new ThreadStart(StartReplayPage));
            thread.Start();
        }
        private static void StartReplayPage()
        {
            string isUIRunning = Setting("running", "0");
            // Polls the "running" setting every 100 ms with no timeout, so the page opens only
            // after the setting becomes "1".
            while (isUIRunning != "1")
            {
                Thread.Sleep(100);
                isUIRunning = Setting("running", "0");
            }
            try
            {
                // The shell opens the page on Windows, xdg-open (the desktop's browser) elsewhere.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    Process.Start("http://" + config.wirnsip + "/manage/ConfigureReplays");
                else
                    Process.Start("xdg-open", "http://" + config.wirnsip + "/manage/ConfigureReplays");
            }
            catch (Exception e)
            {
                // No browser on this machine: the page is only named.
                IxteTixLogger.Log("Configure the ReplayTVs at http://" + config.wirnsip + "/manage/ConfigureReplays (" + e.Message + ")");
            }
        }
        public static void AutoAddThread()
        {
            // Only one discovery runs at a time. A call made while IsReplayUpdating() is true is
            // logged and ignored.
            if (IsReplayUpdating())
            {
                IxteTixLogger.Log("There's already an update.  Not starting another");
                return;
            }
            // The thread is kept in the shared autoAddthread field.
            autoAddthread = new Thread(new ThreadStart(AutoAdd));
            autoAddthread.Start();
        }
        private static void AutoAdd()
        {
            ixtetixStatus = "Discovering Replays";
            SortedList replaysd = null;
            IxteTixLogger.Log("Attempting to auto-discover all ReplayTVs...");
            try
            {
                // A discovery failure is only written to the debug log. replaysd then stays null
                // and the loop is skipped.
                replaysd = ReplayUPnP.DiscoverRTVs();
            }
            catch (Exception e)
            {
                /*The rtvs didn't want to talk to me maybe because I never
				 * got an ip address*/
                DebugLogger.Log(e.Message);
            }

            if (replaysd != null)
            {
                for (int i = 0; i < replaysd.Count; i++)
                {
                    // Each device gets its own connection and try block, so an error skips only
                    // that device.
                    SQLiteConnection my_connection = OpenDatabase();
                    SQLiteCommand my_command = my_connection.CreateCommand();
                    try
                    {
                        ReplayDevice rtv = (ReplayDevice)replaysd.GetByIndex(i);

                        /*We'll make lineups a null string unless otherwise 
						 *policy enforced by replayd*/
                        string[] haslineup = { "null", "null", "null",

											   "null","null","null",
											   "null","null","null","null","null","null"};

                        // mynum holds a ready-made SQL value: either the text null or a quoted
                        // model number.
                        string mynum = "null";
                        int x = 0;

                        // get lineups
                        my_command.CommandText = "SELECT name from lineups";
                        // Lineup names fill the 12 slots in order, quoted and escaped. A 13th
                        // lineup would overflow the array and skip this device through the catch.
                        IDataReader linereader = my_command.ExecuteReader();
                        while (linereader.Read())
                        {
                            haslineup[x] = "'" + EscapeSqlLiteral(linereader.GetString(0)) + "'";
                            x++;
                        }
                        linereader.Close();

                        // see if replay is in the database
                        my_command.CommandText = "SELECT serialnumber FROM replays where name='" + EscapeSqlLiteral(rtv.friendlyName) + "'";
                        // Devices are matched by friendly name. A known name is left as it is,
                        // even if its IP or port has changed.
                        IDataReader my_reader = my_command.ExecuteReader();
                        if (!my_reader.Read())
                        {
                            my_reader.Close();
                            string defpname = "Replay";
                            // Substring(0, 4) needs a model number of at least four characters. A
                            // shorter one throws and skips the device.
                            mynum = "'" + EscapeSqlLiteral(rtv.modelNumber) + "'";
                            // is Archive?
                            if (rtv.modelNumber.Substring(0, 4) == "4999")
                            {
                                // A model starting with 4999 is stored as exactly 4999 and gets
                                // all lineups reset to null.
                                mynum = "'4999'";
                                defpname = "DVArchive Server";
                                haslineup = new string[] { "null", "null", "null",
															   "null","null","null",
															   "null","null","null","null","null","null"};
                            }
                            // is IxteTix?
                            if (rtv.modelNumber.Substring(0, 4) == "4998")
                            {
                                // A model starting with 4998 is treated the same way as 4999, but
                                // stored as 4998 under a different log label.
                                mynum = "'4998'";
                                defpname = "IxteTix Server";
                                haslineup = new string[] { "null", "null", "null",
															   "null","null","null",
															   "null","null","null","null","null","null"};
                            }
                            string tmplog = string.Format("Found New " + defpname + " {0} at IP {1}", rtv.friendlyName, rtv.ip);

                            IxteTixLogger.Log(tmplog);
                            IxteTixLogger.Log("Adding " + rtv.friendlyName + " to database");
                            SQLLogger.Log("INSERT INTO replays VALUES ('"
                                + rtv.friendlyName + "','"
                                + rtv.serialNumber + "',"
                                + haslineup[0] + ","
                                + haslineup[1] + ","
                                + haslineup[2] + ",'"
                                + rtv.ip + "',"
                                + mynum + ",'"
                                + rtv.isn + "','"
                                + rtv.port + "','"
                                + rtv.ivsNickname + "')");
                            // The INSERT supplies values by position for the replays columns. Only
                            // the first three lineup slots are used, and every string is escaped.
                            my_command.CommandText = "INSERT INTO replays VALUES ('"
                                + EscapeSqlLiteral(rtv.friendlyName) + "','"
                                + EscapeSqlLiteral(rtv.serialNumber) + "',"
                                + haslineup[0] + ","
                                + haslineup[1] + ","
                                + haslineup[2] + ",'"
                                + EscapeSqlLiteral(rtv.ip) + "',"
                                + mynum + ",'"
                                + EscapeSqlLiteral(rtv.isn) + "','"
                                + EscapeSqlLiteral(rtv.port) + "','"
                                + EscapeSqlLiteral(rtv.ivsNickname) + "')";
                            my_command.ExecuteNonQuery();
                        }
                        else
                        {
                            // The device is already stored, so nothing is written for it.
                            my_reader.Close();
                        }
                        my_connection.Close();
                    }
                    catch (Exception e)
                    {
                        my_connection.Close();
                        DebugLogger.Log("AutoAdd: Exception: " + e + " " + e.Message);
                    }
                }
            }
            IxteTixLogger.Log("Finished discovering ReplayTVs...");
            // The status goes back to IDLE, and the replays are reloaded after every device has
            // been tried.
            ixtetixStatus = "IDLE";
            RefreshReplays();
        }
        /// <summary>
        /// This function goes through the replays hashtable 
        /// getting the show info for each replay via guide
        /// protocol
        /// </summary>
        public static void GetGuideInfo()
        {
            // With no arguments, the refresh flag defaults to true, and the second argument
            // defaults to 3 in both overloads.
            GetGuideInfo(true, 3);
        }
        public static void GetGuideInfo(bool refresh)
        {
            GetGuideInfo(refresh, 3);
        }
    }
}
