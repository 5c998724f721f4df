// Stand-in for poopli.com (reached through http_proxy, by Host www.poopli.com): takes the show list a service
// posts to /e1525/servlet/commServer?sn=<serial> as multipart/form-data and keeps the file part as OUTDIR/<serial>.xml.
// Usage: StandIns.exe poopli *:3130 [OUTDIR], with the service's http_proxy=http://127.0.0.1:3130
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace StandIns
{
	public static class Poopli
	{
		public static void Register()
		{
			Program.Roles["poopli"] = Run;
		}

		static void Run(string ip, string[] files)
		{
			string dir = files.Length > 0 ? files[0] : ".";
			Http.Serve(ip, context => Upload(context, dir));
		}

		static byte[] Upload(HttpListenerContext context, string dir)
		{
			HttpListenerRequest request = context.Request;
			string boundary = request.ContentType == null ? null : request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
			if (request.Url.Host != "www.poopli.com" || request.Url.AbsolutePath != "/e1525/servlet/commServer" || request.HttpMethod != "POST" || boundary == null)
			{
				context.Response.StatusCode = 404;
				return new byte[0];
			}
			Encoding bytes = Encoding.GetEncoding(28591);
			string body = new StreamReader(request.InputStream, bytes).ReadToEnd();
			// The part runs from the blank line after its headers to the CRLF before the next delimiter.
			int start = body.IndexOf("\r\n\r\n", body.IndexOf("--" + boundary)) + 4;
			int end = body.IndexOf("\r\n--" + boundary, start);
			string xml = body.Substring(start, end - start);
			bool closed = body.Substring(end + 4 + boundary.Length).StartsWith("--");
			XmlDocument document = new XmlDocument();
			document.Load(new MemoryStream(bytes.GetBytes(xml)));
			string sn = request.QueryString["sn"];
			File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(sn) + ".xml"), bytes.GetBytes(xml));
			Console.WriteLine("upload sn=" + sn + ": " + document.GetElementsByTagName("channel").Count + " channels, "
				+ document.GetElementsByTagName("show").Count + " shows" + (closed ? "" : ", no closing delimiter"));
			return bytes.GetBytes("OK");
		}
	}
}
