/*
 * Builds the Replay Guide web page as one HTML string, with one column per recorder in
 * IxteTixService.replays. Each column lists that recorder's shows from the SQLite replayguide
 * table, with a download button and a delete button on each row. Shows already queued for download
 * are read from download.tmp first and matched against each row, so their button reads "don't
 * d/l". Values read from the database are HTML-encoded before they go into markup, and values
 * placed inside JavaScript string literals are JS-escaped first. ReplayGuideShow forwards a
 * request to ManageReplayShow and answers with a bare 204 status line.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

using System.Data;
using Microsoft.Win32;
using IxteTix.Replay;

using Finisar.SQLite;

namespace IxteTix
{
	public partial class GuideServerPlugin {

		// return Replay Guide as html
		public string DoReplayGuide()
		{
			// Declared outside the try so the catch can close a connection that was opened before
			// a failure.
			SQLiteConnection conn = null;
			try
			{
				string downloadTmp = IxteTixService.aPath + @"\download.tmp";
				ArrayList dlShow = new ArrayList();
				string tmpString = null;

				if(File.Exists(downloadTmp))
				{// read in the download.tmp file to dlShow
					StreamReader downSr = new StreamReader(downloadTmp, Encoding.Default);

					while((tmpString = downSr.ReadLine()) != null)
					{
						string[] dummyString;

						dummyString = tmpString.Split(new char[]{','});
						// Each line must hold at least three comma-separated fields (recorder IP,
						// show id, filename); a shorter line throws, and the outer catch turns the
						// whole page into the error message.
						dlShow.Add(new object[]{dummyString[0], dummyString[1], dummyString[2]});
					}
					downSr.Close();
				}

				// If this key is missing, OpenSubKey returns null and the next call throws, which
				// also ends in the error message; ConfirmDelete defaults to "true" and is later
				// passed unchanged as the last argument to delShow.
				RegistryKey myKey = Registry.LocalMachine.
					OpenSubKey(@"Software\IxteTix\configuration", true);

				string confirmDel = (string)myKey.GetValue("ConfirmDelete", "true");
				myKey.Close();

				//initialise the html stringbuilder for the output
				StringBuilder htmlString = new StringBuilder();

				htmlString.Append(@"<title>IxteTix - ReplayGuide</title>");
				htmlString.Append(@"<TABLE BORDER=0 CELLPADDING=0 CELLSPACING=0 " +
					"WIDTH=\"100%\"><TR><TD BGCOLOR=\"#29414A\">" +
					"<IMG SRC=\"/img/guideimage/?color=banner1&type=IxteTix\">" +
					"<FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"3\" WIDTH=\"99%\">Replay Guide List</FONT></TD>" +
					"<TD BGCOLOR=\"#29414A\" align=\"right\"><FONT COLOR=\"white\" FACE=\"Verdana\" SIZE=\"2\">" +
					"Date: " + DateTime.Now + "</FONT></TD></TR></TABLE><BR>");
				htmlString.Append(@"</DIV>");

				//writes the PopUp script
				htmlString.Append("<SCRIPT LANGUAGE=\"JavaScript\">" +
					"function popUp(URL) {\n" +
					"day = new Date();\n" +
					"id = day.getTime();\n" +
					"eval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=0,width=480,height=360,left = 262,top = 134');\");}\n" +
					"</script>");

				htmlString.Append("<BODY>\n");
				htmlString.Append(pupWindow);
				htmlString.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");

				htmlString.Append("<TABLE CELLPADDING=0 CELLSPACING=0 BORDER=1><TR VALIGN=\"TOP\">");

				// Variables for doing the sql querys
				conn = IxteTixService.OpenDatabase();
				// SQL query variables
				SQLiteCommand cmd = conn.CreateCommand();
				// One transaction wraps the read queries for every recorder and is committed after
				// the loop.
				IDbTransaction transaction = conn.BeginTransaction();

				//loops to do a single query on the database for each replay
				for(int j = 0; j < IxteTixService.replays.Count; j++)
				{
					string rowBGcolour = "#9999FF";
					// Starts as "fail" so a volume query that throws leaves the first value marked
					// as failed.
					string[] values = new string[]{"fail", ""};
					string tmpReplayIP = ((ReplayType)IxteTixService.replays.GetByIndex(j)).ip;
					UInt64 capacity = 0;
					UInt64 used = 0;

					string replayStats = "";

					try
					{
						fileStuff = new FileStuff(tmpReplayIP);
						values = 
							fileStuff.GetVolInfo().Split(new char[]{','});
					}
					catch (Exception)
					{
						values[0] = "fail";
					}

					try
					{
						// After a failed query values[1] is "" rather than "fail", so this test
						// passes, Convert.ToUInt64("fail") throws, and the catch below leaves the
						// stats empty.
						if(values[0] != "fail" || values[1] != "fail")
						{
							capacity = Convert.ToUInt64(values[0]);
							used = Convert.ToUInt64(values[1]);

							string capacityString = (capacity / 1024 / 1024) + "MB";
							string usedString = (used / 1024 / 1024) + "MB";

							// Eight or more digits switch the unit to whole GB by integer
							// division; for example 80000000000 bytes shows as 74GB, while 5000000
							// bytes shows as 4MB.
							if(values[0].Length > 7)
							{
								capacityString = (capacity / 1024 / 1024 / 1024) + "GB";
							}

							if(values[1].Length > 7)
							{
								usedString = (used / 1024 / 1024 / 1024) + "GB";
							}

							replayStats = ", Capacity: " + capacityString + ", Used: " + usedString;
						}
					}
					catch (Exception)
					{
						replayStats = "";
					}

					htmlString.Append("<TD><TABLE CELLPADDING=2 CELLSPACING=2 BORDER=1>");
					//writes the box at the top, the replay name
					htmlString.AppendFormat("<TR><TD  BGCOLOR=\"#29414A\" COLSPAN=\"3\">" +
						"<FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"2\"><B>Replay:</B> " +
						"<I>{0}{1}</I></TD></TR>", IxteTixService.replays.GetKey(j), replayStats);

					// Quotes in the replay name are doubled for the SQL literal, and rows come
					// back ordered by program and then by show id.
					cmd.CommandText =	@"SELECT a.program, a.episode, a.description, a.showid, a.recordtime, a.duration, a.quality, a.actors, a.gueststars, a.producers, a.director, c.name, a.channelID " +
						@"FROM replayguide AS a, replays AS c " +
						@"WHERE c.name='" + Convert.ToString(IxteTixService.replays.GetKey(j)).Replace("'", "''") + @"' AND a.serialnumber=c.serialnumber " +
						@"ORDER BY a.program, a.showid";

					IxteTixService.SQLLogger.Log(cmd.CommandText);

					IDataReader reader = cmd.ExecuteReader();
					int k = 0;

					string showNameTip = null;

					while(reader.Read())
					{
						string fontColour = "black";
						// Column 3 is read as an Int32, passed through MakeTime, and shown in
						// local time on a 12-hour clock with AM/PM.
						string dateString = String.Format("{0:yyyy/MM/dd} {0:hh:mm:ss tt}", IxteTixService.MakeTime(reader.GetInt32(3)).ToLocalTime());
						string streamingTip = null;

						sqlUnEscape(reader.GetString(3));

						string tmpEpisodeName = sqlUnEscape(reader.GetString(1));
						string tmpProgram = sqlUnEscape(reader.GetString(0));

						string filename = "";

						// The third field written to download.tmp is this filename, with a _n suffix
						// when a file of that name was already there.
						if(tmpEpisodeName.Length > 0)
						{
							filename = FixupFilename(tmpProgram + " - " + tmpEpisodeName);
						}
						else
						{
							filename = FixupFilename(tmpProgram);
						}

						if(!reader.IsDBNull(2))
						{
							// streamingTip starts as null, and C# concatenation treats null as
							// empty, so the tip begins with "<BR>program " only when a description
							// column exists.
							streamingTip += "<BR>" + EncodeHtmlText(sqlUnEscape(reader.GetString(0))) + " ";
						}

						string description = "";

						// In away mode the description is left out, and the tip keeps only
						// program, duration, lowercased quality and date.
						if (!IxteTixService.config.awayMode &&
							!reader.IsDBNull(2))
						{
							description = EncodeHtmlText(sqlUnEscape(reader.GetString(2)));
						}

						streamingTip =	streamingTip +
							"<i>" + description + " (" + EncodeHtmlText(reader.GetString(5)) + "m, " +
							EncodeHtmlText(reader.GetString(6).ToLower()) + " Quality, " + dateString + ")</i>";

						// Uses the raw episode column and falls back to the program name when the
						// episode is empty.
						if(reader.GetString(1).Length < 1)
						{
							showNameTip = sqlUnEscape(reader.GetString(0));
						}
						else
						{
							showNameTip = sqlUnEscape(reader.GetString(1));
						}

						string dl = "";
						string dltext = @"d/l later";
						string dldisabled = "";

						// The recorder matching config.wirnsip gets a disabled "n/a" button and is
						// never checked against download.tmp.
						if(tmpReplayIP == IxteTixService.config.wirnsip)
						{
							dl = "";
							dltext = @"n/a";
							dldisabled = " DISABLED ";
						}
						else
						{
							// A show counts as marked only when recorder IP, show id and filename
							// (bar its suffix) match one download.tmp line; the first match sets the row's
							// download class and the "don't d/l" label.
							for(int dlShowIndex = 0; dlShowIndex < dlShow.Count; dlShowIndex++)
							{
								object[] dlShowRow = (object[])dlShow[dlShowIndex];

								if (((string)dlShowRow[0] == tmpReplayIP)
									&& ((string)dlShowRow[1] == reader.GetString(3))
									&& ((string)dlShowRow[2]).StartsWith(filename))
								{
									dl = " CLASS=\"download\"";
									dltext = @"don't d/l";
									break;
								}
							}
						}

						// The string stops inside the action VALUE attribute. The format below
						// appends it twice as {7}1"> and {7}2">, so the download form sends action
						// 1, the delete form sends action 2, and both carry the same hidden
						// fields.
						string formInfo = "<FORM " +
							"ACTION=\"/manage/ReplayGuideShow\" METHOD=\"GET\" STYLE=\"display:inline\">" +
							"<INPUT TYPE=\"HIDDEN\" NAME=\"showID\"    VALUE=\"" + EncodeHtmlText(reader.GetString(3)) + "\">" +
							"<INPUT TYPE=\"HIDDEN\" NAME=\"replayIP\"  VALUE=\"" + EncodeHtmlText(tmpReplayIP) + "\">" +
							"<INPUT TYPE=\"HIDDEN\" NAME=\"replay\"    VALUE=\"" + EncodeHtmlText(reader.GetString(11)) + "\">" +
							"<INPUT TYPE=\"HIDDEN\" NAME=\"channelID\" VALUE=\"" + EncodeHtmlText(reader.GetString(12)) + "\">" +
							"<INPUT TYPE=\"HIDDEN\" NAME=\"action\"    VALUE=\"";

						// The element id is "D" followed by the row index k and the replay index
						// j, and the button id is "BD" with the same suffix; dlShow and delShow
						// receive that id. Placeholders: {0} program, {1} episode or program, {2}
						// record time, {3} duration, {4} tooltip, {5} and {6} recorder name and
						// IP, {7} form prefix, {8} program and {9} ConfirmDelete, the last two as
						// delShow arguments. Quotes are stripped from the tooltip and its
						// backslashes doubled because it sits inside a single-quoted popup()
						// argument.
						htmlString.AppendFormat("\n<TR>\n<TD BGCOLOR=\"" + rowBGcolour + @"""><DIV ID=""D" + k + @"" + j + @""""
	+ dl + @"><FONT FACE=""Verdana"" SIZE=""2"" COLOR=""" + fontColour + @""">{0}" +
	@"</FONT><BR><A " +
@"onmouseover=""popup('{4}','lavender')""" +
" onmouseout=\"kill()\" " +
@"HREF=""javascript:popUp('/manage/ManageReplayShow?showID=" + EncodeHtmlText(EncodeJsText(reader.GetString(3))) +
	@"&replay={5}&replayIP={6}')""><FONT FACE=""Verdana"" SIZE=""2"" "+
"COLOR=\"" + fontColour + "\">{1}</FONT></A></DIV></TD>\n" +
"<TD BGCOLOR=\"" + rowBGcolour + "\" " +
	"ALIGN='LEFT'><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + fontColour + "\">{2}" +
	@"</FONT><BR><FONT FACE=""Verdana"" SIZE=""2"" COLOR=""" + fontColour +
	@""">{3}m</FONT></TD>{7}1"">" + "\n" +
	@"<TD BGCOLOR=""" + rowBGcolour + @""" STYLE=""text-align:center""><FONT FACE=""Verdana"" SIZE=""2"" COLOR=""" + fontColour + @"""><INPUT TYPE=""SUBMIT"" NAME=""Download"" VALUE="""
	+ dltext + @""""
	+ dldisabled + @"id=""BD" + k + @"" + j + @""" onFocus=""this.blur()"" onclick=""dlShow('D" + k + @"" + j + @"')"" style=""align: left; width: 48px; background-color: #66FF33;font-size: 7pt;font-family: verdana; "">" +
	@"<BR></FORM>{7}2""><FONT FACE=""Verdana"" SIZE=""2"" COLOR=""" + fontColour + @"""><INPUT TYPE=""SUBMIT"" NAME=""Delete"" VALUE=""Delete"" onFocus=""this.blur()"" onclick=""return delShow('D" + k + @"" + j + @"','{8}','{9}')"" style=""width: 48px; background-color: #FF0000;font-size: 7pt;font-family: verdana;""></TD></FORM>" + "\n</TR>"
	, EncodeHtmlText(sqlUnEscape(reader.GetString(0))), EncodeHtmlText(showNameTip), EncodeHtmlText(reader.GetString(4)), EncodeHtmlText(reader.GetString(5)),
	EncodeHtmlText(streamingTip.Replace("'", "").Replace("\"", "").Replace("\\", "\\\\")), EncodeHtmlText(EncodeJsText(((ReplayType)IxteTixService.replays.GetByIndex(j)).name)),
	EncodeHtmlText(EncodeJsText(((ReplayType)IxteTixService.replays.GetByIndex(j)).ip)), formInfo, EncodeHtmlText(EncodeJsText(reader.GetString(0))), EncodeHtmlText(EncodeJsText(confirmDel)));

						//Just to give a different back ground colour to different shows.
						if(rowBGcolour.Equals("#9999FF"))
						{
							// Colours alternate row by row, and they restart at #9999FF for each
							// recorder because the variable is declared inside the replay loop.
							rowBGcolour = "#CCCCFF";
						}
						else
						{
							rowBGcolour = "#9999FF";
						}

						k++;
					}
					reader.Close();

					htmlString.Append("\n</TABLE></TD>");
				}
				transaction.Commit();
				conn.Close();
				// Cleared so the catch does not close the connection a second time if a later step
				// throws.
				conn = null;

				// Closes the outer row and table that hold one cell per recorder.
				htmlString.Append("</TR></TABLE></FORM>");
				return htmlString.ToString();
			}
			catch(Exception ex)
			{
				IxteTixService.DebugLogger.Log("DoReplayGuide: " + ex);
				if(conn != null)
					conn.Close();
			}

			// Reached only after an exception has been logged; the page still runs contentTop()
			// before the message.
			return "\n<SCRIPT language=JavaScript>contentTop();</"+
			"SCRIPT><BR>Unable to display the ReplayGuide.  Please try again";
		}

		// Encode plain text for use in HTML content or attribute values
		private static string EncodeHtmlText(string text)
		{
			if(text == null)
			{
				return "";
			}
			// The ampersand is replaced first so the entities added afterwards are not encoded
			// again; for example "a<b" becomes "a&lt;b".
			return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
				.Replace("\"", "&quot;").Replace("'", "&#39;");
		}

		// Escape plain text for use inside a quoted JavaScript string
		private static string EncodeJsText(string text)
		{
			if(text == null)
			{
				return "";
			}
			// The backslash is doubled first so the escapes added afterwards keep a single
			// backslash. Callers then HTML-encode the result: O'Brien becomes O\'Brien, then
			// O\&#39;Brien, which the browser decodes back to O\'Brien inside the attribute.
			return text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
				.Replace("\r", "\\r").Replace("\n", "\\n");
		}

		// Pass the request on to ManageReplayShow and return HTTP No Content
		private string ReplayGuideShow(string requestValues, bool localIP)
		{
			// Appends a submit=Submit pair to the values it forwards and discards the string
			// ManageReplayShow returns.
			ManageReplayShow(requestValues + "&submit=Submit", localIP);

			// A 204 status carries no body, so the browser stays on the page that sent the
			// request.
			return "HTTP/1.1 204 OK\r\n";
		}
	}
}
