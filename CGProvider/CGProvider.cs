/*
 * Serves channel-guide data over HTTP: HandleMessage answers guide requests by building entries
 * from an in-memory cache for stations it knows and fetching the rest from an upstream server
 * through ProxyRequest. It then gzips the combined bytes behind a fixed response header. The cache
 * holds station IDs, genre codes, cast lists and a fourteen-day schedule per station, filled from
 * the SQLite database by LoadTMSIDs, LoadGenreData, LoadCast and LoadGuideData. Genre and cast
 * must load before the schedule, because LoadGuideData reads them for every row. Reloads run in
 * the constructor, on a background thread started by a "/ChannelGuideRefresh" request, or from the
 * timer handler, and the last two first empty the cache with NullGuideData.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Finisar.SQLite;
using ICSharpCode.SharpZipLib.GZip;
using Microsoft.Win32;
using IxteTix.Replay;

namespace IxteTix
{
	/// <summary>
	/// Channel Guide Provider for IxteTix
	/// </summary>
	public class CGProvider
	{
		/// <summary>
		/// Bit value matching the GET entry in the capability list documented on
		/// GetHTTPCapabilities; it is the only method bit this provider reports.
		/// </summary>
		private static int CAP_HANDLES_GET = 0x02;
		/// <summary>
		/// Nothing in this class assigns it, so GetSecondaryWeb always reports false.
		/// </summary>
		private static bool secondaryWeb = false;

		/// <summary>
		/// Returned by GetHTTPVersion; 11 stands for HTTP/1.1 in the documented scheme.
		/// </summary>
		private static int VERSION_HANDLES_HTTP11 = 11;

		/// <summary>
		/// Program ID to a comma-separated string of genre codes from LookUpSuzukiGenre, built by
		/// LoadGenreData and read per row by LoadGuideData.
		/// </summary>
		private SortedList genreEntries;
		/// <summary>
		/// Cast lists keyed by program ID string, filled by LoadCast and read per schedule row;
		/// their values are used through ToString.
		/// </summary>
		private SortedList CGactorsList;
		private SortedList CGguestsList;
		private SortedList CGdirectorsList;
		private SortedList CGproducersList;
		/// <summary>
		/// Station IDs as strings from lineupmaps; HandleMessage compares requested IDs against
		/// these with IndexOf, so the match is on the exact string.
		/// </summary>
		private ArrayList tmsEntries;
		/// <summary>
		/// Station number to a SortedList of that station's shows, keyed by start time in seconds
		/// since 1970 with GuideEntry values.
		/// </summary>
		private Hashtable guideData;
		/// <summary>
		/// Holds the most recent refresh thread so IsGuideRefreshing can report whether it is still
		/// running; it is static, so all instances share it.
		/// </summary>
		public static Thread guideThread;

		public bool GetSecondaryWeb()
		{
			return secondaryWeb;
		}

		/// <summary>
		/// Returns the HTTP method types handled by this plug-in.
		/// </summary>
		/// <returns>An integer value representing the bitwise method types supported by the ReplayTV&#8482; 
		/// Network Simulator:<p>
		/// 0x02 : Handles GET requests</br>
		/// 0x04 : Handles HEAD requests</br>
		/// 0x08 : Handles OPTIONS requests</br>
		/// 0x10 : Handles POST requests</br>
		/// 0x20 : Handles TRACE requests</br>
		/// 0x40 : Handles PUT requests</br>
		/// 0x80 : Handles DELETE requests</br>
		/// </p></returns>
		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_GET;
		}

		/// <summary>
		/// Returns the supported HTTP version.
		/// </summary>
		/// <returns>An integer value representing the supported HTTP version by the ReplayTV&#8482; 
		/// Network Simulator:<p>
		/// 11 : HTTP/1.1</br>
		/// 10 : HTTP/1.0</br>
		/// 9 : HTTP/0.9</br>
		/// </p></returns>
		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_HTTP11;
		}

		/// <summary>
		/// Returns a list of HTTP requests that this plugin will process.
		/// </summary>
		/// <returns>An array of strings indicating remote HTTP requests (e.g. "/todo/getxml.pl") that
		/// this plugin will handle.</returns>
		public string[] GetHTTPRequests()
		{
			// The first path is the guide download, handled in full; the second only starts a
			// background reload.
			string[] request = new string[2];
			request[0] = "/cgi-bin/2.0/getcg2.pl";
			request[1] = "/ChannelGuideRefresh";
			return request;
		}

		/// <summary>
		/// Used by the ReplayTV&#8482; Network Simulator to relay the assigned IP address to the loaded 
		/// plugin.
		/// </summary>
		/// <param name="rnsip">The IP address of the ReplayTV&#8482; Network Simulator.</param>
		public void SetRNSIP(string rnsip)
		{
		}
		
        /// <summary>
        /// Used by the ReplayTV&#8482; Network Simulator to relay the assigned port to the loaded 
        /// plugin.
        /// </summary>
        /// <param name="rnsport">The port of the ReplayTV&#8482; Network Simulator.</param>
		public void SetRNSPort(int rnsport)
		{
		}

		/// <summary>
		/// The argument is ignored.
		/// </summary>
		public void SetDelimeter(string delimeter)
		{
		}

		/// <summary>
		/// Processes a HTTP request for a plugin.
		/// </summary>
		/// <param name="message">An HTTP request that is being sent to the ReplayTV&#8482;. The method parses this
		/// request and constructs a HTTP response.</param>
		/// <param name="data">The POST body, if the method is HTTP POST. If the HTTP method is not POST, this
		/// parameter is null.</param>
		/// <returns>The raw HTTP message that the ReplayTV&#8482; should receive.</returns>
		public byte[] HandleMessage(string message, byte[] data)
		{
			string[] sections;
			byte[] listlineupData = new byte[0];
			byte[] returnMessage;

			try
			{
				// Splitting on '\n' leaves each line's trailing '\r' in place, and the later
				// rebuild of the upstream request copies those lines as they are.
				sections = message.Split('\n');
        
        // IndexOf must be greater than zero, which holds when the path follows the method name in
        // the request line.
        if  (sections[0].IndexOf("/ChannelGuideRefresh") > 0)
        {
           // The reload runs on its own thread, so the 200 goes back at once, before the cache is
           // rebuilt.
           TriggerGuideRefreshThread();
           return System.Text.Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\nConnection: close\r\n\r\n");
        }
        
        // The request line has a fixed layout: "GET " plus the 22-character path ends at index 25,
        // '?' is at 26 and 'A' at 27, so the date sits at 28 to 35 as yyyyMMdd. Index 36 holds one
        // more character and station IDs start at 37. A shorter line makes Substring throw, which
        // the catch turns into a 500.
        int year = System.Int32.Parse(sections[0].Substring(28, 4));
				int month = System.Int32.Parse(sections[0].Substring(32, 2));
				int date = System.Int32.Parse(sections[0].Substring(34, 2));

				ArrayList serverRequests = new ArrayList();
				ArrayList localRequests = new ArrayList();
				ArrayList localRequestsProcessed = new ArrayList();

				// The text from index 37 up to the next space is the ID list. For example
				// "12345Z0_67890Z0_" splits into "12345Z0", "67890Z0" and an empty string.
				string[] requestIDs = sections[0].Substring(37, sections[0].IndexOf(" ", 37) - 37).Split('_', ';');
				foreach (string requestID in requestIDs)
				{
					// Only the part before the first of these separators is kept, so "12345Z0"
					// yields "12345". One-character or empty parts, such as the empty piece after
					// a trailing '_', are dropped by the length test.
					string[] requestIDarray = requestID.Split('Z','P','M',',','+','-');
					if (requestIDarray[0].Length > 1)
						serverRequests.Add(requestIDarray[0]);
				}

				DateTime requestedDate = new DateTime(year, month, date, 0, 0, 0, 0);
				DateTime baseDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
				// All times here are whole seconds since 1970-01-01, computed from local-time
				// ticks divided by 10,000,000 ticks per second, without a UTC conversion.
				int currentDate = (int)((System.DateTime.Now.Ticks - baseDate.Ticks) / 10000000);
				int requestedHour = (int)((requestedDate.Ticks - baseDate.Ticks) / 10000000);
				// The window covers the whole requested day: 86,400 seconds from its midnight.
				int requestedHourEnd = requestedHour + (24 * 60 * 60);
				int lastEnd = requestedHour;

        // A station is answered locally only when guide serving is enabled and its ID is in
        // tmsEntries. Everything else, including every station when serving is off, goes to the
        // upstream request.
        for (int i=0; i<serverRequests.Count; i++)
        {	
					if (IxteTixService.config.DoServeGuideData && tmsEntries.IndexOf(serverRequests[i]) >= 0)
						localRequests.Add(serverRequests[i]);
					else
						localRequestsProcessed.Add(serverRequests[i]);
				}

				for (int idx = 0; idx < localRequests.Count; idx++)
				{
					IxteTix.Replay.ChannelGuideEntry entry = new IxteTix.Replay.ChannelGuideEntry();
					entry.Modified = currentDate;
					entry.UID = System.Int32.Parse((string)localRequests[idx]);
					// Gap tracking restarts at the window start for each station.
					lastEnd = requestedHour;

					// Stations with no cached schedule produce no entry at all, not even a "No
					// Info" filler.
					SortedList showTimes = (SortedList)guideData[entry.UID];

					if (showTimes != null)
					{
						for (int i = 0; i < showTimes.Count; i ++)
						{
							GuideEntry ge = (GuideEntry)showTimes.GetByIndex(i);
							// Selects shows that overlap the window: starting before its end and
							// ending at or after its start.
							if (ge.Time < requestedHourEnd && ge.Time + ge.Duration >= requestedHour)
							{
								// A show that began before the window is not emitted, but its end
								// still moves lastEnd, so no filler covers the time it occupies.
								if (ge.Time >= requestedHour)
								{	
									// A gap before a show becomes a "No Info" filler whose length
									// is in minutes. For example, with lastEnd at 2,800 and the
									// next show at 3,400, the filler starts at 2,800 and lasts
									// (3,400 − 2,800)/60 = 10 minutes.
									if (ge.Time > lastEnd)
										entry.AddShow(0, 0, 0, 0, lastEnd, System.Int32.Parse((string)localRequests[idx]), (ge.Time-lastEnd)/60, "No Info", "", "", "", "", "", "", "");
									lastEnd = ge.Time + ge.Duration;
									// The flag word is built by OR: 4 marks a repeat, the TV
									// rating bit from LoadGuideData is added as is, and 32 is set
									// whenever any movie rating exists.
									int showRatings = 0;
									if (ge.Repeat == 1)
									{
										showRatings |= 4;
									}
                  if (ge.TVRating > 0)
                  {
                    showRatings |= ge.TVRating;
                  }
                  if (ge.MovieRating > 0)
                  {
                    showRatings |= 32;
                  }
									// Durations are stored in seconds and passed in minutes;
									// integer division drops any leftover seconds.
									entry.AddShow(showRatings, ge.MovieRating, ge.StarRating, ge.Year, ge.Time, System.Int32.Parse((string)localRequests[idx]), ge.Duration/60, ge.Title, ge.EpTitle, ge.Description, ge.Actors, ge.Guests, ge.Categories, ge.Producer, ge.Director);
								}
								else
								{
									lastEnd = ge.Time + ge.Duration;
								}
							}
						}

            // Each station's serialized entry is appended to the buffer. GrowArray adds zeroed
            // space at the end and the copy fills that tail.
            listlineupData = GrowArray(listlineupData, entry.ToBytes().Length);
						System.Array.Copy(entry.ToBytes(), 0, listlineupData, (listlineupData.Length - entry.ToBytes().Length), entry.ToBytes().Length);
					}
				}

				byte[] serverData = new byte[0];
				// Stations not answered locally are re-requested upstream in one combined request
				// that reuses the original date and headers.
				if (localRequestsProcessed.Count > 0)
				{
					StringBuilder newGetMessage = new StringBuilder();
					// Rebuilds the query in the layout parsed above: 'A', the eight date digits,
					// 'C', then each station ID followed by "Z0_".
					newGetMessage.Append ("GET /cgi-bin/2.0/getcg2.pl?A" + sections[0].Substring(28,8) + "C");

					for (int idx = 0; idx < localRequestsProcessed.Count; idx++)
					{
						newGetMessage.Append((string)localRequestsProcessed[idx] + "Z0_");
					}
					newGetMessage.Append(" HTTP/1.1\r\n");
 					// Header lines from the original request are copied after the new request
 					// line; the blank line appended afterwards ends the header block.
 					for (int idx2 = 1; idx2 < sections.Length; idx2 ++)
					{
						newGetMessage.Append(sections[idx2] + "\r\n");
					}
					newGetMessage.Append("\r\n");

					// Only the body is requested. The code treats it as gzip data, so a response
					// that is not gzip makes the read throw and the whole request ends in a 500.
					serverData = ProxyRequest(newGetMessage.ToString(), false);

					GZipInputStream inGZStream = new GZipInputStream(new MemoryStream(serverData));
					MemoryStream outUncompressStream = new MemoryStream();
					int bSize = 65536;
					byte[] write_data = new byte[bSize];
					while (true)
					{
						// The loop reads up to 65,536 bytes at a time until Read returns zero; the
						// buffer size is reused as the count of bytes read.
						bSize = inGZStream.Read(write_data, 0, bSize);
						if (bSize > 0) {
							outUncompressStream.Write(write_data, 0, bSize);
						}
						else
							break;
					}
					serverData = outUncompressStream.ToArray();
					// The upstream bytes go after the locally built entries, so the client
					// receives both in one stream.
					listlineupData = GrowArray(listlineupData, serverData.Length);
					System.Array.Copy(serverData, 0, listlineupData, (listlineupData.Length - serverData.Length), serverData.Length);
				}
        
        MemoryStream outputData = new MemoryStream();
        GZipOutputStream outputGZStream = new GZipOutputStream(outputData);
        
        outputGZStream.Write(listlineupData,0, listlineupData.Length);
        // Close finishes the gzip stream, so ToArray afterwards holds the complete compressed
        // data.
        outputGZStream.Close();

        byte[] returnData = outputData.ToArray();
        
        // With nothing to send, the body is empty rather than an empty gzip stream, and
        // Content-Length becomes 0.
        if (listlineupData.Length == 0)
        {
          returnData = new byte[0];
        }
        
        
        // The "r" format produces the RFC 1123 date form used by HTTP headers.
        string lastModifiedFormat = "{0:r}";
				string lastModifiedTime = string.Format(lastModifiedFormat, System.DateTime.Now.ToUniversalTime());

        returnMessage = System.Text.Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\n"+
					"Server: Apache/1.3.19 (Unix) mod_perl/1.26\r\n"+
					"Last-Modified: " + lastModifiedTime + "\r\n"+
					"Content-Length: " + returnData.Length + "\r\n"+
					"Content-Type: application/vnd.replay.cg\r\n"+
					"Content-Encoding: gzip\r\n"+
					"Connection: close\r\n\r\n");
					
        // The header bytes come first and the gzip body is appended after them, so Content-Length
        // counts only the body.
        listlineupData = returnMessage;
				listlineupData = GrowArray(listlineupData, returnData.Length);
				System.Array.Copy(returnData, 0, listlineupData, (listlineupData.Length - returnData.Length), returnData.Length);

        returnMessage = listlineupData;
			}
			catch (Exception ex)
			{
				// Any failure in parsing, proxying or decompression is logged and answered with a
				// bare 500, without a body.
				IxteTixService.DebugLogger.Log("[PLUGIN] ChannelGuideProvider Exception: " + ex.Message + " " + ex.StackTrace);
				return System.Text.Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n" +
					"Server: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" +
					"Connection: close\r\n\r\n");
			}

			return returnMessage;
		}

		/// <summary>
		/// Reverses the storage convention in which '~' stands for an apostrophe; null passes
		/// through as null.
		/// </summary>
		protected string sqlUnEscape(string toescape)
		{
			if (toescape == null) return null;
			return toescape.Replace("~","'");
		}

		/// <summary>
		/// Returns a new array that is longer by size bytes. The original content is copied to the
		/// front and the new tail is zeroed, so callers copy their data into the last size bytes.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size)
		{
			byte[] temp = new byte[array.Length + size];

			System.Array.Copy(array, temp, array.Length);

			return temp;
		}

		private byte[] ProxyRequest(string message, bool returnHeaders)
		{
			// The message is expected to use CRLF line ends; the header loop stops at the first
			// line that is exactly "\r", which marks the blank line.
			string[] sections = message.Split('\n');

			WebHeaderCollection collection = new WebHeaderCollection();		
			for (int i = 1; i < sections.Length; i++) 
			{ 
				if (sections[i].Equals("\r")){break;}

				// Only lines with a colon after the first character count as headers. The value
				// skips the colon and the following space and drops the line's last character,
				// which on a CRLF-terminated line is the carriage return.
				if (sections[i].IndexOf(":") > 0)
				{
					string key = sections[i].Substring(0, sections[i].IndexOf(":"));
					string value = sections[i].Substring(sections[i].IndexOf(":")+2,sections[i].Length-sections[i].IndexOf(":")-3);
					collection.Add(key, value);
				}
			}
				
			// The URL is the text between the first and second spaces of the request line, such as
			// "/cgi-bin/2.0/getcg2.pl?A…".
			string url = message.Substring(message.IndexOf(" ")+1,message.IndexOf(" ",message.IndexOf(" ")+1) - 1 - message.IndexOf(" "));
			// With no Host header, requests go to a fixed default host; absolute URLs are used as
			// they stand.
			string host = collection.Get("Host") != null ? collection.Get("host") : "production.replaytv.net";
			url = url.IndexOf("http://") >= 0 ? url : "http://" + host + url;
 
			HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(url);

			// The method is the first token of the request line, such as "GET".
			myReq.Method = message.Substring(0, message.IndexOf(" "));

			myReq.Accept = collection.Get("Accept");
			myReq.Referer = collection.Get("Referer");
			myReq.UserAgent = collection.Get("User-Agent");
	
			// HttpWebRequest does not allow some of these headers in its Headers collection and
			// sets others itself, so they are removed before the remaining headers are attached.
			collection.Remove("Host");
			collection.Remove("Content-Type");
			collection.Remove("Content-Length");
			collection.Remove("Accept");
			collection.Remove("Accept-Encoding");
			collection.Remove("User-Agent");
			collection.Remove("Referer");
			collection.Remove("Proxy-Connection");
			collection.Remove("If-Modified-Since");
			collection.Remove("TE");
			collection.Remove("Connection");

			myReq.Headers = collection;

			// Add Data
			if (getContentLength(message) > 0)
			{
				// A body is sent only when the text after the blank line is exactly Content-Length
				// characters long; otherwise the request goes without one.
				if (gotContent(getContentLength(message), message))
				{
					myReq.ContentLength = getContentLength(message);
	
					Stream requestStream = myReq.GetRequestStream();

					// The body is taken as the text after the first blank line, converted with the
					// default encoding, and written up to the declared length.
					requestStream.Write(System.Text.Encoding.Default.GetBytes(message.Substring(message.IndexOf("\r\n\r\n")+4)), 0, getContentLength(message));

					requestStream.Close();
				}
			}

			HttpWebResponse myResp;

			try
			{
				myResp = (HttpWebResponse)myReq.GetResponse();
			}
			catch (WebException we)
			{
				// HTTP error statuses arrive as WebException; taking its Response lets error pages
				// pass through like normal responses.
				myResp = (HttpWebResponse)we.Response;
			}

			WebHeaderCollection respHeaders = myResp.Headers;

			byte[] respWholeMessage = new byte[0];

			// With headers requested, the status line and each response header are rebuilt as text
			// ahead of the body; HandleMessage asks for the body only.
			if (returnHeaders == true)
			{
				respWholeMessage = System.Text.Encoding.Default.GetBytes(string.Format("HTTP/{0}.{1} {2} {3}\r\n",myResp.ProtocolVersion.Major,myResp.ProtocolVersion.Minor,(int)myResp.StatusCode,myResp.StatusDescription));
	
				for (int j = 0; j < respHeaders.Count; j++)
				{
					string respHeader = String.Format("{0}: {1}\r\n",respHeaders.GetKey(j), respHeaders.Get(j));
					// The body goes out whole, as read below, so a chunked one is no longer chunked.
					if (respHeaders.GetKey(j).ToLower() == "transfer-encoding") respHeader = "";

					respWholeMessage = GrowArray(respWholeMessage, respHeader.Length);
					System.Array.Copy(System.Text.Encoding.Default.GetBytes(respHeader), 0, respWholeMessage, (respWholeMessage.Length - respHeader.Length), respHeader.Length);
				}
	
				respWholeMessage = GrowArray(respWholeMessage, 2);
				System.Array.Copy(System.Text.Encoding.Default.GetBytes("\r\n"), 0, respWholeMessage, (respWholeMessage.Length - 2), 2);
			}

			// When a length is declared, reads repeat until that many bytes arrive or the stream
			// ends. Each read lands at the start of readData and is appended straight away, so
			// earlier data is never overwritten before it is copied.
			if (myResp.ContentLength > 0)
			{
				Stream respStream = myResp.GetResponseStream();

				byte[] readData = new byte[myResp.ContentLength];
				int gotBytes = 0;
				int checkBytes = 0;
				
				while (gotBytes != myResp.ContentLength)
				{	
					checkBytes = respStream.Read(readData, 0, (int)myResp.ContentLength);
					if (checkBytes == 0)
					{
						break;
					}
					gotBytes += checkBytes;
					respWholeMessage = GrowArray(respWholeMessage, checkBytes);
					System.Array.Copy(readData, 0, respWholeMessage, (respWholeMessage.Length - checkBytes), checkBytes);
				}
					
			}
			else
			{
				// With no declared length, including chunked responses, the whole stream is copied
				// to memory.
				MemoryStream respBody = new MemoryStream();
				myResp.GetResponseStream().CopyTo(respBody);

				byte[] respMessage = respBody.ToArray();

				respWholeMessage = GrowArray(respWholeMessage, respMessage.Length);
				System.Array.Copy(respMessage, 0, respWholeMessage, (respWholeMessage.Length - respMessage.Length), respMessage.Length);
			}
			myResp.Close();

			return respWholeMessage;
		}

		/// <summary>
		/// True only when a blank line exists and the text after it is exactly contentLength
		/// characters. For example, 100 characters with the blank line ending at 80 match a length
		/// of 20 only.
		/// </summary>
		private bool gotContent(int contentLength, string message)
		{
			if (message.IndexOf("\r\n\r\n") > 0)
			{
				int header_length = message.IndexOf("\r\n\r\n") + 4;

				if ((message.Length-contentLength) == header_length)
				{
					return true;
				}

				return false;
			}
			else
			{
				return false;
			}
		}

		private int getContentLength(string message)
		{
			// IndexOf must be greater than zero, so the header cannot be the first text of the
			// message; the line scan then looks for a line that starts with it.
			if (message.IndexOf("Content-Length:") > 0)
			{
				StringReader strReader = new StringReader(message);
				string currentLine = strReader.ReadLine();
				while ((currentLine != null) && (!currentLine.StartsWith("Content-Length:")))
				{
					currentLine = strReader.ReadLine();
				}
				if (currentLine == null)
				{
					Console.WriteLine("Missing Content Length!");
					return 0;
				}
				else
				{					
					// "Content-Length:" is 15 characters; the rest of the line is trimmed and
					// parsed, and Int32.Parse throws on text that is not a number.
					return System.Int32.Parse(currentLine.Substring(15, currentLine.Length-15).Trim());
				}
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Maps a genre or rating label to a comma-separated string of numeric codes. Matching is
		/// exact and case-sensitive, and both the listed unmapped labels and any unknown label give
		/// "-1", which LoadGenreData treats as "no code".
		/// </summary>
		private string LookUpSuzukiGenre(string genre)
		{
			switch (genre)
			{
				case "Aerobics": return "-1";
				case "Agriculture": return "-1";
				case "Archery": return "-1";
				case "Auction": return "-1";
				case "Aviation": return "-1";
				case "Ballet": return "-1";
				case "Bobsled": return "-1";
				case "Bullfighting": return "-1";
				case "Luge": return "-1";
				case "Cheerleading": return "-1";
				case "Community": return "-1";
				case "Consumer": return "-1";
				case "Darts": return "-1";
				case "Dog show": return "-1";
				case "Environment": return "-1";
				case "Fundraiser": return "-1";
				case "Historical drama": return "-1";
				case "Opera": return "-1";
				case "Paranormal": return "-1";
				case "Performing arts": return "-1";
				case "Skateboarding": return "-1";
				case "Snowboarding": return "-1";
				case "Snowmobile": return "-1";
				case "Soap talk": return "-1";
				case "Table tennis": return "-1";
				case "Action": return "1,102";
				case "Adventure": return "2,103";
				case "Animals": return "3";
				case "Anime": return "4";
				case "Animated": return "4";
				case "Anthology": return "5";
				case "Art": return "6";
				case "Arts/crafts": return "6";
				case "Automotive": return "9";
				case "Auto": return "9";
				case "Awards": return "12";
				case "Baseball": return "18";
				case "Basketball": return "19";
				case "Beauty": return "20";
				case "Biography": return "7,122";
				case "Bodybuilding": return "22,811";
				case "Business": return "8";
				case "Bus./financial": return "8";
				case "Blackjack": return "83";
				case "Card games": return "83";
				case "Poker": return "83";
				case "Children": return "23,124";
				case "Children-special": return "23,124";
				case "Children-talk": return "23,124";
				case "Classics": return "24,104";
				case "Classic TV": return "24,104";
				case "Collectibles": return "25";
				case "Comedy": return "10";
				case "Comedy-drama": return "26,123";
				case "Computers": return "27";
				case "Cooking": return "11";
				case "Crime": return "69";
				case "Crime drama": return "70";
				case "Cycling": return "21";
				case "Dance": return "71";
				case "Docudrama": return "73";
				case "Documentary": return "13,118";
				case "Drama": return "74";
				case "Educational": return "75";
				case "Electronics": return "76";
				case "Entertainment": return "903";
				case "Equestrian": return "90,815";
				case "Events": return "77";
				case "Exercise": return "14";
				case "Family": return "78,107";
				case "Fantasy": return "79,119";
				case "Fashion": return "80";
				case "Fishing": return "81,817";
				case "Football": return "82,818";
				case "Game show": return "83";
				case "Game Shows": return "83";
				case "Gay/lesbian": return "902";
				case "Golf": return "84,819";
				case "Gymnastics": return "85,820";
				case "HDTV": return "15";
				case "Health": return "86";
				case "History": return "87,108";
				case "Hockey": return "88,821";
				case "Holiday": return "16";
				case "Holidays": return "16";
				case "Holiday music special": return "16";
				case "Holiday-children": return "16";
				case "Horror": return "89,114";
				case "House & Garden": return "28";
				case "House/garden": return "28";
				case "Housewares": return "91";
				case "How-to": return "29";
				case "Home improvement": return "29";
				case "International": return "30";
				case "Interview": return "92";
				case "Jewelry": return "93";
				case "Lacrosse": return "94";
				case "Law": return "69";
				case "Letterbox": return "31";
				case "Magazine": return "95";
				case "Martial arts": return "96,827";
				case "Medical": return "97";
				case "Miniseries": return "98";
				case "Motorcycle": return "828,1401";
				case "Newsmagazine": return "901";
				case "Music": return "36,117";
				case "Musical": return "117,1402";
				case "Musicals": return "117,1402";
				case "Mystery": return "115,1403";
				case "Nature": return "37";
				case "News": return "1404";
				case "None": return "0";
				case "Olympics": return "1405";
				case "Outdoors": return "1406";
				case "Plays": return "1407";
				case "Politics": return "941";
				case "Premiere": return "39";
				case "French": return "40,116";
				case "German": return "41,116";
				case "Italian": return "42,116";
				case "Portuguese": return "43,116";
				case "Spanish": return "44,116";
				case "Parenting": return "917";
				case "Public affairs": return "1408";
				case "Racing": return "1409";
				case "Reality": return "1411";
				case "Reality Shows": return "1411";
				case "Religious": return "1412";
				case "Rodeo": return "829,1413";
				case "Romance": return "45,110,111";
				case "Romance-comedy": return "110,1414";
				case "Romantic comedy": return "110,1414";
				case "Rugby": return "1415";
				case "Satire": return "46";
				case "Science": return "47";
				case "Science fiction": return "112,1417";
				case "Season Premiere": return "49";
				case "Season Finale": return "48";
				case "Series Premiere": return "51";
				case "Series Finale": return "50";
				case "Self-Help": return "1418";
				case "Self improvement": return "1418";
				case "Shopping": return "52";
				case "Skating": return "824,825,1419";
				case "Skiing": return "832,1420,1421";
				case "Snow Sports": return "1421";
				case "Soap": return "53";
				case "Soap opera": return "53";
				case "Soccer": return "1422";
				case "Softball": return "835,1423";
				case "Special": return "54";
				case "Sports talk": return "1424";
				case "****": return "58";
				case "***+": return "57";
				case "***": return "56";
				case "**+": return "55";
				case "Standup": return "909";
				case "Subtitled": return "59";
				case "Suspense": return "1425";
				case "Suspense Comedy": return "1426";
				case "Swimming": return "837,841,1427";
				case "Talk": return "60";
				case "Talk Shows": return "60";
				case "Tennis": return "838,1428";
				case "Thriller": return "1429";
				case "Track & Field": return "839,1430";
				case "Track/field": return "839,1430";
				case "Travel": return "61";
				case "G": return "32";
				case "PG": return "33";
				case "PG-13": return "34";
				case "R": return "35";
				case "TVY": return "62";
				case "TV7": return "63";
				case "TVG": return "64";
				case "TVPG": return "65";
				case "TV14": return "66";
				case "TVM": return "67";
				case "Variety": return "1431";
				case "Volleyball": return "840,1432";
				case "War": return "1433";
				case "Water Sports": return "841,1434";
				case "Weather": return "1435";
				case "Western": return "113,1436";
				case "Westerns": return "113,1436";
				case "Wrestling": return "68,842";
				case "Movies Now Showing...": return "120";
				case "Movies Holiday Movie Info": return "138";
				case "Movies ReplayTV Presents": return "1075";
				case "Movies Action Comedy": return "101";
				case "Movies Contemporary Comedy": return "127";
				case "Movies Cult": return "106";
				case "Movies Film Noir": return "121";
				case "Movies Foreign": return "116";
				case "Movies Historical Drama": return "108";
				case "Movies Modern Drama": return "125";
				case "Movies Musicals": return "117";
				case "Movies Mystery/Suspense": return "115";
				case "Movies Romantic Drama": return "111";
				case "Movies VinComedy": return "128";
				case "Movies VinDrama": return "126";
				case "Movies Letterboxed": return "31";
				case "Music Performing Live": return "2601";
				case "Music About Musician": return "2602";
				case "Music Videos": return "2603";
				case "Music Medley": return "2604";
				case "Music Hip-Hop": return "2605";
				case "Music Rock & Pop": return "2606";
				case "Music Classical & Jazz": return "2607";
				case "Music Country": return "2608";
				case "More Music": return "2609";
				case "Children-music": return "2610";
				case "Music Kids": return "2610";
				case "Music special": return "2611";
				case "Music Specials": return "2612";
				case "Music Musicals": return "2612";
				case "Music Holiday Movie Info": return "2614";
				case "Sports non-event": return "802";
				case "Sports event": return "803";
				case "Sports Olympics": return "804";
				case "Auto racing": return "805";
				case "Drag racing": return "805";
				case "Motorsports": return "805";
				case "Sports Baseball": return "806";
				case "Sports Basketball": return "807";
				case "Bicycle": return "808";
				case "Bicycle racing": return "808";
				case "Sports Cycling": return "808";
				case "Billiards": return "809";
				case "Boat": return "810";
				case "Boating": return "810";
				case "Boat racing": return "810";
				case "Bowling": return "812";
				case "Boxing": return "813";
				case "Sports Diving": return "814";
				case "Horse": return "815";
				case "Sports Equestrian Events": return "815";
				case "Extreme Sports": return "816";
				case "Extreme": return "816";
				case "Horse racing": return "822";
				case "Hunting": return "823";
				case "Shooting": return "823";
				case "Sports Hunting/Shooting Sports": return "823";
				case "Sports Ice Skating": return "824";
				case "Figure skating": return "824";
				case "Speed skating": return "824";
				case "Sports In-line Skating": return "825";
				case "Sports Lacrosse": return "826";
				case "Sports Rugby": return "830";
				case "Biathlon": return "831";
				case "Running": return "831";
				case "Snow sports": return "833";
				case "Intl soccer": return "834";
				case "Surfing": return "836";
				case "Arm wrestling": return "68,842";
				case "Pro wrestling": return "68,842";
				case "Sitcom": return "251";
				case "4-Star Sitcoms": return "252";
				case "Family Matters": return "253";
				case "CircleOfFriends": return "254";
				case "Family-Friendly": return "255";
				case "Pleasantville": return "256";
				case "Skitcoms": return "257";
				case "Real Life Laffs": return "258";
				case "Co-Worker Comedy": return "259";
				case "Britcoms": return "260";
				case "Cartoons": return "261";
				case "Nuclear Family": return "262";
				case "Time Capsule": return "263";
				case "Cultcoms": return "264";
			}
			return "-1";
		}

		private void LoadGenreData()
		{
			SQLiteConnection cnn = IxteTixService.OpenDatabase();
			SQLiteCommand command = cnn.CreateCommand();
			IDbTransaction tr = cnn.BeginTransaction();
			IxteTixService.IxteTixLogger.Log("Loading ReplayZone genre data.");
			try
			{	
				// Rows come ordered by program ID, and one ID may appear several times with
				// different classes; their codes are merged into one string.
				command.CommandText = "SELECT id,class FROM programGenre ORDER BY id";
				IDataReader reader = command.ExecuteReader();

				genreEntries = new SortedList();

				while (reader.Read())
				{
					// Program IDs beginning "MV" are left out. An ID shorter than two characters
					// makes Substring throw, which ends the load through the catch with the list
					// only partly filled.
					if (reader.GetString(0).Substring(0,2) != "MV")
					{
						if (genreEntries.ContainsKey(reader.GetString(0)))
						{
							// A repeat ID appends ",code" only when the label maps to something;
							// adding null to a string leaves it unchanged. The first row is stored
							// as is even when it is "-1", so "Unknown" then "Comedy" gives
							// "-1,10".
							genreEntries[reader.GetString(0)] =  genreEntries[reader.GetString(0)] + (LookUpSuzukiGenre(reader.GetString(1)) != "-1" ? "," + LookUpSuzukiGenre(reader.GetString(1)) : null);
						}
						else
						{
							genreEntries.Add(reader.GetString(0), LookUpSuzukiGenre(reader.GetString(1)));
						}
					}
				}
				reader.Close();
				tr.Commit();
				cnn.Close();
				cnn = null;
			}
			catch (System.Exception e)
			{
				tr.Commit();
				cnn.Close();
				cnn = null;
			}
		}

		private void LoadCast()
		{
			// Fills all four cast lists from the service; LoadGuideData calls ContainsKey on them,
			// so this must run before it.
			IxteTixService.LoadCast(out CGactorsList, out CGguestsList, out CGproducersList, out CGdirectorsList);
		}

		private void LoadGuideData()
		{
			IxteTixService.IxteTixLogger.Log("Loading Channel Guide data.");
			long fT = 0;
			long lT = 0;
			
			fT = DateTime.Now.Ticks;
			// The HDTV setting is read from the registry on every load and defaults to false when
			// the value is missing. A missing key makes settings null, and the call on it throws
			// before the try.
			RegistryKey settings = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
			bool HDTVEnabled = Convert.ToBoolean(settings.GetValue("HDTV", "false"));
			settings.Close();
			
			DateTime zero = new DateTime(DateTime.Today.Year,DateTime.Today.Month,DateTime.Today.Day,0,0,0,0);
			DateTime baseDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			// The load window starts at today's local midnight, in seconds since 1970, and spans
			// 14 days: 86,400 × 14 = 1,209,600 seconds.
			int time = (int)((zero.Ticks - baseDate.Ticks) / 10000000);
			int finalTime = time + (86400 * 14);

			SQLiteConnection cnn = IxteTixService.OpenDatabase();
			SQLiteCommand command = cnn.CreateCommand();
			IDbTransaction tr = cnn.BeginTransaction();
			
			string query;
			IDataReader thisReader;
			int lastChan = 0;

			try
			{
				// Joining lineupmaps limits the schedule to stations in the lineup, and programs
				// whose ID begins "MR" are excluded. The six null columns keep positions 6 to 11
				// empty, so later indexes such as 12 for year and 21 for program ID depend on this
				// column order.
				query = "SELECT a.station, a.unixtime, a.unixduration, b.title, b.subtitle, b.description, null, null, null, null, null, null, b.year, a.partNumber, a.partTotal, a.closeCaptioned, a.hdtv, a.repeat, a.tvrating, b.mpaarating, b.starRating, a.program, b.originalAirDate " + 
					"FROM schedules as a, programs as b, lineupmaps as c " +
					"WHERE a.program NOT LIKE 'MR%' AND a.program=b.id AND a.station=c.station AND unixtime < " + finalTime + " AND (unixtime+unixduration) >= " + time + " ORDER BY a.unixtime";

				IxteTixService.SQLLogger.Log(query);
				command.CommandText = query;
				thisReader = command.ExecuteReader();
				guideData = new Hashtable();

				while (thisReader.Read())
				{
					int thisStation = thisReader.GetInt32(0);
					// Each station gets its own SortedList the first time it appears; the
					// ContainsKey test stops a later row from replacing it.
					if (thisStation != lastChan && !guideData.ContainsKey(thisStation))
					{
						SortedList showTimes = new SortedList();
						guideData.Add(thisStation, showTimes);
					}

					SortedList showTimes2 =(SortedList)guideData[thisStation];

					GuideEntry ge = new GuideEntry();
					ge.Time = thisReader.GetInt32(1);
					ge.Duration = thisReader.GetInt32(2);
					ge.Title = thisReader.IsDBNull(3) ? "" : sqlUnEscape(thisReader.GetString(3));
					// Encoding to bytes and back with the default (ANSI) encoding replaces
					// characters that code page cannot represent, so the stored text matches what
					// is later sent as bytes.
					ge.Title = System.Text.Encoding.Default.GetString(System.Text.Encoding.Default.GetBytes(ge.Title));
					ge.EpTitle = thisReader.IsDBNull(4) ? "" : sqlUnEscape(thisReader.GetString(4));
					ge.EpTitle = System.Text.Encoding.Default.GetString(System.Text.Encoding.Default.GetBytes(ge.EpTitle));
					ge.Description = thisReader.IsDBNull(5) ? "" : sqlUnEscape(thisReader.GetString(5));
					ge.Description = System.Text.Encoding.Default.GetString(System.Text.Encoding.Default.GetBytes(ge.Description));

					
					// Cast and genre strings are looked up by program ID, column 21. Programs with
					// no entry get an empty string, so the later length arithmetic never sees
					// null.
					ge.Actors = CGactorsList.ContainsKey(thisReader.GetString(21)) ? CGactorsList[thisReader.GetString(21)].ToString() : "";
					ge.Guests = CGguestsList.ContainsKey(thisReader.GetString(21)) ? CGguestsList[thisReader.GetString(21)].ToString() : "";
					ge.Categories = genreEntries.ContainsKey(thisReader.GetString(21)) ? genreEntries[thisReader.GetString(21)].ToString() : "";
					ge.Producer = CGproducersList.ContainsKey(thisReader.GetString(21)) ? CGproducersList[thisReader.GetString(21)].ToString() : "";
					ge.Director = CGdirectorsList.ContainsKey(thisReader.GetString(21)) ? CGdirectorsList[thisReader.GetString(21)].ToString() : "";

					// The repeat and HDTV columns are compared as text, and only "true" counts;
					// the HDTV test ignores case but the repeat test does not.
					if (sqlUnEscape(thisReader.GetString(17)) == "true")
					{
						ge.Repeat = 1;
					}
					else
					{
						ge.Repeat = 0;
					}
					if (thisReader.GetString(16).ToLower() == "true")
					{
						ge.HDTV = true;
					}
					else
					{
						ge.HDTV = false;
					}
					
					if (ge.HDTV)
					{
						if (HDTVEnabled == true)
						{
							// The HDTV marker goes on the episode title only when the registry
							// setting enables it, and it counts toward the 100-character
							// episode-title limit below.
							ge.EpTitle = "(HDTV) " + ge.EpTitle;
						}
					}

					// Each TV rating maps to its own single-bit value, so HandleMessage can OR it
					// into the flag word. Unlisted ratings leave TVRating unchanged.
					switch (sqlUnEscape(thisReader.GetString(18)))
					{
							case "TV-14":
								ge.TVRating = 2048;
								break;
							case "TV-G":
								ge.TVRating = 4096;
								break;
							case "TV-MA":
								ge.TVRating = 8192;
								break;
							case "TV-PG":
								ge.TVRating = 16384;
								break;
							case "TV-Y":
								ge.TVRating = 32768;
								break;
							case "TV-Y7":
								ge.TVRating = 65536;
								break;
					}
          
          	// Movie ratings likewise map to one bit each; any other text leaves MovieRating
          	// unchanged.
          	switch (sqlUnEscape(thisReader.GetString(19)))
						{
							case "AO":
								ge.MovieRating = 1;
								break;
							case "G":
								ge.MovieRating = 2;
								break;
							case "NC-17":
								ge.MovieRating = 4;
								break;
							case "NR":
								ge.MovieRating = 8;
								break;
							case "PG":
								ge.MovieRating = 16;
								break;
							case "PG-13":
								ge.MovieRating = 32;
								break;
							case "R":
								ge.MovieRating = 64;
								break;
						}
						// Any non-empty movie rating, listed above or not, puts code 120 first in
						// the categories.
						if (!thisReader.IsDBNull(19) && thisReader.GetString(19).Length > 0)
						{
							ge.Categories = "120," + ge.Categories;
						}

					string yearString =  thisReader.IsDBNull(12) ? "" : sqlUnEscape(thisReader.GetString(12));
					if (yearString.Length > 0)
					{
						// Int16.Parse throws on a year that is not a number, and that ends the
						// whole load through the outer catch.
						ge.Year = System.Int16.Parse(yearString);
					}
					string starRating = thisReader.IsDBNull(20) ? "" : sqlUnEscape(thisReader.GetString(20));
					// Star ratings are counted by string length, in tenths: "***" gives 3 × 10 =
					// 30. A '+' counts as a half star, so "**+" (length 3) gives (3 − 1) × 10 + 5
					// = 25.
					ge.StarRating = (short)starRating.Length;
					if (ge.StarRating > 0)
					{
						if (starRating.IndexOf('+') == -1)
						{
							ge.StarRating = (short)(ge.StarRating*10);
						}
						else
						{
							ge.StarRating = (short)((ge.StarRating-1)*10+5);
						}
					}

					ge.originalAirDate = thisReader.IsDBNull(22) ? "" : sqlUnEscape(thisReader.GetString(22));

					// Long titles are cut to 37 characters plus "...", exactly 40 in all; episode
					// titles likewise end at 100.
					if (ge.Title.Length > 40)
						ge.Title = ge.Title.Substring(0,37) + "...";
          
          if (ge.EpTitle.Length > 100)
						ge.EpTitle = ge.EpTitle.Substring(0,97) + "...";
					
					// Title, episode title, categories, description and the four cast fields share
					// one 209-character budget. Each separator counts as one character, and the
					// fields are trimmed in that order, so later fields lose space first.
					int maxLength = 209;
					
					int length = ge.Title.Length + 1 + ge.EpTitle.Length + 1 + ge.Categories.Length +1;
					int runLength = maxLength-length;

					
          int enhancedLength = 8 + ge.Actors.Length + ge.Guests.Length + ge.Producer.Length + ge.Director.Length;
         	// When ServeMaxAvailDescription is set, runLength stays at the full remaining budget
         	// either way. Otherwise, unless ServeMaxDescription is set, the description is capped
         	// at 127 characters.
         	if (IxteTixService.config.ServeMaxAvailDescription)
          {
            if (ge.Description.Length + enhancedLength < runLength)
            {
              runLength = maxLength-length;
            }
          }
          else if (!IxteTixService.config.ServeMaxDescription && runLength > 127)
					{
						  runLength = 127;
					}
					
					// Example: title 20, episode title 30 and categories 9 give length 62 and
					// runLength 147, capped to 127. A 200-character description becomes 124
					// characters plus "...", 127 in all. Math.Max keeps the cut from going
					// negative when the budget is already spent.
					if (ge.Description.Length > runLength)
						ge.Description = ge.Description.Substring(0,Math.Min(ge.Description.Length,Math.Max(runLength-3,0))) + "...";

					length = length + ge.Description.Length +1;
					runLength = maxLength-length;

					// The cut is to the remaining budget and then back to the last comma, so no
					// name is left half cut. Continuing the example, length is 190 and 19
					// characters remain; a longer actor list is cut to 19 and then to its last
					// comma. With no budget left the field becomes empty.
					if (ge.Actors.Length > runLength)
					{
						if (runLength >= 1)
						{
							ge.Actors = ge.Actors.Substring(0,maxLength-length);
						} else {
							ge.Actors = "";
						}
						if (ge.Actors.LastIndexOf(",") >= 0)
						{
							ge.Actors = ge.Actors.Substring(0,ge.Actors.LastIndexOf(","));
						}
					}

					length = length + ge.Actors.Length +1;
					runLength = maxLength-length;

					if (ge.Guests.Length > runLength)
					{
						if (runLength >= 1)
						{
							ge.Guests = ge.Guests.Substring(0,maxLength-length);
						} else {
							ge.Guests = "";
						}
						if (ge.Guests.LastIndexOf(",") >= 0)
						{
							ge.Guests = ge.Guests.Substring(0,ge.Guests.LastIndexOf(","));
						}
					}

					length = length + ge.Guests.Length +1;
					runLength = maxLength-length;

					if (ge.Producer.Length > runLength)
					{
						if (runLength >= 1)
						{
							ge.Producer = ge.Producer.Substring(0,maxLength-length);
						} else {
							ge.Producer = "";
						}
						if (ge.Producer.LastIndexOf(",") >= 0)
						{
							ge.Producer = ge.Producer.Substring(0,ge.Producer.LastIndexOf(","));
						}
					}


					length = length + ge.Producer.Length +1;
					runLength = maxLength-length;

					if (ge.Director.Length > runLength)
					{
						if (runLength >= 1)
						{
							ge.Director = ge.Director.Substring(0,maxLength-length);
						} else {
							ge.Director = "";
						}
						if (ge.Director.LastIndexOf(",") >= 0)
						{
							ge.Director = ge.Director.Substring(0,ge.Director.LastIndexOf(","));
						}
					}

					try
					{
						// A second show at the same start time on the same station is dropped; the
						// first one read is kept.
						if (!showTimes2.ContainsKey(ge.Time))
							showTimes2.Add(ge.Time, ge);
					}
					catch (NullReferenceException nre)
					{
					}

					guideData[thisStation] = showTimes2;
				}

				thisReader.Close();
				tr.Commit();
				cnn.Close();
				cnn = null;

				lT = DateTime.Now.Ticks;

				IxteTixService.IxteTixLogger.Log("Loaded Channel Guide data in "+(float)((lT-fT)/10000000.0)+" seconds.");
			}
			catch (Exception ex)
			{
				IxteTixService.DebugLogger.Log("LoadGuide: "+ex+""+ex.Message);
				tr.Commit();
				cnn.Close();
				cnn = null;
			}
		}

		/// <summary>
		/// Replaces every cache with an empty collection rather than null, so lookups keep working
		/// but find nothing until the next load fills them.
		/// </summary>
		private void NullGuideData()
		{
			try
			{
				genreEntries = new SortedList();
				CGactorsList = new SortedList();
				CGguestsList = new SortedList();
				CGdirectorsList = new SortedList();
				CGproducersList = new SortedList();
        tmsEntries = new ArrayList();
        guideData = new Hashtable();
			} 
			catch (Exception nullE) {
			}
			System.GC.Collect();
		}
    
    /// <summary>
    /// Has no exception handler of its own, so a database error here propagates to whichever
    /// refresh path called it.
    /// </summary>
    private void LoadTMSIDs()
		{
      	SQLiteConnection cnn = IxteTixService.OpenDatabase();
				SQLiteCommand command = cnn.CreateCommand();
				IDbTransaction tr = cnn.BeginTransaction();
				
				// Station IDs are read as strings, the form HandleMessage compares against the IDs
				// parsed from the request.
				command.CommandText = "SELECT distinct(station) FROM lineupmaps";
				IDataReader thisReader = command.ExecuteReader();
				
				tmsEntries = new ArrayList();
        
        while (thisReader.Read())
				{
					tmsEntries.Add(thisReader.GetString(0));
				}
				
				thisReader.Close();
				tr.Commit();
				cnn.Close();
				cnn = null;
		}
		
		public void TriggerGuideRefreshThread()
		{
		   // A new thread is started on each call and stored in the static field, replacing the
		   // reference to any earlier one.
		   guideThread = new Thread(new ThreadStart(TriggerGuideRefresh));
		   guideThread.Start();
		}
		
		private void TriggerGuideRefresh()
		{
      if (IxteTixService.config.DoServeGuideData)
      {
			  // waitForQueue and deQueue bracket the reload. Requests handled meanwhile on other
			  // threads see the emptied or partly filled caches until LoadGuideData finishes.
			  IxteTixService.waitForQueue();
			  IxteTixService.IxteTixLogger.Log("Loading/Refreshing Plugin Channel Guide Provider.");
			  NullGuideData();
        LoadTMSIDs();
		    LoadGenreData();
			  LoadCast();
		 	  LoadGuideData();
        IxteTixService.IxteTixLogger.Log("Loaded/Refreshed Plugin Channel Guide Provider.");
        IxteTixService.deQueue();
      } else {
        NullGuideData();
      }
		}

		/// <summary>
		/// Has the signature of a System.Timers elapsed handler and runs the same reload sequence
		/// as TriggerGuideRefresh, without the completion log entry.
		/// </summary>
		private void TriggerGuideUpdate(object sender, System.Timers.ElapsedEventArgs eArgs)
		{
			if (IxteTixService.config.DoServeGuideData)
			{
			IxteTixService.waitForQueue();
      NullGuideData();
			IxteTixService.IxteTixLogger.Log("[PLUGIN] ChannelGuideProvider: Refreshing Plugin Guide Data");
			guideData = new Hashtable();
			LoadTMSIDs();
			LoadGenreData();
			LoadCast();
			LoadGuideData();
			IxteTixService.deQueue();
			} else {
     			NullGuideData();
      }
		}
		
		/// <summary>
		/// True only while the thread last started by TriggerGuideRefreshThread is alive; loads run
		/// by the constructor or the timer handler are not tracked here.
		/// </summary>
		public static bool IsGuideRefreshing()
		{
			try
			{
				if (guideThread == null || !(guideThread.IsAlive))
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Instantiates a plugins object.
		/// </summary>
		public CGProvider()
		{
			// guideData is set before loading so HandleMessage finds an empty table rather than
			// null when guide serving is off. The load runs synchronously in the constructor,
			// without the queue calls the refresh paths use.
			guideData = new Hashtable();
			if (IxteTixService.config.DoServeGuideData)
			{
				LoadTMSIDs();
				LoadGenreData();
				LoadCast();
				LoadGuideData();
			}
		}
	}
}
