/*
 * Forwards a zipcode request to its host, then appends one 124-byte provider record for each row
 * of the local lineups table and wraps the result in a newly built HTTP 200 header. HandleMessage
 * gets the host's body from ProxyRequest without headers. It looks up a device code for each
 * lineup with FindProviderDevice and extends buffers through GrowArray. ProxyRequest parses the
 * raw request text itself and relies on getContentLength and gotContent to decide whether a
 * request body is forwarded. Each record holds an id at offset 0, a name at 8, a type letter at 64
 * and a device code at 68.
 */
using System;
using System.Net;
using System.IO;
using System.Data;
using System.Text;
using IxteTix;
using Finisar.SQLite;
using Microsoft.Win32;

namespace IxteTix
{
	/// <summary>
	/// Answers the zipcode request with the provider list extended by the locally stored lineups.
	/// </summary>
	public class ZProvider
	{

		private static int CAP_HANDLES_GET = 2;
		private static int VERSION_HANDLES_HTTP11 = 11;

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
			string[] ret = new string[1];
			ret[0] = "/cgi-bin/2.0/getzipcode2.pl";
			return ret;
		}

		public void SetRNSIP(string rnsip) 
		{
		}

		public void SetRNSPort(int rnsport) {} 

		public void SetDelimeter(string delimeter) {} 
        
		/// <summary>
		/// Special Handling. Actually send request.
		/// </summary>
		public byte[] HandleMessage(string request, byte[] data) 
		{
			try 
			{
				string serialControl = IxteTixService.Setting("SerialControl", "false");

				// Make the proxied request for processing locally.
				int numMatches = 0;

				// providers keeps the unextended host body, because GrowArray returns a new array.
				// FindProviderDevice therefore searches only the host's records, never the
				// appended ones.
				byte[] zipcodeResponse = ProxyRequest(request, false);
				byte[] providers = zipcodeResponse;

				using(Finisar.SQLite.SQLiteConnection db = IxteTixService.OpenDatabase())
				{
					Finisar.SQLite.SQLiteCommand cmd = db.CreateCommand();

					string sql = "SELECT name,type,device from lineups";

					IxteTixService.SQLLogger.Log(sql);

					cmd.CommandText = sql;
					IDataReader dr = cmd.ExecuteReader();
					
					while (dr.Read())
					{
						numMatches++;
						// Each row adds 124 zero bytes, and unfilled bytes stay zero to end each
						// field. For example, two host records (248 bytes) plus one lineup give
						// 372 bytes, and the new record starts at 248.
						zipcodeResponse = GrowArray(zipcodeResponse, 124); // Make space for add'l provider.

						// The id field holds 8 bytes: the 7-letter prefix and one digit.
						string id = String.Format("IXTETIX{0}", numMatches);
						string name = "";
						string type = "";
						string device = FindProviderDevice(providers, dr.GetString(0));

						if (!dr.IsDBNull(0))
						{
							if (serialControl == "true")
							{
								name = "IxteTix - " + dr.GetString(0) + " (DirecTV)";
							}
							else
							{
								name = "IxteTix - " + dr.GetString(0);
							}
						}

						if (!dr.IsDBNull(1))
						{
							type = dr.GetString(1);
						}

						// "Cable…" maps to C and "Antenna…" maps to A. Anything else, including a
						// null or empty type, becomes S.
						if (type.StartsWith("Cable"))
						{
							type = "C";
						}
						else if (type.StartsWith("Antenna"))
						{
							type = "A";
						}
						else
						{
							type = "S";
						}

						System.Array.Copy(System.Text.Encoding.Default.GetBytes(id),
							0, zipcodeResponse, zipcodeResponse.Length - 124, id.Length);
						// The name is cut to 56 characters so it stays between offset 8 and the
						// type field at 64.
						System.Array.Copy(System.Text.Encoding.Default.GetBytes(name),
							0, zipcodeResponse, zipcodeResponse.Length - 124 + 8, Math.Min(name.Length, 56));
						System.Array.Copy(System.Text.Encoding.Default.GetBytes(type),
							0, zipcodeResponse, zipcodeResponse.Length - 124 + 64, type.Length);
						// FindProviderDevice yields at most 56 characters, so a device code
						// starting at 68 ends within the 124-byte record.
						System.Array.Copy(System.Text.Encoding.Default.GetBytes(device),
							0, zipcodeResponse, zipcodeResponse.Length - 124 + 68, device.Length);
					}
					dr.Close();
					db.Close();

					// add header information at front of response and copy zipcode data to end of buffer
					string date = String.Format("{0:r}", DateTime.Now.ToUniversalTime());					

					// Content-Length counts the whole body, appended records included.
					byte[] header = Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\nLast-Modified: " +date+ "\r\nContent-Length: "+ zipcodeResponse.Length +"\r\nContent-Type: application/vnd.replay.zipcode\r\nConnection: close\r\n\r\n");

					// The header array is extended by the body length, and the body is copied into
					// that tail.
					header = GrowArray(header, zipcodeResponse.Length);
					
					System.Array.Copy(zipcodeResponse, 0, header, header.Length - zipcodeResponse.Length, zipcodeResponse.Length);

					return header;
				}
			} 
			catch (Exception e)
			{
				Console.WriteLine(e);
				// Any exception from proxying, the database or record building yields a bare 500
				// status with no headers or body.
				return Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
			}
		}

