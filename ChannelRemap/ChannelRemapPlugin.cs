/*
 * Serves one web page for viewing and editing a CSV file that remaps channels and callsigns.
 * HandleMessage wraps the HTML from UpdateChannelRemapping in an HTTP 200 response. If anything
 * throws, it answers with a bare 500 status instead. An empty request body produces a form listing
 * every lineup channel from the database next to its current remapping. A posted body backs up the
 * file and rewrites it from the form fields. The three setters store values in static fields, so
 * every instance shares them.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

using Finisar.SQLite;

namespace IxteTix
{
	public class ChannelRemapPlugin
	{
		private static int  CAP_HANDLES_BOTH = 0;
		private static int  VERSION_HANDLES_BOTH = 12;
		private bool   secondaryWeb = true;
		
		private static string rnsip;
		private static int 	  rnsport;
		private static string delimeter;
		public static GuideTimer myGuideTimer;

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

		public String[] GetHTTPRequests()
		{
			// This is the only request path the plugin claims.
			String[] RequestStrings = {"/manage/ConfigureRemap"};
			return RequestStrings;
		}

		public void SetRNSIP(String l_rnsIp)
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

		/// <summary>
		/// A null input becomes an empty string. The ampersand is replaced first so that later
		/// entities are not escaped twice: "&lt;" becomes "&amp;lt;", not "&amp;amp;lt;".
		/// </summary>
		private static string HtmlEncode(string text)
		{
			if (text == null)
				return "";
			return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
		}
	
		/// <summary>
		/// Chooses its mode by whether requestValues holds any bytes, and returns an HTML fragment
		/// that is appended after the shared page header.
		/// </summary>
		private string UpdateChannelRemapping(byte[] requestValues)
		{
			
			string oldname = IxteTixService.aPath+"\\remapchan.csv";
			string backupname = oldname + ".bak";
			// The created file holds only header comments and a ",,,," placeholder. Failures are
			// swallowed here, so the File.Exists check further down decides whether the error page
			// is shown.
			if (!File.Exists(oldname))
			{
				// The remap file does not exist, so create an empty one.
				try
				{
					StreamWriter writer = new StreamWriter(File.Create(oldname),Encoding.Default);
					writer.WriteLine("#Created by IxteTix Configuration");
					writer.WriteLine("#IMPORTANT - the ReplayTV will automatically remap channels in the 8000-9000 range and may with others as well.");
					writer.WriteLine("#FORMAT old_channel,old_callsign,new_channel,new_callsign");
					writer.WriteLine("#");
					writer.WriteLine(",,,,");
					writer.Flush();
					writer.Close();
					IxteTixService.IxteTixLogger.Log(oldname + " does not exist.  Created a new one.");
				}
				catch (Exception)
				{
				}
			} 

			string html = ("<title>IxteTix - Edit Remap File</title>");
			html += ("<BODY></DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>");
			if (requestValues.Length > 0)
			{
				// If we're updating the remap file, save an old backup, and then write the new 
				// fixed remap file.
				// allocate buffer
				string handbuf =  "";
				// extract datagram
				for (int i = 0; i < requestValues.Length; i++) 
					handbuf += Convert.ToChar(requestValues[i]);
				// File.Move throws if the destination exists, so the old backup is deleted first.
				// Only one backup is ever kept.
				if (File.Exists(oldname)) 
				{
					IxteTixService.IxteTixLogger.Log("Backing up " + oldname + " to " + backupname);
					if (File.Exists(backupname)) 
					{
						File.Delete(backupname);
					}
					File.Move(oldname,backupname);
				}

				StreamWriter writer = new StreamWriter(File.Create(oldname),Encoding.Default);
				writer.WriteLine("#Created by IxteTix Configuration");
				writer.WriteLine("#IMPORTANT - the ReplayTV will automatically remap channels in the 8000-9000 range and may with others as well.");
				writer.WriteLine("#FORMAT old_channel,old_callsign,new_channel,new_callsign");
				writer.WriteLine("#");

				// Parsing relies on field order: each table row posts oldchan, newchan, oldcs and
				// newcs in that order, and a line is written when newcs arrives. For example,
				// "oldchan=5&newchan=105&oldcs=WABC&newcs=WABC2" writes "5,WABC,105,WABC2". Rows
				// with an empty newchan are dropped, so clearing New Channel removes that mapping.
				// The UPDATE button pair matches no case and is ignored. A pair with no "="
				// throws, and that ends as a 500 response.
				string[] param = handbuf.Split('&');
				string outputline = "";
				string oldchan = "";
				string newchan = "";
				string oldcs = "";
				string newcs = "";

				for (int x = 0; x < param.Length; x++)
				{
					string[] values = param[x].Split('=');
					switch(values[0])
					{
						case "oldchan":
							oldchan = System.Web.HttpUtility.UrlDecode(values[1]);
							break;
						case "newchan":
							newchan = System.Web.HttpUtility.UrlDecode(values[1]);
							break;
						case "oldcs":
							oldcs = System.Web.HttpUtility.UrlDecode(values[1]);
							break;
						case "newcs":
							newcs = System.Web.HttpUtility.UrlDecode(values[1]);
							outputline = oldchan + "," + oldcs + "," + newchan + "," + newcs;
							if (newchan.Length > 0)
							{
								writer.WriteLine(outputline);
							}
							break;
					}
				}
				writer.Flush();
				writer.Close();
				html += ("<FONT FACE=\"Verdana\" SIZE=\"2\">Channel Remapping updated/reloaded.</FONT><BR>");
				html += ("<FONT FACE=\"Verdana\" SIZE=\"2\">Changes will not take affect in the database until the next guide update.</FONT><BR></DIV>");
				return html;
			}
			else
			{
				if (File.Exists(oldname))
				{
					string provider = "";
					string chandef = "";
					int count = 0;
					string callsign = "";
					string lastprovider = "";
					string newchan = "";
					string newcs = "";
					string returnstring;
					string linedef;
					html+= "<FORM METHOD=\"POST\">";
					html+= "<TABLE BORDER=1 CELLPADDING=2 CELLSPACING=2>";
					html+= "<TR><TD><b>Provider</b></TD><TD ALIGN=\"RIGHT\"><b>Old Channel</b></TD><TD ALIGN=\"RIGHT\"><b>New Channel</b></TD><TD ALIGN=\"RIGHT\"><b>Old Callsign</b></TD><TD ALIGN=\"RIGHT\"><b>New Callsign</b></TD></TR>";
					
					// Open the database from the file
					SQLiteConnection db = IxteTixService.OpenDatabase();
					SQLiteCommand cmd = db.CreateCommand();
					IDbTransaction trans = db.BeginTransaction();

					// The channel*1 term forces a numeric sort, so "10" follows "9". Ordering by
					// provider first is what lets the loop below blank repeated provider names.
					cmd.CommandText = "SELECT lineupmaps.name, channel, callsign from lineupmaps, stations WHERE station = id ORDER BY lineupmaps.name, channel*1, callsign";
					IDataReader read = cmd.ExecuteReader();
				
					while (read.Read())
					{
						count++;
						provider = read.GetString(0);
						chandef = read.GetString(1);
						callsign = read.GetString(2);
						// ReMapChan's result is split on a comma into channel and callsign. A
						// channel equal to the database value leaves New Channel empty, while the
						// callsign is always taken from the result.
						returnstring = HeadEndRemap.ReMapChan(chandef,callsign);
						string[] returnarr = returnstring.Split(',');
						if (returnarr[0] == chandef)
						{
							newchan = ""; 
						} 
						else 
						{
							newchan = returnarr[0];
						}
						
						newcs = returnarr[1];
						count.ToString();
						// The provider name is shown only on the first row of each provider group.
						if (provider == lastprovider)
						{
							provider = "";
						} 
						else 
						{
							lastprovider = provider;
						}
						// The file is reopened and scanned for every database row. Comment lines
						// and lines with fewer than four fields are skipped. A line whose target
						// channel and callsign match either the database pair or the values found
						// so far replaces all four shown values. The Old columns then show that
						// line's original channel and callsign. A later matching line overrides an
						// earlier one.
						StreamReader remapReader = new StreamReader(oldname,Encoding.Default);
						while ((linedef = remapReader.ReadLine()) != null)
						{
							if (!linedef.StartsWith("#"))
							{
								string[] mylinedef = linedef.Split(',');
								if (mylinedef.Length < 4)
									continue;
								if (mylinedef[2] == chandef && mylinedef[3] == callsign)
								{
									chandef = mylinedef[0];
									callsign = mylinedef[1];
									newchan = mylinedef[2];
									newcs = mylinedef[3];
								}
								if (mylinedef[2] == newchan && mylinedef[3] == newcs)
								{
									chandef = mylinedef[0];
									callsign = mylinedef[1];
									newchan = mylinedef[2];
									newcs = mylinedef[3];
								}
							}
						}
						remapReader.Close();
						html += "<TR>";
						html += "<TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + HtmlEncode(provider) + "</FONT></TD>";
						// Old values are READONLY but are still posted, which the parser needs in
						// order to pair each row's four fields.
						html += "<TD ALIGN=\"RIGHT\"><INPUT NAME=oldchan READONLY VALUE=\"" + HtmlEncode(chandef) + "\" STYLE=\"width: 50px; text-align: right; background-color: #CCCCCC\"></TD>";
						html += "<TD ALIGN=\"RIGHT\"><INPUT NAME=newchan TYPE=\"TEXT\" VALUE=\"" + HtmlEncode(newchan) + "\" STYLE=\"width: 50px; text-align: right\"></TD>";
						html += "<TD ALIGN=\"RIGHT\"><INPUT NAME=oldcs READONLY VALUE=\"" + HtmlEncode(callsign) + "\" STYLE=\"width: 100px; text-align: right; background-color: #CCCCCC\"></TD>";
						html += "<TD ALIGN=\"RIGHT\"><INPUT NAME=newcs TYPE=\"TEXT\" VALUE=\"" + HtmlEncode(newcs) + "\" STYLE=\"width: 100px; text-align: right\"></TD>";
						html += "</TR>";
					}
					read.Close();
					// The transaction wraps only a read, so committing just ends it.
					trans.Commit();
					db.Close();
					db = null;
					html+= "<TR><TD COLSPAN=\"5\" ALIGN=\"CENTER\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR>";
					html+= "</TABLE>";
					html+= "</FORM>";
					html+= "</DIV>";	
					return html;
				}
				else
				{
					// This is reached only when the file could not be created above.
					return ("</DIV><SCRIPT language=JavaScript>contentTop();</SCRIPT>" +
						"<BR><FONT FACE=\"Verdana\" SIZE=\"2\">Error: \"" + oldname + 
						"\" not found.<BR>See \"" + oldname + ".sample\" for an example of how to use this feature.</FONT>");
				}
			}

		}

		/// <summary>
		/// The request line's second space-separated token is the requested path. The response
		/// forbids caching and closes the connection. Any exception, including one from
		/// UpdateChannelRemapping or a request line without a path, is logged and answered with a
		/// 500 status with no body.
		/// </summary>
		public byte[] HandleMessage(string message, byte[] data)
		{
			byte[] retVal;

			try
			{
				string[] eachLine = message.Split('\n');
				string[] parts = eachLine[0].Split(' ');
				string[] originalparams = parts[1].Split('?');
				
				string webContent = IxteTixService.ixtetixHeader.Replace("<!--STATUS-->", IxteTixService.ixtetixStatus);
				webContent += UpdateChannelRemapping(data);

				// The "r" format gives an RFC 1123 style date for the Last-Modified header.
				string webDate = String.Format("{0:r}", DateTime.Now);
				String Header= "HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n"+
					"Cache-control: no-cache\r\nCache-control: no-store\r\nPragma: no-cache\r\nExpires: 0\r\n"+
					"Last-Modified: "+webDate+"\r\n"+
					"Connection: close\r\n\r\n";

				retVal = Encoding.Default.GetBytes(Header + webContent);

			}
			catch (Exception e)
			{
				IxteTixService.DebugLogger.Log("EX: " + e.Message + "\n" + e.StackTrace);
				retVal = Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
			}
			
			return retVal;
		}

	}
}
