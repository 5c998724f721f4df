/*
 * Serves channel-lineup ("headend") requests. A headend named IXTETIX followed by a number N is
 * answered locally: the Nth row of the lineups table picks a lineup, its channel map is joined
 * with stations, and a binary body of a 36-byte header plus one 56-byte entry per channel is
 * returned under HTTP headers. Any other headend is forwarded by ProxyRequest, which rebuilds an
 * HttpWebRequest from the raw request text and returns the upstream status line, headers and body
 * as bytes. Any exception in HandleMessage turns into a bare 500 response.
 */
using System;
using System.Text;
using System.IO;
using System.Data;
using System.Net;
using System.Collections;
using Finisar.SQLite;

namespace IxteTix 
{
	public class HProvider
	{
		/// <summary>
		/// Capability bit returned as-is by GetHTTPCapabilities.
		/// </summary>
		private static int CAP_HANDLES_GET = 0x02;                  // Provider handles GET requests

		/// <summary>
		/// The value 11 encodes HTTP 1.1.
		/// </summary>
		private static int VERSION_HANDLES_HTTP11  = 11;            // Provider handles HTTP 1.1
		
		public int GetHTTPCapabilities() {

			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion() {

			return VERSION_HANDLES_HTTP11;
		}

		/// <summary>
		/// The one path this provider claims; HandleMessage expects this path's query string on the
		/// request line.
		/// </summary>
		public string[] GetHTTPRequests() {
			string[] requests = new string[1];

			requests[0] = "/cgi-bin/2.0/getheadend.pl";
			return requests;
		
		}
		public void SetRNSIP(string rnsip) {
		}
		public void SetRNSPort(int rnsport) {
		}
		public void SetDelimeter(String delimeter) {
		}


		public byte[] HandleMessage(string request, byte[] data) {
			// The headend search starts at index 31, which is past the path for a GET or POST
			// line, so the "headend" inside getheadend.pl is not matched. The +8 skips the word
			// and the character after it. For example, "?headend=IXTETIX2&x=1" yields "IXTETIX2".
			// With no later "&" the length goes negative, Substring throws, and the catch returns
			// 500.
			try {
				// Response we send to client is stored here.
				byte[] response = new byte[0];

				// Separate out headers and content.
				String[] request_split = request.Split('\n');
		
				// Get the name of the headend - trim off server POST/GET line & everything after headend
				String headend_name = request_split[0].Substring(request_split[0].IndexOf("headend", 31)+8, (request_split[0].IndexOf("&", 31)-(request_split[0].IndexOf("headend", 31)+8))); 

				// The header starts zeroed, and each channel entry is appended after it.
				byte[] rawheader = new byte[36];

				if(headend_name.ToUpper().StartsWith("IXTETIX")) {
					// The digits after the seven-letter prefix give N: "IXTETIX2" gives 2.
					// Non-numeric text throws and ends in a 500.
					int num = Int32.Parse(headend_name.Substring(7));
					int count = 0;
					String lineup_name="";
					bool cablesystem = false;

					SQLiteConnection conn = IxteTixService.OpenDatabase();
					SQLiteCommand cmd = conn.CreateCommand();

					IxteTixService.SQLLogger.Log("SELECT name,type FROM lineups");
					cmd.CommandText = "SELECT name,type from lineups";
					IDataReader reader = cmd.ExecuteReader();
					// Rows are counted from 1. If N is 0 or past the last row, lineup_name stays
					// empty and the map query looks for name ''.
					while( reader.Read() ){
						count++;
						if(count == num) {
							lineup_name = reader.GetString(0);
							if(!reader.IsDBNull(1) && reader.GetString(1).StartsWith("Cable"))
								cablesystem = true;
						}
					}
					reader.Close();

					// Doubling single quotes lets the name sit inside the quoted SQL literal
					// below.
					String safe_lineup_name = lineup_name.Replace("'", "''");
					IxteTixService.SQLLogger.Log("SELECT a.station, a.channel, b.callSign, b.name FROM lineupmaps a, stations b WHERE a.name='" + safe_lineup_name + "' AND b.id = a.station");
					cmd.CommandText = "SELECT a.station, a.channel, b.callSign, b.name FROM lineupmaps a, stations b WHERE a.name='" + safe_lineup_name + "' AND b.id = a.station";
					reader = cmd.ExecuteReader();

					// SortedList keys on channel number, so entries come out in ascending channel
					// order. Each value packs station id, call sign and station name joined by
					// '|'.
					SortedList channels = new SortedList();
					while( reader.Read() ){
						try {
							// Add throws on a repeated channel number, and the GetX calls throw on
							// null columns. The catch skips that row, so the first row per channel
							// wins.
							channels.Add(reader.GetInt32(1), reader.GetInt32(0)+"|"+reader.GetString(2)+"|"+reader.GetString(3));
						} catch(Exception) {
							continue;
						}
					}
					reader.Close();
					conn.Close();

					// Cable lineups set header bytes 0 and 28. Every lineup sets bytes 3 and 4 to
					// 1.
					if(cablesystem) {
						rawheader[0]=0x01;
						rawheader[28]=5;
					}
					rawheader[3]=0x01;
					rawheader[4]=0x01;

					int headendcount =0;
					IList keys = channels.GetKeyList();
					// Each entry uses field [1], the call sign, for both Desc and Name. Each pass
					// regrows the array by 56 and copies the entry at the old length.
					for( int i = 0; i < keys.Count; i++ ) {
						Replay.HeadendEntry tempentry = new Replay.HeadendEntry();
						String tempstring = channels.GetByIndex(i).ToString();
						
						String[] tempstringarr = tempstring.Split('|');
						tempentry.UID = Int32.Parse(tempstringarr[0]);
						tempentry.Number = Int32.Parse(keys[i].ToString());
						tempentry.Lineup = 0x00;
						tempentry.Desc = tempstringarr[1];
						tempentry.Name = tempstringarr[1];
						
						int offset = rawheader.Length;
						rawheader = GrowArray(rawheader, 56);
						Array.Copy(tempentry.ToBytes(),0,rawheader,offset,56);
						headendcount++;					}
					
					// Cable lineups repeat every channel with Lineup 0x58, doubling the entry
					// count. For example, 10 channels give 20 entries.
					if(cablesystem) {
						for( int i = 0; i < keys.Count; i++ ) {
							Replay.HeadendEntry tempentry = new Replay.HeadendEntry();
							String tempstring = channels.GetByIndex(i).ToString();
							
							String[] tempstringarr = tempstring.Split('|');
							tempentry.UID = Int32.Parse(tempstringarr[0]);
							tempentry.Number = Int32.Parse(keys[i].ToString());
							tempentry.Lineup = 0x58;
							tempentry.Desc = tempstringarr[1];
							tempentry.Name = tempstringarr[1];
							
							int offset = rawheader.Length;
							rawheader = GrowArray(rawheader, 56);
							Array.Copy(tempentry.ToBytes(),0,rawheader,offset,56);
							headendcount++;
						}
					}

					// Format the date
					string newDate = String.Format("{0:r}", DateTime.Now.ToUniversalTime());

					IxteTixService.IxteTixLogger.Log("Hijacking headend request, because we serve it locally.");
					// Content-Length equals rawheader's final size: 20 entries give 56*20+36 =
					// 1156.
					response = System.Text.Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\n" +
						"Server: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" +
						"Last-Modified: " + newDate + "\r\n" +
						"Content-Length: " + (56 * headendcount + 36) + "\r\n" +
						"Content-Type: application/vnd.replay.headend\r\n" +
						"Connection: close\r\n\r\n");	// Send a response back.

					
					// Append the raw channel list
					response = GrowArray(response, rawheader.Length);
					// The body lands in the tail just past the header text.
					Array.Copy(rawheader, 0, response, response.Length-(rawheader.Length), rawheader.Length);

				}
				else {
					// This is a headend that we don't serve locally... pass it on upstream.
					response = ProxyRequest(request, true);
				}
				
				return response;
			}
			catch(Exception ex) {
				IxteTixService.DebugLogger.Log("HeadendException: " + ex.Message + "\n" + ex.StackTrace );
				return System.Text.Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n" +
					"Server: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" +
					"Connection: close\r\n\r\n");	// Send a response back.
			}
		}