		/// <summary>
		/// Extends an array to hold additional information. (copy / blank)
		/// </summary>
		/// <param name="array">Array</param>
		/// <param name="size">Size to expand by.</param>
		/// <returns>Copy of the array with blank space at its end.</returns>
		protected byte[] GrowArray(byte[] array, int size)
		{
			// The new array is zero-filled past the copied bytes and the input array is left
			// unchanged, so callers must use the returned array.
			byte[] xarray = new byte[array.Length + size];
			Array.Copy(array, xarray, array.Length);
			return xarray;
		}

		/// <summary>
		/// Looks for the provider whose name holds every word of the lineup name
		/// and returns its device code.
		/// </summary>
		/// <param name="zipcodeResponse">Provider records of 124 bytes each.</param>
		/// <param name="name">Lineup name.</param>
		/// <returns>Device code of the last matching provider, or empty.</returns>
		private string FindProviderDevice(byte[] zipcodeResponse, string name)
		{
			string device = "";
			try
			{
				// Only the first comma is removed, and only when it is not the first character.
				// For example, "Comcast, Seattle" becomes "Comcast Seattle", giving the words
				// "comcast" and "seattle".
				if (name.IndexOf(',') > 0)
				{
					name = name.Remove(name.IndexOf(","), 1);
				}
				// Consecutive spaces produce empty words, and IndexOf of an empty string returns
				// 0, so those words always count as found.
				string[] words = name.ToLower().Split(' ');

				// Integer division skips any trailing partial record.
				for (int entry = 0; entry < zipcodeResponse.Length / 124; entry++)
				{
					int offset = entry * 124;
					int len;

					// Reads name bytes up to the first zero or the 56-byte field limit, whichever
					// comes first.
					for (len = 0; len < 56; len++)
					{
						if (zipcodeResponse[offset + 8 + len] == 0)
							break;
					}
					string provider = Encoding.Default.GetString(zipcodeResponse, offset + 8, len);

					for (len = 0; len < 56; len++)
					{
						if (zipcodeResponse[offset + 68 + len] == 0)
							break;
					}
					string providerDevice = Encoding.Default.GetString(zipcodeResponse, offset + 68, len);

					// A "BODY>" text in the name field marks an HTML page rather than records. The
					// scan stops there, and any device already found is kept.
					if (provider.IndexOf("BODY>") >= 0)
					{
						IxteTixService.SQLLogger.Log("ZipCode: login required");
						break;
					}

					// match ends true only when every word occurs in the lowercased provider name.
					bool match = false;
					for (int word = 0; word < words.Length; word++)
					{
						if (provider.ToLower().IndexOf(words[word]) >= 0)
						{
							match = true;
						}
						else
						{
							match = false;
							break;
						}
					}

					// Later matches overwrite earlier ones, so the last matching record wins.
					if (match)
					{
						device = providerDevice;
					}
				}
			}
			catch (Exception)
			{
			}
			// If an exception stops the scan, the device found so far, or empty, is returned.
			return device;
		}

