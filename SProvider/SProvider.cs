/*
 * Answers requests for one CGI path with a fixed, empty HTTP 200 reply whose only changing part is
 * the date; the getters report POST support and HTTP/1.1, and the setters keep nothing.
 */
using System.Text;
using System;

namespace IxteTix
{
	public class SProvider
	{
		private static int CAP_HANDLES_POST = 1;
		private static int VERSION_HANDLES_HTTP11 = 11;
		
		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_POST;
		}
        
		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_HTTP11;
		}
        
		public string [] GetHTTPRequests()
		{
            
			string [] retval = new string [1];
			retval[0] = "/cgi-bin/2.0/putsyslog.pl";
			return retval;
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
        
	    public byte [] HandleMessage(string message, byte [] data)
        {
            
            /* Split up the message for parsing */
            string [] mesg = message.Split('\n');
            
            string retdate;
            // Converts to UTC first because the "r" format stamps the time as GMT without
            // converting it.
            retdate = String.Format("{0:r}", DateTime.Now.ToUniversalTime());
           
            // Content-Length 0 with Connection: close tells the client no body follows and the
            // connection ends.
            return Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\nLast-Modified: "+retdate+"\r\nContent-Length: 0\r\nContent-Type: text/plain\r\nConnection: close\r\n\r\n");
        }
	}
}
