/*
 * Refreshes TV listings from XMLTV: it first runs the xmltv.exe grabber once per configuration
 * file, so each one writes an .xml listing into the XMLTV folder. It then reads every .xml file in
 * that folder and rebuilds the database rows for that source. The file name without its extension
 * is the source name and tags each row written to lineups, lineupmaps, stations, programs and
 * schedules, so a later run can delete just that source's rows before inserting fresh ones. Times
 * are stored as Unix seconds through MakeTime, and progress is reported in the shared
 * IxteTixService.ixtetixStatus string.
 */
namespace IxteTix.Xmltv 
{

    // Runs XMLTV on each .conf file in the .xmltv folder of the XMLTV folder, building .xml files from them.
    // Then imports the data from the .xml files into the database.
    public class xmlTV{
        /// <summary>
        /// days is passed to the grabber and, added to offset, gives the end of the window of
        /// programmes kept, counted in days from today. The two phases are independent: .xml files
        /// already in the folder are imported even when no grabber ran.
        /// </summary>
        public void importXMLTV(string xmlTVpath,int days,int offset)
        {
            string path = xmlTVpath + "\\.xmltv\\";
            System.IO.DirectoryInfo root = new System.IO.DirectoryInfo(path);
            // process conf files with xmltv; without the .xmltv folder no grabber runs
            foreach (System.IO.FileInfo fi in root.Exists ? root.GetFiles("*.conf") : new System.IO.FileInfo[0])
            {
                // IndexOf returns -1 when "_na" is absent and 0 when the name starts with it, and
                // both pass, so only names holding "_na" after the first character are skipped.
                if((fi.Name.IndexOf("_na")<=0))
                {
                    try
                    {
                        // Drops the five-character ".conf" extension; what remains is both the
                        // grabber name given first to xmltv.exe and the stem of its output file.
                        string name = fi.Name.Substring(0,fi.Name.Length-5);
                        System.Console.WriteLine(name);
                        System.Diagnostics.Process p = new System.Diagnostics.Process();
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.RedirectStandardOutput = false;
                        p.StartInfo.RedirectStandardError = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.FileName = xmlTVpath + "\\xmltv.exe";
                        p.StartInfo.Arguments = name + " --days " + days + " --quiet --config-file \"" + fi.FullName + "\" --output " + name + ".xml";
                        // The output name is relative, so with this working directory the .xml
                        // file lands in xmlTVpath, the folder the import loop below reads.
                        p.StartInfo.WorkingDirectory = xmlTVpath;
                        IxteTixService.DebugLogger.Log(p.StartInfo.Arguments);
                        p.Start();
                        // The loop ends only when the process exits; the counter just shows
                        // elapsed seconds in the status text. Grabbers run one after another,
                        // never in parallel.
                        int timeout = 0;
                        while (!p.HasExited)
                        {
                            timeout++;
                            IxteTixService.ixtetixStatus = name + ": " + timeout;
                            System.Threading.Thread.Sleep(1000);
                            p.Refresh();
                        }
                    }
                    catch(System.Exception ex)
                    {
                        // A grabber that fails to start is logged and the next .conf file is still
                        // tried.
                        IxteTixService.DebugLogger.Log("ImportXMLTV ProcessStart: " + ex);
                    }
                }
            }

            Finisar.SQLite.SQLiteConnection conn = IxteTixService.OpenDatabase();

            Finisar.SQLite.SQLiteCommand cmd = conn.CreateCommand();
            System.IO.DirectoryInfo rootDir = new System.IO.DirectoryInfo(xmlTVpath);
            // Only the top folder is searched, not the .xmltv subfolder holding the
            // configurations.
            foreach (System.IO.FileInfo fi in rootDir.GetFiles("*.xml"))
            {
                try
                {
                    // The name without ".xml" tags every row this file writes.
                    string name = fi.Name.Substring(0, fi.Name.Length - 4);
                    string filename = fi.FullName;
                    Listings lists = new Listings();
                    IxteTixService.ixtetixStatus = "Processing: " + name;
                    IxteTixService.IxteTixLogger.Log("Processing XMLTV File: " + name);
                    System.IO.TextReader reader = new System.IO.StreamReader(filename);
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Listings));
                    try
                    {
                        // If deserialization fails, this file is skipped and the source keeps its
                        // rows.
                        lists = (Listings)serializer.Deserialize(reader);
                    }
                    catch (System.Exception exception)
                    {
                        IxteTixService.DebugLogger.Log("ImportXMLTV Deserialize: " + exception );
                        reader.Close();
                        continue;
                    }
                    reader.Close();

                    // Work out the time span for which we want to load data.
                    int pastDataTime = MakeTime(System.DateTime.Today.AddDays(days + offset));
                    // pastDataTime marks the end of the window, midnight days+offset days after
                    // today: with days 7 and offset 0, programmes starting before midnight seven
                    // days ahead are kept. No lower bound is applied to start times.
                    int currentTime = MakeTime(System.DateTime.Today.AddDays(offset));
                    CurrentTime();

                    cmd.CommandText = "SELECT channel FROM lineupmaps WHERE name='" + sqlEscape(name) + "'";
                    // Registers the source as an XMLTV lineup only when no lineup of that name
                    // exists, so reruns add no duplicate lineup.
                    cmd.CommandText = "INSERT INTO lineups(name, type) SELECT '" + sqlEscape(name) + "','XMLTV' WHERE '" + sqlEscape(name) + "' NOT IN (SELECT name FROM lineups)";
                    IxteTixService.SQLLogger.Log(cmd.CommandText);
                    cmd.ExecuteNonQuery();

                        // Delete old XMLTV Provider Stations
                        cmd.CommandText = "DELETE FROM stations WHERE affiliate = '" + sqlEscape(name) + "'";
                        // The affiliate column holds the source name, so only stations this source
                        // inserted earlier are removed.
                        IxteTixService.SQLLogger.Log(cmd.CommandText);
                        cmd.ExecuteNonQuery();

                        // Delete old XMLTV Provider Lineup Channels
                        cmd.CommandText = "DELETE FROM lineupmaps WHERE name = '" + sqlEscape(name) + "'";
                        // Clearing both tables before the channel loop means a channel no longer
                        // in the file loses its rows, and rerunning the same file does not
                        // duplicate them.
                        IxteTixService.SQLLogger.Log(cmd.CommandText);
                        cmd.ExecuteNonQuery();

                        // Add channels to lineupmaps and stations
                        foreach (Channel thisChannel in lists.Channels)
                        {
                            // reallocation of channel numbers   
                            if ( (thisChannel.tmsid == 0) || (thisChannel.channelnumber == 0))
                            {
                                // makeId adds onto the channel value passed in, so both start at
                                // zero. Only the fields that are zero take the derived values; a
                                // nonzero tmsid or channel number from the file is kept.
                                int tempTMS = 0; 
                                int tempChannel = tempTMS;
                                makeId(thisChannel.channelId, ref tempTMS, ref tempChannel);
                                if (thisChannel.tmsid == 0)
                                {
                                    thisChannel.tmsid = tempTMS;
                                }                            

                                if (thisChannel.channelnumber == 0)
                                {
                                    thisChannel.channelnumber = tempChannel;
                                }
                            }
                            // The channel number is written as quoted text, the station id as a
                            // bare number.
                            cmd.CommandText = "INSERT INTO lineupmaps(name,station,channel) VALUES ('" + sqlEscape(name) + "'," + thisChannel.tmsid + ",'" + thisChannel.channelnumber + "')";
                            IxteTixService.SQLLogger.Log(cmd.CommandText);
                            cmd.ExecuteNonQuery();

                            // The display name is stored as callSign and the XMLTV channel id as
                            // name.
                            cmd.CommandText = "INSERT INTO stations(id,callSign,name,affiliate) VALUES (" + thisChannel.tmsid + ",'" + sqlEscape(thisChannel.displayName) + "','" + sqlEscape(thisChannel.channelId) + "','" + sqlEscape(name) + "')";
                            IxteTixService.SQLLogger.Log(cmd.CommandText);
                            cmd.ExecuteNonQuery();
                        }

                        // put program data in programs and schedules
                        // delete old XMLTV Provider Programs
                        cmd.CommandText = "DELETE FROM programs WHERE advisories = '" + sqlEscape(name) + "'";
                        // advisories and closeCaptioned carry the source name here, which lets
                        // these deletes remove only this source's programmes and schedules.
                        IxteTixService.SQLLogger.Log(cmd.CommandText);
                        cmd.ExecuteNonQuery();

                        // Delete old XMLTV Provider schedules
                        cmd.CommandText = "DELETE FROM schedules WHERE closeCaptioned = '" + sqlEscape(name) + "'";
                        IxteTixService.SQLLogger.Log(cmd.CommandText);
                        cmd.ExecuteNonQuery();
                        
                        
                        foreach (Programme thisProgram in lists.Programs)
                        {
                            int startTime = 0;                            
                            int endTime = 0;
                            // Programmes without a stop time are skipped, since no duration could
                            // be computed for them.
                            if (thisProgram.stopTime != null)
                            {
                                // The first 14 characters are read as a four-digit year followed
                                // by two digits each for month, day, hour, minute and second;
                                // anything after them, such as a zone suffix, is ignored and the
                                // time is treated as local. A shorter string or a non-digit
                                // throws, which ends the import of this whole file at the outer
                                // catch.
                                startTime = MakeTime(new System.DateTime(
                                    System.Int32.Parse(thisProgram.startTime.Substring(0, 4)),
                                    System.Int32.Parse(thisProgram.startTime.Substring(4, 2)),
                                    System.Int32.Parse(thisProgram.startTime.Substring(6, 2)),
                                    System.Int32.Parse(thisProgram.startTime.Substring(8, 2)),
                                    System.Int32.Parse(thisProgram.startTime.Substring(10, 2)),
                                    System.Int32.Parse(thisProgram.startTime.Substring(12, 2)),0));
                                endTime = MakeTime(new System.DateTime(System.Int32.Parse(thisProgram.stopTime.Substring(0, 4)),
                                    System.Int32.Parse(thisProgram.stopTime.Substring(4, 2)),
                                    System.Int32.Parse(thisProgram.stopTime.Substring(6, 2)),
                                    System.Int32.Parse(thisProgram.stopTime.Substring(8, 2)),
                                    System.Int32.Parse(thisProgram.stopTime.Substring(10, 2)),
                                    System.Int32.Parse(thisProgram.stopTime.Substring(12, 2)),0));

                                if (startTime < pastDataTime)  // Save processor time in program inserts, etc.
                                {    
                                    string isRepeat = "";
                                    if (thisProgram.previouslyShown != null)
                                    {
                                        isRepeat = "true";
                                    }

                                    // The id joins "XM", the channel id and the 14-digit start, so
                                    // programmes on one channel differ only by start time.
                                    string programid = "XM" + thisProgram.channelId + thisProgram.startTime.Substring(0, 14);

                                    cmd.CommandText = "INSERT INTO programs (id,title,subtitle,description,advisories)  VALUES ('" + sqlEscape(programid) + "','" + sqlEscape(thisProgram.programmeTitle) + "','" + sqlEscape(thisProgram.episodeTitle) + "','" + sqlEscape(thisProgram.programmeDescription) + "','" + sqlEscape(name) + "')";
                                    IxteTixService.SQLLogger.Log(cmd.CommandText);
                                        try
                                        {
                                            // A failed programme insert is ignored and the
                                            // schedule row below is still written.
                                            cmd.ExecuteNonQuery();
                                        }
                                        catch
                                        {
                                        }

                                    // TMS station ids corresponding to XMLTV ids
                                    int knownChannel = -1;
                                    // Takes the tmsid of the first channel whose id matches; a
                                    // programme for a channel not listed keeps -1 as its station.
                                    foreach (Channel thisChannel in lists.Channels)
                                    {
                                        if (thisChannel.channelId == thisProgram.channelId)
                                        {
                                            knownChannel = thisChannel.tmsid;
                                            break;
                                        }
                                    }

                                    // unixduration is stop minus start in seconds; the text time
                                    // and duration columns are left empty, and repeat is "true" or
                                    // empty.
                                    cmd.CommandText = "INSERT INTO schedules (program,station,unixtime,time,unixduration,duration,repeat,closeCaptioned)  VALUES ('" + sqlEscape(programid) + "'," + knownChannel + "," + startTime + ",''," + (endTime-startTime) + ",''," + "'" + isRepeat + "','" + sqlEscape(name) + "')";
                                    IxteTixService.SQLLogger.Log(cmd.CommandText);
                                    
                                        try
                                        {
                                            cmd.ExecuteNonQuery();
                                        }
                                        catch
                                        {
                                        }
                                }
                            }
                        } // end of foreach program...
                }
                catch (System.Exception ex)
                {
                    // Any other error, such as a bad time string or a makeId overflow, ends this
                    // file only; rows it already deleted or inserted stay, and the next file is
                    // processed.
                    IxteTixService.DebugLogger.Log("ImportXMLTV: " + ex);
                }
            } // for each .xml file...

