/*
 * Serves one page request about a recorded show. The query string is parsed, the show's guide row
 * is read from SQLite, and then either an HTML form with the show's details is built or, when
 * submit=Submit, the chosen action runs. Action 0 writes an XML description and downloads the ndx,
 * evt and mpg files. Action 1 writes the XML and queues the show in download.tmp, -1 takes it off
 * that queue, 2 deletes it on the device and from replayguide, and 3 sends it to another ISN.
 * Every submitted branch calls IxteTixService.deQueue before returning; the form path does not.
 */
namespace IxteTix {
	using System;
	using System.Text;
	using System.Web;
	using System.Web.Caching;
	using System.Net.Sockets;
	using System.IO;
	using System.Security.Cryptography ;
	using System.Data;
	using Finisar.SQLite;
	using Microsoft.Win32;
	using IxteTix.Replay;

	public partial class GuideServerPlugin {

        /// <summary>
        /// requestValues is the raw query string of name=value pairs joined by '&amp;'. When it is
        /// null, no parsing or database lookup happens, submit stays empty, and the method returns
        /// a form built from empty fields. localIP decides whether a send result may show the raw
        /// lookup text, or only the recipient ISN and a notice.
        /// </summary>
        private string ManageReplayShow(string requestValues, bool localIP) {

            string showID = "";
            string subtitle = "";
            string description = "";
            string channelID = "";
            string replayShowPath = "";
            string duration = "";
            int durationSeconds = 0;
            string gopCount = "";
            string channelNumber = "";
            string stationName = "";
            string tmsID = "";
            string TVRating = "";
            string callSign = "";
            string MPAARating = "";
            string actors = "";
            string guests = "";
            string producers = "";
            string director = "";
            string actorsHtml = "";
            string guestsHtml = "";
            string producersHtml = "";
            string directorHtml = "";
            string rddnsStatus = "";
            string rddnsResponse = "";
            string rddnsLookupStatus = "";
            string replayIP = "";
            string program = "";
            string action = "";
            string submit = "";
            string replayName = "";
            string tuning = "";
            string quality = "";
            string recordedAt = "";
            string recordedOn = "";
            // This is the fallback when no .guide file exists for the unit's serial number, or
            // when CheckVersion returns something other than 1, 2 or 3.
            string mediaType = "MPEG_RTV50";
            string recipientISN = "";
            string moreShowInfo = "";
            string download = "";
            // These sizes are in bytes as reported by the device. They stay 0 when action is "1",
            // because the queue path never reads them.
            long mpgSize = 0;
            long evtSize = 0;
            long ndxSize = 0;

            RegistryKey regkey = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration");
            // downloadPath is joined to file names by plain concatenation throughout, so the
            // stored ShowPath must end with a path separator, as the default does.
            string downloadPath = (string)regkey.GetValue("ShowPath", IxteTixService.aPath + "\\Shows\\");
            string ixtetixIP = (string)regkey.GetValue("wirnsip", "");
            // The setting is stored as a string. Convert.ToBoolean accepts "true" or "false" in
            // any case and throws FormatException for any other text.
            bool preferIVSProvider = Convert.ToBoolean((string)regkey.GetValue("PreferIVSProvider", "false"));
            regkey.Close();

            StringBuilder result = new StringBuilder();
            string[] pairs;

            if (requestValues != null) {
                // Each pair is split on '='. Unknown keys are ignored, and a repeated key keeps
                // its last value. Only replay is URL-decoded. program, moreShowInfo, subtitle and
                // description go through DecodeHex, matching the EncodeHex used on the form's
                // hidden program field. All other values are used exactly as received, e.g.
                // "showID=123&action=0&submit=Submit".
                foreach (string pair in requestValues.Split('&')) {
                    pairs = pair.Split('=');
                    switch (pairs[0]) {
                        case "showID":
                            showID = pairs[1];
                            break;
                        case "replay":
                            replayName = HttpUtility.UrlDecode(pairs[1]);
                            break;
                        case "replayIP":
                            replayIP = pairs[1];
                            break;
                        case "program":
                            program = DecodeHex(pairs[1]);
                            break;
                        case "action":
                            action = pairs[1];
                            break;
                        case "submit":
                            submit = pairs[1];
                            break;
                        case "channelID":
                            channelID = pairs[1];
                            break;
                        case "moreShowInfo":
                             moreShowInfo = DecodeHex(pairs[1]);
                            break;
                        case "subtitle":
                            subtitle = DecodeHex(pairs[1]);
                            break;
                        case "description":
                            description = DecodeHex(pairs[1]);
                            break;
                        case "recipientISN":
                            recipientISN = pairs[1];
                            break;
                        // This value is not decoded, so the check below compares it with its
                        // URL-encoded spelling.
                        case "Download":
                            download = pairs[1];
                            break;
                    }
                }
                // The three sizes are fetched from the device for the form display and for action
                // 0, which passes mpgSize on. Queuing (action 1) skips these remote calls.
                if (action != "1") {
                    mpgSize = FileStuff.GetFileSize("/Video/" + showID + ".mpg", replayIP);
                    evtSize = FileStuff.GetFileSize("/Video/" + showID + ".evt", replayIP);
                    ndxSize = FileStuff.GetFileSize("/Video/" + showID + ".ndx", replayIP);
                }
                // A Download value of "d/l later", still in its URL-encoded form, is turned into
                // the remove-from-queue action.
                if(download == "d%2Fl+later"){
                    action = "-1";
                }

                // The read runs inside a transaction that is committed once the reader is closed,
                // and the connection is closed right after.
                SQLiteConnection cnn = IxteTixService.OpenDatabase();
                SQLiteCommand cmd = cnn.CreateCommand();
                IDbTransaction dbtrans = cnn.BeginTransaction();
                // This joins replayguide (a) with replays (b) on serialnumber, filtered by replay
                // name and showid. Single quotes are doubled inside the literals. The reads below
                // rely on these column positions: 0 program, 1 episode, 2 description, 3 duration,
                // 4 quality, 5 channelID, 6-9 credits, 10 serialnumber, 11 name, 12 isn, 13
                // recordtime, 16 showid, 17 channel, 18 GOPcount and 20-24 tuning, tmsID,
                // callSign, stationName and tvRating.
                cmd.CommandText = "select a.program, a.episode, a.description, a.duration, a.quality, a.channelID, a.actors, a.gueststars, a.producers, a.director, a.serialnumber, b.name, b.isn,a.recordtime,a.duration,a.quality,a.showid,a.channel,a.GOPcount,b.type,a.tuning,a.tmsID,a.callSign,a.stationName,a.tvRating" +
                " from replayguide as a, replays as b where b.name='" + replayName.Replace("'", "''") + "' AND b.serialnumber=a.serialnumber" +
                " AND a.showid='" + showID.Replace("'", "''") + "'";
                IxteTixService.SQLLogger.Log(cmd.CommandText);
                IDataReader reader = cmd.ExecuteReader();
                // If several rows match, the last one wins. If none match, program, subtitle and
                // description keep their request values, and duration stays empty.
                while (reader.Read()) {
                    program = sqlUnEscape(reader.GetString(0));
                    // A null episode falls back to the program title. The file name built later
                    // then becomes "program - program".
                    subtitle = reader.IsDBNull(1) ? sqlUnEscape(reader.GetString(0)) : sqlUnEscape(reader.GetString(1));
                    // The duration is stored in minutes and gets an "m" suffix for display. The
                    // submit paths strip that suffix and multiply by 60, so "30" becomes "30m" and
                    // then 1800 seconds.
                    duration = reader.GetString(3) + "m";
                    quality = reader.GetString(4);
                    channelID = reader.GetString(5);
                    replayName = reader.GetString(11);
                    showID = reader.GetString(16);
                    // tuning takes column 17 (a.channel), while channelNumber below takes column
                    // 20 (a.tuning). The XML writes channelNumber as TV_CHANNEL_NUM.
                    tuning = sqlUnEscape(reader.GetString(17));
                    gopCount = reader.GetString(18);
                    channelNumber = reader.GetString(20);
                    tmsID = reader.GetString(21);
                    callSign = reader.GetString(22);
                    stationName = sqlUnEscape(reader.GetString(23));
                    TVRating = reader.GetString(24);
                    // In away mode the description and credit fields stay empty for the XML. The
                    // credit HTML lines further down read the columns directly, so they still
                    // appear on the form.
                    if (IxteTixService.config.awayMode == false) {
                        description = reader.IsDBNull(2) ? sqlUnEscape(reader.GetString(0)) : sqlUnEscape(reader.GetString(2));
                        actors = reader.IsDBNull(6) ? "" : sqlUnEscape(reader.GetString(6));
                        guests = reader.IsDBNull(7) ? "" : sqlUnEscape(reader.GetString(7));
                        producers = reader.IsDBNull(8) ? "" : sqlUnEscape(reader.GetString(8));
                        director = reader.IsDBNull(9) ? "" : sqlUnEscape(reader.GetString(9));
                    }
                    // The text is parsed with Convert.ToDateTime, so it follows the current
                    // culture's date rules.
                    DateTime recordTime = Convert.ToDateTime(reader.GetString(13));
                    string formatedRecordTime = Convert.ToString(IxteTixService.UnixTime(recordTime.ToUniversalTime()));
                    // replayShowPath briefly holds the path of the unit's .guide file, named by
                    // serial number under aPath, so CheckVersion can pick the media type. It is
                    // overwritten with the show's file name once the loop ends.
                    replayShowPath = IxteTixService.aPath + "\\" + reader.GetString(10) + ".guide";
                    if (File.Exists(replayShowPath)) {
                        // CheckVersion result 1 gives MPEG_RTV40 and 2 gives MPEG_RTV45. 3 and
                        // every other value give MPEG_RTV50.
                        switch (CheckVersion(replayShowPath)) {
                            case 1:
                                mediaType = "MPEG_RTV40";
                                break;
                            case 2:
                                mediaType = "MPEG_RTV45";
                                break;
                            case 3:
                                mediaType = "MPEG_RTV50";
                                break;
                            default:
                                mediaType = "MPEG_RTV50";
                                break;
                        }
                    }
                    // The time uses a 24-hour clock. In the date pattern, '/' is the culture's
                    // date separator, so the written separator can vary by locale.
                    recordedAt = String.Format("{0:HH:mm}", recordTime);
                    recordedOn = String.Format("{0:yyyy/MM/dd}", recordTime);
                    // The sending unit's own ISN is looked up here. A non-null answer counts as
                    // "up" and null counts as "down". Both cases stamp the shared lastRDDNSstatus
                    // and currentRDDNSStatus fields that the form shows with the status image.
                    if (IxteTixService.PoopliSender) {
                        rddnsLookupStatus = Poopli_CLI.Poopli_CLI.RDDNSLookup2(reader.GetString(12), false, "");
                        if (rddnsLookupStatus != null) {
                            rddnsStatus = "up";
                            IxteTixService.lastRDDNSstatus = IxteTixService.UnixTime(DateTime.Now);
                            IxteTixService.currentRDDNSStatus = rddnsStatus;
                        }
                        else {
                            rddnsStatus = "down";
                            rddnsLookupStatus = "Please check for RDDNS/IVS problems";
                            IxteTixService.lastRDDNSstatus = IxteTixService.UnixTime(DateTime.Now);
                            IxteTixService.currentRDDNSStatus = rddnsStatus;
                        }
                        // This image tag is shown on the form and in failed send results. It stays
                        // empty when PoopliSender is off or no row was found.
                        rddnsResponse = "<IMG SRC=\"/img/guideimage/?color=thumbs&type=" + rddnsStatus + "\">";
                    }
                    // A credit line appears only when its column holds more than one character, so
                    // a single-character value is treated like an empty one.
                    if (reader.GetString(6).Length > 1) {
                        actorsHtml = "\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Actor(s): </B>" + sqlUnEscape(reader.GetString(6)) + "</FONT><BR>\n";
                    }
                    if (reader.GetString(7).Length > 1) {
                        guestsHtml = "\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Guest(s): </B>" + sqlUnEscape(reader.GetString(7)) + "</FONT><BR>\n";
                    }
                    if (reader.GetString(8).Length > 1) {
                        producersHtml = "\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Producer(s): </B>" + sqlUnEscape((reader.GetString(8))) + "</FONT><BR>\n";
                    }
                    if (reader.GetString(9).Length > 1) {
                        directorHtml = "\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Director(s): </B>" + sqlUnEscape((reader.GetString(9))) + "</FONT><BR>\n";
                    }
                }
                reader.Close();
                dbtrans.Commit();
                cnn.Close();
                // The base file name is program and subtitle joined by " - ". For example, "News"
                // and "Late" give "News - Late" before FixupFilename. With no subtitle, only the
                // program is used.
                if (subtitle.Length > 0) {
                    replayShowPath = FixupFilename(program + " - " + subtitle );
                }
                else {
                    replayShowPath = FixupFilename(program );
                }
                // If the name would resolve outside downloadPath, or the path cannot be resolved,
                // every invalid file-name character becomes '_'. That set includes both slashes,
                // so "..\x" turns into ".._x", which stays inside the folder.
                if (!StaysInFolder(downloadPath, replayShowPath + ".xml")) {
                    foreach (char c in Path.GetInvalidFileNameChars()) {
                        replayShowPath = replayShowPath.Replace(c, '_');
                    }
                }
            }
            // Only the form's Submit button sends submit=Submit. Any other request, including a
            // null query, gets the form.
            if (submit.Equals("Submit")) {
                if (action == "0") {
                    string xmlPath = downloadPath + replayShowPath + ".xml";
                    // "30m" has its last character removed and becomes 1800 seconds. This needs a
                    // duration from a guide row; an empty string makes Remove throw.
                    durationSeconds = Convert.ToInt32(duration.Remove(duration.Length - 1, 1)) * 60;
                    // If "News - Late.xml" exists, suffixes _1, _2 and so on are tried until one
                    // is free. The same suffix goes onto replayShowPath so the media files share
                    // the XML's base name.
                    if (File.Exists(xmlPath)) {
                        for (int i = 1; ; i++) {
                            if (!File.Exists(xmlPath.Remove(xmlPath.Length - 4, 4) + "_" + i + ".xml")) {
                                replayShowPath = replayShowPath + "_" + i;
                                xmlPath = xmlPath.Remove(xmlPath.Length - 4, 4) + "_" + i + ".xml";
                                break;
                            }
                        }
                    }
                    if (File.Exists(xmlPath)) {
                        File.Delete(xmlPath);
                    }
                    // Any leftover ndx, evt or mpg file under the chosen base name is removed so
                    // each download starts from an empty file.
                    if (File.Exists(xmlPath.Remove(xmlPath.Length - 4, 4) + ".ndx")) {
                        File.Delete(xmlPath.Remove(xmlPath.Length - 4, 4) + ".ndx");
                    }
                    if (File.Exists(xmlPath.Remove(xmlPath.Length - 4, 4) + ".evt")) {
                        File.Delete(xmlPath.Remove(xmlPath.Length - 4, 4) + ".evt");
                    }
                    if (File.Exists(xmlPath.Remove(xmlPath.Length - 4, 4) + ".mpg")) {
                        File.Delete(xmlPath.Remove(xmlPath.Length - 4, 4) + ".mpg");
                    }

                    // The file is written in Encoding.Default, the system's ANSI code page. Text
                    // values go through replaceXMLSpecialChar, while IDs, ratings and station
                    // fields are written as they are.
                    StreamWriter writeFile = new StreamWriter(File.Create(xmlPath), Encoding.Default);
                    writeFile.WriteLine("<?xml version=\"1.0\" encoding=\"US-ASCII\"?>");
                    writeFile.WriteLine(" <DVARCHIVE_SHOW>");
                    writeFile.WriteLine("  <REPLAY_CATEGORY NAME=\"Uncategorized\" ID=\"0\" PUBLIC=\"TRUE\" READ_ONLY=\"FALSE\">");
                    writeFile.WriteLine("    <COMMENT/>");
                    // The program title is used as both the channel name and the show title.
                    writeFile.WriteLine("    <REPLAY_CHANNEL NAME=\"" + IxteTixService.replaceXMLSpecialChar(program) + "\" ID=\"" + channelID + "\" PUBLIC=\"TRUE\" READ_ONLY=\"FALSE\">");
                    writeFile.WriteLine("      <COMMENT/>");
                    writeFile.WriteLine("      <REPLAY_SHOW TITLE=\"" + IxteTixService.replaceXMLSpecialChar(program) + "\" EPISODE=\"" + IxteTixService.replaceXMLSpecialChar(subtitle) + "\" ID=\"" + showID + "\" MEDIA_TYPE=\"" + mediaType + "\">");
                    writeFile.WriteLine("        <EPISODE_SUMMARY>" + IxteTixService.replaceXMLSpecialChar(description) + "</EPISODE_SUMMARY>");
                    // Each credit element is written as an empty tag unless its value is longer
                    // than one character, which matches the rule for the form's credit lines.
                    if (actors.Length > 1) {
                        writeFile.WriteLine("        <ACTORS>" + IxteTixService.replaceXMLSpecialChar(actors) + "</ACTORS>");
                    }
                    else {
                        writeFile.WriteLine("        <ACTORS/>");
                    }
                    if (guests.Length > 1) {
                        writeFile.WriteLine("        <GUEST_STARS>" + IxteTixService.replaceXMLSpecialChar(guests) + "</GUEST_STARS>");
                    }
                    else {
                        writeFile.WriteLine("        <GUEST_STARS/>");
                    }
                    if (producers.Length > 1) {
                        writeFile.WriteLine("        <PRODUCERS>" + IxteTixService.replaceXMLSpecialChar(producers) + "</PRODUCERS>");
                    }
                    else {
                        writeFile.WriteLine("        <PRODUCERS/>");
                    }
                    if (director.Length > 1) {
                        writeFile.WriteLine("        <DIRECTOR>" + IxteTixService.replaceXMLSpecialChar(director) + "</DIRECTOR>");
                    }
                    else {
                        writeFile.WriteLine("        <DIRECTOR/>");
                    }
                    // RECORDING_INFO gathers the values read from the guide row. The guaranteed,
                    // manual, PPV and repeat flags are always written as FALSE.
                    writeFile.WriteLine("        <RECORDING_INFO RECORDED_ON=\"" + recordedOn + "\" RECORDED_AT=\"" + recordedAt +
                        "\" RECORD_QUALITY=\"" + quality +
                        "\" DURATION_IN_SECONDS=\"" + durationSeconds +
                        "\" GOP_COUNT=\"" + gopCount +
                        "\" IS_GUARANTEED=\"FALSE\" IS_MANUALLY_RECORDED=\"FALSE\" IS_PPV=\"FALSE\" IS_REPEAT=\"FALSE\" TV_CHANNEL_NUM=\"" + channelNumber +
                        "\" TV_CHANNEL_STATION_ID=\"" + callSign +
                        "\" TV_CHANNEL_STATION_NAME=\"" + stationName +
                        "\" TV_CHANNEL_STATION_TMS=\"" + tmsID + "\"/>");
                    writeFile.WriteLine("        <MULTI_PART IS_MULTI_PART=\"FALSE\"/>");
                    writeFile.WriteLine("        <TV_RATINGS TV_RATING=\"" + TVRating + "\" TV_SUB_RATING=\"\"/>");
                    writeFile.WriteLine("        <MOVIE_INFO IS_MOVIE=\"FALSE\" MPAA_RATING=\"" + MPAARating + "\" MPAA_SUB_RATING=\"\" RELEASE_YEAR=\"\" STARS_RATING=\"\"/>");
                    // BASE_FILENAME carries any _n suffix so it matches the media files fetched
                    // below.
                    writeFile.WriteLine("        <LOCAL_SHOW_INFO BASE_FILENAME=\"" + IxteTixService.replaceXMLSpecialChar(replayShowPath) + "\" IS_FILENAME_CUSTOM=\"FALSE\" IS_PUBLIC=\"TRUE\" IS_READ_ONLY=\"FALSE\">");
                    writeFile.WriteLine("         <COMMENT/>");
                    writeFile.WriteLine("        </LOCAL_SHOW_INFO>");
                    writeFile.WriteLine("      </REPLAY_SHOW>");
                    writeFile.WriteLine("    </REPLAY_CHANNEL>");
                    writeFile.WriteLine("  </REPLAY_CATEGORY>");
                    writeFile.WriteLine("</DVARCHIVE_SHOW>");
                    writeFile.Flush();
                    writeFile.Close();

                    // The remote path is /Video/ plus showID plus an extension, and the local name
                    // is the suffixed base name with a leading backslash. The ndx and evt files
                    // use DownLoadFile. The mpg file uses StartThread and is given the mpgSize
                    // fetched earlier.
                    fileStuff = new FileStuff("/Video/" + showID + ".ndx", replayIP, "\\" + replayShowPath + ".ndx");
                    fileStuff.DownLoadFile();
                    fileStuff = new FileStuff("/Video/" + showID + ".evt", replayIP, "\\" + replayShowPath + ".evt");
                    fileStuff.DownLoadFile();
                    fileStuff = new FileStuff("/Video/" + showID + ".mpg", replayIP, "\\" + replayShowPath + ".mpg", mpgSize);
                    fileStuff.StartThread();

                    IxteTixService.deQueue();
                    return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">" + program + " is being downloaded to: " +
                        downloadPath + "<BR>" + "Percent completed will appear in status area until finished.</FONT><BR>";
                }
                // Action 1 writes the same XML and duration as action 0, but it queues the media
                // instead of fetching it now.
                if (action == "1") {
                    string tempPath = IxteTixService.aPath + "\\download.tmp";
                    string xmlPath = downloadPath + replayShowPath + ".xml";
                    durationSeconds = Convert.ToInt32(duration.Remove(duration.Length - 1, 1)) * 60;
                    if (File.Exists(xmlPath)) {
                        for (int i = 1; ; i++) {
                            if (!File.Exists(xmlPath.Remove(xmlPath.Length - 4, 4) + "_" + i + ".xml")) {
                                replayShowPath = replayShowPath + "_" + i;
                                xmlPath = xmlPath.Remove(xmlPath.Length - 4, 4) + "_" + i + ".xml";
                                break;
                            }
                        }
                    }
                    if (File.Exists(xmlPath)) {
                        File.Delete(xmlPath);
                    }
                    if (File.Exists(xmlPath.Remove(xmlPath.Length - 4, 4) + ".ndx")) {
                        File.Delete(xmlPath.Remove(xmlPath.Length - 4, 4) + ".ndx");
                    }
                    if (File.Exists(xmlPath.Remove(xmlPath.Length - 4, 4) + ".evt")) {
                        File.Delete(xmlPath.Remove(xmlPath.Length - 4, 4) + ".evt");
                    }
                    if (File.Exists(xmlPath.Remove(xmlPath.Length - 4, 4) + ".mpg")) {
                        File.Delete(xmlPath.Remove(xmlPath.Length - 4, 4) + ".mpg");
                    }
                    StreamWriter writeFile = new StreamWriter(File.Create(xmlPath), Encoding.Default);
                    writeFile.WriteLine("<?xml version=\"1.0\" encoding=\"US-ASCII\"?>");
                    writeFile.WriteLine(" <DVARCHIVE_SHOW>");
                    writeFile.WriteLine("  <REPLAY_CATEGORY NAME=\"Uncategorized\" ID=\"0\" PUBLIC=\"TRUE\" READ_ONLY=\"FALSE\">");
                    writeFile.WriteLine("    <COMMENT/>");
                    writeFile.WriteLine("    <REPLAY_CHANNEL NAME=\"" + IxteTixService.replaceXMLSpecialChar(program) + "\" ID=\"" + channelID + "\" PUBLIC=\"TRUE\" READ_ONLY=\"FALSE\">");
                    writeFile.WriteLine("      <COMMENT/>");
                    writeFile.WriteLine("      <REPLAY_SHOW TITLE=\"" + IxteTixService.replaceXMLSpecialChar(program) + "\" EPISODE=\"" + IxteTixService.replaceXMLSpecialChar(subtitle) + "\" ID=\"" + showID + "\" MEDIA_TYPE=\"" + mediaType + "\">");
                    writeFile.WriteLine("        <EPISODE_SUMMARY>" + IxteTixService.replaceXMLSpecialChar(description) + "</EPISODE_SUMMARY>");
                    if (actors.Length > 1) {
                        writeFile.WriteLine("        <ACTORS>" + IxteTixService.replaceXMLSpecialChar(actors) + "</ACTORS>");
                    }
                    else {
                        writeFile.WriteLine("        <ACTORS/>");
                    }
                    if (guests.Length > 1) {
                        writeFile.WriteLine("        <GUEST_STARS>" + IxteTixService.replaceXMLSpecialChar(guests) + "</GUEST_STARS>");
                    }
                    else {
                        writeFile.WriteLine("        <GUEST_STARS/>");
                    }
                    if (producers.Length > 1) {
                        writeFile.WriteLine("        <PRODUCERS>" + IxteTixService.replaceXMLSpecialChar(producers) + "</PRODUCERS>");
                    }
                    else {
                        writeFile.WriteLine("        <PRODUCERS/>");
                    }
                    if (director.Length > 1) {
                        writeFile.WriteLine("        <DIRECTOR>" + IxteTixService.replaceXMLSpecialChar(director) + "</DIRECTOR>");
                    }
                    else {
                        writeFile.WriteLine("        <DIRECTOR/>");
                    }
                    writeFile.WriteLine("        <RECORDING_INFO RECORDED_ON=\"" + recordedOn + "\" RECORDED_AT=\"" + recordedAt +
                        "\" RECORD_QUALITY=\"" + quality +
                        "\" DURATION_IN_SECONDS=\"" + durationSeconds +
                        "\" GOP_COUNT=\"" + gopCount +
                        "\" IS_GUARANTEED=\"FALSE\" IS_MANUALLY_RECORDED=\"FALSE\" IS_PPV=\"FALSE\" IS_REPEAT=\"FALSE\" TV_CHANNEL_NUM=\"" + channelNumber +
                        "\" TV_CHANNEL_STATION_ID=\"" + callSign +
                        "\" TV_CHANNEL_STATION_NAME=\"" + stationName +
                        "\" TV_CHANNEL_STATION_TMS=\"" + tmsID + "\"/>");
                    writeFile.WriteLine("        <MULTI_PART IS_MULTI_PART=\"FALSE\"/>");
                    writeFile.WriteLine("        <TV_RATINGS TV_RATING=\"" + TVRating + "\" TV_SUB_RATING=\"\"/>");
                    writeFile.WriteLine("        <MOVIE_INFO IS_MOVIE=\"FALSE\" MPAA_RATING=\"" + MPAARating + "\" MPAA_SUB_RATING=\"\" RELEASE_YEAR=\"\" STARS_RATING=\"\"/>");
                    writeFile.WriteLine("        <LOCAL_SHOW_INFO BASE_FILENAME=\"" + IxteTixService.replaceXMLSpecialChar(replayShowPath) + "\" IS_FILENAME_CUSTOM=\"FALSE\" IS_PUBLIC=\"TRUE\" IS_READ_ONLY=\"FALSE\">");
                    writeFile.WriteLine("         <COMMENT/>");
                    writeFile.WriteLine("        </LOCAL_SHOW_INFO>");
                    writeFile.WriteLine("      </REPLAY_SHOW>");
                    writeFile.WriteLine("    </REPLAY_CHANNEL>");
                    writeFile.WriteLine("  </REPLAY_CATEGORY>");
                    writeFile.WriteLine("</DVARCHIVE_SHOW>");
                    writeFile.Flush();
                    writeFile.Close();
                    // The queue file holds one "replayIP,showID,baseName" line per show, for
                    // example "replayIP,456,News - Late_1". It is created if missing and appended
                    // to otherwise.
                    if (File.Exists(tempPath) == false) {
                        writeFile = new StreamWriter(File.Create(tempPath), Encoding.Default);
                    }
                    else {
                        writeFile = File.AppendText(tempPath);
                    }
                    writeFile.WriteLine(replayIP + "," + showID + "," + replayShowPath);
                    writeFile.Flush();
                    writeFile.Close();
                    // A new DLTimer starts only if none exists or its DLThread has finished. An
                    // active timer is left to pick up the new line.
                    if (IxteTixService.myDownloadTimer == null || IxteTixService.myDownloadTimer.DLThread.IsAlive == false) {
                        IxteTixService.myDownloadTimer = new DLTimer();
                        IxteTixService.myDownloadTimer.Start();
                    }

                    IxteTixService.deQueue();
                    // The message shows the final base name, including any _n suffix.
                    return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">" + replayShowPath + " has been added to the download queue.</FONT><BR>";
                }
                // Action -1 rewrites download.tmp without this show's line and deletes the show's
                // XML. If the queue file does not exist, nothing changes, but the same removal
                // message is still returned.
                if (action == "-1") {
                    string tempPath = IxteTixService.aPath + "\\download.tmp";
                    if (File.Exists(tempPath) == true) {
                        // File.Copy without the overwrite flag throws when the target exists, so
                        // any old backup is removed first.
                        if (File.Exists(tempPath + ".bak") == true) {
                            File.Delete(tempPath + ".bak");
                        }
                        File.Copy(tempPath, tempPath + ".bak");
                        File.Delete(tempPath);
                        string line = "";
                        // The queued name may carry the _n suffix that action 1 gave it.
                        string searchString = replayIP + "," + showID + ",";
                        // The queue file is recreated empty and refilled from the .bak copy. The
                        // .bak file is left in place afterwards.
                        StreamWriter writeFile = new StreamWriter(File.Create(tempPath), Encoding.Default);
                        StreamReader readFile = new StreamReader(tempPath + ".bak", Encoding.Default);
                        while ((line = readFile.ReadLine()) != null) {
                            if (!line.StartsWith(searchString)) {
                                writeFile.WriteLine(line);
                            }
                            else {
                                // Every matching line is dropped, and the last one supplies the
                                // base name. If nothing matches, replayShowPath keeps the name
                                // built from program and subtitle.
                                replayShowPath = line.Substring(searchString.Length);
                            }
                        }
                        writeFile.Flush();
                        writeFile.Close();
                        readFile.Close();
                        // downloadPath is reused here as the full path of the XML to delete.
                        downloadPath += replayShowPath + ".xml";
                        if (File.Exists(downloadPath) == true) {
                            File.Delete(downloadPath);
                        }
                    }
                    IxteTixService.deQueue();
                    return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">" + replayShowPath + " has been removed from the download queue.</FONT><BR>";
                }
                // Action 2 asks the device to delete the show. A reply that starts with "0000"
                // counts as success, and only then is the guide row removed.
                if (action == "2") {
                    fileStuff = new FileStuff(showID, replayIP, channelID);
                    string result1 = fileStuff.DeleteShow();
                    string atext = " has been deleted.<BR>Don't forget to rebuild ToDo/ReplayGuide.";
                    if (result1.StartsWith("0000") != true) {
                        atext = " has NOT been deleted.<BR>Check to see if the show still exists and is not in use.";
                    }
                    else {
                        SQLiteConnection cnn = IxteTixService.OpenDatabase();
                        SQLiteCommand cmd = cnn.CreateCommand();
                        try {
                            // The row is picked by showid, channelID and the serial number of the
                            // replay registered at replayIP. Any exception during the delete is
                            // swallowed, and the connection is closed on both paths.
                            cmd.CommandText = "DELETE FROM replayguide WHERE showid = '" + showID.Replace("'", "''") + "' AND channelID = '" + channelID.Replace("'", "''") + "' AND serialnumber = (SELECT serialnumber from replays WHERE ipaddress = '" + replayIP.Replace("'", "''") + "')";
                            IxteTixService.SQLLogger.Log(cmd.CommandText);
                            cmd.ExecuteNonQuery();
                            cnn.Close();
                        }
                        catch (System.Exception) {
                            cnn.Close();
                        }
                    }
                    IxteTixService.deQueue();
                    return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(program + " : " + subtitle) + atext + "</FONT><BR>";
                }
                if (action == "3") {
                    // returnResult starts as failure (1), and only SendShow can change it.
                    // lookupSkipped stays true unless the lookup page reports "Remote Replay
                    // Unreachable", which blocks the send.
                    int returnResult = 1;
                    bool lookupSuccess = false;
                    bool lookupSkipped = true;
                    string result1 = "<HTML>";
                    string atext = " successful";
                    string atext1 = "";
                    string rddnsResult = "";
                    string backcolor = "#66CC99";


                    // The first query passes an empty server argument and falls back to
                    // config.wirnsip when the result is null or contains "ISN not found".
                    // lookupSuccess becomes true only when that wirnsip retry returns non-null.
                    if(!preferIVSProvider){
                        rddnsLookupStatus = Poopli_CLI.Poopli_CLI.RDDNSLookup2(recipientISN, false, "");
                        if ((rddnsLookupStatus == null) || (rddnsLookupStatus.IndexOf("ISN not found") >= 0)) {
                            rddnsLookupStatus = Poopli_CLI.Poopli_CLI.RDDNSLookup2(recipientISN, false, IxteTixService.config.wirnsip);
                            if(rddnsLookupStatus != null){
                                lookupSuccess = true;
                            }
                        }
                        if ((rddnsLookupStatus != null) && (rddnsLookupStatus.IndexOf("ISN not found") < 0)) {
                            // This runs the plugin's own lookup page for the recipient. Its HTML
                            // is appended to the result page, and its text is checked for the
                            // unreachable marker. When it is not called, rddnsResult stays empty,
                            // so the check below finds nothing.
                            rddnsResult = this.RDDNSLookup("isn=" + recipientISN + "&Submit=Submit", localIP, false);
                        }
                        if(rddnsResult.IndexOf("Remote Replay Unreachable") >= 0){
                            lookupSkipped = false;
                            returnResult = 1;
                        }
                        // If the ISN was not found, the send fails. If the recipient was
                        // reachable, SendShow is called. If it was found but reported unreachable,
                        // the send fails without being attempted.
                        if ((rddnsLookupStatus == null) || (rddnsLookupStatus.IndexOf("ISN not found") >= 0)) {
                            atext = " failed";
                            backcolor = "#FF0000";
                        }
                        else if (lookupSkipped) {
                            returnResult = IxteTixService.SendShow(replayName, showID, recipientISN, lookupSuccess);
                        }
                        else {
                            atext = " failed";
                            backcolor = "#FF0000";
                        }
                    }
                    else {
                        // The preferred order tries config.wirnsip first, then the empty server
                        // argument. lookupSuccess starts true and is cleared only when the
                        // empty-argument fallback returns non-null. The decision that follows is
                        // the same as in the other order.
                        lookupSuccess = true;
                        rddnsLookupStatus = Poopli_CLI.Poopli_CLI.RDDNSLookup2(recipientISN, false, IxteTixService.config.wirnsip);
                        if ((rddnsLookupStatus == null) || (rddnsLookupStatus.IndexOf("ISN not found") >= 0)) {
                            rddnsLookupStatus = Poopli_CLI.Poopli_CLI.RDDNSLookup2(recipientISN, false, "");
                            if(rddnsLookupStatus != null){
                                lookupSuccess = false;
                            }
                        }
                        if ((rddnsLookupStatus != null) && (rddnsLookupStatus.IndexOf("ISN not found") < 0)) {
                            rddnsResult = this.RDDNSLookup("isn=" + recipientISN + "&Submit=Submit", localIP, false);
                        }
                        if(rddnsResult.IndexOf("Remote Replay Unreachable") >= 0){
                            lookupSkipped = false;
                            returnResult = 1;
                        }
                        if ((rddnsLookupStatus == null) || (rddnsLookupStatus.IndexOf("ISN not found") >= 0)) {
                            atext = " failed";
                            backcolor = "#FF0000";
                        }
                        else if (lookupSkipped) {
                            returnResult = IxteTixService.SendShow(replayName, showID, recipientISN, lookupSuccess);
                        }
                        else {
                            atext = " failed";
                            backcolor = "#FF0000";
                        }
                    }
                    // replayIP is reused to hold the HTML fragment with the lookup details.
                    // Callers who are not local see only "ISN: " plus the recipient, along with a
                    // notice that the IP and port are hidden.
                    if (rddnsLookupStatus != null) {
                        if(localIP != true){
                            rddnsLookupStatus = "ISN: "+recipientISN;
                        }
                        replayIP = "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Remote Replay info: <BR>" + HttpUtility.HtmlEncode(rddnsLookupStatus) + "</FONT><BR>" + rddnsResult;
                        if (localIP != true) {
                            replayIP += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">** Not revealing IP and Port.  Lookup not performed locally on IxteTix server.</FONT><BR>";
                        }
                    }
                    else {
                        replayIP = "";
                    }

                    // When the send failed, advice and the last status image are added. The image
                    // is empty unless PoopliSender was on and a guide row was read.
                    if (returnResult == 1) {
                        atext = " failed";
                        backcolor = "#FF0000";
                        atext1 = "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">If IVS/RDDNS is up, try sending from your ReplayTV.</P>" +
                        "If IVS/RDDNS is down, try again later.</FONT></p>Current RDDNS Status: "+rddnsResponse+"<BR>";
                    }
                    // The sender's ivsNickname comes from the entry in IxteTixService.replays
                    // keyed by replayName, cast to ReplayType.
                    result1 += "<body bgcolor=\"" + backcolor + "\">" +
                                "<FONT FACE=\"Verdana\" SIZE=\"2\">Show: " + HttpUtility.HtmlEncode(program + " - " + subtitle + " (" + showID) +
                                ") sent from " + ((IxteTix.Replay.ReplayType)IxteTixService.replays[replayName]).ivsNickname + " to " + HttpUtility.HtmlEncode(recipientISN) + atext + ".</FONT>" +
                    replayIP + atext1;
                    result1 += "<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Remote show sending via IxteTix " +
                        IxteTixService.ixtetixVersion + ",<BR>using Poopli Updater DLL " +
                        IxteTixService.poopliVersion + ".</FONT>";

                    IxteTixService.deQueue();
                    return result1;
                }
                else {
                    IxteTixService.deQueue();
                    return "<HTML><FONT FACE=\"Verdana\" SIZE=\"2\">Done...</FONT><BR>";
                }
            }
            else {
                // The form's background changes when PoopliSender is on, which is also when the
                // send option and the status lines are added.
                string backcolor = "#e0e0e0";
                if (IxteTixService.PoopliSender) {
                    backcolor = "#66CC99";
                }
                result.Append("<html>\n");
                result.Append("<head>\n");
                result.Append("<title>" + HttpUtility.HtmlEncode(program + " - " + subtitle) + "</title>\n");
                result.Append("</head>\n");
                result.Append("<body bgcolor=" + backcolor + ">\n");
                result.Append("\t<FORM>\n");
                result.Append("\t<FONT FACE=\"Verdana\" SIZE=\"4\"><B>Show:        </B>" + HttpUtility.HtmlEncode(program) + "</FONT><BR>\n");
                result.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Episode:     </B>" + HttpUtility.HtmlEncode(subtitle) + "</FONT><BR>\n");
                result.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Description: </B>" + HttpUtility.HtmlEncode(description) + "</FONT><BR>\n");
                result.Append(actorsHtml);
                result.Append(guestsHtml);
                result.Append(producersHtml);
                result.Append(directorHtml);
                result.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Duration:    </B>" + duration + "</FONT><BR>\n");
                result.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\"><B>Quality:     </B>" + quality.ToLower() + "</FONT><BR>\n");
                // Sizes use integer division, so they are truncated. For example, 1,572,864,000
                // bytes shows as 1500MB, and a 2047-byte ndx shows as 1KB.
                result.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\">" + HttpUtility.HtmlEncode(showID) + ".mpg:   " + mpgSize / 1024 / 1024 + "MB</FONT><BR>\n");
                result.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\">" + HttpUtility.HtmlEncode(showID) + ".ndx:   " + ndxSize / 1024 + "KB</FONT><BR>\n");
                result.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\">" + HttpUtility.HtmlEncode(showID) + ".evt:   " + evtSize / 1024 + "KB</FONT><BR>\n");
                // The form sends back only program, showID, replayIP, channelID, replay and
                // action. On submit, every other field is read again from the database, which is
                // why the lookup runs before the action branches.
                result.Append("\t<FORM METHOD=\"GET\">\n");
                // Titles longer than 127 characters are cut to 124 plus "...", so a 200-character
                // title becomes 127 characters. The result is then hex-encoded to match the
                // DecodeHex used on the way back.
                result.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"program\" VALUE=\"" + EncodeHex(program.Length > 127 ? program.Substring(0,124)+"...":program) + "\">\n");
                result.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"showID\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(showID) + "\">\n");
                result.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"replayIP\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(replayIP) + "\">\n");
                result.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"channelID\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(channelID) + "\"><BR>\n");
                result.Append("\t\t<INPUT TYPE=\"HIDDEN\" NAME=\"replay\" VALUE=\"" + HttpUtility.HtmlAttributeEncode(replayName) + "\"><BR>\n");
                result.Append("\t\t<FONT FACE=\"Verdana\" SIZE=\"1\"></FONT><SELECT NAME=\"action\">\n");
                // While a download is running, immediate Download is not offered, so only queuing,
                // deleting and sending remain.
                if (!IxteTixService.isDownloading) {
                    result.Append("\t\t\t<OPTION VALUE=\"0\">Download");
                }
                result.Append("\t\t\t<OPTION VALUE=\"1\">Download Later");
                result.Append("\t\t\t<OPTION VALUE=\"2\">Delete");
                if (IxteTixService.PoopliSender) {
                    result.Append("\t\t\t<OPTION VALUE=\"3\" selected>Send Show");
                }
                result.Append("\t\t</SELECT>");
                if (IxteTixService.PoopliSender) {
                    // The recipient box starts with a placeholder pattern. The status time comes
                    // from the shared lastRDDNSstatus field through MakeTime.
                    result.Append("\t\t<FONT FACE=\"Verdana\" SIZE=\"1\"></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"recipientISN\" VALUE=\"xxxxx-xxxxx-xxxxx\"> Recipient ISN<BR><BR>RDDNS Status: " + rddnsResponse +
                    " (" + IxteTixService.MakeTime(IxteTixService.lastRDDNSstatus) + ")"+
                    "</FONT></P>");
                    // This shows the lookup text gathered for the sending unit's own ISN, or the
                    // "Please check" message when that lookup returned null.
                    result.Append("\t\t<FONT FACE=\"Verdana\" SIZE=\"1\"></TD><TD>RDDNS returned the following for: <B>" + HttpUtility.HtmlEncode(replayName) + "</B><BR>" + rddnsLookupStatus + "</FONT></P>");
                }
                result.Append("\t<FONT FACE=\"Verdana\" SIZE=\"1\">Press Submit only ONCE.</FONT></P>\n");
                result.Append("\t\t<INPUT TYPE=\"submit\" NAME=\"submit\" VALUE=\"Submit\">\n");
                result.Append("\t</FORM>\n");
                result.Append("</body>\n");
                result.Append("</HTML>\n");
            }
            return result.ToString();
        }

        /// <summary>
        /// Both sides are resolved with GetFullPath and compared by their directory, ignoring case.
        /// Adding "_" to the folder makes the folder itself the expected directory when it ends
        /// with a separator. For example, with folder "C:\Shows\", "a.xml" passes, while "..\a.xml"
        /// and "x\a.xml" fail. Any exception from path resolution counts as failure, which makes
        /// the caller sanitize the name.
        /// </summary>
        private static bool StaysInFolder(string folder, string name) {
            try {
                string expected = Path.GetDirectoryName(Path.GetFullPath(folder + "_"));
                string actual = Path.GetDirectoryName(Path.GetFullPath(folder + name));
                return String.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) {
                return false;
            }
        }
	}
}
