// Stand-in for the upstream ReplayTV RDDNS directory (rddns-production*.replaytv.net, reached through
// http_proxy): answers /rd/servlet/gu (ISN to ip and port) and /rd/servlet/ul (a recorder's update) in the
// RDDNS envelope, from a table file of "ip|port|isn" lines (the form of IVSProvider.conf).
// Usage: StandIns.exe rddns ADDRESS[:PORT] TABLE. Mono's HttpListener refuses a request whose Host is not the
// address it listens on, so as the http_proxy target it must listen on "*" (all addresses; run it only in a
// network namespace that has only loopback) and a port the service does not use, e.g. '*:3128'.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Text;
using System.Web;
using IxteTix.Replay;

namespace StandIns
{
	public static class Rddns
	{
		public static void Register()
		{
			Program.Roles["rddns"] = Serve;
		}

		static void Serve(string address, string[] files)
		{
			Dictionary<string, string[]> table = new Dictionary<string, string[]>();
			foreach (string line in File.ReadAllLines(files[0]))
			{
				string[] entry = line.Trim().Split('|');
				if (!line.StartsWith("#") && entry.Length == 3)
				{
					table[entry[2]] = entry;
				}
			}
			Http.Serve(address, delegate(HttpListenerContext context)
			{
				if (!context.Request.Url.Host.StartsWith("rddns-production") || !context.Request.Url.Host.EndsWith(".replaytv.net"))
				{
					context.Response.StatusCode = 404;
					return new byte[0];
				}
				byte[] plain = ReplayCrypt.RDDNSDecrypt(SoapHexBinary.Parse(context.Request.QueryString["q"]).Value);
				NameValueCollection query = HttpUtility.ParseQueryString(Encoding.ASCII.GetString(plain));
				string isn = query["isn"];
				string answer;
				string[] entry;
				lock (table)
				{
					if (context.Request.Url.AbsolutePath.EndsWith("/ul"))
					{
						// An update that names its address replaces the unit's entry.
						if (query["ip"] != null)
						{
							table[isn] = new string[] { query["ip"], query["port"], isn };
						}
						answer = "1000 OK".PadRight(100);
					}
					else if (table.TryGetValue(isn, out entry))
					{
						answer = string.Format("<UnitTicket isn=\"{0}\" ip=\"{1}\" port=\"{2}\" lastupdateddate=\"{3:yyyy-MM-dd HH:mm:ss}\" />\n", isn, entry[0], entry[1], DateTime.UtcNow);
					}
					else
					{
						answer = "<?xml version='1.0'?>\n<ReplayError type=\"WORKER\" id=\"5000\" description=\"Unit not found on Dynamic DNS Server\" param=\"ISN not found\" message=\"no unit found with this ISN in the database\" />";
					}
				}
				Console.WriteLine((isn ?? "") + " -> " + answer.Trim());
				context.Response.ContentType = "application/vnd.replay.rd";
				return ReplayCrypt.RDDNSEncrypt(answer);
			});
		}
	}
}
