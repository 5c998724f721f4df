/*
 * Builds an in-memory TV guide from a SQLite database. For a replay's three inputs it loads each
 * station's programs that overlap a six-hour window. It also loads cast lists on a background
 * thread and downloads a show's index, event and video files on another thread once any running
 * download ends. Small helpers cover quote unescaping, hex text encoding, array growth and
 * guide-file version detection. A comparer orders object arrays by the int in their first slot.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Timers;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Threading;
using System.IO;
using System.Text;

using Finisar.SQLite;

using IxteTix;
using IxteTix.Replay;

namespace IxteTix
{
	public partial class GuideServerPlugin
	{
		private static int CAP_HANDLES_BOTH = 0;
		private static int VERSION_HANDLES_BOTH = 12;
		// Served on the ISP port too.
		private static bool secondaryWeb = true;
		private static int todoStart = 0;
		private static int todoDur = 0;
		private static System.Timers.Timer updateTimer = null;

		/// <summary>
		/// Static download parameters read by DownloadThread; they must be set before DoDownLoad
		/// starts the thread, and because they are static every instance shares one pending
		/// download.
		/// </summary>
		private static string dlshowID = "";
		private static string dlreplayIP = "";
		private static string dlFileName = "";
		private static long dlmpegsize = 0;

		/// <summary>
		/// Rebuilds guideData as a SortedList keyed by channel number, whose values are object[] {
		/// SortedList of GuideEntry keyed by start time, station id, callsign }; a null or empty
		/// replay leaves it empty.
		/// </summary>
		private void LoadGuideData(int year, int month, int day, int hour, string replay)
		{
			SQLiteConnection mydbconn = IxteTixService.OpenDatabase();
			SQLiteCommand mydbcommand = mydbconn.CreateCommand();
			IDbTransaction transaction = mydbconn.BeginTransaction();

			try
			{
				guideData = new SortedList();
				if(replay == null || replay.Equals(""))
				{
					transaction.Commit();
					mydbconn.Close();
					return;
				}

				// Runs three passes, 0, 1000 and 2000, one per replay input, and the pass value
				// also offsets channel numbers so the three inputs do not collide.
				for(int tunerwindowslice=0; tunerwindowslice < 3000; tunerwindowslice+=1000)
				{
					string wirnsline = "";
					switch(tunerwindowslice)
					{
						case 0:
							wirnsline = ((ReplayType)(IxteTixService.replays[replay])).input1;
							break;
						case 1000:
							wirnsline = ((ReplayType)(IxteTixService.replays[replay])).input2;
							break;
						case 2000:
							wirnsline = ((ReplayType)(IxteTixService.replays[replay])).input3;
							break;
						default:
							wirnsline = ((ReplayType)(IxteTixService.replays[replay])).input1;
							break;
					}

					// the guide's times are in GMT. so, .ToUniversalTime() is needed.
					DateTime dt = new DateTime(year, month, day, hour, 0, 0, 0).ToUniversalTime();
					DateTime baseEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
					// Ticks are 100-nanosecond units, so dividing the tick difference by
					// 10,000,000 gives Unix seconds; for example 1970-01-02 00:00 UTC gives 86400.
					int start = (int)((dt.Ticks-baseEpoch.Ticks)/10000000);
					// 21600 seconds is six hours.
					int end = start + 21600;
					// Doubling each single quote keeps the lineup name a single SQL string
					// literal.
					string safeLine = (wirnsline == null) ? null : wirnsline.Replace("'", "''");
					// Selects programs that overlap [start, end). With start 3600 and end 25200, a
					// show at 3000 lasting 900 ends at 3900 and is included. Program ids beginning
					// with MR are excluded, and columns 6 to 10, 18 and 20 are null placeholders.
					string sqlcommand = "SELECT c.channel, a.unixtime, a.unixduration, b.title, b.subtitle, b.description, null, null, null, null, null, b.starRating, b.year, a.partNumber, a.partTotal, a.closeCaptioned, a.hdtv, a.repeat, null, b.mpaarating, null, c.station, d.callsign, a.program, b.originalAirDate FROM schedules as a, programs as b, lineupmaps as c, stations as d WHERE c.name='" + safeLine + "' AND a.station=c.station AND c.station=d.id AND a.program=b.id AND a.program NOT LIKE 'MR%' AND unixtime < " + end + " AND (unixtime+unixduration) >= " + start;
					IxteTixService.SQLLogger.Log(sqlcommand);
					mydbcommand.CommandText = sqlcommand;
					IDataReader myreader = mydbcommand.ExecuteReader();

					string prevStation = "";
					while(myreader.Read())
					{
						int station;
						// Channels of 1000 or more are kept as they are; lower ones get the pass
						// offset, so channel 7 on the second input becomes 1007.
						if(myreader.GetInt32(0) >= 1000)
						{
							station = myreader.GetInt32(0);
						}
						else
						{
							station = (myreader.GetInt32(0) + tunerwindowslice);
						}
						if(!station.Equals(prevStation))
						{
							// The first row for a channel creates its entry, with station id
							// (column 21) and callsign (column 22) taken from that row.
							if(!guideData.ContainsKey(station))
							{
								SortedList tempTimes = new SortedList();
                                guideData.Add(station, new object[] { tempTimes, myreader.GetInt32(21), myreader.GetString(22) });
							}
						}

						object [] tempGuideData = (object[])guideData[station];
						SortedList timeEntry = (SortedList)tempGuideData[0];
						GuideEntry temp = new GuideEntry();

						// Column 23, the program id, is also the key into the cast lists filled by
						// LoadCastThread.
						temp.ProgramID = myreader.GetString(23);

						temp.Time = myreader.GetInt32(1);
						temp.Duration = myreader.GetInt32(2);
						temp.ChannelTuning = station;
						temp.Title = myreader.IsDBNull(3)?"":sqlUnEscape(myreader.GetString(3));
						// Round-tripping through the system default encoding turns characters it
						// cannot represent into its replacement character.
						temp.Title = Encoding.Default.GetString(Encoding.Default.GetBytes(temp.Title));
						temp.EpTitle = myreader.IsDBNull(4)?"":sqlUnEscape(myreader.GetString(4));
						temp.EpTitle = Encoding.Default.GetString(Encoding.Default.GetBytes(temp.EpTitle));
						temp.Description = myreader.IsDBNull(5)?"":sqlUnEscape(myreader.GetString(5));
						temp.Description = Encoding.Default.GetString(Encoding.Default.GetBytes(temp.Description));
						// The cast fields are empty strings when the program id has no entry in
						// the matching list.
						temp.Actors = (actorsList.ContainsKey(myreader.GetString(23))) ? actorsList[myreader.GetString(23)].ToString() : "";
						// The query selects null in column 8, so this yields an empty string; the
						// same holds for column 18 below.
						temp.Categories = myreader.IsDBNull(8)?"":sqlUnEscape(myreader.GetString(8));
						temp.Guests = (guestsList.ContainsKey(myreader.GetString(23))) ? guestsList[myreader.GetString(23)].ToString() : "";
						temp.Producer = (producersList.ContainsKey(myreader.GetString(23))) ? producersList[myreader.GetString(23)].ToString() : "";
						temp.Director = (directorsList.ContainsKey(myreader.GetString(23))) ? directorsList[myreader.GetString(23)].ToString() : "";
						temp.starRating = myreader.IsDBNull(11)?"":sqlUnEscape(myreader.GetString(11));
						temp.year = myreader.IsDBNull(12)?"":sqlUnEscape(myreader.GetString(12));

						// Flags are stored as text and compared case-insensitively with "true".
						if(myreader.GetString(15).ToLower() == "true")
						{
							temp.CC = true;
						}
						else    //Our schema doesn't allow booleans to be null.
						{
							temp.CC = false;
						}

						if(myreader.GetString(16).ToLower() == "true")
						{
							temp.HDTV = true;
						}
						else    //Our schema doesn't allow booleans to be null.
						{
							temp.HDTV = false;
						}

						if(myreader.GetString(17).ToLower() == "true")
						{
							temp.Repeat = 1;
						}
						else    //Our schema doesn't allow booleans to be null.
						{
							temp.Repeat = 0;
						}                    

						temp.tvRating = myreader.IsDBNull(18)?"":sqlUnEscape(myreader.GetString(18));
						temp.mpaaRating = myreader.IsDBNull(19)?"":sqlUnEscape(myreader.GetString(19));
						temp.tmsID = myreader.GetInt32(21);
						temp.originalAirDate = myreader.IsDBNull(24)?"":sqlUnEscape(myreader.GetString(24));

						try
						{
							// When two rows share a start time on one channel, the first is kept
							// and later ones are dropped.
							if(!timeEntry.ContainsKey(temp.Time))
							{
								timeEntry.Add(temp.Time, temp);
							}
						}
						catch(System.NullReferenceException)
						{
						}
                        // Stores the same time list again, with station id and callsign from the
                        // current row.
                        guideData[station] = new object[] { timeEntry, myreader.GetInt32(21), myreader.GetString(22) };
					}
                    myreader.Close();
				}
			}
			catch(Exception ex)
			{
				IxteTixService.DebugLogger.Log("LoadGuideData(): " + ex);
			}

			// Commit and close run after the catch as well, so the connection is closed even when
			// a query throws.
			transaction.Commit();
			mydbconn.Close();
			mydbconn = null;
		}

		/// <summary>
		/// Loads the four cast lists on a separate thread; LoadGuideData reads them by program id.
		/// </summary>
		public void LoadCastThread()
		{
			loadCastThread = new Thread(new ThreadStart(this.TriggerLoadCast));
			loadCastThread.Start();
		}

		private void TriggerLoadCast()
		{
			// Fills actors, guests, producers and directors through out parameters, replacing the
			// current lists.
			IxteTixService.LoadCast(out actorsList, out guestsList, out producersList, out directorsList);
		}

		/// <summary>
		/// Page markup for a tooltip that follows the mouse. popup(msg, bak) shows msg in a table
		/// with background bak, turns each '~' into an apostrophe and uses a default text when msg
		/// is empty; kill hides it by moving it 1000 pixels up.
		/// </summary>
		private static string pupWindow = 
	@"<style type=""text/css"">
<!--
#pup {position:absolute; visibility:hidden; z-index:200; width:130; }
//-->
</style>
			                

<script type=""text/javascript"">
var Xoffset=-60;        // modify these values to ...
var Yoffset= 20;        // change the popup position.
var popwidth=250;       // popup width
var bcolor=""darkgray"";  // popup border color
var fcolor=""black"";     // popup font color
var fface=""verdana"";    // popup font face
document.write(""<DIV ID='pup'></DIV>"");
var iex=(document.all);
var nav=(document.layers);
var old=(navigator.appName==""Netscape"" && !document.layers && !document.getElementById);
var n_6=(window.sidebar);
var skin;
if(nav) skin=document.pup;
if(iex) skin=pup.style;
if(n_6) skin=document.getElementById(""pup"").style;
var yyy=-1000;
if(nav)document.captureEvents(Event.MOUSEMOVE);
if(n_6) document.addEventListener(""mousemove"",get_mouse,true);
if(nav||iex)document.onmousemove=get_mouse;
function get_mouse(e)
{
  var x,y;
  if(nav || n_6) x=e.pageX;
  if(iex) x=event.x+document.body.scrollLeft;
  if(nav || n_6) y=e.pageY;
  if(iex)
  {
    y=event.y;
    if(navigator.appVersion.indexOf(""MSIE 4"")==-1)
      y+=document.body.scrollTop;
  }
  if(iex || nav)
  {
    skin.top=y+yyy;
    skin.left=x+Xoffset;
  }
  if(n_6)
  {
    skin.top=(y+yyy)+""px"";
    skin.left=x+Xoffset+""px"";
  }    
  nudge(x);
}
function nudge(x)
{
  var extreme,overflow,temp;
  if(iex) extreme=(document.body.clientWidth-popwidth);
  if(n_6 || nav) extreme=(window.innerWidth-popwidth);
  if(parseInt(skin.left)>extreme)
  {
    overflow=parseInt(skin.left)-extreme;
    temp=parseInt(skin.left);
    temp-=overflow;
    if(nav || iex) skin.left=temp;
    if(n_6)skin.left=temp+""px"";
  }
  if(parseInt(skin.left)<1)
  {
    overflow=parseInt(skin.left)-1;
    temp=parseInt(skin.left);
    temp-=overflow;
    if(nav || iex) skin.left=temp;
    if(n_6)skin.left=temp+""px"";
  }
}
function popup(msg,bak)
{
  var realMsg = new String();
  realMsg = msg;
  if(realMsg.length == 0) { realMsg = 'No Description Available'; }
  var re = new RegExp('~', 'gi');
  msg = realMsg.replace(re, '\'');
  var content=""<TABLE WIDTH='""+popwidth+""' BORDER='1' BORDERCOLOR=""+bcolor+"" CELLPADDING=2 CELLSPACING=0 ""+""BGCOLOR=""+bak+""><TD ALIGN='center'><FONT COLOR=""+fcolor+"" FACE=""+fface+"" SIZE='2'>""+msg+""</FONT></TD></TABLE>"";
  if(old)
  {
    alert(msg);
    return;
  }
  yyy=Yoffset;
  skin.width=popwidth;
  if(nav)
  {
    skin.document.open();
    skin.document.write(content);
    skin.document.close();
    skin.visibility=""visible"";
  }
  if(iex)
  {        
    pup.innerHTML=content;
    skin.visibility=""visible"";
  }  
  if(n_6)
  {   
    document.getElementById(""pup"").innerHTML=content;
    skin.visibility=""visible"";
  }
}
function kill()
{
  if(!old)
  {
    yyy=-1000;
    skin.visibility=""hidden"";
    skin.width=0;
  }
}
//-->
</script>";

		private string sqlEscape(string toescape)
		{
			return IxteTixService.sqlEscape(toescape);
		}

		/// <summary>
		/// Turns each '~' back into an apostrophe; null is returned as null.
		/// </summary>
		protected string sqlUnEscape(string toescape)
		{
			if(toescape != null)
			{
				return toescape.Replace("~", "\'");			
			}
			return null;
		}

		/// <summary>
		/// Reads the whole guide file and maps the int read from its first four bytes to a format
		/// number. 196609 gives 1 and 327681 gives 2; any other value, including 2, gives 3.
		/// </summary>
		private int CheckVersion(string guideFile)
		{
			FileStream guidestream = File.OpenRead(guideFile);
			byte [] buffer = new byte[guidestream.Length];
			guidestream.Read(buffer, 0, (int)guidestream.Length);
			guidestream.Close();
			
			int version = ReplayByteToInt(buffer, 0, 4);

			switch(version)
			{
				case 196609:
					return 1;
				case 327681:
					return 2;
				case 2:
					return 3;
				default:
					return 3;
			}
		}

		private void DoDownLoad()
		{
			DLThread = new System.Threading.Thread(new System.Threading.ThreadStart(DownloadThread));
			DLThread.Start();
		}

		/// <summary>
		/// Downloads the show's .ndx, .evt and .mpg files in that order from /Video/&lt;show id&gt;
		/// on the replay to local names built from dlFileName. Only the mpg download is given the
		/// expected size. Errors end the sequence silently, and the status returns to IDLE either
		/// way.
		/// </summary>
		private void DownloadThread()
		{
			
			try
			{
				// Polls every five seconds until no other download is running.
				while(IxteTixService.isDownloading)
				{
					System.Threading.Thread.Sleep(5000);
				}
				fileStuff = new FileStuff("/Video/"+dlshowID+".ndx",  dlreplayIP, "\\"+dlFileName+".ndx");
				fileStuff.DownLoadFile();

				fileStuff = new FileStuff("/Video/"+dlshowID+".evt", dlreplayIP, "\\"+dlFileName+".evt");
				fileStuff.DownLoadFile();

				fileStuff = new FileStuff("/Video/"+dlshowID+".mpg", dlreplayIP, "\\"+dlFileName+".mpg", dlmpegsize);
				fileStuff.DownLoadFile();
			}
			catch(Exception)
			{
			}
			IxteTixService.ixtetixStatus = "IDLE";
		}

		/// <summary>
		/// Returns a new array that is size bytes longer, with the old contents copied in; a 4-byte
		/// array grown by 2 gives 6 bytes whose last two are zero.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size)
		{
			byte[] array1 = new byte[array.Length + size];
			Array.Copy(array, array1, array.Length);
			return array1;
		}

		/// <summary>
		/// Writes each character as two lowercase hex digits, so "Hi" becomes "4869". A character
		/// above 255 makes Convert.ToByte throw; the error is logged and the digits so far are
		/// returned.
		/// </summary>
		protected string EncodeHex(string input)
		{
			StringBuilder sb = new StringBuilder();
			if(input.Length > 0)
			{
				try
				{
					for(int j = 0; j < input.Length; j++)
					{
						sb.AppendFormat("{0:x2}", Convert.ToByte(input.ToCharArray()[j]));
					}
				}
				catch(Exception ex)
				{
					IxteTixService.DebugLogger.Log("EncodeHex(): " + ex);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reads two hex digits per character, so "4869" becomes "Hi". Odd-length input makes
		/// Substring throw on the last digit.
		/// </summary>
		protected string DecodeHex(string input)
		{
			StringBuilder sb = new StringBuilder();
			for(int j = 0; j < input.Length; j+=2)
			{
				sb.Append((char)Convert.ToInt32(input.Substring(j, 2), 16));
			}
			return sb.ToString();
		}
	}

    /// <summary>
    /// Orders object[] entries ascending by the boxed int in slot 0; anything else makes the casts
    /// throw.
    /// </summary>
    internal class ToDoSort : IComparer
    {

        int IComparer.Compare(Object x, Object y)
        {
            object[] ot1 = (object[]) x;
            object[] ot2 = (object[]) y;

            return ((int)ot1[0]).CompareTo((int)ot2[0]);
        }
    }
}

/// <summary>
/// Three static tables declared without initializers, so each is null until assigned.
/// </summary>
internal class LookupTables
{
	internal static Hashtable PrimaryTable;
	internal static Hashtable SecondaryTable;
	internal static Hashtable TertiaryTable;
}
