// Stands in for the ReplayTV upstream service (the Host a recorder names, production.replaytv.net), reached
// through http_proxy: getcg2.pl, getheadend.pl and getzipcode2.pl are computed from the data files given,
// any other path is answered with the given file of the same name. Hosts not under replaytv.net get 404.
// Usage: StandIns.exe upstream ADDRESS files... ; it listens on port 3128 of every address, since proxied
// requests carry the upstream's host name, which HttpListener only matches with a wildcard prefix
// (http_proxy=http://ADDRESS:3128/). Data files, one record a line, fields split by '|':
//   guide.txt     station|unixtime|minutes|title|episode title
//   headends.txt  headend|channel|station|callsign|name
//   zipcodes.txt  zipcode|provider id|name|type|device
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IxteTix.Replay;

namespace StandIns
{
	public static class Upstream
	{
		public static void Register()
		{
			Program.Roles["upstream"] = delegate (string address, string[] files)
			{
				Console.WriteLine("http_proxy=http://" + address + ":3128/");
				Http.Serve("+", 3128, delegate (HttpListenerContext c) { return Answer(c, files); });
			};
			Program.Roles["upstream-raw"] = Raw;
		}

		// upstream-raw ADDRESS:PORT files...: answers each request with the given file named as the last part
		// of its path, read then and sent as it is (status line, headers, body), and closes: replies without
		// a Content-Length, or shorter than theirs.
		static void Raw(string address, string[] files)
		{
			string[] at = address.Split(':');
			TcpListener listener = new TcpListener(IPAddress.Parse(at[0]), int.Parse(at[1]));
			listener.Start();
			Console.WriteLine("listening on " + address);
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					StreamReader request = new StreamReader(client.GetStream(), Encoding.ASCII);
					string name = Path.GetFileName(request.ReadLine().Split(' ')[1].Split('?')[0]);
					while (request.ReadLine().Length > 0) { }
					byte[] reply = File.ReadAllBytes(Array.Find(files, delegate (string f) { return Path.GetFileName(f) == name; }));
					client.GetStream().Write(reply, 0, reply.Length);
				}
			}
		}

		static byte[] Answer(HttpListenerContext c, string[] files)
		{
			string query = c.Request.Url.Query.TrimStart('?');
			string name = Path.GetFileName(c.Request.Url.AbsolutePath);
			if (!c.Request.Url.Host.EndsWith("replaytv.net"))
			{
				c.Response.StatusCode = 404;
				return Encoding.ASCII.GetBytes("no such host " + c.Request.Url.Host);
			}
			if (name == "getcg2.pl")
			{
				c.Response.ContentType = "application/vnd.replay.cg";
				c.Response.AddHeader("Content-Encoding", "gzip");
				return Guide(Records(files, "guide.txt"), query);
			}
			if (name == "getheadend.pl")
			{
				c.Response.ContentType = "application/vnd.replay.headend";
				return Headend(Records(files, "headends.txt"), Value(query, "headend"));
			}
			if (name == "getzipcode2.pl")
			{
				c.Response.ContentType = "application/vnd.replay.zipcode";
				return Providers(Records(files, "zipcodes.txt"), Value(query, "zipcode"));
			}
			foreach (string file in files)
			{
				if (Path.GetFileName(file) == name) return File.ReadAllBytes(file);
			}
			c.Response.StatusCode = 404;
			return Encoding.ASCII.GetBytes("no " + name);
		}

		// A<yyyyMMdd>C<id>Z..._<id>...: one channel entry per id, with its shows of that day, all gzipped.
		static byte[] Guide(List<string[]> shows, string query)
		{
			DateTime day = DateTime.ParseExact(query.Substring(1, 8), "yyyyMMdd", null);
			int from = (int)(day - new DateTime(1970, 1, 1)).TotalSeconds;
			MemoryStream zipped = new MemoryStream();
			using (GZipStream gz = new GZipStream(zipped, CompressionMode.Compress))
			{
				foreach (string id in query.Substring(10).Split('_', ';'))
				{
					string station = id.Split('Z', 'P', 'M', ',', '+', '-')[0];
					if (station.Length == 0) continue;
					ChannelGuideEntry entry = new ChannelGuideEntry();
					entry.Modified = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
					entry.UID = int.Parse(station);
					foreach (string[] s in shows)
					{
						int time = int.Parse(s[1]);
						if (s[0] == station && time >= from && time < from + 86400)
							entry.AddShow(0, 0, 0, 0, time, entry.UID, int.Parse(s[2]), s[3], s[4], "", "", "", "", "", "");
					}
					byte[] bytes = entry.ToBytes();
					gz.Write(bytes, 0, bytes.Length);
				}
			}
			return zipped.ToArray();
		}

		// A 36-byte header, then one 56-byte channel record per channel of the head-end.
		static byte[] Headend(List<string[]> channels, string headend)
		{
			MemoryStream body = new MemoryStream();
			byte[] header = new byte[36];
			header[3] = 1;
			header[4] = 1;
			body.Write(header, 0, header.Length);
			foreach (string[] ch in channels)
			{
				if (ch[0] != headend) continue;
				HeadendEntry entry = new HeadendEntry();
				entry.Number = int.Parse(ch[1]);
				entry.UID = int.Parse(ch[2]);
				entry.Name = ch[3];
				entry.Desc = ch[4];
				body.Write(entry.ToBytes(), 0, 56);
			}
			return body.ToArray();
		}

		// 124-byte provider records: id (8), name (56), type (4), device (56).
		static byte[] Providers(List<string[]> providers, string zipcode)
		{
			MemoryStream body = new MemoryStream();
			foreach (string[] p in providers)
			{
				if (p[0] != zipcode) continue;
				byte[] record = new byte[124];
				Encoding.Default.GetBytes(p[1], 0, Math.Min(p[1].Length, 8), record, 0);
				Encoding.Default.GetBytes(p[2], 0, Math.Min(p[2].Length, 56), record, 8);
				Encoding.Default.GetBytes(p[3], 0, Math.Min(p[3].Length, 4), record, 64);
				Encoding.Default.GetBytes(p[4], 0, Math.Min(p[4].Length, 56), record, 68);
				body.Write(record, 0, record.Length);
			}
			return body.ToArray();
		}

		static List<string[]> Records(string[] files, string name)
		{
			List<string[]> records = new List<string[]>();
			foreach (string file in files)
			{
				if (Path.GetFileName(file) != name) continue;
				foreach (string line in File.ReadAllLines(file, Encoding.Default))
				{
					if (line.Length > 0) records.Add(line.Split('|'));
				}
			}
			return records;
		}

		static string Value(string query, string key)
		{
			foreach (string pair in query.Split('&'))
			{
				if (pair.StartsWith(key + "=")) return Uri.UnescapeDataString(pair.Substring(key.Length + 1));
			}
			return "";
		}
	}
}