		/// <summary>
		/// Returns a longer copy whose extra bytes are zero, so callers must keep the returned
		/// array.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size) {
			byte[] temparray = new byte[array.Length+size];
			Array.Copy(array,temparray,array.Length);
			return temparray;
		}




		// Proxy any requests we don't know how to process
		private byte[] ProxyRequest(string message, bool returnHeaders) {
	
			// Separate out headers and content.
			String[] request_split = message.Split('\n');

			WebHeaderCollection allheaders = new WebHeaderCollection();
			// Header lines start after the request line and stop at the bare "\r" left by the
			// blank line.
			for(int i=1; i<request_split.Length; i++) {
				if(request_split[i].Equals("\r"))	// header/body break
					break;
				
				// Check for header
				if(request_split[i].IndexOf(":")>0) {
					string head = request_split[i].Substring(0,request_split[i].IndexOf(":"));
					string body = request_split[i].Substring(request_split[i].IndexOf(":")+2,request_split[i].Length-request_split[i].IndexOf(":")-3);
					allheaders.Add(head,body);
				}
			}

			string url = message.Substring(message.IndexOf(" ")+1, message.IndexOf(" ",(message.IndexOf(" ")+1)) - 1 - message.IndexOf(" "));
			string host = allheaders.Get("Host") != null ? allheaders.Get("host") : "production.replaytv.net";
			url = url.IndexOf("http://") >= 0 ? url : "http://" + host + url;
		
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);

			request.Method = message.Substring(0,message.IndexOf(" "));

			request.Accept = allheaders.Get("Accept");
			request.Referer = allheaders.Get("Referer");
			request.UserAgent = allheaders.Get("User-Agent");
			// These are set through properties or by HttpWebRequest itself, and several are
			// restricted, so leaving them in would make the Headers assignment throw.
			allheaders.Remove("Host"); // automatically set based on request_url
			allheaders.Remove("Content-Type");
			allheaders.Remove("Content-Length");
			allheaders.Remove("Accept");
			allheaders.Remove("Accept-Encoding");
			allheaders.Remove("User-Agent");
			allheaders.Remove("Referer");
			allheaders.Remove("Proxy-Connection");
			allheaders.Remove("If-Modified-Since");
			allheaders.Remove("TE");
			allheaders.Remove("Connection");
			request.Headers = allheaders;
			
			// A body is sent only when the text after the first blank line has exactly the
			// declared length.
			if(getContentLength(message) > 0 && gotContent(getContentLength(message), message)) {
				request.ContentLength = getContentLength(message);
				Stream stream = request.GetRequestStream();
			
				stream.Write(System.Text.Encoding.ASCII.GetBytes(message.Substring(message.IndexOf("\r\n\r\n")+4)),0,getContentLength(message));
				
				stream.Close();
			}
			

			HttpWebResponse response;
			try {	
				// GetResponse throws on error statuses, so the attached response is used instead
				// and the client still sees the upstream status. When no response exists it is
				// null, the next line throws, and HandleMessage answers 500.
				response = (HttpWebResponse) request.GetResponse();
			} catch(WebException webe) {
				response = (HttpWebResponse) webe.Response;
			}

			WebHeaderCollection headers = response.Headers;
			byte[] result = new byte[0];
			
			if(returnHeaders) {
				result = System.Text.Encoding.ASCII.GetBytes(string.Format("HTTP/{0}.{1} {2} {3}\r\n", 
					response.ProtocolVersion.Major, response.ProtocolVersion.Minor, (int)response.StatusCode, 
					response.StatusDescription));
				for(int i=0; i< headers.Count; i++) {
					string headerline = string.Format("{0}: {1}\r\n",headers.GetKey(i), headers.Get(i));
					// The body goes out whole, as read below, so a chunked one is no longer chunked.
					if(headers.GetKey(i).ToLower() == "transfer-encoding") headerline = "";
					// ASCII gives one byte per character, so the string length is also the byte
					// count.
					result = GrowArray(result,headerline.Length);
					Array.Copy(System.Text.Encoding.ASCII.GetBytes(headerline), 0, result, result.Length - headerline.Length, headerline.Length);
				
				}
				result = GrowArray(result,2);
				Array.Copy(System.Text.Encoding.ASCII.GetBytes("\r\n"),0,result,result.Length-2,2);
			}

			// Check for payload
			if(response.ContentLength > 0) {
				Stream respstream = response.GetResponseStream();
				byte[] buffer = new byte[response.ContentLength];
				long length = 0;
				int count = 0;
				while(length != response.ContentLength) {
					count = respstream.Read(buffer,0,(int) response.ContentLength);
					if(count == 0)
						break;
					length += count;
					result = GrowArray(result,count);
					Array.Copy(buffer, 0, result, result.Length-count, count);
				}
			}
			else {		// Ok... no content length... just read all we can and send a response.
				// Covers both a missing length and a zero one; whatever the stream yields is read.
				MemoryStream body = new MemoryStream();
				response.GetResponseStream().CopyTo(body);
				byte[] input = body.ToArray();

				result = GrowArray(result,input.Length);
				Array.Copy(input, 0, result, result.Length - input.Length, input.Length);
			}
			response.Close();
			return result;
		}

		/// <summary>
		/// True only when the characters after the first "\r\n\r\n" number exactly contentLength.
		/// For example, length 120 with the marker ending at 100 passes for 20.
		/// </summary>
		private bool gotContent(int contentLength, String message) {
			if(message.IndexOf("\r\n\r\n")>0) {
				int markerIndex = message.IndexOf("\r\n\r\n") + 4;
				if(message.Length - contentLength == markerIndex)
					return true;
				
				return false;
			}
			return false;
		}

		/// <summary>
		/// Finds the first line starting with "Content-Length:" and parses the text after those 15
		/// characters. The match is case-sensitive, and a missing header gives 0.
		/// </summary>
		private int getContentLength(String message) {
			if(message.IndexOf("Content-Length:")>0) {
				StringReader reader = new StringReader(message);
				String line = reader.ReadLine();
				while(line != null && !line.StartsWith("Content-Length:"))
					line = reader.ReadLine();
				if(line == null) {
					Console.WriteLine("Missing Content Length!");
					return 0;
				}
				return Int32.Parse(line.Substring(15,line.Length-15).Trim());
			}
			return 0;
		}

	}
}
