/*
 * Builds the HTML page for a program search. It reads a registry flag and parses the URL-encoded
 * request into a search string, a field and a match option, then appends a matching WHERE
 * condition to one of two SELECT statements. The query runs against the SQLite guide database, and
 * each airing that has not yet ended becomes one table row, grouped under a header for each day.
 * For each row, every replay entry whose rtvtype is not 4998 or 4999 is asked through
 * getRecordImageFor for a record marker. The connection is opened, read inside a transaction,
 * committed and closed within the one call.
 */
using System;
using System.Xml.Serialization;
using System.Data;
using System.Text;
using System.Net.Sockets;
using System.ComponentModel.Design;
using System.Web;
using Finisar.SQLite;
using Microsoft.Win32;

namespace IxteTix {
	public partial class GuideServerPlugin{
		/// <summary>
		/// requestValues is a query string such as
		/// "showtitle=news&amp;field=title&amp;option=contains". When it is null nothing is parsed,
		/// the option stays empty, no condition is added and the query matches no rows. The result
		/// is a whole HTML document as one string.
		/// </summary>
		private string DoShowSearch(string requestValues)
		{
			// The key is closed right after the read. A missing SuppressTimes value counts as
			// "true", so repeated start times lose their time cell unless the value is set
			// otherwise.
			RegistryKey LMkey = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", true);
			bool blSuppressTimes = Convert.ToBoolean(LMkey.GetValue("SuppressTimes", "true"));
			LMkey.Close();

			string strQuery = "";
			string strValue = "";
			string strSearchFieldValue = "", strTitleValue = "", strFirstName = "", strLastName = "";
			string strOptionFieldValue = "";
			string strOptionValue = "";

			StringBuilder strClient = new StringBuilder();
			strClient.Append("<HTML>");
			strClient.Append("<title>IxteTix - Show Search Results</title>");
			strClient.Append("<SCRIPT LANGUAGE=\"JavaScript\">");
			strClient.Append("function popUp(URL) {\n");
			strClient.Append("day = new Date();\n");
			strClient.Append("id = day.getTime();\n");
			strClient.Append("eval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=390,left = 262,top = 134');\");}\n");
			strClient.Append("</script>");
			strClient.Append("<BODY>\n");

			strClient.Append(pupWindow);

			strClient.Append("<TABLE CELLPADDING=0 CELLSPACING=0 BORDER=1><TR VALIGN=\"TOP\">");

			// Ends in "AND " so that exactly one condition can be appended. The readers below
			// depend on this column order: 0 title, 1 duration in seconds, 2 start time, 3 channel
			// number, 4 name, 5 station, 6 subtitle, 7 description, 8 callSign, 9 program id.
			strQuery = "SELECT DISTINCT a.title,b.unixduration, b.unixtime,c.channel,c.name,c.station,a.subtitle,a.description,e.callSign,a.id from programs as a, schedules as b, lineupmaps as c, stations as e where c.station=b.station AND a.id=b.program AND e.id=c.station AND ";
			// Same columns plus productionCrew joined on d.id=a.id. Cast searches replace strQuery
			// with this text instead of extending it.
			strValue = "SELECT DISTINCT a.title,b.unixduration, b.unixtime,c.channel,c.name,c.station,a.subtitle,a.description,e.callSign,a.id from programs as a, schedules as b, lineupmaps as c, productionCrew as d, stations as e where c.station=b.station AND a.id=b.program AND e.id=c.station AND d.id=a.id AND ";

			if (requestValues != null){
				foreach(string s in requestValues.Split('&'))
				{
					string[] ary;
					
					// Each pair is split on '=' and the value is URL-decoded for the three keys
					// used; other keys are ignored.
					ary = s.Split('=');

					switch (ary[0]) {
					case "showtitle":
						// store the first and last names
						strSearchFieldValue = HttpUtility.UrlDecode(ary[1]);
						strTitleValue = HttpUtility.UrlDecode(ary[1]);

						// Name split for cast searches. "Mary Ann Smith" gives first "Mary" and
						// last "Ann Smith" (words 1..n joined, then the trailing space trimmed).
						// "John Smith" gives John and Smith. "Smith" alone puts "Smith" in both.
						string[] split = strTitleValue.Split(' ');
	
						strFirstName = split[0];
												
						if(split.Length > 2) { 
							for(int loop=1;loop < split.Length;loop++) {
								strLastName = strLastName + split[loop] + " ";
							}
							
							strLastName = strLastName.TrimEnd(' ');
						}
						else if(split.Length == 2) {
							strLastName = split[1];
						}
						else if(split.Length < 2)
						{
							strLastName = split[0];
						}

						break;	
					case "field":
						strOptionFieldValue = HttpUtility.UrlDecode(ary[1]);
						break;

					case "option":
						strOptionValue = HttpUtility.UrlDecode(ary[1]);
						break;
					}
				}        // foreach(string s in requestValues.Split('&'))
			}
			{
				// The option picks the match form and the field picks the column. With "news",
				// contains/title adds title LIKE '%news%', startswith adds 'news%', endswith adds
				// '%news', and "is" adds no wildcards. An unknown option or field adds nothing and
				// leaves the trailing "AND ".
				switch (strOptionValue)     // which option is selected
				{
				case "contains":
					switch (strOptionFieldValue)        // which type is selected
					{
					case "title":
						strQuery = strQuery + "title LIKE '%" + sqlEscape(strSearchFieldValue) + "%'";
						break;

					case "description":
						strQuery = strQuery + "description LIKE '%" + sqlEscape(strSearchFieldValue) + "%'";
						break;

					case "both":
						strQuery = strQuery + "(title LIKE '%" + sqlEscape(strSearchFieldValue) + "%' OR description LIKE '%" + sqlEscape(strSearchFieldValue) + "%')";
						break;

					case "cast":
						// Tries both name orders, so "Smith John" also finds given name John with
						// surname Smith.
						strQuery = strValue + "((d.givenname LIKE '%" + sqlEscape(strFirstName) + "%' AND d.surname LIKE '%" + sqlEscape(strLastName) + "%') OR (d.givenname LIKE '%" + sqlEscape(strLastName) + "%' AND d.surname LIKE '%" + sqlEscape(strFirstName) + "%'))";
						break;

					case "channel":
						strQuery = strQuery + "c.channel LIKE '%" + sqlEscape(strSearchFieldValue) + "%'";
						break;
					}
					break;

				case "startswith":
					switch (strOptionFieldValue)        // which type is selected
					{
					case "title":
						strQuery = strQuery + "title LIKE '" + sqlEscape(strSearchFieldValue) + "%'";
						break;

					case "description":
						strQuery = strQuery + "description LIKE '" + sqlEscape(strSearchFieldValue) + "%'";
						break;

					case "both":
						strQuery = strQuery + "(title LIKE '" + sqlEscape(strSearchFieldValue) + "%' OR description LIKE '" + sqlEscape(strSearchFieldValue) + "%')";
						break;

					case "cast":
						// Cast uses the same two-sided wildcards here as under contains.
						strQuery = strValue + "((d.givenname LIKE '%" + sqlEscape(strFirstName) + "%' AND d.surname LIKE '%" + sqlEscape(strLastName) + "%') OR (d.givenname LIKE '%" + sqlEscape(strLastName) + "%' AND d.surname LIKE '%" + sqlEscape(strFirstName) + "%'))";
						break;

					case "channel":
						strQuery = strQuery + "c.channel LIKE '" + sqlEscape(strSearchFieldValue) + "%'";
						break;
					}
					break;

				case "endswith":
					switch (strOptionFieldValue)        // which type is selected
					{
					case "title":
						strQuery = strQuery + "title LIKE '%" + sqlEscape(strSearchFieldValue) + "'";
						break;

					case "description":
						strQuery = strQuery + "description LIKE '%" + sqlEscape(strSearchFieldValue) + "'";
						break;

					case "both":
						strQuery = strQuery + "(title LIKE '%" + sqlEscape(strSearchFieldValue) + "' OR description LIKE '%" + sqlEscape(strSearchFieldValue) + "')";
						break;

					case "cast":
						// The cast condition is again the same as under contains.
						strQuery = strValue + "((d.givenname LIKE '%" + sqlEscape(strFirstName) + "%' AND d.surname LIKE '%" + sqlEscape(strLastName) + "%') OR (d.givenname LIKE '%" + sqlEscape(strLastName) + "%' AND d.surname LIKE '%" + sqlEscape(strFirstName) + "%'))";
						break;

					case "channel":
						strQuery = strQuery + "c.channel LIKE '%" + sqlEscape(strSearchFieldValue) + "'";
						break;
					}
					break;

				case "is":
					switch (strOptionFieldValue)        // which type is selected
					{
					case "title":
						strQuery = strQuery + "a.title LIKE '" + sqlEscape(strSearchFieldValue) + "'";
						break;

					case "description":
						strQuery = strQuery + "description LIKE '" + sqlEscape(strSearchFieldValue) + "'";
						break;

					case "both":
						strQuery = strQuery + "(title LIKE '" + sqlEscape(strSearchFieldValue) + "' OR description LIKE '" + sqlEscape(strSearchFieldValue) + "')";
						break;

					case "cast":
						// The exact cast match checks only the order typed: first word against
						// givenname, the rest against surname.
						strQuery = strValue + "d.givenname LIKE '" + sqlEscape(strFirstName) + "' AND d.surname LIKE '" + sqlEscape(strLastName) + "'";
						break;

					case "channel":
						strQuery = strQuery + "c.channel LIKE '" + sqlEscape(strSearchFieldValue) + "'";
						break;
					}
					break;

				// Compares soundex codes instead of text. There is no channel case, so soundex
				// with channel adds no condition.
				case "soundex":
					switch (strOptionFieldValue)        // which type is selected
					{
					case "title":
						strQuery = strQuery + "soundex(title)=soundex('" + sqlEscape(strSearchFieldValue) + "')";
						break;

					case "description":
						strQuery = strQuery + "soundex(description)=soundex('" + sqlEscape(strSearchFieldValue) + "')";
						break;

					case "both":
						strQuery = strQuery + "(soundex(title)=soundex('" + sqlEscape(strSearchFieldValue) + "') OR soundex(description)=soundex('" + sqlEscape(strSearchFieldValue) + "'))";
						break;

					case "cast":
						strQuery = strValue + "(soundex(d.givenname)=soundex('" + sqlEscape(strFirstName) + "') OR soundex(d.givenname)=soundex('" + sqlEscape(strLastName) + "') OR soundex(d.surname)=soundex('" + sqlEscape(strLastName) + "') OR soundex(d.surname)=soundex('" + sqlEscape(strFirstName) + "'))";
						break;
					}
					break;
				}
			}


			// No condition for the option and field given (or none given): the search finds nothing.
			if (strQuery.EndsWith("AND ")) strQuery += "0";
			// Rows are ordered by start time, then channel name and number. The cap of 5000
			// matches the "5000 Results Max" text in the header.
			strQuery += " ORDER BY b.unixtime,c.name,c.channel LIMIT 5000";

			// The search text is shown HTML-encoded, both here and in the line below.
			strClient.Append("<TABLE BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD BGCOLOR=\"#29414A\"><TD BGCOLOR=\"#29414A\"><IMG SRC=\"/img/guideimage/?color=banner1&type=IxteTix\"><FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"3\" WIDTH=\"99%\">Program Search</FONT></TD><TD BGCOLOR=\"#29414A\" align=\"right\"><FONT COLOR=\"white\" FACE=\"Verdana\" SIZE=\"2\">Search String: " + HttpUtility.HtmlEncode(sqlUnEscape(strSearchFieldValue)) + "</FONT></TD></TR></TABLE>");
			strClient.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">Search results for: <b>" + HttpUtility.HtmlEncode(strSearchFieldValue) + "</b> (5000 Results Max)</FONT><BR>");
			strClient.Append("<A HREF=\"javascript:self.close();\"><FONT FACE=\"Verdana\" SIZE=\"2\">Close this window.</FONT></A><FONT FACE=\"Verdana\" SIZE=\"1\"></FONT><BR>\n");
			strClient.Append("<TD width=\"35%\" rowspan=\"2\"><TABLE BORDER=0 CELLSPACING=0 CELLPADDING=0 WIDTH=\"100%\"><TR VALIGN=\"MIDDLE\"><TD ALIGN=\"LEFT\"><FONT FACE=\"Verdana\" SIZE=\"1\"><b>Legend</b></TD></TR><TR>");

