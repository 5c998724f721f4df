/*
 * Scrapes a pay-per-view listings website into a Listings object of channels and programmes,
 * keeping the local SQLite lineup tables in step. FetchListings runs the steps in the order each
 * one needs. Login starts a cookie session, posts the provider form and collects station ids,
 * tuning numbers and dates. ValidateChannels builds a Channel per station and records the ones
 * found in the lineup in DDtmsIDs. FetchAllPPVTitles requests grid pages for those stations to
 * gather program ids and names, and FetchTitleData turns each detail page into Programme entries.
 * State lives in instance fields that FreeMemory resets.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Collections;
using System.Security.Cryptography;
using System.Data;
using Microsoft.Win32;
using Finisar.SQLite;
using IxteTix.Xmltv;
using IxteTix.DataDirect;
using IxteTix.Logger;

namespace IxteTix.PPV.DishNetwork
{
	/// <summary>
	/// Station ids whose call sign is six characters starting with PPV, or is exactly PPVP;
	/// &amp;&amp; binds tighter than ||, which gives those two cases.
	/// </summary>
	internal  class DishPPVStrip
	{
		ArrayList stripList;
		public bool Contains(string toCheck)
		{
			return stripList.Contains(toCheck);

		}
		
		public DishPPVStrip(DataDirectListings ddListings)
		{
			stripList=new ArrayList();
			for(int i=0;i<ddListings.xtvdDocument.xtvd.stations.station.Length;i++)
			{
				if(ddListings.xtvdDocument.xtvd.stations.station[i].callSign.StartsWith("PPV") && ddListings.xtvdDocument.xtvd.stations.station[i].callSign.Length == 6 || ddListings.xtvdDocument.xtvd.stations.station[i].callSign.StartsWith("PPVP") && ddListings.xtvdDocument.xtvd.stations.station[i].callSign.Length == 4) 
				{
					stripList.Add(ddListings.xtvdDocument.xtvd.stations.station[i].id);
				}


			}
		}
	}

	public class DishParser
	{
		/// <summary>
		/// Shared by every request, so the session cookie set by the start page goes with the login
		/// post and all later page requests.
		/// </summary>
		private CookieContainer	DishCookieContainer;
		private HttpWebRequest	DishPPVRequest = null;
		private HttpWebResponse	DishPPVResponse = null;
		/// <summary>
		/// Station id string to call sign "PPV" plus tuning number; filled by Login, read by
		/// ValidateChannels and FetchAllPPVTitles.
		/// </summary>
		private Hashtable		DishPPVTMSIDs = null;
		/// <summary>
		/// Accepted date in month/day/year form to the option text after it; filled by Login.
		/// </summary>
		private Hashtable		DishPPVDates = null;
		/// <summary>
		/// Station id to channel number, rebuilt by ValidateChannels for stations found in
		/// lineupmaps; FetchAllPPVTitles fetches only these. Null until ValidateChannels runs.
		/// </summary>
		private SortedList		DDtmsIDs = null;
		private Listings		DishPPVListings = null;
		private Channel[]		DishChannels = null;
		private Programme[]		DishPrograms = null;
		/// <summary>
		/// Program id to name; the first name seen for an id is kept.
		/// </summary>
		private Hashtable			DishPPVTitles = null;
		/// <summary>
		/// Every seventh accepted date, starting with the first; each one starts a grid request in
		/// FetchAllPPVTitles.
		/// </summary>
		private ArrayList			DishWeekDayList=null;
		/// <summary>
		/// Sent in the default login form, so it must be set before FetchListings.
		/// </summary>
		private string timezone="Eastern";
		public string Timezone
		{
			get{return timezone;}
			set{timezone=value;}
		}

		/// <summary>
		/// Matches a line holding a small font tag and a bold month name and day followed by a
		/// colon, captured as monthday; getDuration and FetchTitleData expect that date's
		/// comma-separated times on the next line.
		/// </summary>
		private string dateRegexStr = "font.SIZE=.-1.*<b>(?<monthday>\\w+\\s+\\d+):";

		/// <summary>
		/// The login response page; ValidateChannels searches it again for tuning numbers.
		/// </summary>
		private string GridAll = "";

		/// <summary>
		/// Doubles each single quote so the value stays inside one quoted SQL string literal; null
		/// passes through, and concatenating null into SQL text adds nothing.
		/// </summary>
		private static string SqlEscape(string value)
		{
			return value == null ? null : value.Replace("'","''");
		}

		private string SendPostRequest (Uri destination, byte[] requestBytes)
		{
			return SendRequest(destination,"POST",requestBytes);
		}
		private string SendGetRequest (Uri destination)
		{
			return SendRequest(destination,"GET",null);
		}
		/// <summary>
		/// Creates a new request per call, sharing the cookie container. A redirect status is
		/// followed by recursing with a GET to the Location header, so a redirected POST loses its
		/// body; any other response returns the whole body as a string.
		/// </summary>
		private string SendRequest (Uri destination, string requestMethod, byte[] requestBytes)
		{
			DishPPVRequest = (HttpWebRequest)HttpWebRequest.Create(destination);
			DishPPVRequest.Method					= requestMethod;
			DishPPVRequest.UserAgent				= "Mozilla/5.0 (X11; U; Linux i786; en-US; rv:1.5) Gecko/20040130 Firebox/0.8";
			DishPPVRequest.Accept					= "text/html";
			DishPPVRequest.KeepAlive				= false;
			DishPPVRequest.CookieContainer			= DishCookieContainer;
			if(requestBytes != null) 
			{
				DishPPVRequest.ContentLength		= requestBytes.Length;
				DishPPVRequest.ContentType			= "application/x-www-form-urlencoded";
			}

			try
			{
				if(requestBytes != null) 
				{ 
					Stream RequestStream			= DishPPVRequest.GetRequestStream();
					RequestStream.Write (requestBytes,0,requestBytes.Length);
					RequestStream.Close();
				}

				DishPPVResponse						= (HttpWebResponse)DishPPVRequest.GetResponse();
			
				// Rebuild the CookieContainer so I can transfer to new Url Requests
				DishCookieContainer					= DishPPVRequest.CookieContainer;


				if(DishPPVRequest.HaveResponse)
				{
				
					HttpStatusCode responsecode = DishPPVResponse.StatusCode;
					if(responsecode == HttpStatusCode.Found || responsecode == HttpStatusCode.Redirect || responsecode == HttpStatusCode.Moved || responsecode == HttpStatusCode.MovedPermanently)
					{
						destination=new Uri(DishPPVResponse.Headers["Location"].ToString());
						return SendGetRequest(destination);
					}
					else
					{
						StreamReader sr					= new StreamReader(DishPPVResponse.GetResponseStream());
						string s						= sr.ReadToEnd();
						sr.Close();

						return s;
					}
				}
				else
				{
					throw new Exception("DishParser Host Unavaliable Exception.");
				}
			}
			catch(WebException e)
			{
				// Only WebException is wrapped, kept as the inner exception; other exceptions
				// propagate as thrown.
				throw new Exception("Exception occured while fetching Dish PPV Listings.",e);
			}
		}
		
		/// <summary>
		/// Reads settings from two registry keys, which must exist since GetValue is called on them
		/// directly; each value has a default. Always returns true; failures reach FetchListings as
		/// exceptions.
		/// </summary>
		private bool Login()
		{
			RegistryKey GeneralConfigKey		= Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration");
			RegistryKey PPVConfigKey			= Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\ppv");			
			
			// Caps how many dates from today on are kept; the default is 12.
			int	DishPPVDaysMax						= Convert.ToInt32((string)GeneralConfigKey.GetValue("datadirectdays", "12"));
			string StartURL						= (string)PPVConfigKey.GetValue("StartURL", "http://dishnetwork.tvlistings.zap2it.com/dishsite/");
			string LoginURL						= (string)PPVConfigKey.GetValue("LoginURL", "http://dishnetwork.tvlistings.zap2it.com/dishsite/highlights.asp");
			string ppvtmsRegex					= (string)PPVConfigKey.GetValue("ppvtmsRegex", "<option value=\"(?<tmsid>\\d+?)\">PPV (?<channelname>[0-9]*?)</option>");
			string dishptmsRegex				= (string)PPVConfigKey.GetValue("dishptmsRegex", "<option value=\"(?<tmsid>\\d+?)\">DISHP(?<channelname>([0-9]|P)[0-9]?)</option>");
			string DateRegex				= (string)PPVConfigKey.GetValue("dateRegex", "<option(\\s*)(selected)*(\\s*)value=\"(?<date>\\d+/\\d+/\\d+?)\">(?<datestring>.*)");
			GeneralConfigKey.Close();

			#region HTTP Request for Login URL
			// Connect to the initial page to get a session cookie.
			SendGetRequest(new Uri(StartURL));
			#endregion HTTP Login Request


			#region Construct Login String
			// A loginString value in the registry replaces the whole form, including the timezone.
			string LoginString	= (string)PPVConfigKey.GetValue("loginString", "provider=421%7CDish+AT50&timezone="+timezone+"&goButton=Go");
			#endregion Construct Login String

			#region HTTP Request for Listing List URL.
			//This fetches the local headends for PPVs.
			string Response		= SendPostRequest(new Uri(LoginURL),Encoding.Default.GetBytes(LoginString));
			string tmsid		= null;
			string channel		= "-1";
			GridAll				= Response;

			Regex FindProgramNum	= new Regex(ppvtmsRegex,RegexOptions.IgnoreCase | RegexOptions.Compiled);
			foreach(Match match1 in FindProgramNum.Matches(Response))
			{
				tmsid = match1.Groups["tmsid"].Value;
				// The station id appears only in the default pattern; a channelRegex registry
				// value is used unchanged for every station.
				string channelRegex	= (string)PPVConfigKey.GetValue("channelRegex", "station_num="+tmsid+"\"><font face=\"arial,helvetica\" size=\"-1\" color=\"#ffffff\"><b>(?<tuning>\\d+)<br><nobr>PPV");
				Regex FindChannel = new Regex(channelRegex);
				// The last match wins; if nothing matches, channel is "-1".
				channel = "-1";
				foreach(Match channelMatch in FindChannel.Matches(GridAll)) channel = channelMatch.Groups["tuning"].Value.ToString();
				try
				{
					// Station id 12345 with tuning 501 is stored as "PPV501", and with no tuning
					// match as "PPV-1". Hashtable.Add throws on a repeated id, so the first entry
					// is kept.
					DishPPVTMSIDs.Add(string.Format("{0}",tmsid),string.Format("PPV{0}",channel));
				}
				catch(Exception)
				{
					// Its in there, Tuning Numbers for PPV channels can not change as they exist in ads.
					// And should not effect the schedule, should be safe to ignore.
				}
			}
			PPVConfigKey.Close();

			Regex FindProgramDates	= new Regex(DateRegex);
			int days = 0;
			foreach(Match match3 in FindProgramDates.Matches(Response))
			{
				try
				{
					string[] mdyarray = match3.Groups["date"].Value.ToString().Split('/');
					// The parts are taken as month, day and year, in that order.
					DateTime test = new DateTime(int.Parse(mdyarray[2]),int.Parse(mdyarray[0]),int.Parse(mdyarray[1]));
					// Only dates from today on count, and days counts only the accepted ones, so
					// at most DishPPVDaysMax are stored.
					if(test >= DateTime.Today && days < DishPPVDaysMax)
					{
						// Accepted dates 0, 7, 14 and so on join DishWeekDayList; with the default
						// cap of 12, that is the first and the eighth.
						if((days%7)==0) DishWeekDayList.Add(string.Format("{0}",match3.Groups["date"].Value));
						DishPPVDates.Add(string.Format("{0}",match3.Groups["date"].Value),string.Format("{0}",match3.Groups["datestring"].Value));
						string.Format("{0}",match3.Groups["date"].Value);
						days++;
					}
				}
				catch(Exception)
				{
					// Dates that can not be parsed or are already listed are skipped.
				}
			}

		
			#endregion Schedule Site HTTP Request


			return true;
		}

		/// <summary>
		/// Builds the PPV Channel list and brings the lineupmaps and stations tables in line with
		/// it. PPVIDs lets the body run at most once per station id, whatever the number of dates
		/// in the outer loop. Always returns true.
		/// </summary>
		private bool ValidateChannels()
		{
			string	temptmsID				= null;
			string	tempTuning				= "-1";
			string	networkModified			= null;
			string	provider				= null;
			DDtmsIDs						= new SortedList();			
			Hashtable PPVIDs = new Hashtable();

			IDictionaryEnumerator dayEnumerator	 = DishPPVDates.GetEnumerator();	// WeekDay
			while(dayEnumerator.MoveNext())
			{
				string tmsescape		= string.Format("{0}",dayEnumerator.Key).Replace("/","%2F");

				IDictionaryEnumerator channelEnumerator= DishPPVTMSIDs.GetEnumerator();	// Channel
				while(channelEnumerator.MoveNext())
				{
					temptmsID				= string.Format("{0}",channelEnumerator.Key);

					string channelRegex		= "station_num="+temptmsID+"\"><font face=\"arial,helvetica\" size=\"-1\" color=\"#ffffff\"><b>(?<tuning>\\d+)<br><nobr>PPV";
					Regex FindChannel = new Regex(channelRegex);
					tempTuning = "-1";
					// Tuning is found again in GridAll with the default pattern, not a registry
					// one.
					foreach(Match channelMatch in FindChannel.Matches(GridAll)) tempTuning = channelMatch.Groups["tuning"].Value.ToString();
					networkModified			= "PPV"+tempTuning;
		
					// The station is kept only if "PPV" plus this tuning equals the call sign
					// Login stored, with both being "PPV501", say.
					if(!PPVIDs.ContainsKey(temptmsID) && networkModified == (string)DishPPVTMSIDs[temptmsID])
					{
						Channel newPPVChannel	= new Channel();
						// A failing int.Parse here is not caught and ends ValidateChannels, and so
						// FetchListings, with an exception.
						newPPVChannel.tmsid		= int.Parse(temptmsID);
						newPPVChannel.channelnumber	= int.Parse(tempTuning);
						newPPVChannel.callsign	= string.Format("{0}",DishPPVTMSIDs[temptmsID]); // PPVx
						newPPVChannel.displayName= string.Format("{0} {1}",tempTuning,(string)DishPPVTMSIDs[temptmsID]);
						// Tuning 501 gives "C501PPV501" followed by the fixed suffix;
						// FetchTitleData builds the same id from a detail page's channel number,
						// which links programmes to this channel.
						newPPVChannel.channelId	= string.Format("C{0}{1}.zap2it.com",tempTuning,(string)DishPPVTMSIDs[temptmsID]);
						//updating the database
						SQLiteConnection connect = IxteTixService.OpenDatabase();
						SQLiteCommand query			= connect.CreateCommand();
						try
						{
							// If several rows match, the last one wins; with none, provider keeps
							// its earlier value, which is null for the first station.
							query.CommandText		= "select provider from ppv where driver='DISH'";
							IDataReader PPVReader	= query.ExecuteReader();
							while(PPVReader.Read())
							{
								provider			= PPVReader.GetString(0);
							}
							PPVReader.Close();

							query.CommandText		= "SELECT station FROM lineupmaps WHERE name='"+ SqlEscape(provider)+"' AND channel='"+newPPVChannel.channelnumber+"'";
							PPVReader				= query.ExecuteReader();
							// An existing lineup row for this provider and channel decides. If one
							// is found, that row and any station with this call sign are replaced
							// by the PPV station, and the id goes into DDtmsIDs. If none is found,
							// only the deletes run.
							if(PPVReader.Read())
							{
								PPVReader.Close();
								DDtmsIDs.Add(Convert.ToInt32(newPPVChannel.tmsid), Convert.ToInt32(newPPVChannel.channelnumber));
								query.CommandText		= "delete from lineupmaps where name='"+SqlEscape(provider)+"' AND channel='"+newPPVChannel.channelnumber+"'";
								query.ExecuteNonQuery();
								query.CommandText		= "delete from stations where callSign='"+SqlEscape(newPPVChannel.callsign)+"'";
								query.ExecuteNonQuery();
						
								Logger.FileLogger lineupTable	= IxteTixService.SQLLogger;
								// Each insert text goes to the SQL logger before it runs.
								lineupTable.Log("insert into stations VALUES ('" +newPPVChannel.tmsid+"','"+SqlEscape(newPPVChannel.callsign)+"','"+SqlEscape(newPPVChannel.displayName)+"','"+"Local Pay-Per-View',null)");
								query.CommandText		= "insert into stations VALUES ('" +newPPVChannel.tmsid+"','"+SqlEscape(newPPVChannel.callsign)+"','"+SqlEscape(newPPVChannel.displayName)+"','"+"Local Pay-Per-View',null)";
								query.ExecuteNonQuery();
								
								Logger.FileLogger lineupmap		= IxteTixService.SQLLogger;
                                lineupmap.Log("insert into lineupmaps VALUES ('"+SqlEscape(provider)+"','"+newPPVChannel.tmsid+"','"+newPPVChannel.channelnumber+"',null,'2000-06-19', null, null, null)");
								query.CommandText		= "insert into lineupmaps VALUES ('"+SqlEscape(provider)+"','"+newPPVChannel.tmsid+"','"+newPPVChannel.channelnumber+"',null,'2000-06-19', null, null, null)";
								query.ExecuteNonQuery();
							}
							else
							{
								PPVReader.Close();
								query.CommandText		= "delete from lineupmaps where name='"+SqlEscape(provider)+"' AND channel='"+newPPVChannel.channelnumber+"'";
								query.ExecuteNonQuery();
								query.CommandText		= "delete from stations where callSign='"+SqlEscape(newPPVChannel.callsign)+"'";
								query.ExecuteNonQuery();
							}
							connect.Close();
							connect					= null;
						}
						catch(Exception e)
						{
							connect.Close();
							connect		= null;
							IxteTixService.IxteTixLogger.Log("DishPPV: "+e);
						}

						PPVIDs.Add(temptmsID					,newPPVChannel);

					}
				}
			}
			// Channels come out in Hashtable order, not by number.
			Channel[] DishPPVChannels		= new Channel[PPVIDs.Count];
			PPVIDs.Values.CopyTo(DishPPVChannels,0);
			DishPPVListings.Channels		= DishPPVChannels;

			return true;
		}


		/// <summary>
		/// For each station in DDtmsIDs and each date in DishWeekDayList, posts the grid form and
		/// collects program id and name pairs from the page's links into DishPPVTitles. Always
		/// returns true; request errors propagate.
		/// </summary>
		private bool FetchAllPPVTitles()
		{
			string Response			= null;
			string query			= null;
			string tempTMSID		= null;
			string tdate			= "http://dishnetwork.tvlistings.zap2it.com/dishsite/listings/listings_redirect.asp";
			string progid			= null;
			string progname			= null;
			// Captures the numeric id from a progdetails link and the bold text after it as the
			// name.
			string ProglistingRegexStr	= @"progdetails.asp.prog_id=(?<progid>\d+?)""><b>(?<progname>.+)</b></a>";

			IDictionaryEnumerator tmsidEnumerator	= DishPPVTMSIDs.GetEnumerator();
			while(tmsidEnumerator.MoveNext())
			{
				tempTMSID					= (string)tmsidEnumerator.Key;
				if (DDtmsIDs.ContainsKey(Convert.ToInt32(tempTMSID)))
				{

					IEnumerator DishDate	= DishWeekDayList.GetEnumerator();
					while( DishDate.MoveNext() )
					{
						// Reuses tempTMSID for the URL-escaped date, e.g. "2/11/2004" becomes
						// "2%2F11%2F2004"; the station id comes from tmsidEnumerator.Key.
						tempTMSID			= string.Format("{0}",DishDate.Current).Replace("/","%2F");
						// The first set of form fields carries the escaped date and the station
						// id; the second set is fixed.
						query				= @"displayType1=Grid&duration1=3&startDay1="+tempTMSID+@"&startTime1=15&category1=0&station1="+tmsidEnumerator.Key+@"&sort1=3&goButton1=GO&displayType2=Grid&duration2=3&startDay2=2%2F11%2F2004&startTime2=15&category2=0&station2=0&sort2=3";
						Response			= SendPostRequest(new Uri(tdate),Encoding.Default.GetBytes(query));
						
						Regex programid		= new Regex(ProglistingRegexStr,RegexOptions.Multiline);
						foreach(Match prog in programid.Matches(Response))
						{
							progid			= string.Format("{0}",prog.Groups["progid"]);
							progname		= string.Format("{0}",prog.Groups["progname"]);
							if(!DishPPVTitles.ContainsKey(progid))
							{
								try
								{
									DishPPVTitles.Add(progid,progname);
								}
								catch(Exception)
								{
								}
							}
						}
					}
				}
			}
			
			return true;
		}

		/// <summary>
		/// Parses "h:mm" with an AM or PM marker into 24-hour values: " 9:30 PM" gives 21 and 30,
		/// "12:15 AM" gives 0 and 15, and "12:05 PM" stays 12 and 5. Minutes must be two digits.
		/// int.Parse accepts the leading space that splitting on commas leaves. With no marker, the
		/// hour is used as is.
		/// </summary>
		private int[] getHourMinute(string time)
		{
			string[] temp = time.Split(':');
			int hour=int.Parse(temp[0]);
			int minute=int.Parse(temp[1].Substring(0,2));

			if(temp[1].IndexOf("PM") != -1 && hour != 12) hour += 12;
			else if(temp[1].IndexOf("AM") != -1 && hour == 12) hour = 0;

			int[] hourMinute =new int[2];
			hourMinute[0] = hour;
			hourMinute[1] = minute;
			return hourMinute;
		}
		/// <summary>
		/// With times "8:00 PM, 10:00 PM, 11:30 PM" under one date, the gaps are 120 and 90
		/// minutes, so 90 is returned.
		/// </summary>
		private int getDuration(string response)
		{
			string [] lines = response.Split('\n');
			// Used only when the page gives no "NNN minutes" length. 300 minutes is the default
			// when a page has fewer than two times on one date; otherwise the smallest gap
			// between listed showings is used.
			int duration=300;

			Regex dateRegex=new Regex(dateRegexStr);
			Match match;
			for (int i=0;i<lines.Length && !lines[i].StartsWith("<br><br>");i++)
			{
				match=dateRegex.Match(lines[i]);
				if(match.Success)
				{
					// The year is the current one; Convert.ToDateTime parses with the current
					// culture.
					string dateString=match.Groups["monthday"].Value.ToString()+" "+DateTime.Now.Year;
					DateTime date=Convert.ToDateTime(dateString);
					i++;
					// The times line is read only if it is not the last line of the page.
					if(i<lines.Length-1)
					{
						string[] times = lines[i].Split(',');
						if(times.Length>1)
						{
							for (int j=0; j<times.Length-1;j++)
							{
								int[] hourMinute=getHourMinute(times[j]);
								int[] hourMinute2=getHourMinute(times[j+1]);

								DateTime date1 = date.AddHours(hourMinute[0]).AddMinutes(hourMinute[1]);
								DateTime date2 = date.AddHours(hourMinute2[0]).AddMinutes(hourMinute2[1]);
								// A later time earlier in the day is past midnight, on the next day.
								if(date2 < date1) date2 = date2.AddDays(1);
								TimeSpan span = date2 - date1;
								int tempDuration = span.Hours*60 + span.Minutes;

								if(tempDuration < duration) duration=tempDuration;
							}
						}
					}
				}
			}
			return duration;

		}
		/// <summary>
		/// Requests the detail page of each collected program, except those titled SIGN OFF, and
		/// reads it top to bottom with one cursor i. It looks for the title, category, rating, year
		/// and length, and description, then repeated channel and date blocks. Each search starts
		/// where the previous one stopped, so a missing field runs the cursor to the end and leaves
		/// the later fields null. An error outside the per-program catch is swallowed and leaves
		/// Programs as it was.
		/// </summary>
		private bool FetchTitleData()
		{
			try
			{
				string ppvbaseurl		= "http://dishnetwork.tvlistings.zap2it.com/dishsite/listings/progdetails.asp?prog_id=";
				string titleRegexStr	= "font face=.*><b>(?<title>.+)\\s*</b></font>";
				string categoryRegexStr	= "font face=.*><i>(?<category>.+)\\s*</i></font>";
				string mpaaRegexStr		= "<b>  \\s*(?<mpaa>.+)\\s+(?<stars>.*)</b><br";
				string yearRegexStr		= "(?<year>\\d+),\\s*(?<length>\\d+) minutes";
				string channelRegexStr	= "font.*<strong>PPV.*\\[(?<channel>\\d+)\\]";
				string descRegexStr		= "<p>";

				string tmsidString		= null;
				string titleString		= null;
				string channelString	= null;
				string descriptionString= null;
				string[] lines			= null;

				ArrayList Temptograms	= new ArrayList();

				Regex titleRegex		= null;
				Match match				= null;

				IDictionaryEnumerator titleEnumerator = DishPPVTitles.GetEnumerator();
				while(titleEnumerator.MoveNext())
				{

					tmsidString				= (string)titleEnumerator.Key;
					titleString				= (string)titleEnumerator.Value;
					if(titleString.Equals("SIGN OFF")){}
					else try
					{
						string Response			= SendGetRequest(new Uri(ppvbaseurl+tmsidString));
						int i					= 0;
						// Computed from the whole page; used only when no length in minutes is
						// found.
						int iDuration			= getDuration(Response);

						lines					= Response.Split('\n');
						titleString				= null;
						string categoryString	= null;
						string mpaaString		= null;
						string starsString		= null;
						string yearString		= null;
						int lengthTemp			= 0;
						string dateString		= null;
						descriptionString		= null;

						titleRegex	= new Regex(titleRegexStr);
						// The loop's i++ also runs after a match, so i ends just past the matched
						// line; the later loops do the same.
						for(;i<lines.Length&& titleString==null;i++)
						{
							match = titleRegex.Match(lines[i]);
							if(match.Success)
							{
								titleString		= match.Groups["title"].Value.ToString();
							}
						}
						titleRegex				= new Regex(categoryRegexStr);
						for (;i<lines.Length && categoryString==null;i++)
						{
							match				= titleRegex.Match(lines[i]);
							if(match.Success)
							{
								categoryString	= match.Groups["category"].Value.ToString();
							}
						}
						titleRegex				= new Regex(mpaaRegexStr);
						for(;i<lines.Length && mpaaString==null;)
						{
							match				= titleRegex.Match(lines[i]);
							if (match.Success)
							{
								mpaaString		= match.Groups["mpaa"].Value.ToString();
								starsString		= match.Groups["stars"].Value.ToString(); // do not need yet
							}                       
							i++;
						}

						titleRegex				= new Regex(yearRegexStr);
						// Stops at the first "<year>, <length> minutes" line; a length of 0 keeps
						// the search going.
						for(;i<lines.Length && lengthTemp==0;)
						{
							match				= titleRegex.Match(lines[i]);
							if(match.Success)
							{
								yearString		= match.Groups["year"].Value.ToString();
								lengthTemp		= int.Parse(match.Groups["length"].Value.ToString());
							}
							i++;
						}

						titleRegex				= new Regex(descRegexStr);
						for(;i<lines.Length&& descriptionString==null; i++)
						{
							match				= titleRegex.Match(lines[i]);
							if(match.Success)
							{
								// The description is the line after "<p>"; i moves past it, and a
								// "<p>" on the last line throws and skips this program.
								descriptionString	= lines[i+=1].Replace("\r","");
							}
						}

						string[] timeDateValueString	= null;
						DateTime timeDateDate			= new DateTime();
						// Each pass finds a channel line, then reads date lines and their times
						// until a line starting with "<br /><br />"; the loop ends when i reaches
						// the end of the page.
						while(i<lines.Length)
						{
							channelString				= null;
							dateString					= null;
							titleRegex					= new Regex(channelRegexStr);
							for(;i<lines.Length&&channelString==null;i++)
							{
								match					= titleRegex.Match(lines[i]);
								if(match.Success)
								{
									channelString		= match.Groups["channel"].Value.ToString();
								}
							}
							titleRegex					= new Regex(dateRegexStr);
							for(;i<lines.Length && (dateString==null && !lines[i].StartsWith("<br /><br />"));i++)
							{
								match	= titleRegex.Match(lines[i]);
								if(match.Success)
								{
									dateString			= match.Groups["monthday"].Value.ToString()+" "+DateTime.Now.Year;
									timeDateDate		= Convert.ToDateTime(dateString);
									// A month half a year back is next year's, e.g. January listed in December.
									if(timeDateDate < DateTime.Today.AddMonths(-6)) timeDateDate = timeDateDate.AddYears(1);
									i++;
									if(i<lines.Length-1)
									{
										timeDateValueString	= lines[i].Split(',');
										for(int j=0; j<timeDateValueString.Length;j++)
										{					
											int[] hourMinute	= getHourMinute(timeDateValueString[j]);
							
											DateTime date1		= timeDateDate.AddHours(hourMinute[0]).AddMinutes(hourMinute[1]);
											// A showing at 8:00 PM with a 90-minute length ends at
											// 9:30 PM.
											DateTime date2		= date1.AddMinutes(lengthTemp > 0 ? lengthTemp : iDuration);
											
											// Showings already over are dropped; ones still
											// running are kept.
											if(date2 >= DateTime.Now)
											{
												Programme tempOgram	= new Programme();
												// The listed times are local; the offset is this
												// machine's on that date.
												tempOgram.startTime	= date1.ToString("yyyyMMddHHmmss zzz").Replace(":","");
												// With zzz and the colons removed, an offset of
												// -05:00 becomes -0500, giving fourteen digits, a
												// space and a signed four-digit offset.
												tempOgram.stopTime	= date2.ToString("yyyyMMddHHmmss zzz").Replace(":","");
												tempOgram.channelId = string.Format("C{0}{1}.zap2it.com",channelString,"PPV"+channelString);
												tempOgram.programmeTitle		= titleString;
												tempOgram.programmeDescription	= descriptionString;
												tempOgram.programId				= int.Parse(tmsidString);
												tempOgram.programmeCategory		= categoryString;
												tempOgram.year					= yearString;

												Temptograms.Add(tempOgram);
											}

										}
									}
									// Clearing dateString lets the loop go on to the next date
									// line of the same block.
									dateString		= null;
								}
							}

						}
					}
					catch(Exception e)
					{
						// A page that does not parse costs only its own program.
						IxteTixService.IxteTixLogger.Log("DishPPV: "+e);
					}

				}
				
				// Programmes are assigned once after all pages, so a failed page costs only its
				// own entries.
				Programme[] DishPPVProgrammesToBeAssigned = new Programme[Temptograms.Count];
				Temptograms.CopyTo(DishPPVProgrammesToBeAssigned);
				DishPPVListings.Programs				= DishPPVProgrammesToBeAssigned;
			}
			catch(Exception)
			{
			}

		return true;
		}

		/// <summary>
		/// Runs the steps in the order each one needs, and their return values are not checked. The
		/// Hashtables keep entries from earlier runs unless FreeMemory or a new parser resets them.
		/// </summary>
		public Listings FetchListings()
		{
			if(Login())
			{
					ValidateChannels();
					FetchAllPPVTitles();
					FetchTitleData();
					return DishPPVListings;
			}
		
			return null;
		}


		/// <summary>
		/// DDtmsIDs and GridAll are set later, by ValidateChannels and Login.
		/// </summary>
		public DishParser()
		{
			DishCookieContainer		= new CookieContainer();

			DishPPVTMSIDs			= new Hashtable();
			DishPPVDates			= new Hashtable();
			DishPPVListings			= new Listings();
			DishChannels			= new Channel[0];
			DishPrograms			= new Programme[0];
			DishPPVTitles			= new Hashtable();
			DishWeekDayList			= new ArrayList();
		}
		
		/// <summary>
		/// Also replaces the cookie container, so the next run starts a new session, then forces a
		/// garbage collection.
		/// </summary>
		public void FreeMemory()
		{
			DishCookieContainer		= new CookieContainer();
			DishPPVTMSIDs			= new Hashtable();
			DishPPVDates			= new Hashtable();
			DishPPVListings			= new Listings();
			DishChannels			= new Channel[0];
			DishPrograms			= new Programme[0];
			DishPPVTitles			= new Hashtable();
			DishWeekDayList			= new ArrayList();
			System.GC.Collect();
		}
	}
}