		/// <summary>
		/// Sends the raw HTTP request on to its host and returns the reply.
		/// </summary>
		/// <param name="message">Raw HTTP request.</param>
		/// <param name="returnHeaders">Put status line and headers in front of the body.</param>
		/// <returns>Reply bytes.</returns>
		private byte[] ProxyRequest(string message, bool returnHeaders)
		{
			// Splitting on '\n' leaves each line's trailing '\r', and a line holding only "\r"
			// marks the end of the headers.
			string[] lines = message.Split('\n');
			WebHeaderCollection headers = new WebHeaderCollection();

			// Starts at 1 to skip the request line.
			for (int line = 1; line < lines.Length; line++)
			{
				if (lines[line].Equals("\r"))
					break;

				if (lines[line].IndexOf(":") > 0)
				{
					string key = lines[line].Substring(0, lines[line].IndexOf(":"));
					// The value skips ": " and drops the trailing '\r'. For example, "Host: a.b\r"
					// has its colon at 4 and yields Substring(6, 3) = "a.b".
					string value = lines[line].Substring(lines[line].IndexOf(":") + 2, lines[line].Length - lines[line].IndexOf(":") - 3);
					headers.Add(key, value);
				}
			}

			// Takes the token between the first and second spaces. For example, "GET
			// /cgi-bin/2.0/getzipcode2.pl HTTP/1.1" yields "/cgi-bin/2.0/getzipcode2.pl".
			string url = message.Substring(message.IndexOf(" ") + 1, message.IndexOf(" ", message.IndexOf(" ") + 1) - 1 - message.IndexOf(" "));
			// WebHeaderCollection lookups ignore case, so "Host" and "host" find the same entry.
			string host = headers.Get("Host") != null ? headers.Get("host") : "production.replaytv.net";
			// An absolute URL in the request line is used as is; a path is prefixed with the host.
			url = url.IndexOf("http://") >= 0 ? url : "http://" + host + url;

			HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
			webRequest.Method = message.Substring(0, message.IndexOf(" "));
			webRequest.Accept = headers.Get("Accept");
			webRequest.Referer = headers.Get("Referer");
			webRequest.UserAgent = headers.Get("User-Agent");

			// These headers are either set through HttpWebRequest properties or managed by it.
			// HttpWebRequest rejects restricted headers in its Headers collection, so they are
			// removed before the assignment.
			headers.Remove("Host");
			headers.Remove("Content-Type");
			headers.Remove("Content-Length");
			headers.Remove("Accept");
			headers.Remove("Accept-Encoding");
			headers.Remove("User-Agent");
			headers.Remove("Referer");
			headers.Remove("Proxy-Connection");
			headers.Remove("If-Modified-Since");
			headers.Remove("TE");
			headers.Remove("Connection");
			webRequest.Headers = headers;

			// A body is forwarded only when Content-Length is positive and exactly that many
			// characters follow the blank line.
			if (getContentLength(message) > 0 && gotContent(getContentLength(message), message))
			{
				webRequest.ContentLength = getContentLength(message);
				Stream requestStream = webRequest.GetRequestStream();
				requestStream.Write(Encoding.ASCII.GetBytes(message.Substring(message.IndexOf("\r\n\r\n") + 4)), 0, getContentLength(message));
				requestStream.Close();
			}

			HttpWebResponse webResponse;
			try
			{
				webResponse = (HttpWebResponse)webRequest.GetResponse();
			}
			catch (WebException ex)
			{
				// Using the response carried by WebException passes error statuses such as 404
				// back like normal replies.
				webResponse = (HttpWebResponse)ex.Response;
			}

			WebHeaderCollection responseHeaders = webResponse.Headers;
			byte[] result = new byte[0];

			if (returnHeaders)
			{
				result = Encoding.ASCII.GetBytes(String.Format("HTTP/{0}.{1} {2} {3}\r\n",
					webResponse.ProtocolVersion.Major, webResponse.ProtocolVersion.Minor,
					(int)webResponse.StatusCode, webResponse.StatusDescription));

				for (int n = 0; n < responseHeaders.Count; n++)
				{
					string headerLine = String.Format("{0}: {1}\r\n", responseHeaders.GetKey(n), responseHeaders.Get(n));
					// The body goes out whole, as read below, so a chunked one is no longer chunked.
					if (responseHeaders.GetKey(n).ToLower() == "transfer-encoding") headerLine = "";
					result = GrowArray(result, headerLine.Length);
					Array.Copy(Encoding.ASCII.GetBytes(headerLine), 0, result, result.Length - headerLine.Length, headerLine.Length);
				}

				result = GrowArray(result, 2);
				Array.Copy(Encoding.ASCII.GetBytes("\r\n"), 0, result, result.Length - 2, 2);
			}

			// With a known length, the loop reads until that many bytes have arrived or the stream
			// ends early. An unknown length (-1) or zero goes to the else branch, which copies the
			// whole stream.
			if (webResponse.ContentLength > 0)
			{
				Stream responseStream = webResponse.GetResponseStream();
				byte[] buffer = new byte[webResponse.ContentLength];
				int total = 0;
				int read = 0;

				while (total != (int)webResponse.ContentLength)
				{
					// Each read refills the buffer from index 0, and only the bytes just read are
					// appended.
					read = responseStream.Read(buffer, 0, (int)webResponse.ContentLength);
					if (read == 0)
						break;
					total += read;
					result = GrowArray(result, read);
					Array.Copy(buffer, 0, result, result.Length - read, read);
				}
			}
			else
			{
				MemoryStream bodyStream = new MemoryStream();
				webResponse.GetResponseStream().CopyTo(bodyStream);
				byte[] body = bodyStream.ToArray();
				result = GrowArray(result, body.Length);
				Array.Copy(body, 0, result, result.Length - body.Length, body.Length);
			}
			webResponse.Close();

			return result;
		}

