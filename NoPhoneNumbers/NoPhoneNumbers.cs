/*
 * Claims the getglobaldial3.pl request path and answers every message with an empty HTTP 304 Not
 * Modified, stamped with the current UTC time. The setters accept configuration but store none of
 * it.
 */
using System;
using System.Text;

namespace IxteTix
{
	public class NoPhoneNumbers
	{
		private static int CAP_HANDLES_GET = 2; // (1 << 1)
		private static int VERSION_HANDLES_HTTP11 = 11; // 1.1

		public int GetHTTPCapabilities()
		{
			return NoPhoneNumbers.CAP_HANDLES_GET;
		}

		public int GetHTTPVersion()
		{
			return NoPhoneNumbers.VERSION_HANDLES_HTTP11;
		}

		/// <summary>
		/// A new one-element array is built on each call, so a caller that changes it does not
		/// affect later calls.
		/// </summary>
		public string[] GetHTTPRequests()
		{
			string[] requests = new string[1];
			requests[0] = "/cgi-bin/2.0/getglobaldial3.pl";
			return requests;
		}

		public void SetRNSIP(string rnsip)
		{
		}

		public void SetRNSPort(int rnsport)
		{
		}

		public void SetDelimeter(string delimeter)
		{
		}

		public void SetDBDSN(string dsn)
		{
		}

		/// <summary>
		/// Neither the message nor data shapes the reply; only the clock changes it.
		/// </summary>
		public byte[] HandleMessage(string message, byte[] data)
		{
			// Parse the incoming HTTP request
			string[] lines = message.Split('\n');
			
			// Log the plugin initialization
			IxteTix.IxteTixService.IxteTixLogger.Log("[PLUGIN] NoPhoneNumbers initialized.");
			
			// Generate current date in HTTP format
			string LastModDate = String.Format("{0:r}", DateTime.Now.ToUniversalTime());
			
			// Build HTTP 304 Not Modified response
			string response = 
				"HTTP/1.1 304 Not Modified\r\n" +
				"Server: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" +
				"Last-Modified: " + LastModDate + "\r\n" +
				"Content-Length: 0\r\n" +
				"Content-Type: text/plain\r\n" +
				"Connection: close\r\n" +
				"\r\n";
			
			// The header text is plain ASCII, so its byte count matches its character count under
			// any ASCII-compatible default encoding.
			return Encoding.Default.GetBytes(response);
		}
	}
}
