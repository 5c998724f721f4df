// Stand-in for the Dish Network listing site (dishnetwork.tvlistings.zap2it.com/dishsite, reached through
// http_proxy): the start page (a session cookie), the login page (PPV stations and listing dates), the grid
// (the programs of a station in the week from startDay1) and each program's detail page (title, category,
// rating, year and length, description, showings), built from a file of showings, one a line:
// tmsid|tuning|progid|title|category|rating|stars|year|minutes|description|M/D/YYYY|h:mmPM, h:mmPM...
// Mono's HttpListener takes requests for other host names only on a wildcard prefix, so the proxy
// address is given as *:PORT (http_proxy=http://127.0.0.1:PORT).
// Usage: StandIns.exe dish ADDRESS[:PORT] SHOWINGSFILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace StandIns
{
	public static class Dish
	{
		public static void Register()
		{
			Program.Roles["dish"] = delegate(string address, string[] files)
			{
				Http.Serve(address, context => Page(context, files[0]));
			};
		}

		static byte[] Page(HttpListenerContext context, string file)
		{
			List<string[]> rows = new List<string[]>();
			foreach (string line in File.ReadAllLines(file))
				if (line.Trim().Length > 0) rows.Add(line.Split('|'));
			string form = new StreamReader(context.Request.InputStream).ReadToEnd();
			string path = context.Request.Url.AbsolutePath;
			StringBuilder page = new StringBuilder("<html>\n");
			if (context.Request.Url.Host != "dishnetwork.tvlistings.zap2it.com")
			{
				context.Response.StatusCode = 404;
			}
			else if (path == "/dishsite/")
			{
				context.Response.AppendCookie(new Cookie("session", Guid.NewGuid().ToString("N")));
			}
			else if (path == "/dishsite/highlights.asp" && context.Request.Cookies["session"] != null)
			{
				List<string> seen = new List<string>();
				foreach (string[] r in rows)
				{
					if (seen.Contains(r[0])) continue;
					seen.Add(r[0]);
					page.Append("<option value=\"" + r[0] + "\">PPV " + r[1] + "</option>\n");
					page.Append("<a href=\"grid.asp?station_num=" + r[0] + "\"><font face=\"arial,helvetica\" size=\"-1\" color=\"#ffffff\"><b>" + r[1] + "<br><nobr>PPV</nobr></b></font></a>\n");
				}
				for (int d = 0; d < 14; d++)
				{
					DateTime day = DateTime.Today.AddDays(d);
					page.Append("<option value=\"" + day.Month + "/" + day.Day + "/" + day.Year + "\">" + day.ToString("ddd MMM d") + "\n");
				}
			}
			else if (path == "/dishsite/listings/listings_redirect.asp")
			{
				System.Collections.Specialized.NameValueCollection f = HttpUtility.ParseQueryString(form);
				DateTime from = DateTime.Parse(f["startDay1"], System.Globalization.CultureInfo.GetCultureInfo("en-US"));
				foreach (string[] r in rows)
				{
					DateTime day = DateTime.Parse(r[10], System.Globalization.CultureInfo.GetCultureInfo("en-US"));
					if (r[0] == f["station1"] && day >= from && day < from.AddDays(7))
						page.Append("<a href=\"progdetails.asp?prog_id=" + r[2] + "\"><b>" + r[3] + "</b></a>\n");
				}
			}
			else if (path == "/dishsite/listings/progdetails.asp")
			{
				string[] p = rows.Find(r => r[2] == context.Request.QueryString["prog_id"]);
				page.Append("<font face=\"arial\"><b>" + p[3] + "</b></font>\n<font face=\"arial\"><i>" + p[4] + "</i></font>\n");
				page.Append("<b>  " + p[5] + " " + p[6] + "</b><br>\n" + p[7] + ", " + p[8] + " minutes\n<p>\n" + p[9] + "\n");
				foreach (string[] r in rows)
				{
					if (r[2] != p[2]) continue;
					DateTime day = DateTime.Parse(r[10], System.Globalization.CultureInfo.GetCultureInfo("en-US"));
					page.Append("<font SIZE=\"-1\"><strong>PPV " + r[1] + " [" + r[1] + "]</strong></font>\n");
					page.Append("<font SIZE=\"-1\"><b>" + day.ToString("MMM d", System.Globalization.CultureInfo.GetCultureInfo("en-US")) + ":</b></font>\n" + r[11] + "\n");
				}
				page.Append("<br /><br />\n");
			}
			else
			{
				context.Response.StatusCode = 404;
			}
			return Encoding.Default.GetBytes(page.Append("</html>\n").ToString());
		}
	}
}