		/// <summary>
		/// Checks that the whole body follows the headers.
		/// </summary>
		private bool gotContent(int contentLength, string message)
		{
			if (message.IndexOf("\r\n\r\n") > 0)
			{
				int bodyStart = message.IndexOf("\r\n\r\n") + 4;
				// For example, a body starting at 100 with Content-Length 20 needs a message
				// length of exactly 120.
				if (message.Length - contentLength == bodyStart)
				{
					return true;
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// Reads the Content-Length header of a raw HTTP request.
		/// </summary>
		private int getContentLength(string message)
		{
			// A result of zero or less means the header is absent; index 0 would be the request
			// line, not a header.
			if (message.IndexOf("Content-Length:") <= 0)
			{
				return 0;
			}

			StringReader reader = new StringReader(message);
			string line = reader.ReadLine();
			// ReadLine drops the line terminator, so each line is compared without its '\r'.
			while (line != null && !line.StartsWith("Content-Length:"))
			{
				line = reader.ReadLine();
			}

			if (line == null)
			{
				Console.WriteLine("Missing Content Length!");
				return 0;
			}

			// Parses the trimmed text after the 15-character "Content-Length:" prefix. Non-numeric
			// text throws FormatException.
			return int.Parse(line.Substring(15, line.Length - 15).Trim());
		}
	}
}