            // The status goes back to IDLE only after every file has been handled.
            conn.Close();
            IxteTixService.ixtetixStatus = "IDLE";
        }
        private static int CurrentTime()
        {
            System.TimeZone localZone = System.TimeZone.CurrentTimeZone;
            System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Same conversion as MakeTime, applied to the current moment.
            return (int)((System.DateTime.Now.Ticks - epoch.Ticks) / 10000000 - localZone.GetUtcOffset(System.DateTime.Now).TotalSeconds); 
        }
        /// <summary>
        /// Converts a local DateTime to Unix seconds: ticks since the epoch divided by ten million
        /// give seconds, then the zone's UTC offset at that instant is subtracted, so daylight
        /// saving is applied per time. At UTC+2, a local noon becomes the seconds of 10:00 UTC.
        /// </summary>
        private static int MakeTime(System.DateTime fromTime)
        {
            System.TimeZone localZone = System.TimeZone.CurrentTimeZone;
            System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            return (int)((fromTime.Ticks - epoch.Ticks) / 10000000 - localZone.GetUtcOffset(fromTime).TotalSeconds);
        }
        /// <summary>
        /// Turns Unix seconds back into a DateTime on the UTC clock without any zone adjustment;
        /// multiplying by 10000000L in long keeps large second counts from overflowing int.
        /// </summary>
        private static System.DateTime MakeTime(int fromTime)
        {
            System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            return epoch.Add(new System.TimeSpan(fromTime * 10000000L));
        }

        public static string sqlEscape(string toescape)
        {
            return IxteTixService.sqlEscape(toescape);
        }

        /// <summary>
        /// Sums each character code plus ten times its index into tempChannel, then builds tempTMS
        /// from "99", the id length and that sum. For "ab": 97+0 plus 98+10 gives 205, so
        /// tempChannel is 205 and tempTMS is 992205. Distinct ids can give the same numbers: "ba"
        /// also yields 205. Convert.ToInt32 throws when the joined digits exceed Int32 range.
        /// </summary>
        public static void makeId(string id, ref int tempTMS, ref int tempChannel) {
            for (int i = 0; i < id.Length; i++)
            {
                tempChannel = (tempChannel + (id[i] + (i*10)));
            }
            string toConvert = "99" + id.Length.ToString() + tempChannel.ToString();            
            tempTMS = System.Convert.ToInt32(toConvert);
        }
    }
}