			// Legend lists each replay entry in index order, using the same rtvtype filter as the
			// per-row loop further down.
			for (int i=0; i<IxteTixService.replays.Count; i++) {
				Replay.ReplayType tmp;

				tmp = (Replay.ReplayType)IxteTixService.replays.GetByIndex(i);

				if (tmp.rtvtype != 4998 && tmp.rtvtype != 4999) {
					strClient.Append("<TD ALIGN=\"LEFT\"><FONT FACE=\"Verdana\" SIZE=\"1\"><IMG SRC=\"/img/guideimage/?color=" + tmp.color + "\">" + tmp.name + "</TD></TR><TR>");
				}
			}

			strClient.Append("</TR></TABLE></TD><TD>");
		
			strClient.Append("<BR><TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2 WIDTH=\"AUTO\">");
			int inCounter = 0;
			string strColor = "#9999FF";

			SQLiteConnection conn;
			SQLiteCommand cmd;
			IDbTransaction dbTrans;
			IDataReader rst;

			int rowCounter = 0;
			// The flag forces a date header on the first row. lastShowDate holds the previous
			// row's start time for the equality check that suppresses repeated times.
			bool blFirstRecordProcessed = true;
			DateTime lastDate = DateTime.Now;
 			DateTime lastShowTime = DateTime.Now;
			DateTime lastShowDate = lastShowTime.AddDays(-1);

