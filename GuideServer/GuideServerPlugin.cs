using System;
using System.Data;
using System.Threading;
using Finisar.SQLite;
using System.Collections;
using System.Text;
using System.Web;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace IxteTix
{
	#region Plugin Guts

	public partial class GuideServerPlugin
	{
		/// <summary>
		/// Static, so the values given to SetRNSIP, SetRNSPort and SetDelimeter are shared by every
		/// instance; HandleMessage compares rnsip with the client's address to decide whether a
		/// browser counts as local.
		/// </summary>
		private static string	rnsip;
		private static int		rnsport;
		private static string	delimeter;

		/// <summary>
		/// NullGuideData replaces this with a new empty list.
		/// </summary>
		private SortedList	guideData;
		/// <summary>
		/// This and the other cast lists are created empty in the constructor, before
		/// LoadCastThread is called.
		/// </summary>
		private SortedList	actorsList;
		private SortedList	guestsList;
		private SortedList	directorsList;
		private SortedList	producersList;
		
		public static Thread		loadCastThread;
		private static Thread		DLThread = null;
		
		private static IxteTix.Replay.FileStuff fileStuff;
		private System.Timers.Timer todoUpdate;
		private System.Timers.Timer replayUpdate;
			
		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_BOTH;
		}
		public bool GetSecondaryWeb()
		{
			return secondaryWeb;
		}
		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_BOTH;
		}
		/// <summary>
		/// The array size must match the 17 entries filled below. HandleMessage matches these paths
		/// with StartsWith, so a path that begins another one, such as /manage/ReplayGuide, is
		/// tested there after the longer one.
		/// </summary>
		public string[] GetHTTPRequests()
		{
			string[] list = new string[17];

			list[0] = "/manage/GuideServer";
			list[1] = "/manage/RebuildToDo";
			list[2] = "/manage/ReplayGuideUpdate";

			list[3] = "/manage/ShowSearch";
			list[4] = "/manage/DoShowSearch";

			list[5] = "/img/guideimage/";

			list[6] = "/manage/SlotRequest";
			list[7] = "/manage/DoSlotRecord";

			list[8] = "/manage/ToDoList";

			list[9] = "/manage/ToDoListFull";
			list[10] = "/manage/ToDoListCompact";

			list[11] = "/manage/ReplayGuide";
			list[12] = "/RefreshGuideCast";

			list[13] = "/manage/ManageReplayShow";
			list[14] = "/manage/ReplayGuideShow";

			list[15] = "/manage/Login";
			list[16] = "/manage/RddnsLookup";

			return list;
		}

		public void SetRNSIP(string l_rnsIp)
		{
			rnsip = l_rnsIp;
		}

		public void SetRNSPort(int l_rnsPort)
		{
			rnsport = l_rnsPort;
		}

		public void SetDelimeter(string l_delimeter)
		{
			delimeter = l_delimeter;
		}

		public GuideServerPlugin()
		{
			actorsList = new SortedList();
			guestsList = new SortedList();
			directorsList = new SortedList();
			producersList = new SortedList();
			// HandleMessage calls this again for /RefreshGuideCast.
			LoadCastThread();
		}

		/// <summary>
		/// Answers the URLs of GetHTTPRequests by prefix, the longer ones before those they begin
		/// with. Pages of the site come below the site header; popups, search results and images
		/// come alone. A browser on this machine counts as local (RddnsLookup and Send Show show it
		/// the remote unit's address).
		/// </summary>
		public byte[] HandleMessage(string message, byte[] data, Socket handler)
		{
			try
			{
				// Takes the first line, e.g. "GET /manage/GuideServer?day=2 HTTP/1.1", keeps its
				// second space-separated token and splits it once at '?', giving path
				// "/manage/GuideServer" and query "day=2". Without a '?' the query stays null. A
				// request line with no space throws, and the catch then sends the 500 response.
				string[] vars = message.Split('\n')[0].Split(' ')[1].Split(new char[] {'?'}, 2);
				string path = vars[0];
				string query = vars.Length > 1 ? vars[1] : null;
				IPAddress remote = ((IPEndPoint)handler.RemoteEndPoint).Address;
				bool localIP = IPAddress.IsLoopback(remote) || remote.ToString() == rnsip;
				// The header stops without the blank line. Each branch below adds a Content-Type
				// line and "\r\n\r\n". Last-Modified uses the "r" pattern, as in "Mon, 02 Jan 2006
				// 15:04:05 GMT".
				string header = "HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\nCache-control: no-cache\r\nCache-control: no-store\r\nPragma: no-cache\r\nExpires: 0\r\nLast-Modified: " + String.Format("{0:r}", DateTime.Now) + "\r\nConnection: close\r\n";
				// Text put in page is wrapped in the site header; text put in popup is sent as it
				// is.
				string page = null;
				string popup = null;

				// These two return at once. The ReplayGuideShow result is sent as the whole
				// response, without the header built above.
				if(path.StartsWith("/img/guideimage/"))
					return Encoding.Default.GetBytes(header + "Content-Type: image/gif\r\n\r\n" + DoGuideImage(query));
				else if(path.StartsWith("/manage/ReplayGuideShow"))
					return Encoding.Default.GetBytes(ReplayGuideShow(query, localIP));
				else if(path.StartsWith("/manage/ReplayGuideUpdate"))
				{
					// The fetch runs on its own thread, so the reply comes back at once with only
					// a message.
					new Thread(new ThreadStart(IxteTixService.GetGuideInfo)).Start();
					page = "<FONT FACE=\"Verdana\" SIZE=\"2\">The Replay Guides are being fetched from the Replays.</FONT>";
				}
				else if(path.StartsWith("/manage/ReplayGuide"))
					page = DoReplayGuide();
				else if(path.StartsWith("/manage/ToDoList"))
				{
					if(path.StartsWith("/manage/ToDoListFull") || path.StartsWith("/manage/ToDoListCompact"))
						using(RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration", true)) key.SetValue("CompactToDo", path.StartsWith("/manage/ToDoListCompact") ? "true" : "false");
					page = DoToDo(0, 0);
				}
				else if(path.StartsWith("/manage/RebuildToDo"))
				{
					new Thread(new ThreadStart(IxteTixService.BuildToDo)).Start();
					page = "<FONT FACE=\"Verdana\" SIZE=\"2\">The ToDo List is being rebuilt.</FONT>";
				}
				else if(path.StartsWith("/RefreshGuideCast"))
				{
					LoadCastThread();
					page = "<FONT FACE=\"Verdana\" SIZE=\"2\">The cast lists of the Channel Guide are being reloaded.</FONT>";
				}
				else if(path.StartsWith("/manage/GuideServer"))
					page = DoServeGuide(query);
				else if(path.StartsWith("/manage/DoShowSearch"))
					page = DoServeShowSearch();
				else if(path.StartsWith("/manage/ShowSearch"))
					popup = DoShowSearch(query);
				else if(path.StartsWith("/manage/SlotRequest"))
					popup = DoScheduleRecord(query);
				else if(path.StartsWith("/manage/DoSlotRecord"))
					popup = DoSlotRecord(query);
				else if(path.StartsWith("/manage/ManageReplayShow"))
					popup = ManageReplayShow(query, localIP);
				else if(path.StartsWith("/manage/RddnsLookup"))
					page = RDDNSLookup(query, localIP, true);
				else if(path.StartsWith("/manage/Login"))
				{
					// DoLogin fills popup through its out parameter. The cookie line is added to
					// header before the final concatenation below.
					string cookie = DoLogin(query, out popup);
					if(cookie != null)
						header += "Set-Cookie: IxteTix=" + cookie + "; path=/\r\n";
				}

				// The <!--STATUS--> marker in the site header is replaced with the current status
				// text.
				if(page != null)
					popup = IxteTixService.ixtetixHeader.Replace("<!--STATUS-->", IxteTixService.ixtetixStatus) + page;
				// When no branch matched, popup is null and concatenates as empty, so the reply is
				// a 200 with an empty body.
				return Encoding.Default.GetBytes(header + "Content-Type: text/html\r\n\r\n" + popup);
			}
			catch(Exception e)
			{
				// Any failure is logged and falls through to the 500 reply.
				IxteTixService.DebugLogger.Log("GuideServer: " + e);
			}
			return Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
		}

		/// <summary>
		/// The login page RemoteControl sends a browser without a cookie to (registry DoLogin). The
		/// user and password of the configuration (LoginUser, LoginPassword) earn the cookie, which
		/// is returned; otherwise null, and the page asks again.
		/// </summary>
		private string DoLogin(string requestValues, out string html)
		{
			// A null query becomes an empty string, so every lookup below returns null rather than
			// throwing.
			System.Collections.Specialized.NameValueCollection values = HttpUtility.ParseQueryString(requestValues == null ? "" : requestValues);
			string user = values["user"];
			string password = values["password"];
			// A first visit with no query has a null user, so it shows the bare form. When
			// LoginUser is not configured, no non-null user can match it.
			if(user != null && user == IxteTixService.Setting("LoginUser", null) && password == IxteTixService.Setting("LoginPassword", null))
			{
				html = "<HTML><META HTTP-EQUIV=Refresh CONTENT=\"0; URL=/remote/ShowRemote\"><FONT FACE=\"Verdana\" SIZE=\"2\">Logged in.</FONT></HTML>";
				// The cookie value is the URL-encoded user name; "jo smith" becomes "jo+smith".
				return HttpUtility.UrlEncode(user);
			}
			html = "<HTML><title>IxteTix - Login</title><BODY><FORM METHOD=\"GET\" ACTION=\"/manage/Login\"><FONT FACE=\"Verdana\" SIZE=\"2\">" + (user == null ? "" : "Login failed.<BR>") +
				"User: <INPUT TYPE=\"TEXT\" NAME=\"user\"> Password: <INPUT TYPE=\"PASSWORD\" NAME=\"password\"> <INPUT TYPE=\"SUBMIT\" VALUE=\"Login\"></FONT></FORM></BODY></HTML>";
			return null;
		}

		/// <summary>
		/// The ISN lookup: RDDNS gives the unit's address, and a connection to it tells whether the
		/// unit can be reached. Its IP and port are shown only to a local browser. fullPage adds the
		/// ISN form (the /manage/RddnsLookup page); without Submit there is only the form.
		/// </summary>
		private string RDDNSLookup(string requestValues, bool localIP, bool fullPage)
		{
			string isn = "";
			string submit = "";
			StringBuilder result = new StringBuilder();
			if(requestValues != null)
			{
				// Pairs are split by hand: "isn=12%203&Submit=Submit" gives isn "12 3" and submit
				// "Submit". A key that appears twice keeps its last value.
				foreach(string pair in requestValues.Split('&'))
				{
					string[] pairs = pair.Split('=');
					if(pairs[0] == "isn")
						isn = HttpUtility.UrlDecode(pairs[1]);
					else if(pairs[0] == "Submit")
						submit = pairs[1];
				}
			}
			if(fullPage)
			{
				result.Append("<title>IxteTix - ISN Lookup</title></DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>");
				result.Append("<FORM METHOD=\"GET\" ACTION=\"/manage/RddnsLookup\"><FONT FACE=\"Verdana\" SIZE=\"2\"><B>ISN: </B></FONT><INPUT TYPE=\"TEXT\" NAME=\"isn\" VALUE=\"" + HttpUtility.HtmlEncode(isn) + "\"> <INPUT TYPE=\"SUBMIT\" NAME=\"Submit\" VALUE=\"Submit\"></FORM>");
			}
			// Without Submit=Submit, only the form is returned, or an empty string when fullPage
			// is false.
			if(submit != "Submit")
				return result.ToString();

			string lookup = Poopli_CLI.Poopli_CLI.RDDNSLookup2(isn, false, "");
			// The lookup text must contain " IP: " and " Port: ". A null result, or a text without
			// " IP: ", is shown as it is and ends the method.
			int ipAt = lookup == null ? -1 : lookup.IndexOf(" IP: ");
			if(ipAt < 0)
			{
				result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">" + (lookup == null ? "RDDNS Server down or not answering" : lookup) + "</FONT><BR>");
				return result.ToString();
			}
			int portAt = lookup.IndexOf(" Port: ");
			bool reachable = false;
			try
			{
				using(TcpClient client = new TcpClient())
				{
					reachable = client.ConnectAsync(lookup.Substring(ipAt + 5, portAt - ipAt - 5), int.Parse(lookup.Substring(portAt + 7))).Wait(5000) && client.Connected;
				}
			}
			catch(Exception)
			{
			}
			// A browser that is not local sees only the ISN, never the looked-up address.
			result.Append("<FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(localIP ? lookup : "ISN: " + isn) + "<BR>" + (reachable ? "Remote Replay Reachable" : "Remote Replay Unreachable") + "</FONT><BR>");
			return result.ToString();
		}

		// This is just like ServiceFunctions.IntToByte, but I didn't want to require the fully assembly to run.
		private byte[] ReplayIntToByte(int val, int size)
		{
			// Writes big-endian, lowest byte last: val 0x1234 with size 2 gives {0x12, 0x34}. When
			// size is under 4, the high bytes are dropped.
			byte[] buf = new byte[size];
			int x=size-1;
			int y=0;
			while(x>=0)
			{
				buf[x] = (byte) ((val >> (y*8)) & 0xFF);
				x--;
				y++;
			}
			return buf;
		}
		// Tells you if a number is odd
		private bool IsOdd( int i )
			{
				return i % 2 == 1;
			}
		// Same as ServiceFunctions again
		private int ReplayByteToInt(byte[] array, int offset, int length)
		{ // no all this is not sloppy coding it's just the easiest way to reverse my intToByte;)
			try
			{
				byte[] tmpBuf = new byte[length];				
				
				Array.Copy(array, offset, tmpBuf, 0, length);

				// Reads big-endian: {0x01, 0x02} gives 1*256 + 2 = 258. Byte i from the end is
				// weighted by 2^(8i).
				int total = 0;
				for(int i=0;i<length;i++)
				{
					if(i > 0 && tmpBuf[length - i - 1] > 0x00)
					{
						total+=(int)( Math.Pow(2,i*8) * (tmpBuf[length - i - 1])); // I don't even want to do bitwise ANDs
					}
					else
					{
						total+=tmpBuf[length - i - 1];
					}
				}
				return total;
			}
			catch(Exception e)
			{
				throw e;
			}
		}


		
		private void NullGuideData()
		{
			try
			{
				// The old list is dropped, and the forced collection below lets its memory be
				// reclaimed at once.
				guideData = new SortedList();
			}
			catch(Exception)
			{
			}
			System.GC.Collect();
		}
		
		
		
		public string DoToDo(int offset, int days)
		{
			SQLiteConnection conn = null;
			try
			{
				#region ToDoList
				RegistryKey rkApp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration", true);
				// SuppressTimes defaults to true and CompactToDo to false when the values are
				// absent.
				bool suppressTimes =  Convert.ToBoolean((string)rkApp.GetValue("SuppressTimes", "true"));
				bool displayCompact =  Convert.ToBoolean((string)rkApp.GetValue("CompactToDo", "false"));
				rkApp.Close();

				String buttonLabel = "No Conflicts";
				String viewLabel = "Full List";
				String otherPath = "/manage/ToDoListCompact";
				
				
				if(displayCompact) { buttonLabel = viewLabel; viewLabel="No Conflicts"; otherPath = "/manage/ToDoListFull";}

				StringBuilder body = new StringBuilder();
				body.Append("<title>IxteTix - ToDo List: " + viewLabel + "</title>");
				body.Append("<TABLE BORDER=0 CELLPADDING=0 CELLSPACING=0 WIDTH=\"100%\"><TR><TD BGCOLOR=\"#29414A\"><IMG SRC=\"/img/guideimage/?color=banner1&type=IxteTix\"><FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"3\" WIDTH=\"99%\">ToDo List: " + viewLabel + "</FONT></TD><TD BGCOLOR=\"#29414A\" align=\"right\"><FONT COLOR=\"white\" FACE=\"Verdana\" SIZE=\"2\">Date: " + DateTime.Now + "</FONT></TD></TR></TABLE>");
				// Reusable pop-up function
				body.Append("<SCRIPT LANGUAGE=\"JavaScript\">function popUp(URL) {\nday = new Date();\nid = day.getTime();\neval(\"page\" + id + \" = window.open(URL, '\" + id + \"', 'toolbar=0,scrollbars=1,location=0,statusbar=0,menubar=0,resizable=1,width=530,height=390,left = 262,top = 134');\");}\n</script>");
				body.Append("<TABLE BORDER=0 CELLPADDING=2 CELLSPACING=2 WIDTH=\"100%\"><TR><TD BGCOLOR=\"#29414A\" ALIGN=\"LEFT\"><FORM METHOD=\"LINK\" ACTION=\"" + otherPath + "\"><INPUT TYPE=\"submit\" VALUE=\"" + buttonLabel + "\" STYLE=\"font-size: 7pt;font-family: verdana;width: 72px;background-color: #CCCCFF\"></FORM></TD></TR></TABLE>");

				body.Append("</DIV>");
				body.Append(pupWindow);
				body.Append("<SCRIPT language=JavaScript>contentTop();</SCRIPT>");
				body.Append("<TABLE CELLPADDING=0 CELLSPACING=0 BORDER=1><TR VALIGN=\"TOP\">");


				conn = IxteTixService.OpenDatabase();
				

				SQLiteCommand cmd = conn.CreateCommand();
				
				IDbTransaction dbTrans = conn.BeginTransaction();

				
				// columns sets the COLSPAN of the header and date rows; the sixth column is the
				// priority cell added through auxBegin.
				int columns = 5; // default to no priority column
				string bgname2 = "#9999FF";
				
				if(IxteTixService.config.showPriorities)
					columns=6; // priorities are being used
					
				// first forces a date row before the first entry on the page. It and curday are
				// set once for the whole page.
				bool first = true;
				DateTime curday = DateTime.Now;
				for(int zz=0;zz<IxteTixService.replays.Count;zz++)
				{
					Replay.ReplayType		replay;

					replay = (IxteTix.Replay.ReplayType)IxteTixService.replays.GetByIndex(zz);
					// Replays with these two rtvtype values get no column.
					if(replay.rtvtype == 4998 || replay.rtvtype == 4999)
						continue;
					#region Per Replay
					bgname2 = "#9999FF";
					body.Append("<TD><TABLE CELLPADDING=2 CELLSPACING=2 BORDER=1>");
					body.AppendFormat("<TR><TD BGCOLOR=\"#29414A\" COLSPAN=\"" + columns + "\"><FONT FACE=\"Verdana\" COLOR=\"white\" SIZE=\"2\"><B>Replay:</B> <I>{0}</I></TD></TR>", IxteTixService.replays.GetKey(zz));

					// Current time in Unix seconds. The query keeps entries whose end, unixtime +
					// unixduration, has not yet passed.
					string currentUT = Convert.ToString(IxteTixService.UnixTime(DateTime.Now.ToUniversalTime()));
					
					// Single quotes in the replay name are doubled for the SQL literal. Positions
					// used below: 1 unixtime, 2 conflict, 3 title, 4 subtitle, 5 description, 6
					// unixduration, 8 priority, 11 PrePad, 12 PostPad, 13 channelType, 14
					// autorecord, 15 replay name, 16 channelID, 17 daysofweek, 18 category, 19
					// replay type, 20 keep.
					cmd.CommandText = "SELECT distinct a.tuning, a.unixtime, a.conflict, b.title, b.subtitle, b.description, d.unixduration, d.station, a.priority, a.program, a.provider, a.PrePad, a.PostPad, a.channelType, a.autorecord, c.name, a.channelID, a.daysofweek, a.category, c.type, a.keep FROM todo AS a, programs AS b, replays AS c, schedules as d WHERE c.name='" + Convert.ToString(IxteTixService.replays.GetKey(zz)).Replace("'", "''") + "' AND a.serialnumber=c.serialnumber AND d.station=a.station AND b.id=a.program AND d.program=a.program AND (a.unixtime + d.unixduration >= " + currentUT + ") AND a.unixtime=d.unixtime ";
					
					string sqlBldr = cmd.CommandText;
					
					// Compact view keeps only rows with conflict 0.
					if(displayCompact)
						sqlBldr += "and a.conflict = 0 ";
					
					sqlBldr += "ORDER BY a.unixtime, a.conflict, a.tuning";

					IxteTixService.SQLLogger.Log(sqlBldr);

					cmd.CommandText = sqlBldr;
					IDataReader irdr = cmd.ExecuteReader();	
					int rowIndex=0;
					DateTime lastDate = DateTime.Now.AddDays(-1);
					while(irdr.Read())
					{
						int origTuning=0;
						int tuning = irdr.GetInt32(16);
						int daysOfWeek = irdr.GetInt32(17);
						int category = irdr.GetInt32(18);
						bool isAway = false;
						string replayID = irdr.GetString(15);
						
						if(replay.input1 == irdr.GetString(10))
							origTuning = 0;
						else if(replay.input2== irdr.GetString(10))
							origTuning = 1000;
						else if(replay.input3 == irdr.GetString(10))
							origTuning = 2000;
														
						string conf="";
						IxteTixService.SQLLogger.Log("ToDo: " + irdr.GetString(0) + " * " + irdr.GetString(1) +
							" * " + irdr.GetString(2) + " * " + irdr.GetString(3) + " * " + irdr.GetString(4) +
							" * " + irdr.GetString(5) + " * " + irdr.GetString(6));

												
						string recordImage="";
										
					
						string imgname = null;
						string replaceOver = "";
						int autoRecordType = irdr.GetInt32(13);
					
						// An autorecord value of 0 marks the entry as away, which picks the
						// ".open" icons and changes the link below.
						if(irdr.GetInt32(14) == 0) isAway = true;
						else isAway = false;

						// channelType picks the icon: 3 single, 2 theme, 1 double, with ".open"
						// variants when away. A value of 4, or any other value, gives no icon. The
						// icon color comes from the replay whose name is in column 15.
						switch(autoRecordType)
						{
							case 3: // single
								if(isAway)imgname = "color="+((IxteTix.Replay.ReplayType)IxteTixService.replays[replayID]).color + "&type=single.open";
								else imgname = "color="+((IxteTix.Replay.ReplayType)IxteTixService.replays[replayID]).color + "&type=single"; 
								break;
							case 2: // theme
								imgname = "color="+((IxteTix.Replay.ReplayType)IxteTixService.replays[replayID]).color + "&type=theme";
								break;
							case 1: // double
								if(isAway) imgname = "color="+((IxteTix.Replay.ReplayType)IxteTixService.replays[replayID]).color + "&type=double.open"; 
								else imgname = "color="+((IxteTix.Replay.ReplayType)IxteTixService.replays[replayID]).color + "&type=double"; 
								break;
							case 4:
								break;
						}

						if(imgname!=null)
						{
							// Conflict 0 draws the "yes" record image, 1 "no" and -1 "maybe". The
							// icon above is the background of that image.
							switch(irdr.GetInt32(2)) // conflict
							{
								case 0:
									conf="yes";
									break;
								case 1:
									conf="no";
									if(IxteTixService.config.showPriorities)
										replaceOver = "TITLE=\"Lowest channel # wins when priorities are same.\"";;
									break;
								case -1:
									conf="maybe";
									break;
							}
							recordImage="<IMG SRC=\"/img/guideimage/?color="+conf + "&type=record\" style=\"background-image: url(/img/guideimage/?" + imgname +"); background-repeat: no-repeat; background-position:center center\"" + replaceOver + ">";
						}

						string recDay1 = " Scheduled to record on " + IxteTixService.GetRecordDays(daysOfWeek);
						string eachConflictColor="black";
						// unixduration is in seconds and the pads are in minutes: 1800 s with
						// PrePad 1 and PostPad 2 gives 30+1+2 = 33, shown as "33m".
						int duration = (irdr.GetInt32(6) / 60) + irdr.GetInt32(11) + irdr.GetInt32(12);
						string durString = Convert.ToString(duration);
						
						durString += "m";
						// Conflict 1 is drawn red, -1 yellow, and any other value black.
						if(irdr.GetInt32(2) == 1)
							eachConflictColor = "red";
						if(irdr.GetInt32(2) == -1)
							eachConflictColor = "yellow";
						// Hover text: the title in italics, then ": subtitle" when present, then
						// the description unless away mode is on, then the duration and the days.
						string optionText = "<i>" + HttpUtility.HtmlEncode(sqlUnEscape(irdr.GetString(3)));
						if (irdr.IsDBNull(4))
						{
							optionText += "</i>";
						}
						else
						{
							optionText = optionText + ": " + HttpUtility.HtmlEncode(sqlUnEscape(irdr.GetString(4))) + "</i>";
						}						
						
						if (!IxteTixService.config.awayMode && !irdr.IsDBNull(5))
							optionText = optionText + "<BR>" + HttpUtility.HtmlEncode(sqlUnEscape(irdr.GetString(5)));

						
						optionText = optionText + "<BR>" + durString + "<BR>" + recDay1;

						// The start moves back by PrePad minutes: unixtime 1000000 with PrePad 2
						// gives 999880.
						int shTime = (irdr.GetInt32(1)) - (irdr.GetInt32(11) * 60);


						DateTime shTime2 = IxteTixService.MakeTime(shTime);
						DateTime showTime = IxteTixService.MakeTime(shTime).ToLocalTime();

						// Only the day of the month is compared with the previous entry's.
						if((showTime.Day != curday.Day) || first == true)
						{
							#region insert day split row
							body.AppendFormat("<TR><TD COLSPAN=\"" + columns + "\" BGCOLOR=\"#214563\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"3\" COLOR=\"WHITE\"><b>{0:dddd, MMM d, yyyy}</b></FONT></TD></TR>", showTime);
							curday = showTime;
							first = false;
							#endregion
						}

						string auxBegin = null;
						// {5} is filled with the priority (column 8). Without priorities auxBegin
						// is null, so that cell drops out of the format.
						if(IxteTixService.config.showPriorities)
							auxBegin = "<TD BGCOLOR=\"" + bgname2 + "\" ALIGN=\"RIGHT\">{5}</TD>";
						string showDetail = "";
						// The default link opens a title search in a new window. The closing quote
						// and the target attribute are built into this value because it is placed
						// inside HREF="...".
						string openDetail = "/manage/ShowSearch?option=is&field=title&showtitle=" + HttpUtility.HtmlAttributeEncode(sqlEscape(irdr.GetString(3))) + "\" target=\"_blank\"";
						string openDetail2 = "javascript://";

						// With SuppressTimes on, the time is shown only when the start is later
						// than the previous row's. lastDate starts a day before now, so the first
						// row always shows its time.
						if(showTime > lastDate || !suppressTimes)
							showDetail = showTime.ToString("h:mm tt");
						
						// A conflicted double entry that is not away gets a popup to SlotRequest
						// for changing it. Title, subtitle and description are hex-encoded, then
						// URL-encoded.
						if(irdr.GetInt32(2) == 1 && irdr.GetInt32(13) == 1 && !isAway)
						{
							openDetail = "javascript:popUp('/manage/SlotRequest?ShowTime=" + irdr.GetInt32(1) + "&tmsid=" + irdr.GetInt32(7) + "&year=" + shTime2.Year + "&month=" + shTime2.Month + "&day=" + shTime2.Day + "&hour=" + shTime2.Hour + "&minute=" + shTime2.Minute + "&duration=" + duration + "&title=" + HttpUtility.UrlEncode(EncodeHex(sqlUnEscape(irdr.GetString(3)))) + "&subtitle=" + (irdr.IsDBNull(4) ? "" : HttpUtility.UrlEncode(EncodeHex(sqlUnEscape(irdr.GetString(4))))) + "&description=" + (irdr.IsDBNull(5) ? "" : HttpUtility.UrlEncode(EncodeHex(sqlUnEscape(irdr.GetString(5))))) + "&Action=Change&channelID=" + tuning + "&daysofweek=" + daysOfWeek + "&category=" + category + "&prepad=" + irdr.GetInt32(11) + "&postpad=" + irdr.GetInt32(12) + "&keep=" + irdr.GetInt32(20) + "&replayid=" + HttpUtility.UrlEncode(replayID) + "')";
						}

						// The same popup goes to openDetail2 when the replay type in column 19 is
						// 5000 or more.
						if(irdr.GetInt32(19) >= 5000 && irdr.GetInt32(13) == 1 && !isAway)
						{
							openDetail2 = "javascript:popUp('/manage/SlotRequest?ShowTime=" + irdr.GetInt32(1) + "&tmsid=" + irdr.GetInt32(7) + "&year=" + shTime2.Year + "&month=" + shTime2.Month + "&day=" + shTime2.Day + "&hour=" + shTime2.Hour + "&minute=" + shTime2.Minute + "&duration=" + duration + "&title=" + HttpUtility.UrlEncode(EncodeHex(sqlUnEscape(irdr.GetString(3)))) + "&subtitle=" + (irdr.IsDBNull(4) ? "" : HttpUtility.UrlEncode(EncodeHex(sqlUnEscape(irdr.GetString(4))))) + "&description=" + (irdr.IsDBNull(5) ? "" : HttpUtility.UrlEncode(EncodeHex(sqlUnEscape(irdr.GetString(5))))) + "&Action=Change&channelID=" + tuning + "&daysofweek=" + daysOfWeek + "&category=" + category + "&prepad=" + irdr.GetInt32(11) + "&postpad=" + irdr.GetInt32(12) + "&keep=" + irdr.GetInt32(20) + "&replayid=" + HttpUtility.UrlEncode(replayID) + "')";
						}
						// Away entries use openDetail2 whether conflicted or not.
						if(isAway)
							openDetail = openDetail2;
						
						// Theme entries search for titles containing the text in both fields,
						// whatever the conflict state.
						if(irdr.GetInt32(13) == 2)
						{
							openDetail = "/manage/ShowSearch?option=contains&field=both&showtitle=" + HttpUtility.HtmlAttributeEncode(sqlEscape(irdr.GetString(3))) + "\" target=\"_blank\"";
							openDetail2 = openDetail;
						}
						// Conflicted rows use openDetail and all others use openDetail2. The
						// quotes are stripped from the hover text so it cannot break the quoted
						// popup() argument. The DIV id joins rowIndex and zz with no separator.
						body.AppendFormat("<TR><TD BGCOLOR=\"" +  bgname2 + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + eachConflictColor + "\">{0}</FONT></TD><TD BGCOLOR=\"" + bgname2 + "" + "\"><DIV ID=\"D" + rowIndex + "" + zz + "\"><A onmouseover=\"popup('{6}','lavender')\" onmouseout=\"kill()\" HREF=\"{7}\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + eachConflictColor + "\">{1}</FONT></A></DIV></TD>" + auxBegin + "<TD BGCOLOR=\"" + bgname2 + "\" ALIGN=\"RIGHT\">{3}</TD><TD BGCOLOR=\"" + bgname2 + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + eachConflictColor + "\">{2:h:mm tt}</FONT></TD><TD BGCOLOR=\"" + bgname2 + "\" ALIGN=\"RIGHT\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"" + eachConflictColor + "\">{4}</FONT></TD></TR>",  irdr.GetInt32(0),
						HttpUtility.HtmlEncode(sqlUnEscape(irdr.GetString(3))), showDetail, recordImage, durString, irdr.GetString(8),
						HttpUtility.HtmlEncode(optionText.Replace("'","").Replace("\"","")), (irdr.GetInt32(2) == 1 ? openDetail : openDetail2));

						// Row colors alternate between the two shades.
						if(bgname2.Equals("#9999FF")) 
							bgname2 = "#CCCCFF"; 
						else 
							bgname2 = "#9999FF";

						rowIndex++;
						
						// The next row's time is compared with this one.
						lastDate = showTime;
					}
					// The reader is closed before cmd runs the next replay's query.
					irdr.Close();
					body.Append("</TABLE></TD>");
					#endregion
				}
				// Only reads happen here, so the commit just ends the transaction. An exception
				// skips the commit; the catch closes the connection.
				dbTrans.Commit();
				conn.Close();
				conn=null;

				body.Append("</TR></TABLE>");
				#endregion

				return body.ToString();
			}
			catch(Exception e)
			{
				// The error is logged and a short message is returned in place of the table.
				IxteTixService.DebugLogger.Log("ToDo: "+e);
				if(conn != null)
					conn.Close();
				return "\n<SCRIPT language=JavaScript>contentTop();</SCRIPT><BR>Unable to display the ToDoList.  Please try again";
			}
		}
	}
	#endregion
}
