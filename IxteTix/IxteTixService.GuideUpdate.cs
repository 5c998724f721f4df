/*
 * Refreshes the local SQLite guide database from the IxteTix.DataDirect web service and then
 * restarts the service's follow-up work. The method can first copy ixtetix.db to ixtetix.db.bak,
 * then purges past schedules along with the programs, genres and crew they no longer reference. It
 * then downloads one day at a time for each configured account, rebuilding stations and lineup
 * maps from the first day and replacing each day's schedules before adding programs, genres and
 * crew it has not seen. A failure anywhere in the download phase marks the registry update time as
 * Failed, restores the backup when one exists, and may arm the recovery timer. Afterwards it
 * imports XMLTV if configured, runs post-processing while the service is running, restarts the
 * guide timer and asks the configured device to refresh its guide.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.IO;
using System.ServiceProcess;
using System.Management;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Runtime;
using Finisar.SQLite;
using System.Threading;
namespace IxteTix
{
    public partial class IxteTixService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Static and parameterless, so everything it uses comes from shared static state: config,
        /// aPath, DDAttempt, the two timers, ixtetixStatus and guideUpdate. Its results go only to
        /// the database, the registry and the logs, and failure is reported only through those.
        /// </summary>
        private static void DoGuideUpdate()
        {
            // Stopping and clearing the recovery timer first cancels a retry armed by an earlier
            // failed run, now that an update is under way. The catch block further down can arm a
            // fresh one through StartGuideRecoveryTimer.
            if (GuideRecoveryTimer != null)
            {
                GuideRecoveryTimer.Stop();
                GuideRecoveryTimer = null;
            }
            // Comes before any file, registry or database work in this method. Three deQueue calls
            // follow later: one inside the catch and two on the path that both outcomes share.
            waitForQueue();
            // ixtetixStatus is shared status text. This run moves it through UPDATING GUIDE, then
            // Processing XMLTV when an XMLTV path is set, then Refreshing Guide Data, and finally
            // IDLE only if the device refresh throws.
            ixtetixStatus = "UPDATING GUIDE";
            // RotateLog is called before the first log message of this run.
            RotateLog();
            // Captured before any download so the registry records when this run began. The date
            // part and the time part come from two separate DateTime.Now reads.
            String updateTime = string.Format("{0:yyyy-MM-dd} {1:HH:mm:ss}", System.DateTime.Now, System.DateTime.Now);
            // These three variables carry the per-day pipeline: the web service client, the raw
            // object it returns, and the converted listings whose xtvdDocument tree every insert
            // below reads. They are set back to null at the end of each day.
            IxteTix.DataDirect.xtvdWebService myService = null;
            Object xtvd = null;
            IxteTix.DataDirect.DataDirectListings xtvdListings = null;
            // The backup is optional. It is what the catch block restores from if a later step
            // throws.
            if (config.backupDB)
            {
                // Any failure here is swallowed and the update goes on without a fresh backup. If
                // the old .bak was already deleted, the failure path later finds no file and skips
                // the restore.
                try
                {
                    // File.Copy without an overwrite flag throws when the destination exists, so
                    // the previous backup is deleted first.
                    if (File.Exists(aPath + "\\ixtetix.db.bak"))
                    {
                        File.Delete(aPath + "\\ixtetix.db.bak");
                    }
                    IxteTixLogger.Log("Backing up database to: " + aPath + "\\ixtetix.db.bak");
                    File.Copy(aPath + "\\ixtetix.db", aPath + "\\ixtetix.db.bak");
                    // Pauses one second after the copy, before the database is opened.
                    System.Threading.Thread.Sleep(1000);
                }
                catch (System.Exception)
                {

                }
            }
            // This connection is used only for the purge. It is closed on both the success and the
            // failure path, before the per-day connections are opened.
            SQLiteConnection myConnection = OpenDatabase();
            try
            {
                //We should remove old guide data
                IxteTixLogger.Log("Purging old guide information");
                // One command object is reused for all four statements, each replacing CommandText
                // before it executes.
                SQLiteCommand command = myConnection.CreateCommand();
                String mySQL = "";
                // Start a local transaction
                System.Data.IDbTransaction myTrans = myConnection.BeginTransaction();
                // The cutoff is local midnight today, converted to UTC and passed through
                // UnixTime. Every schedule row with a unixtime below that value is removed; rows
                // from today onward stay until their day is replaced below.
                mySQL = "DELETE FROM schedules where unixtime < " + UnixTime(System.DateTime.Today.ToUniversalTime());
                // Each purge statement is written to SQLLogger before it runs, so the SQL log
                // shows the last statement attempted if one throws.
                SQLLogger.Log(mySQL);
                command.CommandText = mySQL;
                command.ExecuteNonQuery();
                // Runs after the schedule purge, so programs referenced only by the rows just
                // deleted are orphans by now and are removed.
                mySQL = "DELETE FROM programs WHERE id NOT IN (SELECT distinct(program) FROM schedules)";
                SQLLogger.Log(mySQL);
                command.CommandText = mySQL;
                command.ExecuteNonQuery();
                // programGenre and productionCrew store the program id in their id column, as the
                // inserts further down show. The same NOT IN test therefore drops genre and crew
                // rows for programs that no longer have any schedule.
                mySQL = "DELETE FROM programGenre WHERE id NOT IN (SELECT distinct(program) FROM schedules)";
                SQLLogger.Log(mySQL);
                command.CommandText = mySQL;
                command.ExecuteNonQuery();
                mySQL = "DELETE FROM productionCrew WHERE id NOT IN (SELECT distinct(program) FROM schedules)";
                SQLLogger.Log(mySQL);
                command.CommandText = mySQL;
                command.ExecuteNonQuery();
                // All four deletes commit together. If any of them throws, the catch closes the
                // connection without committing, and the download phase still runs.
                myTrans.Commit();
                myConnection.Close();
            }
            catch (System.Exception)
            {
                myConnection.Close();
            }
            IxteTixLogger.Log("Update Time: " + updateTime);
            // The value is written before the download starts and is overwritten with Failed in
            // the catch. The key must already exist: OpenSubKey returns null for a missing key,
            // and this line is outside any try.
            using (RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxteTix\configuration", true)) myKey.SetValue("cgUpdateTime", updateTime);
            // Declared outside the loops so the catch can close whichever per-day connection was
            // open when the exception occurred.
            SQLiteConnection myConnection2 = null;
            try
            {
                IxteTixLogger.Log("Updating guide information in the database.");
                // config.datadirectlogin and config.datadirectpassword are parallel arrays read at
                // the same index. Each slot is one account, and the accounts are processed in
                // turn.
                for (int mainConfigLoop = 0; mainConfigLoop < config.datadirectlogin.Length; mainConfigLoop++)
                {
                    // A slot is used only when both login and password are non-null and at least
                    // six characters long. A five-character login, for instance, makes the whole
                    // slot be skipped without any log message.
                    if (config.datadirectlogin[mainConfigLoop] != null && config.datadirectlogin[mainConfigLoop].Length > 5 && config.datadirectpassword[mainConfigLoop] != null && config.datadirectpassword[mainConfigLoop].Length > 5)
                    {
                        IxteTixLogger.Log("Updating guide for Zap2it account: " + config.datadirectlogin[mainConfigLoop]);

                        // One download per day: x = 0 is today, and x runs up to
                        // config.datadirectdays - 1. A value of 0 or less downloads nothing for
                        // this account.
                        for (int x = 0; x < config.datadirectdays; x++)
                        {
                            // A fresh connection is opened for each day and closed at the end of
                            // the iteration, so each day's writes are committed and released
                            // before the next download.
                            myConnection2 = OpenDatabase();
                            SQLiteCommand command = myConnection2.CreateCommand();
                            IxteTixLogger.Log("Processing guide information for: " + String.Format("{0:ddd MMM dd}", System.DateTime.Today.AddDays(x)));
                            // start and end bracket one calendar day at local midnight. For x = 2
                            // they are midnight two days ahead and midnight three days ahead, both
                            // written as yyyy-MM-ddT00:00:00 followed by a literal Z.
                            String start = String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", System.DateTime.Today.AddDays(x));
                            String end = String.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", System.DateTime.Today.AddDays(x + 1));
                            // A new client is built for each day with this account's credentials.
                            // download returns an untyped object, and Convert turns it into the
                            // xtvdDocument tree read below.
                            myService = new IxteTix.DataDirect.xtvdWebService(config.datadirectlogin[mainConfigLoop], config.datadirectpassword[mainConfigLoop]);
                            // Any exception from download or Convert reaches the outer catch,
                            // which abandons all remaining days and accounts.
                            xtvd = myService.download(start, end);
                            xtvdListings = new IxteTix.DataDirect.DataDirectListings();
                            xtvdListings.Convert(xtvd);
                            // Stations and lineups are rebuilt only from the first day of each
                            // account's download. Later days touch only schedules, programs,
                            // genres and crew.
                            if (x == 0)
                            {
                                //We need to delete what we have in the database if we are pulling the signal list as this is not guaranteed to be static per
                                //zap2it account, we could end up merging multiple lineups from multiple signal lists into one giant mess
                                //We don't need to worry about deleting schedules or programs because we will be purging that data just before replacing it anyway
                                //if we don't then we may end up purging channels during an update and leaving saved recordings hanging
                                String mySQL = "DELETE FROM stations";
                                SQLLogger.Log(mySQL);
                                command.CommandText = mySQL;
                                command.ExecuteNonQuery();
                                // lineupmaps is emptied along with stations. This is why both
                                // lineup loops below must write maps again, including for lineups
                                // that already exist.
                                mySQL = "DELETE FROM lineupmaps";
                                SQLLogger.Log(mySQL);
                                command.CommandText = mySQL;
                                command.ExecuteNonQuery();
                                //We should populate the stations table
                                // Start a local transaction				
                                System.Data.IDbTransaction myTrans = myConnection2.BeginTransaction();
                                // stations was just emptied, so the existence check only guards
                                // against the same station id appearing twice in this download.
                                // For a duplicate, the first entry's call sign, name and affiliate
                                // are kept.
                                for (int i = 0; i < xtvdListings.xtvdDocument.xtvd.stations.station.Length; i++)
                                {
                                    SQLLogger.Log("SELECT id FROM stations WHERE id='" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].id) + "'");
                                    command.CommandText = "SELECT id FROM stations WHERE id='" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].id) + "'";
                                    System.Data.IDataReader rdr = command.ExecuteReader();
                                    if (!rdr.Read())
                                    {
                                        rdr.Close();
                                        // fccChannelNumber is always inserted as NULL.
                                        SQLLogger.Log("INSERT INTO stations (id, callSign, name, affiliate, fccChannelNumber) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].id) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].callSign) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].name) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].affiliate) + "',NULL)");
                                        command.CommandText = "INSERT INTO stations (id, callSign, name, affiliate, fccChannelNumber) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].id) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].callSign) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].name) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.stations.station[i].affiliate) + "',NULL)";
                                        command.ExecuteNonQuery();
                                    }
                                    else
                                    {
                                        while (rdr.Read()) { };
                                        // The reader is drained before it is closed, so every row
                                        // of the lookup has been consumed before the command is
                                        // reused.
                                        rdr.Close();
                                    }
                                    rdr = null;
                                }
                                // The station inserts commit as one transaction before lineups are
                                // handled; each new lineup then gets a transaction of its own.
                                myTrans.Commit();
                                // newLineups records the download indices of lineups inserted in
                                // the next loop. The second loop uses it to skip them and avoid
                                // writing their maps twice.
                                ArrayList newLineups = new ArrayList();
                                for (int i = 0; i < xtvdListings.xtvdDocument.xtvd.lineups.lineup.Length; i++)
                                {
                                    // The lineup key is the name plus " - " plus the device when a
                                    // device is set. With name N and device D the key is "N - D";
                                    // with no device, the null operand adds nothing and the key is
                                    // just N.
                                    SQLLogger.Log("SELECT name FROM lineups WHERE name='" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "'");
                                    command.CommandText = "SELECT name FROM lineups WHERE name='" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "'";
                                    System.Data.IDataReader rdr = command.ExecuteReader();
                                    // Only lineups not yet in the lineups table are inserted here,
                                    // together with all of their maps, inside a transaction of
                                    // their own.
                                    if (!rdr.Read())
                                    {
                                        IxteTixLogger.Log("Found a new lineup to add: " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null));
                                        rdr.Close();
                                        newLineups.Add(i);
                                        SQLLogger.Log("BEGIN");
                                        // The BEGIN and COMMIT lines written to the SQL log mark
                                        // where this per-lineup transaction starts and ends.
                                        System.Data.IDbTransaction myTrans2 = myConnection2.BeginTransaction();
                                        // The combined key goes into the name column, and the
                                        // device is also stored on its own. Type and postal code
                                        // come straight from the download.
                                        SQLLogger.Log("INSERT INTO lineups (name, device, type, postalcode) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].type) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].postalCode) + "')");
                                        command.CommandText = "INSERT INTO lineups (name, device, type, postalcode) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].type) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].postalCode) + "')";
                                        command.ExecuteNonQuery();
                                        //Channel remapping goes here
                                        for (int j = 0; j < xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map.Length; j++)
                                        {
                                            //That means we take the current callign/zap2itid and if it needs mapped for our purpose then we add a new entry to puts its assigned channel into the new reassigned ID
                                            String myid = null;
                                            // The my* variables hold the existing station row, if
                                            // there is one, so it can be deleted and reinserted
                                            // under the remapped call sign while keeping its id,
                                            // name and affiliate.
                                            String mycallsign = null;
                                            String myname = null;
                                            String myaffiliate = null;
                                            // The station id is escaped once here and reused in
                                            // both lookups and in the delete.
                                            String mystation = sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].station);
                                            String mycall = null;
                                            // Looks up the station's current call sign. If several
                                            // rows share the id, the last one read wins; if none
                                            // exists, mycall stays null. A station shared by
                                            // several lineups is found with the call sign an
                                            // earlier map already wrote, so ReMapChan sees that
                                            // value rather than the downloaded one.
                                            command.CommandText = "SELECT callSign FROM stations WHERE id='" + mystation + "'";
                                            rdr = command.ExecuteReader();
                                            while (rdr.Read())
                                            {
                                                mycall = rdr.GetString(0);
                                            }
                                            rdr.Close();
                                            String mychannel = sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].channel);
                                            // ReMapChan takes the downloaded channel and the
                                            // current call sign and returns a comma-separated
                                            // pair. The first part becomes the channel stored in
                                            // lineupmaps, and the second becomes the call sign
                                            // written back to stations. A result without a comma
                                            // makes tmpstation[1] throw, which the outer catch
                                            // handles as a failed update.
                                            String myremap = HeadEndRemap.ReMapChan(mychannel, mycall);
                                            String[] tmpstation = myremap.Split(',');
                                            String mychannelminor = tmpstation[0];
                                            String mycallmap = tmpstation[1];
                                            // The full row is re-read by id and call sign, and
                                            // positions 0 to 3 are copied into id, call sign, name
                                            // and affiliate.
                                            command.CommandText = "SELECT * FROM stations WHERE id = '" + mystation + "' AND callSign = '" + sqlEscape(mycall) + "'";
                                            rdr = command.ExecuteReader();
                                            while (rdr.Read())
                                            {
                                                myid = rdr.GetString(0);
                                                mycallsign = rdr.GetString(1);
                                                myname = rdr.GetString(2);
                                                myaffiliate = rdr.GetString(3);
                                                rdr.GetString(4);
                                            }
                                            rdr.Close();
                                            // The row is replaced only when a match was found. The
                                            // delete and insert swap its call sign for mycallmap
                                            // and reset fccChannelNumber to NULL; when ReMapChan
                                            // returns the same call sign, the row is simply
                                            // rewritten.
                                            if (myid != null)
                                            {
                                            command.CommandText = "DELETE FROM stations WHERE id = '" + mystation + "' AND callSign = '" + sqlEscape(mycallsign) + "'";
                                            command.ExecuteNonQuery();
                                            command.CommandText = "INSERT INTO stations (id, callSign, name, affiliate, fccChannelNumber) VALUES ('" + sqlEscape(myid) + "','" + sqlEscape(mycallmap) + "','" + sqlEscape(myname) + "','" + sqlEscape(myaffiliate) + "',NULL)";
                                            command.ExecuteNonQuery();
                                            }
                                            // Each map becomes one lineupmaps row keyed by the
                                            // lineup's combined name. The remapped channel goes
                                            // into channel; channelMinor, dateto, onAirFrom and
                                            // onAirTo are NULL; datefrom is the map's from value.
                                            SQLLogger.Log("INSERT INTO lineupmaps (name, station, channel, channelMinor, datefrom, dateto, onAirFrom, onAirTo) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].station) + "','" + mychannelminor + "',NULL,'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].from) + "',NULL,NULL,NULL)");
                                            command.CommandText = "INSERT INTO lineupmaps (name, station, channel, channelMinor, datefrom, dateto, onAirFrom, onAirTo) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].station) + "','" + mychannelminor + "',NULL,'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].from) + "',NULL,NULL,NULL)";
                                            command.ExecuteNonQuery();
                                        }
                                        SQLLogger.Log("COMMIT");
                                        // Committing per lineup keeps earlier lineups and their
                                        // maps in place if a later lineup fails, although the
                                        // catch may then restore the whole database from the
                                        // backup.
                                        myTrans2.Commit();
                                    }
                                    else
                                    {
                                        while (rdr.Read()) { };
                                        rdr.Close();
                                    }
                                    rdr = null;
                                }
                                //Channel remapping goes here.
                                for (int i = 0; i < xtvdListings.xtvdDocument.xtvd.lineups.lineup.Length; i++)
                                {
                                    // This second pass covers lineups that were already in the
                                    // table before this run. lineupmaps was emptied above, so
                                    // without this pass their maps would be lost. The key and the
                                    // lookup are the same as in the first pass.
                                    SQLLogger.Log("SELECT name FROM lineups WHERE name='" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "'");
                                    command.CommandText = "SELECT name FROM lineups WHERE name='" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "'";
                                    System.Data.IDataReader rdr = command.ExecuteReader();
                                    // rdr.Read() runs first, so the row is read even for a lineup
                                    // in newLineups. Such lineups fall to the else branch, which
                                    // drains and closes the reader.
                                    if (rdr.Read() && !newLineups.Contains(i))
                                    {
                                        IxteTixLogger.Log("Updating lineupmap for: " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null));
                                        rdr.Close();
                                        SQLLogger.Log("BEGIN");
                                        // Each existing lineup gets its own transaction around all
                                        // of its map inserts, as in the first pass.
                                        System.Data.IDbTransaction myTrans2 = myConnection2.BeginTransaction();
                                        for (int j = 0; j < xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map.Length; j++)
                                        {
                                            //That means we take the current callign/zap2itid and if it needs mapped for our purpose then we add a new entry to puts its assigned channel into the new reassigned ID
                                            String myid = null;
                                            String mycallsign = null;
                                            String myname = null;
                                            String myaffiliate = null;
                                            String mystation = sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].station);
                                            String mycall = null;
                                            // Same remapping as in the first pass, except the call
                                            // sign is taken from column 1 of SELECT *.
                                            command.CommandText = "SELECT * FROM stations WHERE id='" + mystation + "'";
                                            rdr = command.ExecuteReader();
                                            while (rdr.Read())
                                            {
                                                mycall = rdr.GetString(1);
                                            }
                                            rdr.Close();
                                            String mychannel = sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].channel);
                                            String myremap = HeadEndRemap.ReMapChan(mychannel, mycall);
                                            String[] tmpstation = myremap.Split(',');
                                            String mychannelminor = tmpstation[0];
                                            String mycallmap = tmpstation[1];
                                            command.CommandText = "SELECT * FROM stations WHERE id = '" + mystation + "' AND callSign = '" + sqlEscape(mycall) + "'";
                                            rdr = command.ExecuteReader();
                                            while (rdr.Read())
                                            {
                                                myid = rdr.GetString(0);
                                                mycallsign = rdr.GetString(1);
                                                myname = rdr.GetString(2);
                                                myaffiliate = rdr.GetString(3);
                                                rdr.GetString(4);
                                            }
                                            rdr.Close();
                                            // Same replacement as in the first pass: the station
                                            // row keeps its id, name and affiliate but takes the
                                            // call sign mycallmap.
                                            if (myid != null)
                                            {
                                            command.CommandText = "DELETE FROM stations WHERE id = '" + mystation + "' AND callSign = '" + sqlEscape(mycallsign) + "'";
                                            command.ExecuteNonQuery();
                                            command.CommandText = "INSERT INTO stations (id, callSign, name, affiliate, fccChannelNumber) VALUES ('" + sqlEscape(myid) + "','" + sqlEscape(mycallmap) + "','" + sqlEscape(myname) + "','" + sqlEscape(myaffiliate) + "',NULL)";
                                            command.ExecuteNonQuery();
                                            }
                                            SQLLogger.Log("INSERT INTO lineupmaps (name, station, channel, channelMinor, datefrom, dateto, onAirFrom, onAirTo) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].station) + "','" + mychannelminor + "',NULL,'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].from) + "',NULL,NULL,NULL)");
                                            command.CommandText = "INSERT INTO lineupmaps (name, station, channel, channelMinor, datefrom, dateto, onAirFrom, onAirTo) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].name + (xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device != null ? " - " + xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].device : null)) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].station) + "','" + mychannelminor + "',NULL,'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.lineups.lineup[i].map[j].from) + "',NULL,NULL,NULL)";
                                            command.ExecuteNonQuery();
                                        }
                                        SQLLogger.Log("COMMIT");
                                        myTrans2.Commit();
                                    }
                                    else
                                    {
                                        while (rdr.Read()) { };
                                        rdr.Close();
                                    }
                                    rdr = null;
                                }

                            }
                            // Before this day's schedules are inserted, rows in the same window
                            // are deleted for every station that appears in a lineup map whose
                            // name matches a stored lineup. The window runs from UnixTime of local
                            // midnight for day x up to, but not including, day x+1. These bounds
                            // are passed without ToUniversalTime, unlike the purge cutoff.
                            SQLLogger.Log("DELETE FROM schedules WHERE station IN (SELECT distinct(a.station) FROM lineupmaps as a, lineups as b WHERE a.name=b.name) AND unixtime < " + UnixTime(System.DateTime.Today.AddDays(x + 1)) + " AND unixtime >= " + UnixTime(System.DateTime.Today.AddDays(x)));
                            command.CommandText = "DELETE FROM schedules WHERE station IN (SELECT distinct(a.station) FROM lineupmaps as a, lineups as b WHERE a.name=b.name) AND unixtime < " + UnixTime(System.DateTime.Today.AddDays(x + 1)) + " AND unixtime >= " + UnixTime(System.DateTime.Today.AddDays(x));
                            command.ExecuteNonQuery();
                            // Start a local transaction
                            if (xtvdListings.xtvdDocument.xtvd.schedules.schedule != null)
                            {
                                // When the download has no schedule array, the day's rows stay
                                // deleted, and neither the inserts nor the transaction run.
                                SQLLogger.Log("BEGIN");
                                System.Data.IDbTransaction myTrans = myConnection2.BeginTransaction();
                                for (int i = 0; i < xtvdListings.xtvdDocument.xtvd.schedules.schedule.Length; i++)
                                {
                                    SQLLogger.Log("INSERT INTO schedules (program, station, unixtime, time, unixduration, duration, repeat, stereo, subtitled, hdtv, closeCaptioned, tvRating, partNumber, partTotal) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].program) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].station) + "','" + UnixTimeFromDataDirect(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].time) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].time) + "','" + UnixTimeFromDataDirectDuration(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].duration) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].duration) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].repeat) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].stereo) + "',NULL,'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].hdtv) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].closeCaptioned) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].tvRating) + "'," + (xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].part == null ? "NULL," : "'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].part.number) + "',") + (xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].part == null ? "NULL)" : "'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].part.total) + "')"));
                                    // The executed statement lowercases repeat, stereo, hdtv and
                                    // closeCaptioned and writes SQL NULL when they are absent.
                                    // subtitled is always NULL, and a missing part sets both
                                    // partNumber and partTotal to NULL. unixtime and unixduration
                                    // come from the two UnixTimeFromDataDirect helpers, and the
                                    // raw time and duration strings are stored alongside them.
                                    command.CommandText = "INSERT INTO schedules (program, station, unixtime, time, unixduration, duration, repeat, stereo, subtitled, hdtv, closeCaptioned, tvRating, partNumber, partTotal) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].program) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].station) + "','" + UnixTimeFromDataDirect(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].time) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].time) + "','" + UnixTimeFromDataDirectDuration(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].duration) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].duration) + "'," + (xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].repeat == null ? "NULL," : "'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].repeat.ToLower()) + "',") + (xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].stereo == null ? "NULL," : "'" + (sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].stereo.ToLower()) + "',")) + "NULL," + (xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].hdtv == null ? "NULL," : "'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].hdtv.ToLower()) + "',") + (xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].closeCaptioned == null ? "NULL," : "'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].closeCaptioned.ToLower()) + "',") + "'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].tvRating) + "'," + (xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].part == null ? "NULL," : "'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].part.number) + "',") + (xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].part == null ? "NULL)" : "'" + sqlEscape(xtvdListings.xtvdDocument.xtvd.schedules.schedule[i].part.total) + "')");
                                    command.ExecuteNonQuery();
                                }
                                SQLLogger.Log("COMMIT");
                                myTrans.Commit();
                            }
                            // Insert programs that we don't already have into the Database
                            if (xtvdListings.xtvdDocument.xtvd.programs.program != null)
                            {
                                // alSPi collects the download indices of programs not yet in the
                                // table. The lookups run before the transaction opens, and the
                                // inserts run inside it.
                                ArrayList alSPi = new ArrayList();

                                for (int i = 0; i < xtvdListings.xtvdDocument.xtvd.programs.program.Length; i++)
                                {
                                    SQLLogger.Log("SELECT id FROM programs WHERE id='" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].id) + "'");
                                    command.CommandText = "SELECT id FROM programs WHERE id='" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].id) + "'";
                                    System.Data.IDataReader rdr = command.ExecuteReader();
                                    if (!rdr.Read())
                                    {
                                        rdr.Close();
                                        alSPi.Add(i);
                                    }
                                    else
                                    {
                                        while (rdr.Read()) { };
                                        rdr.Close();
                                    }
                                    rdr = null;
                                }

                                // Start a local transaction
                                System.Data.IDbTransaction myTrans = myConnection2.BeginTransaction();

                                // s indexes the collected list, and i recovers the position in the
                                // downloaded program array, so program fields and genre matching
                                // both use the original index.
                                for (int s = 0; s < alSPi.Count; s++)
                                {
                                    int i = (int)alSPi[s];
                                    // programs is inserted positionally with no column list, so
                                    // the fourteen values must line up with the table's column
                                    // order. The last value is always null.
                                    SQLLogger.Log("INSERT INTO programs VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].id) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].series) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].title) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].subtitle) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].description) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].mpaaRating) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].starRating) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].runtime) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].year) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].showtype) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].colorCode) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].originalAirDate) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].syndicatedEpisodeNumber) + "',null)");
                                    command.CommandText = "INSERT INTO programs VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].id) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].series) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].title) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].subtitle) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].description) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].mpaaRating) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].starRating) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].runtime) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].year) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].showtype) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].colorCode) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].originalAirDate) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.programs.program[i].syndicatedEpisodeNumber) + "',null)";
                                    command.ExecuteNonQuery();
                                    // Genres are attached only to programs that are new in this
                                    // run. Every programGenre entry is scanned for a matching
                                    // program id, and each of its genre entries becomes one row. A
                                    // program already stored, including one added by an earlier
                                    // day of this run, keeps the genres it had.
                                    for (int l = 0; l < xtvdListings.xtvdDocument.xtvd.genres.programGenre.Length; l++)
                                    {
                                        if (xtvdListings.xtvdDocument.xtvd.genres.programGenre[l].program.Equals(xtvdListings.xtvdDocument.xtvd.programs.program[i].id))
                                        {
                                            for (int j = 0; j < xtvdListings.xtvdDocument.xtvd.genres.programGenre[l].genre.Length; j++)
                                            {
                                                SQLLogger.Log("INSERT INTO programGenre (id, class, relevance) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.genres.programGenre[l].program) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.genres.programGenre[l].genre[j].genreclass) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.genres.programGenre[l].genre[j].relevence) + "')");
                                                command.CommandText = "INSERT INTO programGenre (id, class, relevance) VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.genres.programGenre[l].program) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.genres.programGenre[l].genre[j].genreclass) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.genres.programGenre[l].genre[j].relevence) + "')";
                                                command.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                }
                                myTrans.Commit();
                            }
                            // Crew follows the same two-phase pattern, keyed by program id. A
                            // program with any existing productionCrew row is skipped entirely.
                            if (xtvdListings.xtvdDocument.xtvd.productionCrew.crew != null)
                            {
                                ArrayList pPC = new ArrayList();
                                for (int i = 0; i < xtvdListings.xtvdDocument.xtvd.productionCrew.crew.Length; i++)
                                {
                                    command.CommandText = "SELECT id FROM productionCrew WHERE id='" + sqlEscape(xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].program) + "'";
                                    System.Data.IDataReader rdr = command.ExecuteReader();
                                    if (!rdr.Read())
                                    {
                                        rdr.Close();
                                        pPC.Add(i);
                                        //Program productionCrew not found, need to import this.
                                    }
                                    else
                                    {
                                        while (rdr.Read()) { };
                                        rdr.Close();
                                    }
                                    rdr = null;
                                }

                                // Start a local transaction
                                System.Data.IDbTransaction myTrans = myConnection2.BeginTransaction();

                                for (int s = 0; s < pPC.Count; s++)
                                {
                                    // i stays fixed at the stored index for the whole inner loop
                                    // while j walks that crew entry's members, producing one row
                                    // per member.
                                    for (int i = (int)pPC[s], j = 0; j < xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].member.Length; j++)
                                    {
                                        SQLLogger.Log("INSERT INTO productionCrew (id, role, givenname, surname)VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].program) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].member[j].role) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].member[j].givenname) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].member[j].surname) + "')");
                                        command.CommandText = "INSERT INTO productionCrew (id, role, givenname, surname)VALUES ('" + sqlEscape(xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].program) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].member[j].role) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].member[j].givenname) + "','" + sqlEscape(xtvdListings.xtvdDocument.xtvd.productionCrew.crew[i].member[j].surname) + "')";
                                        command.ExecuteNonQuery();
                                    }
                                }
                                myTrans.Commit();
                            }
                            // Closing the connection and clearing the three pipeline variables
                            // ends the day. The next iteration opens a new connection and builds a
                            // new client.
                            myConnection2.Close();
                            myService = null;
                            xtvd = null;
                            xtvdListings = null;
                        }
                    }
                }
                // DDAttempt is reset only when every account and every day completed without an
                // exception.
                DDAttempt = 0;
            }
            catch (System.Exception e4)
            {
                // myConnection2 is still null if the failure happened before the first day opened
                // a connection, hence the check.
                if (myConnection2 != null)
                {
                    myConnection2.Close();
                }
                // The registry now records Failed in place of the start time written earlier.
                using (RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxteTix\configuration", true)) myKey.SetValue("cgUpdateTime", "Failed");
                if (config.backupDB)
                {
                    // The restore replaces the live database with the copy taken at the start,
                    // discarding the purge and any days already committed in this run. If backupDB
                    // is set but no .bak exists, nothing is restored and nothing is logged.
                    if (File.Exists(aPath + "\\ixtetix.db.bak"))
                    {
                        IxteTixLogger.Log("An error occured while updating the guide.  Restoring database from: " + aPath + "\\ixtetix.db.bak.");
                        File.Delete(aPath + "\\ixtetix.db");
                        // Delete comes before copy because File.Copy will not overwrite the live
                        // file. An exception here is not caught inside this catch block and
                        // propagates out of DoGuideUpdate.
                        File.Copy(aPath + "\\ixtetix.db.bak", aPath + "\\ixtetix.db");
                    }
                }
                else
                {
                    IxteTixLogger.Log("An error occured while updating the guide.");
                }
                // The full exception text goes to the debug log, while the user log only gets the
                // generic message.
                DebugLogger.Log("DoGuideUpdate: " + e4);
                // deQueue runs here and again right after the catch, because execution continues
                // past the catch to the post-update steps.
                deQueue();
                // A recovery timer is armed only while DDAttempt is below 2. This method resets
                // DDAttempt on success but never increments it.
                if (DDAttempt < 2)
                {
                    StartGuideRecoveryTimer();
                }
            }
            deQueue();
            // Setting returns the named value, with "" as the fallback. An empty xmlTVpath skips
            // the XMLTV import.
            String path = Setting("xmlTVpath", "");
            if (path != "")
            {
                ixtetixStatus = "Processing XMLTV";
                // A new xmlTV instance is created for each import and kept in myxmlTV. The same
                // day count used for the download is passed to it.
                myxmlTV = new IxteTix.Xmltv.xmlTV();
                myxmlTV.importXMLTV(path, config.datadirectdays, 0);
            }
            // Runs whether or not the download succeeded, after both import paths.
            HeadEndRemap.AddChannels();
            // Only do the post-update processing if we are actually running
            if (Setting("running", "0") == "1")
            {
                // These steps run only when the running setting is "1". Any exception in them is
                // swallowed, and the method continues to the timer restart.
                try
                {
                    DoPPV();
                    BuildToDo();
                    VacuumDatabase();
                    IxteTixLogger.Log("Collecting free memory");
                    System.GC.Collect();
                }
                catch (System.Exception) { };
            }
            // Runs on both the success and the failure path.
            Synchronizer.NTPUpdater();
            // The existing guide timer is stopped and replaced by a fresh one, so myGuideTimer
            // refers only to the new instance from here on.
            if (myGuideTimer != null)
            {
                myGuideTimer.Stop();
            }
            myGuideTimer = new GuideTimer();
            myGuideTimer.Start();
            IxteTixLogger.Log("Ready to intercept/proxy ReplayTV requests");
            // guideUpdate is cleared before the device refresh below, so it no longer reads true
            // while those HTTP calls are in flight.
            guideUpdate = false;
            deQueue();

            //Send a chanel guide refresh command if configured
            try
            {
                ixtetixStatus = "Refreshing Guide Data";
                // With config.configured set, two GET requests go to the host in config.wirnsip,
                // 200 ms apart: the first restarts its servers and the second refreshes its
                // channel guide. On success ixtetixStatus stays at "Refreshing Guide Data"; only
                // an exception sets it to IDLE.
                if (config.configured)
                {
                    IxteTix.Replay.HTTPClient.Get("http://" + config.wirnsip + "/manage/RestartServers");
                    Thread.Sleep(200);
                    IxteTix.Replay.HTTPClient.Get("http://" + config.wirnsip + "/ChannelGuideRefresh");
                }
            }
            catch (System.Exception)
            {
                ixtetixStatus = "IDLE";
            }

            // If a zap2it.messages file sits in aPath, each of its lines is copied into the log.
            // The file is read with Encoding.Default, the system's ANSI code page.
            String zap2itmessages = aPath + "\\zap2it.messages";
            if (File.Exists(zap2itmessages))
            {
                StreamReader sr;
                String line;
                sr = new System.IO.StreamReader(zap2itmessages, Encoding.Default);
                while ((line = sr.ReadLine()) != null)
                {
                    IxteTixLogger.Log("Zap2It Messages: " + line);
                }
                sr.Close();
            }
        }
    }
}
