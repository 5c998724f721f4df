/*
 * Answers HTTP/1.1 GET requests for a single path with the same empty 304 Not Modified reply,
 * regardless of the incoming message or data; the setters accept settings but store nothing.
 */
using System;

namespace IxteTix
{
	public class NoReplayZones
	{
		private static int CAP_HANDLES_GET = 0x0002;
		private static int VERSION_HANDLES_HTTP11 = 11;
		
		public int GetHTTPCapabilities(){ 
			return CAP_HANDLES_GET;
		}

		public int GetHTTPVersion() { 
			return VERSION_HANDLES_HTTP11;
		}
	
		public string[] GetHTTPRequests()	{	
			string[] ret = new String[1];
			ret[0]="/cgi-bin/2.0/getmirror2.pl";
			return ret;
		}

		public void SetRNSIP(string rnsip)    {
		}

		public void SetRNSPort(int rnsport){
		}

		public void SetDelimeter(string delimeter) {
		}

		public void SetDBDSN(string dsn) {
		}

		public byte[] HandleMessage(string message, byte[] data)
		{
			string[] a=message.Split("\n".ToCharArray());
			IxteTix.IxteTixService.IxteTixLogger.Log("[PLUGIN] NoReplayZones initialized.");
			
			// Last-Modified carries the current UTC time in RFC 1123 form (the "r" format), and
			// Content-Length 0 with Connection: close means no body follows.
			string httpOk = "HTTP/1.1 304 Not Modified\r\n" + 
				"Server: Apache/1.3.19 (Unix) mod_perl/1.26\r\n" +
				"Last-Modified: " + String.Format( "{0:r}", DateTime.Now.ToUniversalTime()) + "\r\n"+
				"Content-Length: 0\r\nContent-Type: text/plain\r\n"+
				"Connection: close\r\n\r\n";
			return System.Text.Encoding.Default.GetBytes(httpOk);
		}
	}
}
