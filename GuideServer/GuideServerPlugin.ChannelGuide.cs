/*
 * Builds the channel-guide web page as one HTML string from a query string of options.
 * DoServeGuide reads the date, hour, channel and replay choices and writes the header, legend,
 * replay and search forms. It then calls LoadGuideData and walks guideData to lay out one row per
 * channel across twelve half-hour columns. While writing each program cell it asks GetRecordImage
 * about every replay and notes which columns hold recordings. The time header row is built last
 * from those notes and swapped in for placeholders left in the table. NullGuideData runs after
 * both the success and the failure path.
 */
using System;
using System.Web;
using System.Text;
using System.Collections;
using IxteTix;
using IxteTix.Replay;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.Web.UI;
namespace IxteTix
{
	public partial class GuideServerPlugin
	{

        // Writes a value as the contents of a JavaScript string literal
        private static string EscapeJsString(string value)
        {
            StringBuilder escaped = new StringBuilder();
            // Chars are handled one UTF-16 unit at a time, so each half of a surrogate pair is
            // escaped on its own. JavaScript reassembles the pair from the two escapes.
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.' || c == '_')
                    escaped.Append(c);
                else
                    escaped.AppendFormat("\\u{0:x4}", (int)c);
            }
            return escaped.ToString();
        }

        // Handle a request for TV guide data and return a string
        private string DoServeGuide(string requestValues)
        {

            // Every piece of the page is appended here in document order. The only later change is
            // the Replace of the time-header placeholders near the end.
            StringBuilder sb = new StringBuilder();

            // Any exception inside, such as a failed int.Parse, an invalid date or an empty replay
            // list, discards the partial page. The catch block returns a short message instead.
            try
            {
                int year, month, day, hour;
                string channel;

                // With no matching request values, the guide starts at the current local date and
                // hour. Minutes are dropped, so the first column begins on the hour.
                year = DateTime.Now.Year;
                month = DateTime.Now.Month;
                day = DateTime.Now.Day;
                hour = DateTime.Now.Hour;
                channel = "0";

                //choose (poorly) the default replay
                string replay;
                // The default replay is the key at index 0. If the replays collection is empty
                // this throws, and the catch block handles it.
                replay = (string)IxteTixService.replays.GetKey(0);

                //Arrays we'll use to store some values
                ArrayList recordedSlots = new ArrayList();
                SortedList channelTV = new SortedList();
                // There are twelve entries, one per half-hour column. Each one collects a
                // "channel, " list of channels recording in that column, and the header row reads
                // them later.
                string[] recordingChannels = new string[] { "", "", "", "", "", "", "", "", "", "", "", "" };

                // The request is split on '&' into key=value pairs and applied in order, so a
                // later key overrides an earlier one. For example, "date=…&day=3" ends with day 3.
                // Unknown keys are ignored. A pair with no '=' makes tmp[1] throw, and the catch
                // block takes over.
                if (requestValues != null)
                {
                    foreach (string inputValue in requestValues.Split('&'))
                    {
                        string[] tmp = (inputValue.Split('='));


                        switch (tmp[0])
                        {
                            case "date":
                                string[] dateParts;
                                // The date value is expected as year-month-day separated by '-'.
                                // Each part must parse as an int, or the catch block takes over.
                                dateParts = tmp[1].Split('-');
                                year = int.Parse(dateParts[0]);
                                month = int.Parse(dateParts[1]);
                                day = int.Parse(dateParts[2]);
                                break;

                            case "year":
                                year = int.Parse(tmp[1]);
                                break;

                            case "month":
                                month = int.Parse(tmp[1]);
                                break;

                            case "day":
                                day = int.Parse(tmp[1]);
                                break;

                            case "hour":
                                hour = int.Parse(tmp[1]);
                                break;

                            case "channel":
                                channel = tmp[1];
                                // An empty channel value falls back to "0". This keeps the
                                // mozScroll argument written near the end from being empty.
                                if (channel.Length < 1)
                                {
                                    channel = "0";
                                }
                                break;

                            case "replay":
                                // Only the replay value is URL-decoded, because replay names are
                                // written into links with HttpUtility.UrlEncode. The other values
                                // are used exactly as received.
                                replay =
HttpUtility.UrlDecode(tmp[1]);
                                break;

                            default:
                                break;
                        }
                    }

                }


                {
                    // startTime is the left edge of the twelve half-hour columns. An impossible
                    // combination such as month 13 or hour 24 throws here and lands in the catch
                    // block.
                    DateTime startTime = new DateTime(year, month, day, hour, 0, 0, 0);
                    sb.Append("<title>IxteTix - Channel Guide - " + String.Format("{0:yyyy-MM-dd HH:mm}", new DateTime(year, month, day, hour, 0, 0, 0)) + "</title>");

                    sb.Append("<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {\n" +
                        "day = new Date();\n" +
                        "id = day.getTime();\n" +
                        "eval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=390,left = 262,top = 134');\");}\n" +
                        "</script>");
                    sb.Append("<BODY>\n");

                    sb.Append("<TABLE CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR>");
                    sb.Append("<TD BGCOLOR=\"#29414A\"><IMG SRC=\"/img/guideimage/?color=banner1&type=IxteTix\"><FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"3\" WIDTH=\"40%\">Channel Guide</FONT></TD>");

                    // OpenSubKey returns null when the key is missing. In that case GetValue
                    // throws and the page falls back to the error message. A missing value only
                    // yields an empty update time.
                    RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", true);

                    string cgUpdateTime = (string)reg.GetValue("cgUpdateTime", "");
                    reg.Close();
                    sb.Append("<TD BGCOLOR=\"#29414A\" align=\"right\"><FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"2\" WIDTH=\"30%\">Last Guide Update: " + cgUpdateTime + "</FONT></TD></TR></TABLE>");

                    sb.Append("<TABLE BORDER=1 WIDTH=\"100%\"><TR VALIGN=\"MIDDLE\">");


              //Legend
                    sb.Append("<TD width=\"35%\" rowspan=\"2\"><TABLE BORDER=0 CELLSPACING=0 CELLPADDING=0 WIDTH=\"100%\"><TR VALIGN=\"MIDDLE\"><TD ALIGN=\"LEFT\"><FONT FACE=\"Verdana\" SIZE=\"1\" COLOR=\"white\"><b>Legend</b></TD></TR><TR>");

                    // The legend lists every replay except those with rtvtype 4998 or 4999. Each
                    // entry shows the replay's color swatch followed by its key.
                    for (int j = 0; j < IxteTixService.replays.Count; j++)
                    {
                        Replay.ReplayType oneReplay = (Replay.ReplayType)IxteTixService.replays.GetByIndex(j);

                        if (oneReplay.rtvtype == 4998 || oneReplay.rtvtype == 4999)
                        {
                        }
                        else
                        {

                            sb.Append("<TD ALIGN=\"LEFT\"><FONT FACE=\"Verdana\" SIZE=\"1\" COLOR=\"white\"><IMG SRC=\"/img/guideimage/?color=" +
                                      ((Replay.ReplayType)IxteTixService.replays[IxteTixService.replays.GetKey(j)]).color + "\">" +
                                      IxteTixService.replays.GetKey(j) + "</TD></TR><TR>");
                        }

                    }

                    sb.Append("</TR></TABLE></TD><TD>");
                    sb.Append("<TABLE CELLSPACING=2 CELLPADDING=0><TR VALIGN=\"MIDDLE\">");

                    sb.Append("<FORM NAME=\"ReplayForm\" METHOD=\"GET\">");

                    sb.Append("<TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"white\"><b>Replay:</b></FONT></TD><TD ALIGN=\"LEFT\"><SELECT NAME=\"replay\" STYLE=\"width: 300px\">");

                    // The same rtvtype filter applies to the replay drop-down. The option whose
                    // name equals the current replay (case-sensitive) is marked SELECTED, so the
                    // form resubmits the same replay by default.
                    for (int j = 0; j < IxteTixService.replays.Count; j++)
                    {

                        Replay.ReplayType oneReplay = (Replay.ReplayType)IxteTixService.replays.GetByIndex(j);

                        if (oneReplay.rtvtype == 4998 || oneReplay.rtvtype == 4999)
                        {
                        }
                        else
                        {

                            sb.Append("<OPTION VALUE=\"" + oneReplay.name + "\"" +
                                      (replay.Equals(oneReplay.name) ? " SELECTED" : "") + ">" + oneReplay.name);
                        }
                    }

                    sb.Append("</SELECT></TD>");

                    sb.Append("<TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\"></FONT></TD><TD ALIGN=\"LEFT\"><SELECT NAME=\"date\">");
                    //dates
                    for (int n = 0; n < 13; n++)
                    {
                        // Thirteen dates are offered, today through twelve days ahead. The
                        // selected one is found by comparing DayOfYear only, not the year. If
                        // startTime falls outside this range, no option is marked and the browser
                        // shows the first one.
                        sb.Append("<OPTION VALUE=\"" + String.Format("{0:yyyy-MM-dd}", DateTime.Today.AddDays(n)) +
                                  "\"" + ((startTime.DayOfYear == DateTime.Today.AddDays(n).DayOfYear) ? " SELECTED" :
                                  "") + ">" + String.Format("{0:ddd MMM dd}", DateTime.Today.AddDays(n)));
                    }
                    sb.Append("</SELECT></TD>");

                    sb.Append("<TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\"></FONT></TD><TD ALIGN=\"LEFT\"><SELECT NAME=\"hour\">");

                    //hours
                    for (int n = 0; n < 24; n++)
                    {
                        // Each option's value is the hour number 0–23. Its label is MakeTime of
                        // that many hours in seconds, shown as a short time. The requested hour is
                        // preselected.
                        DateTime temp = IxteTixService.MakeTime(n * 60 * 60);
                        string ptemp = String.Format("{0:t}", temp);
                        sb.Append("<OPTION VALUE=\"" + String.Format("{0}", n) + "\"" + (hour == n ? " SELECTED" : "") + ">" + ptemp);
                    }
                    sb.Append("</SELECT></TD>");

                    sb.Append("</DIV>");

                    // The typed channel is submitted with the form as the "channel" value.
                    // DoServeGuide later writes it, escaped, into a mozScroll call at the end of
                    // the page.
                    sb.Append("<TD ALIGN=\"LEFT\"><INPUT TYPE=\"TEXT\" NAME=\"channel\" STYLE=\"width: 45px; font-weight: bold \" onchange=\"mozScroll(this.value)\" onkeyup=\"document.ReplayForm.hour.focus();this.focus();this.value=this.value\"></TD>");
                    sb.Append("<TD ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"SUBMIT\" STYLE=\"width: 45px\" VALUE=\"Jump\" class=\"form\"></TD></FORM></TR></TABLE></TD></TR>");

                    // The search form opens /manage/ShowSearch in a new window. It sends field,
                    // option and showtitle. The channel links in each row build the same query
                    // with field=channel and option=is.
                    sb.Append("<TR VALIGN=\"MIDDLE\"><TD><FORM name=\"SearchForm\" METHOD=\"GET\" ACTION=\"/manage/ShowSearch\" target=\"_blank\">");

                    sb.Append("<TABLE CELLSPACING=2 CELLPADDING=0>");
                    sb.Append("<TD ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"white\"><b>Search:</b></FONT></TD>");
                    sb.Append("<TD ALIGN=\"RIGHT\"><SELECT NAME=\"field\">");
                    sb.Append("<OPTION VALUE=\"title\">Title");
                    sb.Append("<OPTION VALUE=\"description\">Description");
                    sb.Append("<OPTION VALUE=\"both\">Both");
                    sb.Append("<OPTION VALUE=\"cast\">Cast");
                    sb.Append("<OPTION VALUE=\"channel\">Channel");
                    sb.Append("</SELECT></TD>");

                    sb.Append("<TD ALIGN=\"RIGHT\"><SELECT NAME=\"option\">");
                    sb.Append("<OPTION VALUE=\"startswith\">Starts With");
                    sb.Append("<OPTION VALUE=\"endswith\">Ends With");
                    sb.Append("<OPTION VALUE=\"is\">Is");
                    sb.Append("<OPTION VALUE=\"contains\">Contains");
                    sb.Append("</SELECT></TD>");

                    sb.Append("<TD ALIGN=\"LEFT\"><INPUT TYPE=\"TEXT\" NAME=\"showtitle\" STYLE=\"width: 294px\"> </TD>");
                    sb.Append("<TD ALIGN=\"MIDDLE\"><INPUT TYPE=\"SUBMIT\" NAME=\"SEARCH\" VALUE=\"Search\" STYLE=\"width: 45px\" class=\"form\"></TD></TR></TABLE></TD></TR></TABLE>");

                    //end tv guide legend
                    sb.Append("</TD></TR></TBODY></TABLE></TD></TR></TBODY></TABLE></DIV>");
                    sb.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");

                    // This call uses the final year, month, day, hour and replay. The row loop
                    // below then reads guideData.
                    LoadGuideData(year, month, day, hour, replay);

                    //start of the tv guide display
                    sb.Append("<TABLE BORDER=1 WIDTH=\"95%\">");

                    //for every thirty minute timeslot, we cycle
                    //through all the channels, output all the
                    //programs for that timeslot. Then we check what
                    //recorded programs loaded.

                    int timeheader = 0;
                    // Row backgrounds alternate between the two shades, one switch per channel
                    // row.
                    string color = "#9999FF";

                    // currentTune[n] holds the last n-digit channel prefix that received an
                    // anchor. Index 0 is unused, so channel numbers can have at most nine digits
                    // before the indexing throws.
                    string[] currentTune = new string[] { "0", "0", "00", "000", "0000", "00000", "000000", "0000000", "00000000", "000000000" };

                    // Each guideData entry maps an int channel number to an Object[]. Element [0]
                    // is a list of GuideEntry programs, [1] is the int tmsid passed to
                    // SlotRequest, and [2] is the channel label shown under the number and used as
                    // an anchor name.
                    for (int j = 0; j < guideData.Count; j++)
                    { //for each channrl

                        int currentChannel = (int)guideData.GetKey(j);

                        // The placeholder goes before rows 0, 6, 12 and so on. timeheader counts
                        // 0,1,2,3,4, resets to -1 at 5 and is incremented back to 0. The same
                        // header row therefore repeats every six channels.
                        if (timeheader == 0)
                        {
                            sb.Append("<!--TIME_HEADER-->");
                        }
                        else if (timeheader == 5)
                        {
                            timeheader = -1;
                        }

                        Object[] recordChannelData = (Object[])guideData.GetByIndex(j);
                        SortedList recordChannel = (SortedList)recordChannelData[0];
                        string channelLink = "";

                        // An anchor is emitted for each leading prefix of the channel number, but
                        // only when that prefix differs from the last one seen at its length.
                        // After channel 120, channel 123 adds only <a name="123">. Typing "12"
                        // therefore jumps to the first channel starting with 12.
                        for (int linkID = 1; linkID <= currentChannel.ToString().Length; linkID++)
                        {
                            string link;
                            link = currentChannel.ToString().Substring(0, linkID);
                            if (link != currentTune[linkID])
                            {
                                channelLink = channelLink + "<a name=\"" + link + "\"></a>";
                                currentTune[linkID] = link;
                            }
                        }

                        // A second anchor uses the lowercased channel label, so the page can also
                        // be scrolled to a channel by name.
                        channelLink = channelLink + "<a name=\"" + recordChannelData[2].ToString().ToLower() + "\"></a>";

                        int baseChannel;
                        baseChannel = currentChannel;

                        // 1000 is subtracted while the number is above 1000. For example, 2005
                        // becomes 1005 and then 5, while 2000 stops at 1000. The reduced number is
                        // what the channel search link looks up.
                        for (; baseChannel > 1000; baseChannel -= 1000)
                        {
                            //empty statement
                        }

                        sb.Append("<TR><TD bgcolor=\"#214563\" VALIGN=\"TOP\"><FONT COLOR=\"WHITE\" FACE=\"Verdana\" SIZE=\"2\">" +
 channelLink + "<A HREF =\"/manage/ShowSearch?field=channel&option=is&showtitle=" + baseChannel + "\" target = \"_blank\" \" STYLE=\"color: white\">" + currentChannel + "</A><BR>" + recordChannelData[2] + "</FONT></TD>");

                        // This counts half-hour columns already filled in this row. It is also the
                        // index used for recordedSlots and recordingChannels.
                        int currentSlot = 0;

                        for (int k = 0; k < recordChannel.Count; k++)
                        {
                            GuideEntry progEntry = (GuideEntry)recordChannel.GetByIndex(k);

                            DateTime dTime;
                            dTime = IxteTixService.MakeTime(progEntry.Time);

                            double roughDuration;
                            // Duration is in seconds, and dividing by 360 and then by 5 gives
                            // half-hour units. For example, 5400 s gives 3.0, or 3 columns.
                            roughDuration = ((double)progEntry.Duration / 360 / 5);

                            int duration;
                            duration = (int)Math.Round(roughDuration);

                            // Math.Round rounds halves to even, so a gap of exactly 0.5 appears
                            // only when it rounded down. This step turns that back into rounding
                            // up. For example, 4500 s is 2.5, which Round makes 2 and this step
                            // makes 3. For 1.5, Round already gives 2 and the gap is -0.5.
                            if ((roughDuration - duration) >= 0.5)
                            {
                                duration++;
                            }

                            // The program's Time is compared with startTime as Unix seconds in
                            // UTC. A program that began earlier loses the half-hours already
                            // elapsed. For example, a 7200 s show starting 3600 s early goes from
                            // 4 columns to 4 - 2 = 2.
                            if (progEntry.Time < (int)((startTime.ToUniversalTime().Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / 10000000))
                                duration -= (int)Math.Round(((((startTime.ToUniversalTime().Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / 10000000) - progEntry.Time) / 60d / 30d));

                            // Cells are clipped so a row never spans more than twelve columns. A
                            // 4-column show starting at column 10 gets 2.
                            if (currentSlot + duration > 12)
                            {
                                duration = 12 - currentSlot;
                            }
                            // A program with no remaining columns gets no cell. currentSlot still
                            // advances by its duration below.
                            if (duration > 0)
                            {
                                string fullDescription;

                                string epTitle1 = "";
                                string descript1 = "";
                                string year1 = "";
                                string tvRating1 = "";
                                string mpaaRating1 = "";
                                string starRating1 = "";
                                string originalAirDate1 = "";

                                // Each detail line is added only when its field is longer than one
                                // character. Year needs at least four characters. Single-character
                                // values are treated as empty.
                                if (progEntry.EpTitle.Length > 1)
                                    epTitle1 = "<B>Episode: </B>" + progEntry.EpTitle + "<BR>\n";
                                // In away mode the description is left out of the SlotRequest
                                // details. The inline text below is also blanked in away mode.
                                if (!IxteTixService.config.awayMode)
                                {
                                    if (progEntry.Description.Length > 1)
                                        descript1 = "<B>Description: </B>" + progEntry.Description + "<BR>\n";
                                }
                                if (progEntry.year.Length > 3)
                                    year1 = "<B>Year: </B>" + progEntry.year + "<BR>\n";
                                if (progEntry.tvRating.Length > 1)
                                    tvRating1 = "<B>TV Rating: </B>" + progEntry.tvRating + "<BR>\n";
                                if (progEntry.mpaaRating.Length > 1)
                                    mpaaRating1 = "<B>MPAA Rating: </B>" + progEntry.mpaaRating + "<BR>\n";
                                if (progEntry.starRating.Length > 1)
                                    starRating1 = "<B>Star Rating: </B>" + progEntry.starRating + "<BR>\n";
                                if (progEntry.originalAirDate.Length > 1)
                                    originalAirDate1 = "<B>First Aired: </B>" + progEntry.originalAirDate + "<BR>\n";

                                fullDescription = epTitle1 + descript1 + originalAirDate1 + year1 + tvRating1 + mpaaRating1 + starRating1;

                                string additionalInfo = "";
                                // Quotes are removed after sqlEscape because the title is placed
                                // inside a single-quoted JavaScript string in the onmouseover
                                // attribute, which is itself inside a double-quoted attribute.
                                string clean_title = sqlEscape(progEntry.Title).Replace("'", "").Replace("\"", "");

                                if (progEntry.Repeat == 1)
                                {
                                    additionalInfo = " Repeat ";

                                }
                                if (progEntry.HDTV)
                                {
                                    additionalInfo += " HDTV ";
                                }
                                if (progEntry.CC)
                                {
                                    additionalInfo += " CC ";
                                }

                                if (progEntry.originalAirDate.Length > 1)
                                    additionalInfo = additionalInfo + " First Aired: " + progEntry.originalAirDate;


                                string tooltip_description;
                                // The tooltip text is shown in italics inside the cell under the
                                // title. Trim removes the padding spaces left when the rating and
                                // year fields are empty.
                                tooltip_description = (progEntry.Description + additionalInfo +
                                                      progEntry.tvRating + " " + progEntry.starRating +
                                                      " " + progEntry.mpaaRating + " " + progEntry.year).Trim();
                                if (IxteTixService.config.awayMode)
                                {
                                    tooltip_description = "";
                                }

                                // The link opens SlotRequest in a popup. The start time is passed
                                // both as raw Time and as the year, month, day, hour and minute of
                                // MakeTime(Time), with duration in minutes. Free-text fields go
                                // through EncodeHex and then UrlEncode.
                                sb.Append("<TD bgcolor=\"" + color + "\" VALIGN=\"TOP\" colspan=\"" + duration + "\"><A onmouseover=\"setOnMouseOver('" + clean_title + "')\" HREF=\"javascript:popUp('/manage/SlotRequest?ShowTime=" +
                                progEntry.Time + "&tmsid=" + (int)recordChannelData[1] + "&year=" + dTime.Year + "&month=" + dTime.Month + "&day=" + dTime.Day +
                                "&hour=" + dTime.Hour + "&minute=" + dTime.Minute + "&duration=" + progEntry.Duration / 60 +
                                "&tuning=" + currentChannel + "&title=" + HttpUtility.UrlEncode(EncodeHex(progEntry.Title)) +

                                "&moreInfo=" + HttpUtility.UrlEncode(EncodeHex(fullDescription)) +
                                "&actors=" + HttpUtility.UrlEncode(EncodeHex(progEntry.Actors)) + "&guests=" + HttpUtility.UrlEncode(EncodeHex(progEntry.Guests)) + "&producers=" + HttpUtility.UrlEncode(EncodeHex(progEntry.Producer)) + "&directors=" +
                                HttpUtility.UrlEncode(EncodeHex(progEntry.Director)) + "')\"><FONT FACE=\"Arial\" COLOR=\"black\" SIZE=\"1\">" + progEntry.Title +
                                "</FONT></A><FONT FACE=\"Arial\" COLOR=\"black\" SIZE=\"1\">" +
                                ((progEntry.EpTitle.Length > 1) ? ": " + progEntry.EpTitle : "") +
                                ((tooltip_description.Length > 1) ? ("<BR><I> " + tooltip_description + "</I>") : "") + "</FONT>");

                                // Every replay is checked here, including those hidden from the
                                // legend and the drop-down. A cell can therefore show several
                                // record images.
                                for (int k2 = 0; k2 < IxteTixService.replays.Count; k2++)
                                {
                                    // Next, see if a record is there, or should be
                                    string output = GetRecordImage((string)IxteTixService.replays.GetKey(k2), progEntry.ProgramID, progEntry.tmsID, currentChannel, progEntry.Time, progEntry.Duration);

                                    // The result is split on '|'. "none" in the first part means
                                    // nothing to show. Otherwise the first part is the image query
                                    // and the second is the color, where "yes" also marks the
                                    // channel as recording.
                                    string[] strOutput = output.Split('|');
                                    if (strOutput[0] != "none")
                                    {
                                        string recordImage = strOutput[0];
                                        string recordColor = strOutput[1];

                                        // before showing the image.. let's peek ahead
                                        // and see how long this thing goes!
                                        if (todoStart == 0)
                                        {
                                            todoStart = progEntry.Time;
                                        }
                                        if (todoDur == 0)
                                        {
                                            todoDur = progEntry.Duration / 60;
                                        }

                                        DateTime todoTV = IxteTixService.MakeTime(todoStart);

                                        DateTime todoTVLocal = todoTV.ToLocalTime();

                                        // This becomes the image title, showing local start time
                                        // and minutes. An example is "8:00 PM, 60m".
                                        string currentStatus =
                                             String.Format("{0}, {1}m",
                                                todoTVLocal.ToString("h:mm tt"),
                                                todoDur.ToString());

                                        sb.Append("<br><IMG SRC=\"/img/guideimage/?color=" + recordColor + "&type=record\" style=\"background-image: url(/img/guideimage/?" + recordImage + "); background-repeat: no-repeat; background-position:center center\" TITLE=\"" + currentStatus + "\">");

                                        double roughDuration2;
                                        // Minutes are converted to half-hour columns and capped at
                                        // this cell's width. For example, 90 minutes gives 3. The
                                        // cap keeps currentSlot + offset within the twelve entries
                                        // of recordingChannels.
                                        roughDuration2 = ((double)todoDur / 30);

                                        int duration2;
                                        duration2 = (int)Math.Round(roughDuration2);

                                        if (duration2 > duration)
                                        {
                                            duration2 = duration;
                                        }

                                        for (int offset = 0; offset < duration2; offset++)
                                        {
                                            // These columns are recorded for the header row, which
                                            // colors any listed column. Only a "yes" color adds
                                            // the channel number to that column's recording list.
                                            recordedSlots.Add(currentSlot + offset);

                                            if (recordColor == "yes")
                                            {
                                                recordingChannels[(currentSlot + offset)] += currentChannel + ", ";
                                            }

                                        }

                                    }
                                }
                                sb.Append("</TD>");
                            }
                            // currentSlot moves past this program's columns so the next program
                            // starts after them.
                            currentSlot += duration;
                        }

                        // The row color flips after each channel.
                        if (color.Equals("#9999FF"))
                        {
                            color = "#CCCCFF";
                        }
                        else
                        {
                            color = "#9999FF";
                        }
                        sb.Append("</TR>\n");
                        timeheader++;
                    }

                    sb.Append("</TABLE>\n");

                    // The requested channel is escaped for the JavaScript literal, so the page
                    // scrolls to it once the table is written.
                    sb.Append("<script language='JavaScript'>mozScroll('" + EscapeJsString(channel) + "')</script>");

                    sb.Append("</HTML>");

                    string nav;
                    nav = "<TR><TD bgcolor=\"#214563\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"white\">Channel</FONT></TD>";

                    // The header has twelve cells. Even j shows the hour start and odd j shows its
                    // half-hour mark, both for hour j/2 after startTime. For example, with
                    // startTime at 20:00, j=0 shows 8:00 PM, j=1 shows 8:30 PM and j=2 shows 9:00
                    // PM.
                    for (int j = 0; j < 12; j++)
                    {
                        int half;
                        half = j;
                        if (IsOdd(j))
                        {
                            half = j - 1;
                        }
                        half /= 2;

                        // Only the hour of day is passed to MakeTime, as seconds. The label
                        // ignores the date, so columns after midnight still show correct times.
                        DateTime nextHourstart = IxteTixService.MakeTime((startTime.AddHours(half)).Hour * 60 * 60);
                        DateTime nextHourend = IxteTixService.MakeTime(((startTime.AddHours(half)).Hour * 60 * 60 + 1800));

                        string start = String.Format("{0:t}", nextHourstart);
                        string end = String.Format("{0:t}", nextHourend);

                        string channelone;
                        string channeloneS;
                        channelone = "";
                        channeloneS = "";

                        // A trailing ", " is removed first. For example, "5, 12, " becomes "5,
                        // 12", so the title shows a clean list.
                        if (recordingChannels[j].EndsWith(", "))
                        {
                            recordingChannels[j] = recordingChannels[j].Remove(recordingChannels[j].LastIndexOf(", "), 2);

                        }

                        // With more than one channel, the link scrolls to the first one and the
                        // title says "channels". With one channel the whole string is used. An
                        // empty string gives an empty link target.
                        if (recordingChannels[j].IndexOf(", ") >= 1)
                        {
                            channelone = recordingChannels[j].Remove(recordingChannels[j].IndexOf(", "), recordingChannels[j].Length - recordingChannels[j].IndexOf(", "));
                            channeloneS = "s";
                        }
                        else
                        {
                            channelone = recordingChannels[j];
                        }

                        if (!IsOdd(j))
                        {
                            // Columns with any recording get an orange background and a link that
                            // scrolls to the first recording channel.
                            if (recordedSlots.Contains(j))
                            {
                                // Only the first column, where half is 0, gets a "<" link. It
                                // reloads the guide for the same replay three hours earlier.
                                nav = nav + "<TD body bgcolor=\"#D69A18\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + ((half != (0)) ?
"" : ("<A HREF=\"/manage/GuideServer?replay=" + HttpUtility.UrlEncode(replay) + "&" +
String.Format("date={0:yyyy-MM-dd}&hour={0:HH}", (startTime.AddHours(-3))) + "&SUBMIT=SUBMIT\" STYLE=\"color: black\"><</A> ")) +
"<A href=\"javascript:mozScroll('" + channelone + "')\" title=\"Recording on channel" +
channeloneS + " " + recordingChannels[j] + "\" STYLE=\"color: black\"><b>" + start +
"</b></A></FONT></TD>";
                            }
                            else
                            {
                                nav = nav + "<TD body bgcolor=\"#214563\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"white\">" +
((half != (0)) ? "" : ("<A HREF=\"/manage/GuideServer?replay=" + HttpUtility.UrlEncode(replay) + "&" +
 String.Format("date={0:yyyy-MM-dd}&hour={0:HH}", (startTime.AddHours(-3))) + "&SUBMIT=SUBMIT\" STYLE=\"color: white\"><</A> ")) +
start + "</FONT></TD>";
                            }
                        }
                        else
                        {
                            if (recordedSlots.Contains(j))
                            {
                                nav = nav + "<TD body bgcolor=\"#D69A18\"><FONT FACE=\"Verdana\" SIZE=\"2\"><A href=\"javascript:mozScroll('" + channelone + "')\" title=\"Recording on channel" +
channeloneS + " " + recordingChannels[j] + "\" STYLE=\"color: black\"><b>" + end +
"</b></A>" + ((half != (5)) ? "" : (" <A HREF=\"/manage/GuideServer?replay=" + HttpUtility.UrlEncode(replay) + "&" +
String.Format("date={0:yyyy-MM-dd}&hour={0:HH}", (startTime.AddHours(3))) + "&SUBMIT=SUBMIT\" STYLE=\"color: black\">></A>")) + "</FONT></TD>";
                            }
                            else
                            {
                                nav = nav + "<TD body bgcolor=\"#214563\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"white\">" +
 end + ((half != (5)) ? "" : (" <A HREF=\"/manage/GuideServer?replay=" + HttpUtility.UrlEncode(replay) + "&" +
String.Format("date={0:yyyy-MM-dd}&hour={0:HH}", (startTime.AddHours(3))) + "&SUBMIT=SUBMIT\" STYLE=\"color: white\">></A>")) + "</FONT></TD>";
                            }
                        }
                    }

                    nav = nav + "</TR>\n";

                    // Every placeholder is replaced at once, so each repeated header row shows the
                    // same recording marks for the whole table.
                    sb.Replace("<!--TIME_HEADER-->", nav);

                }
            }//end try 
            catch (Exception e)
            {
                // The exception is logged, and any partly built page is replaced by the short
                // message.
                IxteTixService.DebugLogger.Log("DoServeGuide: " + e);
                sb = new StringBuilder();
                sb.Append("\nUnable to serve guide.  Please try again.");
            }

            // This runs after both the normal and the error path, before the string is returned.
            NullGuideData();
            return sb.ToString();

        }// end function 
	}
}
