// Stand-in for the DirecTV pay-per-view and sports feeds that DTVParser and DTVSports fetch from the
// URLs in HKLM\Software\IxteTix\ppv (DTVPPV... and DTVSports... StationsURL, ProgramsURL, EpisodesURL):
// GET /NAME answers the '|' row file NAME of the given folder, one row a line.
// Usage: StandIns.exe directv ADDRESS FOLDER
using System.IO;
using System.Net;

namespace StandIns
{
	public static class DirecTVFeeds
	{
		public static void Register()
		{
			Program.Roles["directv"] = delegate(string address, string[] files)
			{
				Http.Serve(address, delegate(HttpListenerContext context)
				{
					string file = Path.Combine(files[0], Path.GetFileName(context.Request.Url.AbsolutePath));
					if (!File.Exists(file))
					{
						context.Response.StatusCode = 404;
						return new byte[0];
					}
					context.Response.ContentType = "text/plain";
					return File.ReadAllBytes(file);
				});
			};
		}
	}
}
