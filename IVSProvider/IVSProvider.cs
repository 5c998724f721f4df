/*
 * Answers HTTP lookup and update requests whose query carries a hex-encoded, encrypted parameter
 * list, by forwarding them to a fixed upstream host and by answering from two local ISN tables.
 * HandleMessage decrypts the query and chooses the path: an update is forwarded and answered with
 * a fixed OK payload, while a lookup tries the permanent table, then the upstream host, then the
 * cache. Both tables are SortedLists keyed by ISN, which the constructor loads from pipe-separated
 * files. The cache file is rewritten whole whenever upstream returns a new or moved entry. Every
 * reply built locally goes through BuildRDDNSResponse, which encrypts the payload and adds a fixed
 * HTTP/1.1 200 header.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

using IxteTix;
using IxteTix.Replay;

namespace IxteTix
{
	public partial class IVSProvider
	{
		/// <summary>
		/// Entries here take priority over upstream answers; this code reads the file at
		/// construction and never writes it.
		/// </summary>
		static string permListFile = IxteTixService.aPath + "\\IVSProvider.conf";
		/// <summary>
		/// Rewritten whole by SaveReplayTVList each time HandleMessage stores a new or changed
		/// upstream entry.
		/// </summary>
		static string cacheListFile = IxteTixService.aPath + "\\IVSProvider.cache";
		/// <summary>
		/// HandleMessage treats any request path containing UL as an update and every other path,
		/// this one included, as a lookup.
		/// </summary>
		static string GU = "/rd/servlet/gu";
		static string UL = "/rd/servlet/ul";
		static string RDDNS_OK = "1000 OK                                                                                             ";
		static string RDDNS_ERROR = "<?xml version='1.0'?>\n<ReplayError type=\"WORKER\" id=\"5000\" description=\"Unit not found on Dynamic DNS Server\" param=\"ISN not found\" message=\"no unit found with this ISN in the database\" />";

		static int CAP_HANDLES_GET = 2;
		static int VERSION_HANDLES_HTTP11 = 11;

		static private bool secondaryWeb = false;


		private SortedList permReplayList = null;
		private SortedList cachedReplayList = null;

		public bool GetSecondaryWeb()
		{
			return secondaryWeb;
		}

		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_HTTP11;
		}


		public string[] GetHTTPRequests()
		{
			string[]s = new string[2];
			s[0] = GU;
			s[1] = UL;
			return s;
		}

		public void SetRNSIP(string rnsip)
		{
			return;
		}
		public void SetRNSPort(int rnsport)
		{
			return;
		}


		public void SetDelimeter(string delimeter)
		{
		}

		public void SetDBDSN(string dsn)
		{
		}


		/// <summary>
		/// message holds the request head as text, for example "GET /rd/servlet/gu?q=0A1B
		/// HTTP/1.1\r\n..."; the second space-separated token carries the path and the hex query.
		/// </summary>
		public byte[] HandleMessage(string message, byte[]data)
		{
			byte[] returnData;

			// Any failure below, such as a malformed request line, bad hex, or a missing isn
			// parameter, ends in the outer catch, which returns the encrypted error reply instead
			// of throwing.
			try
			{
				string[] headers = message.Split('\n');
				byte[] contents = new byte[0];
				string[] firstLine = headers[0].Split(' ');
				// For "/rd/servlet/gu?q=0A1B" this gives ["/rd/servlet/gu?q", "0A1B"], so index 0
				// is tested for the path and index 1 is decrypted.
				string[] query = firstLine[1].Split('=');
				byte[] queryDecrypted = IxteTix.Replay.ReplayCrypt.RDDNSDecrypt(HexStringToByteArray(query[1]));
				Hashtable queryHash = parseQuery(Encoding.Default.GetString(queryDecrypted));

				if(query[0].ToLower().IndexOf(UL) >= 0)
				{
					// A query without isn gives null here, and the NullReferenceException goes to
					// the outer catch.
					string updateISN = queryHash["isn"].ToString();
					IxteTixService.IxteTixLogger.Log("[PLUGIN] IVSProvider received an update request from ISN " + updateISN);

					try{
						// The upstream reply is discarded, and the client gets OK even when
						// forwarding fails.
						ProxyRequest(message, true);
					} catch(Exception){
						IxteTixService.IxteTixLogger.Log("[PLUGIN] IVSProvider failed to update ISN via RDDNS.  Perhaps it is down...");
					}					
					returnData = BuildRDDNSResponse(RDDNS_OK);
				} else {
					string lookupISN = queryHash["isn"].ToString();
					// The permanent table is checked before upstream, so a local entry overrides
					// whatever upstream would say.
					contents = LocalISNLookup(lookupISN, permReplayList);
					if(contents != null)
					{
						IxteTixService.IxteTixLogger.Log("[PLUGIN] IVSProvider returned custom information for ISN " + lookupISN);
						returnData = contents;
					} else {
						byte[] resp = new byte[0];
						ReplayEntry re = null;

						// Look the entry up through RDDNS
						try{
							// returnHeaders is true, so resp holds the status line, headers and
							// body, and ParseRDDNSResponse can find the body after the blank line.
							resp = ProxyRequest(message, true);
							re = ParseRDDNSResponse(resp);
						} catch(Exception){
							IxteTixService.IxteTixLogger.Log("[PLUGIN] IVSProvider failed to lookup ISN via RDDNS.  Perhaps it is down...");
						}

						// if we got a IVS Entry, save it for later
						if(re != null)
						{
							ReplayEntry oldEntry = null;
							// The cache file is written only when the ISN is new or its ip or port
							// changed, so repeated identical answers cause no disk write.
							int index = cachedReplayList.IndexOfKey(re.isn);
							if(index >= 0)
							{
								oldEntry = (ReplayEntry) cachedReplayList.GetByIndex(index);

								if(oldEntry.ip != re.ip || oldEntry.port != re.port)
								{
									// The stale entry is removed so that the Add below does not
									// throw on a duplicate key.
									cachedReplayList.RemoveAt(index);
									oldEntry = null;
								}

							}

							if(oldEntry == null)
							{
								cachedReplayList.Add(re.isn, re);
								IxteTixService.IxteTixLogger.Log("[PLUGIN] IVSProvider saving cached entries to " + cacheListFile);
								SaveReplayTVList(cacheListFile, cachedReplayList);
							}

							IxteTixService.IxteTixLogger.Log("[PLUGIN] IVSProvider returned RDDNS information for ISN " + lookupISN);
							// The client gets the upstream bytes unchanged, not a reply rebuilt
							// from the entry.
							returnData = resp;
						} else {
							// The cache is used only when upstream failed or its body held no
							// UnitTicket.
							contents = LocalISNLookup(lookupISN, cachedReplayList);
							if(contents != null)
							{
								IxteTixService.IxteTixLogger.Log("[PLUGIN] IVSProvider returned cached information for ISN " + lookupISN);
								returnData = contents;
							} else {
								IxteTixService.IxteTixLogger.Log("[PLUGIN] IVSProvider failed to find information for ISN " + lookupISN);
								returnData = (BuildRDDNSResponse(RDDNS_ERROR));
							}

						}
					}
				}
			}
			catch (Exception e)
			{
				IxteTixService.DebugLogger.Log( "[PLUGIN] IVSProvider Exception: " + e.Message + " " + e.StackTrace);
				return BuildRDDNSResponse(RDDNS_ERROR);
			}

			return returnData;

		}



		/// <summary>
		/// Each two characters become one byte, so "0A1B" gives {0x0A, 0x1B}; with odd-length input
		/// the last Substring call throws.
		/// </summary>
		private byte[] HexStringToByteArray(String hexString)
		{
			byte[] bytes = new byte[hexString.Length / 2];
			for (int i = 0; i < hexString.Length; i += 2)
			{
				String hexPair = hexString.Substring(i, 2);
				bytes[i / 2] = byte.Parse(hexPair, System.Globalization.NumberStyles.HexNumber);
			}
			return bytes;
		}

		/// <summary>
		/// Returns a new array with size zero bytes appended after a copy of the old contents, so
		/// each call copies the whole array.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size){
			byte[] oldarray = array;

			array = new byte[oldarray.Length + size];
			Array.Copy(oldarray, array, oldarray.Length);
			return array;
		}


		/// <summary>
		/// Rebuilds the raw request against the fixed upstream host and returns the reply bytes,
		/// with an HTTP status line and headers in front when returnHeaders is true.
		/// </summary>
		public byte[] ProxyRequest(string message, bool returnHeaders)
		{
			string[] lines = message.Split('\n');

			/* Create A Proper HttpWebRequest Header to send to backHost */
			WebHeaderCollection headers = new WebHeaderCollection();
			// Header lines start after the request line and stop at the first line that is only
			// "\r", the blank line ending the head.
			for (int i = 1;i < lines.Length;i++)
			{
				if (lines[i].Equals("\r"))
				{
					break;
				}
        
				int delim = lines[i].IndexOf(":");
				if (delim > 0)
				{
					string key = lines[i].Substring(0,delim);
					string val = lines[i].Substring(delim+2,lines[i].Length - delim-3);

					headers.Add(key,val);
				}
			}

			// Takes the text between the first and second spaces, for example
			// "/rd/servlet/gu?q=0A1B" from "GET /rd/servlet/gu?q=0A1B HTTP/1.1".
			string url = message.Substring(message.IndexOf(" ")+1,message.IndexOf(" ",message.IndexOf(" ")+1)-1-message.IndexOf(" "));

			string backHost = "rddns-production.replaytv.net";
			Uri requested;
			// An absolute proxy-style URL is cut to its path and query, so the request always goes
			// to backHost.
			if (url.IndexOf("http://") >= 0 && Uri.TryCreate(url, UriKind.Absolute, out requested))
			{
				url = requested.PathAndQuery;
			}
			url = "http://" + backHost + url;

			HttpWebRequest myRequest = (HttpWebRequest) WebRequest.Create(url);
			myRequest.Method = message.Substring(0,message.IndexOf(" "));
			myRequest.Accept = (headers.Get("Accept"));
			myRequest.Referer = (headers.Get("Referer"));
			myRequest.UserAgent = (headers.Get("User-Agent"));
			myRequest.Timeout = 10000;


			// remove the "bad header"
			headers.Remove("Host");
			headers.Remove("Content-Length");
			headers.Remove("Accept");
			headers.Remove("User-Agent");
			headers.Remove("Referer");
			headers.Remove("Proxy-Connection");
			headers.Remove("If-Modified-Since");
			headers.Remove("Connection");
			headers.Remove("Content-Type");
			headers.Remove("Date");
			headers.Remove("Expect");
			headers.Remove("Range");
			headers.Remove("Transfer-Encoding");
			// HttpWebRequest throws ArgumentException when restricted headers such as Host or
			// Content-Length are in Headers, which is why the removals above must come before this
			// assignment.
			myRequest.Headers = headers;


			//send HTTP POST Contents if it is a POST Request:
			if ((getContentLength(message) > 0)&&(gotContent(getContentLength(message),message) == true))
			{
				// A body is sent only when the text after the blank line is exactly Content-Length
				// characters long; otherwise the request goes out with no body.
				myRequest.ContentLength = getContentLength(message);
				Stream rs = myRequest.GetRequestStream();
				rs.Write(Encoding.ASCII.GetBytes(message.Substring(message.IndexOf("\r\n\r\n")+4)),0,getContentLength(message));
				rs.Close();
			}
			HttpWebResponse myResponse;
      
			try 
			{
				// A non-success status raises WebException, and its Response is used so that
				// upstream error replies still pass through; with no response at all, e.Response
				// is null and the Headers access below throws to the caller.
				myResponse = (HttpWebResponse) myRequest.GetResponse();
			} catch (WebException e)
			{
				myResponse = (HttpWebResponse) e.Response;
			}

			WebHeaderCollection responseHeaders = myResponse.Headers;

			byte[] returnData = new byte[0];

			if(returnHeaders == true){
				// The rebuilt status line has no reason phrase, for example "HTTP/1.1 404\r\n".
				returnData = Encoding.ASCII.GetBytes(string.Format("HTTP/{0}.{1} {2}\r\n", myResponse.ProtocolVersion.Major, myResponse.ProtocolVersion.Minor, (int)myResponse.StatusCode));
				
				for (int i=0; i < responseHeaders.Count; ++i)
				{
					string head = string.Format("{0}: {1}\r\n", responseHeaders.GetKey(i),responseHeaders.Get(i));
					// The body goes out whole, as read below, so a chunked one is no longer chunked.
					if(responseHeaders.GetKey(i).ToLower() == "transfer-encoding") head = "";
					returnData = GrowArray(returnData, head.Length);
					
					// ASCII gives one byte per character, so head.Length bytes fill exactly the
					// space just added.
					Array.Copy(Encoding.ASCII.GetBytes(head), 0, returnData, returnData.Length - head.Length, head.Length);
				}



				// The empty line that ends the header block.
				returnData = GrowArray(returnData, 2);
				Array.Copy(Encoding.ASCII.GetBytes("\r\n"), 0, returnData, returnData.Length - 2, 2);
			}


			// ContentLength is -1 when upstream sends no length, as with chunked bodies, so the
			// else branch copies the stream to its end.
			if(myResponse.ContentLength > 0)
			{
				Stream stream = myResponse.GetResponseStream();
				byte[] buffer = new byte[myResponse.ContentLength];
				int len = 0;
				int pos = 0;

				// Reads until the announced length has arrived or the upstream closes; each read
				// overwrites the buffer start and only the bytes just read are appended.
				while(len != myResponse.ContentLength)
				{
					pos = stream.Read(buffer, 0, (int) myResponse.ContentLength);
					if(pos == 0)
					{
						break;
					}
					len += pos;
					returnData = GrowArray(returnData, pos);

					Array.Copy(buffer, 0, returnData, returnData.Length - pos, pos);
				}
			} else {
				MemoryStream br = new MemoryStream();
				myResponse.GetResponseStream().CopyTo(br);
				byte[] a = br.ToArray();
				returnData = GrowArray(returnData, a.Length);

				Array.Copy(a, 0, returnData, returnData.Length - a.Length, a.Length);
			}
			myResponse.Close();


			return returnData;

		}


		// Helper method to verify that the full-request is complete
		protected bool gotContent(int contentLength, string message)
		{
			// With the blank line at index 100, bodyOffset is 104, and a 114-character message
			// passes only when contentLength is 10.
			if (message.IndexOf("\r\n\r\n") > 0)
			{
				int bodyOffset = message.IndexOf("\r\n\r\n") + 4;
				if((message.Length - contentLength) == bodyOffset)
				{
					return true;
				} else {
					return false;
				}   
			}
			
			return false;
		}
              
		protected int getContentLength(string message)
		{
			// Only a header after the first character counts, and the line-by-line match is
			// case-sensitive; int.Parse throws on a non-numeric value.
			if(message.IndexOf("Content-Length:") > 0)
			{
				StringReader r = new StringReader(message);
				string sr = r.ReadLine();
				while ((sr != null)&&(sr.StartsWith("Content-Length:") != true))
					sr = r.ReadLine();
				if (sr == null)
				{
					IxteTixService.IxteTixLogger.Log("Missing Content Length!");
					return 0;
				}
				// "Content-Length: 42" gives " 42" after the 15-character prefix, which trims and
				// parses to 42.
				return int.Parse(sr.Substring(15,sr.Length - 15).Trim());
			}

			return 0;
		}

		private void LoadReplayTVList(string listFile, SortedList replayList)
		{
			// OpenOrCreate creates a missing file empty, so a first run loads zero entries instead
			// of failing.
			FileStream fs = new FileStream(listFile, FileMode.OpenOrCreate, FileAccess.Read);
			StreamReader sr = new StreamReader(fs);

			String line = null;

			while (sr.Peek() >= 0)
			{
				line = sr.ReadLine();
				line = line.Trim();

				// Comment lines and lines under 20 characters are skipped; the rest must be
				// ip|port|isn, and fewer fields throw IndexOutOfRangeException.
				if(!line.StartsWith("#") && line.Length >= 20)
				{
					ReplayEntry re = new ReplayEntry();
					string[] tokens = line.Split('|');
					re.ip = tokens[0];
					re.port = tokens[1];
					re.isn = tokens[2];

					// A duplicate ISN in the file makes Add throw, and the exception leaves the
					// constructor.
					replayList.Add(re.isn, re);
				}
			}
			
			sr.Close();
			fs.Close();

			IxteTixService.IxteTixLogger.Log(string.Format("[PLUGIN] IVSProvider added {0} entries from {1}.",replayList.Count, listFile));
		}


		private void SaveReplayTVList(string listFile, SortedList replayList)
		{
			// FileMode.Create truncates the old file, and lines come out in ISN sort order in the
			// same ip|port|isn form that LoadReplayTVList reads.
			FileStream fs = new FileStream(listFile, FileMode.Create, FileAccess.Write);
			StreamWriter sr = new StreamWriter(fs);

			for(int i = 0; i < replayList.Count; i++)
			{
				ReplayEntry re = (ReplayEntry) replayList.GetByIndex(i);

				sr.WriteLine("{0}|{1}|{2}",  re.ip, re.port, re.isn);
			}

			sr.Close();
			fs.Close();

			IxteTixService.IxteTixLogger.Log(string.Format("[PLUGIN] IVSProvider saved {0} entries to {1}.", replayList.Count, listFile));
		}

		/// <summary>
		/// Returns an encrypted reply built from the stored entry, or null on a miss, which
		/// HandleMessage treats as the signal to try the next source.
		/// </summary>
		private byte[] LocalISNLookup(string lookupISN, SortedList replayList)
		{
			int index = replayList.IndexOfKey(lookupISN);
			if(index >= 0)
			{
				ReplayEntry re = (ReplayEntry) replayList.GetByIndex(index);

				string nowStr = String.Format("{0:u}", DateTime.Now.ToUniversalTime());
				// The "u" format ends in 'Z'; trimming it leaves "yyyy-MM-dd HH:mm:ss" for
				// lastupdateddate.
				nowStr = nowStr.TrimEnd('Z');
				string content = string.Format("<UnitTicket isn=\"{0}\" ip=\"{1}\" port=\"{2}\" lastupdateddate=\"{3}\" />\n", re.isn, re.ip, re.port, nowStr);
				return BuildRDDNSResponse(content);
			}
			return null;
		}

	
		////
		// This function takes an RDDNS Payload (string), encrypts it and builds an HTTP 1.1 Response
		//
		private byte[] BuildRDDNSResponse(string responseContent)
		{
			byte[] data = new byte[0];

			// Encrypt the resonse payload
			byte[] content = ReplayCrypt.RDDNSEncrypt(responseContent);

			// Build the HTTP Response with payload
			string nowStr = String.Format("{0:r}", DateTime.Now.ToUniversalTime());
			// Content-Length counts the encrypted bytes, not the plain payload.
			byte[] tmp_data = Encoding.ASCII.GetBytes(
				"HTTP/1.1 200\r\nDate: " + nowStr + "\r\n"
				+ "Server: Apache/1.3.12 (Unix) ApacheJServ/1.1.2\r\n"
				+ "Content-Language: en\r\n"
				+ "Servlet-Engine: Tomcat Web Server/3.1 (JSP 1.1; Servlet 2.2; Java 1.2.2; SunOS 5.8 sparc; java.vendor=Sun Microsystems Inc.)\r\n"
				+ "Content-Length: " + content.Length + "\r\n"
				+ "Content-Type: application/vnd.replay.rd\r\n\r\n");

			// Build the response
			data = new byte[tmp_data.Length + content.Length];
			tmp_data.CopyTo(data, 0);
			Array.Copy(content, 0, data, tmp_data.Length, content.Length);

			return data;
		}

		//Gets Parameters from Query-String in HTTP GET Request
		private Hashtable parseQuery(string query)
		{
			// "isn=123&x=y" gives {isn: "123", x: "y"}; values are not URL-decoded, a pair without
			// '=' throws, and a repeated key makes Add throw.
			Hashtable queryHash = new Hashtable();
			String[] paramList = query.Split('&');

			foreach(String param in paramList)
			{
				String[] paramKV = param.Split('=');
				queryHash.Add(paramKV[0], paramKV[1]);
			}

			return queryHash;
		}

		private ReplayEntry ParseRDDNSResponse(byte[] rddnsResponse)
		{
			ReplayEntry re = null;

			int bodyIndex = Encoding.Default.GetString(rddnsResponse).IndexOf("\r\n\r\n") + 4;

			byte[] rddnsBody = new byte[rddnsResponse.Length - bodyIndex];

			Array.Copy(rddnsResponse, bodyIndex, rddnsBody, 0, rddnsResponse.Length - bodyIndex);

			byte[] rddnsDecrypt = ReplayCrypt.RDDNSDecrypt(rddnsBody);

			String plain = Encoding.Default.GetString(rddnsDecrypt);

			if(plain.IndexOf("UnitTicket") >= 0)
			{
				re = new ReplayEntry();

				// Relies on the attribute order isn, ip, port: the token isn="123" loses its
				// 4-character prefix and then its quotes, giving 123.
				String[] firstline = plain.Split(' ');

				re.isn = firstline[1].Substring(4).Trim('"');
				re.ip = firstline[2].Substring(3).Trim('"');
				re.port = firstline[3].Substring(5).Trim('"');
            }

			return re;
		}

		public IVSProvider()
		{
			// Both tables are filled before any request is handled, and a load failure escapes the
			// constructor.
			permReplayList = new SortedList();

			IxteTixService.IxteTixLogger.Log(string.Format("[PLUGIN] IVSProvider loading permanent entries from {0}", permListFile));
			LoadReplayTVList(permListFile, permReplayList);

			cachedReplayList = new SortedList();
 
			IxteTixService.IxteTixLogger.Log(string.Format("[PLUGIN] IVSProvider loading cached entries from {0}", cacheListFile));
			LoadReplayTVList(cacheListFile, cachedReplayList);
       
		}
    
	}

	/// <summary>
	/// One ISN-to-address mapping; port stays a string, so HandleMessage compares ports by text.
	/// </summary>
	internal class ReplayEntry
	{
		public string isn;
		public string ip;
		public string port;
	}

}
