// Stand-in for the tray's update server (http://updates.example/Updater/, reached through http_proxy): serves the
// files of a folder (files.txt, the manifest, and the files it lists, at most one folder deep) with their
// modification time as Last-Modified, which is all the updater compares.
// Mono's HttpListener takes requests for other host names only on a wildcard prefix, so the proxy
// address is given as *:PORT (http_proxy=http://127.0.0.1:PORT).
// Usage: StandIns.exe updates ADDRESS[:PORT] FOLDER
using System;
using System.IO;
using System.Net;

namespace StandIns
{
	public static class UpdateServer
	{
		public static void Register()
		{
			Program.Roles["updates"] = delegate(string address, string[] files)
			{
				Http.Serve(address, context => Get(context, files[0]));
			};
		}

		static byte[] Get(HttpListenerContext context, string folder)
		{
			string path = context.Request.Url.AbsolutePath;
			string file = Path.Combine(folder, path.Substring(1 + path.IndexOf('/', 1)));
			if (context.Request.Url.Host != "updates.example" || !path.StartsWith("/Updater/") || path.Contains("..") || !File.Exists(file))
			{
				context.Response.StatusCode = 404;
				return new byte[0];
			}
			context.Response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("r"));
			return File.ReadAllBytes(file);
		}
	}
}
