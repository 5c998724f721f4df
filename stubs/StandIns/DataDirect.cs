// Stand-in for the DataDirect SOAP service (datadirect.webservices.zap2it.com, reached through http_proxy):
// answers download(startTime, endTime) with the stations and lineups of an xtvd data file and only the
// schedules with startTime <= time < endTime, with the programs, crew and genres of those schedules.
// Mono's HttpListener takes requests for other host names only on a wildcard prefix, so the proxy
// address is given as *:PORT (http_proxy=http://127.0.0.1:PORT).
// Usage: StandIns.exe datadirect ADDRESS[:PORT] XTVDFILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace StandIns
{
	public static class DataDirect
	{
		public static void Register()
		{
			Program.Roles["datadirect"] = delegate(string address, string[] files)
			{
				Http.Serve(address, context => Download(context, files[0]));
			};
		}

		static byte[] Download(HttpListenerContext context, string file)
		{
			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			if (context.Request.Url.Host != "datadirect.webservices.zap2it.com" || request.GetElementsByTagName("download", "urn:TMSWebServices").Count == 0)
			{
				context.Response.StatusCode = 404;
				return new byte[0];
			}
			string start = request.GetElementsByTagName("startTime")[0].InnerText;
			string end = request.GetElementsByTagName("endTime")[0].InnerText;
			XmlDocument xtvd = new XmlDocument();
			xtvd.Load(file);
			XmlElement root = xtvd.DocumentElement;
			root.SetAttribute("from", start);
			root.SetAttribute("to", end);
			// ISO times in one format compare as text.
			HashSet<string> programs = new HashSet<string>();
			foreach (XmlElement schedule in Children(root, "schedules"))
			{
				string time = schedule.GetAttribute("time");
				if (string.CompareOrdinal(time, start) < 0 || string.CompareOrdinal(time, end) >= 0)
					schedule.ParentNode.RemoveChild(schedule);
				else
					programs.Add(schedule.GetAttribute("program"));
			}
			foreach (string section in new[] { "programs", "productionCrew", "genres" })
			{
				foreach (XmlElement item in Children(root, section))
				{
					if (!programs.Contains(item.HasAttribute("id") ? item.GetAttribute("id") : item.GetAttribute("program")))
						item.ParentNode.RemoveChild(item);
				}
			}
			context.Response.ContentType = "text/xml; charset=utf-8";
			return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
				+ "<SOAP-ENV:Body><ns1:downloadResponse xmlns:ns1=\"urn:TMSWebServices\"><xtvdResponse xsi:type=\"ns1:xtvdResponse\">"
				+ "<messages xsi:type=\"ns1:messages\"><message>" + programs.Count + " programs from " + start + " to " + end + "</message></messages>"
				+ root.OuterXml + "</xtvdResponse></ns1:downloadResponse></SOAP-ENV:Body></SOAP-ENV:Envelope>");
		}

		static List<XmlElement> Children(XmlElement root, string section)
		{
			List<XmlElement> list = new List<XmlElement>();
			foreach (XmlNode container in root.GetElementsByTagName(section))
				foreach (XmlNode child in container.ChildNodes)
					if (child is XmlElement) list.Add((XmlElement)child);
			return list;
		}
	}
}