			conn = IxteTixService.OpenDatabase();

			cmd = conn.CreateCommand();

			// The read runs inside a transaction that is committed only after the reader is
			// closed.
			dbTrans = conn.BeginTransaction();
			cmd.CommandText = strQuery;
			rst = cmd.ExecuteReader();
			while (rst.Read()) {
				string strFGColor;
				string popupText = "";
				string episodeTitle = "";
				string episodeDescription = "";

				strFGColor = "black";
 
				// look through configured replay devices
				int tuning = 0;
				int lngStartTime = 0;
				int intDuration = 0;

				string tmpTitle = sqlUnEscape(rst.GetString(0));
				// showLocalTime drives display and day grouping. showTime, with no ToLocalTime,
				// supplies the year, month, day, hour and minute sent in the SlotRequest link.
				DateTime showLocalTime = IxteTixService.MakeTime(rst.GetInt32(2)).ToLocalTime();
				DateTime showTime = IxteTixService.MakeTime(rst.GetInt32(2));
				int lngDuration = rst.GetInt32(1);
				// Seconds become whole minutes with truncation: 1800 gives 30 and 1799 gives 29.
				int intShowDur = lngDuration / 60;
				// Only airings whose end is still ahead get a row. A show starting at 20:00 with
				// 3600 seconds is listed at 20:30 but skipped at 21:00:01, so fewer rows than the
				// query returned may appear.
				if(showLocalTime.AddSeconds(lngDuration) > DateTime.Now) { 
					int tmsid = rst.GetInt32(5);
					int inputOffset = 0;
					string strChannel = rst.GetString(4);
					int channumber = rst.GetInt32(3);

					// This overwrites the search text with this row's title, so the title cell and
					// the title parameter carry the show's title from here on.
					strSearchFieldValue = sqlUnEscape(rst.GetString(0));

					// A subtitle longer than two characters adds an Episode line and replaces the
					// link text with the subtitle.
					if(rst.GetString(6).Length > 2) { 
						episodeTitle = "<B>Episode: </B>" + sqlUnEscape(rst.GetString(6)) + "<BR>\n";
						tmpTitle = sqlUnEscape(rst.GetString(6));
					}
					// In away mode the description is left out of the SlotRequest parameters, but
					// it still goes into popupText below.
					if(!IxteTixService.config.awayMode && (rst.GetString(7).Length > 2)) {
						episodeDescription = "<B>Description: </B>" + sqlUnEscape(rst.GetString(7)) + "<BR>\n";
					}

					// Quotes are stripped where popupText is passed as {7}, because it sits inside
					// a single-quoted JavaScript argument within a double-quoted attribute.
					popupText = popupText + " " + sqlUnEscape(rst.GetString(6)) + " <i>" + sqlUnEscape(rst.GetString(7)) + "</i>";

					string thisimage = "";

					for (int i=0; i<IxteTixService.replays.Count; i++) {
						Replay.ReplayType tmpRT;

						tmpRT = (Replay.ReplayType)IxteTixService.replays.GetByIndex(i);

						if (tmpRT.rtvtype != 4998 && tmpRT.rtvtype != 4999) {
							// The offset depends on which input name equals the channel name:
							// input1 adds 0, input2 1000 and input3 2000, so channel 7 on input2
							// tunes 1007. If nothing matches, the offset left by the previous
							// device in this row is kept.
							if ((tmpRT.input1 == strChannel)) {
								inputOffset = 0;
							} else if ((tmpRT.input2 == strChannel)) {
								inputOffset = 1000;
							} else if ((tmpRT.input3 == strChannel)) {
								inputOffset = 2000;
							}

							tuning = channumber + inputOffset;
							string tmpstr = getRecordImageFor(tmpRT, rst, tmsid, tuning);

							// Element 0 is the background image query, or "none" when there is no
							// marker; element 1 is the record color.
							string[] imagarry = tmpstr.Split('|');

							if (imagarry[0] != "none") 
							{
								// Both values are declared per row and set only once, so every
								// device's tooltip in a row shows the same start time and length.
								if (lngStartTime == 0) 
								{
									lngStartTime = rst.GetInt32(2);
								}

								if (intDuration == 0) 
								{
									intDuration = intShowDur;
								}

								DateTime localShowTime = IxteTixService.MakeTime(lngStartTime);
								localShowTime = localShowTime.ToLocalTime();
				
								string tmpAlt;
								// For example "8:00 PM, 30m", followed by " on 1007" in the TITLE
								// attribute.
								tmpAlt = string.Format("{0}, {1}m", localShowTime.ToString("h:mm tt"), intDuration);
								
								string image2 = imagarry[0];
								string image1 = imagarry[1];
			
								thisimage = thisimage + "<IMG SRC=\"/img/guideimage/?color=" + image1 + "&type=record\" style=\"background-image: url(/img/guideimage/?" + image2 + "); background-repeat: no-repeat; background-position:center center\" TITLE=\"" + tmpAlt + " on " + tuning + "\">";
							}
						}
					}

					// A header is written when the day of the month changes or on the first row.
					// inCounter restarts at 0 under each header and goes into the DIV id with
					// rowCounter.
					if(showLocalTime.Day != lastDate.Day || blFirstRecordProcessed)
					{
						strClient.AppendFormat("<TR><TD COLSPAN=\"7\" BGCOLOR=\"#214563\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"3\" COLOR=\"WHITE\"><b>{0:dddd, MMM d, yyyy}</b></FONT></TD></TR>",  showLocalTime);
						lastDate = showLocalTime;
						blFirstRecordProcessed = false;
						inCounter = 0;
					}

					// Both branches build the same row. This one leaves the last cell empty when
					// the start time equals the previous row's; the other formats {3} as h:mm tt.
					if(showLocalTime == lastShowDate && blSuppressTimes)
					{
						// Format arguments: {1} title, {2} link text, {4} record images, {5}
						// channel name, {6} callSign, {7} popup text. {0} and {3} are not used in
						// this variant.
						strClient.AppendFormat("<TR><TD BGCOLOR=\"" + strColor + "\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">{5}</FONT></TD><TD BGCOLOR=\"" + strColor + "\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">{6}</TD><TD BGCOLOR=\"" + strColor + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">" + channumber + "</FONT></TD><TD BGCOLOR=\"" + strColor + "\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">{1}</FONT></TD><TD BGCOLOR=\"" + strColor + "\"><DIV ID=\"D" + rowCounter + "" + inCounter + "\"><A onmouseover=\"popup('{7}','lavender')\" onmouseout=\"kill()\" HREF=\"javascript:popUp('/manage/SlotRequest?ShowTime=" + IxteTixService.UnixTime(showLocalTime.ToUniversalTime()) + "&tmsid=" + tmsid + "&year=" + showTime.Year + "&month=" + showTime.Month + "&day=" + showTime.Day + "&hour=" + showTime.Hour + "&minute=" + showTime.Minute + "&duration=" + intShowDur + "&tuning=" + channumber + "&title=" + HttpUtility.UrlEncode(EncodeHex(sqlUnEscape(strSearchFieldValue))) + "&subtitle=" + HttpUtility.UrlEncode(EncodeHex(episodeTitle)) + "&description=" + HttpUtility.UrlEncode(EncodeHex(episodeDescription)) + "')\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">{2}</FONT></A></DIV></TD><TD BGCOLOR=\"" + strColor + "\" ALIGN=\"RIGHT\">{4}</TD><TD BGCOLOR=\"" + strColor + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\"></FONT></TD></TR>", sqlUnEscape(rst.GetString(0)), strSearchFieldValue, tmpTitle, "", thisimage, rst.GetString(4), rst.GetString(8), popupText.Replace("'","").Replace("\"",""));
					} else {
						strClient.AppendFormat("<TR><TD BGCOLOR=\"" + strColor + "\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">{5}</FONT></TD><TD BGCOLOR=\"" + strColor + "\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">{6}</TD><TD BGCOLOR=\"" + strColor + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">" + channumber + "</FONT></TD><TD BGCOLOR=\"" + strColor + "\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">{1}</FONT></TD><TD BGCOLOR=\"" + strColor + "\"><DIV ID=\"D" + rowCounter + "" + inCounter + "\"><A onmouseover=\"popup('{7}','lavender')\" onmouseout=\"kill()\" HREF=\"javascript:popUp('/manage/SlotRequest?ShowTime=" + IxteTixService.UnixTime(showLocalTime.ToUniversalTime()) + "&tmsid=" + tmsid + "&year=" + showTime.Year + "&month=" + showTime.Month + "&day=" + showTime.Day + "&hour=" + showTime.Hour + "&minute=" + showTime.Minute + "&duration=" + intShowDur + "&tuning=" + channumber + "&title=" + HttpUtility.UrlEncode(EncodeHex(sqlUnEscape(strSearchFieldValue))) + "&subtitle=" + HttpUtility.UrlEncode(EncodeHex(episodeTitle)) + "&description=" + HttpUtility.UrlEncode(EncodeHex(episodeDescription)) + "')\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">{2}</FONT></A></DIV></TD><TD BGCOLOR=\"" + strColor + "\" ALIGN=\"RIGHT\">{4}</TD><TD BGCOLOR=\"" + strColor + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + strFGColor + "\">{3:h:mm tt}</FONT></TD></TR>", sqlUnEscape(rst.GetString(0)), strSearchFieldValue, tmpTitle, showLocalTime, thisimage, rst.GetString(4), rst.GetString(8), popupText.Replace("'","").Replace("\"",""));
					}
					// Row background alternates between the two shades.
					if (strColor.Equals("#9999FF")) {
						strColor = "#CCCCFF";
					} else {
						strColor = "#9999FF";
					}
					rowCounter++;
					inCounter++;

					// Remembered so that the next row can tell whether it shares this start time.
					lastShowDate = showLocalTime;
				}
			}

			// The reader is closed before the commit and before the connection is closed.
			rst.Close();
			strClient.Append("</TABLE></TD>");
			dbTrans.Commit();

			conn.Close();
			conn = null;

			strClient.Append("</TR></TABLE></HTML>");
			return strClient.ToString();
		}

		private string getRecordImageFor(Replay.ReplayType replayType, IDataReader rst, int tmsid, int tuning)
		{
			// Reads the program id (column 9), start time (column 2) and duration (column 1) from
			// the row rst is on, so it must be called while the reader is positioned on a row. It
			// returns GetRecordImage's "image|color" string unchanged.
			return GetRecordImage(replayType.name, rst.GetString(9), tmsid, tuning, rst.GetInt32(2), rst.GetInt32(1));
		}
	}
}
