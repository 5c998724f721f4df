// Stand-in for a ReplayTV recorder (a 4.3, 4.5 or 5.x unit) on port 80 of ADDRESS, with its SSDP answers.
// Usage: StandIns.exe recorder ADDRESS UNITFILE [SHOWDIR]
// UNITFILE lines: key=value for friendlyName, modelNumber, serialNumber, isn, ivsPort, ivsNickname, guide (4.3, 4.5
// or 5; by default 5 for models from 5000 on, else 4.3), cap (disk bytes) and ssdpAddress (group:port, as the
// service's setting); and one line a show:
// show=channelID|channel title|showID|start (unix secs)|minutes|title|episode|description|quality|tuning|stationID|stationName|tmsID
// and, for 5.x units, one line a guide entry with no shows of its own (kind 1 repeat, 2 theme, 3 single; theme bits
// 16 description search, 8 title match, 4 title search):
// entry=channelID|kind|title|start (unix secs)|minutes|tuning|stationID|tmsID|theme bits
// SHOWDIR holds the show files <showID>.mpg, .evt and .ndx served by httpfs-*. The guide snapshot is built on each
// request with the project's own generators (Create4_3ReplayGuide, Create4_5ReplayGuide, CreateReplayGuide).
// A 5.x unit offers a slot for a program (get_record_slots) and records it (record_show): the recording becomes a
// single guide entry, on the station its shows of that tuning come from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using IxteTix.Replay;

namespace StandIns
{
	public static class Recorder
	{
		static readonly Encoding Bytes = Encoding.GetEncoding(28591);
		static Dictionary<string, string> unit = new Dictionary<string, string>();
		static List<string[]> shows = new List<string[]>();
		static List<string[]> entries = new List<string[]>();
		// The recordings offered as slots (in the entry= form), by the date of their record request.
		static Dictionary<string, string[]> offered = new Dictionary<string, string[]>();
		static string showDir = ".";
		static string address;

		public static void Register()
		{
			Program.Roles["recorder"] = Run;
		}

		static void Run(string ip, string[] files)
		{
			address = ip;
			foreach (string line in File.ReadAllLines(files[0]))
			{
				int eq = line.IndexOf('=');
				if (eq < 0)
					continue;
				if (line.StartsWith("show="))
					shows.Add(line.Substring(5).Split('|'));
				else if (line.StartsWith("entry="))
					entries.Add(line.Substring(6).Split('|'));
				else
					unit[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
			}
			if (files.Length > 1)
				showDir = files[1];
			new Thread(Ssdp) { IsBackground = true }.Start();
			Http.Serve(ip, 80, Answer);
		}

		static string Get(string key, string fallback)
		{
			string value;
			return unit.TryGetValue(key, out value) ? value : fallback;
		}

		static byte[] Answer(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			string path = request.Url.AbsolutePath;
			var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
			switch (path)
			{
				case "/http_replay_guide-get_snapshot":
					context.Response.KeepAlive = false;
					return Snapshot();
				case "/Device_Descr.xml":
					context.Response.ContentType = "text/xml";
					return Bytes.GetBytes(Description());
				case "/httputils-sendciomessage":
					Console.WriteLine("cioc=" + query["cioc"]);
					return Bytes.GetBytes("0");
				case "/httpfs-ls":
					string dir = Path.Combine(showDir, query["name"].Trim('"', '/'));
					return Bytes.GetBytes(Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir)) : "80820005");
				case "/httpfs-fstat":
					FileInfo info = ShowFile(query["__Q_"]);
					return Bytes.GetBytes(info.Exists ? "type=file\nsize=" + info.Length + "\nmtime=" + ((DateTimeOffset)info.LastWriteTimeUtc).ToUnixTimeSeconds() + "\n" : "80820005");
				case "/httpfs-volinfo":
					long inuse = 0;
					foreach (string file in Directory.GetFiles(showDir))
						inuse += new FileInfo(file).Length;
					return Bytes.GetBytes("cap=" + Get("cap", "40000000000") + "\ninuse=" + inuse + "\n");
				case "/httpfs-readfile":
					FileInfo show = ShowFile(query["__Q_"]);
					if (!show.Exists)
						return Bytes.GetBytes("80820005\n");
					MemoryStream body = new MemoryStream();
					body.Write(Bytes.GetBytes("00000000\n"), 0, 9);
					byte[] data = File.ReadAllBytes(show.FullName);
					body.Write(data, 0, data.Length);
					return body.ToArray();
				case "/http_replay_guide-delete_show":
					return Bytes.GetBytes(Delete(query["show_id"], query["channel_id"]));
				case "/http_replay_guide-ivs_send":
					bool accepted = Find(query["show_id"]) != null && !string.IsNullOrEmpty(query["isn"]);
					Console.WriteLine("ivs_send isn=" + query["isn"] + " show_id=" + query["show_id"] + " rddns=" + query["rddns"] + (accepted ? " accepted" : " refused"));
					return Bytes.GetBytes(accepted ? "00000000" : "80820005");
				case "/http_replay_guide-get_record_slots":
					return Bytes.GetBytes(Slots(query["program"], query["record_request"]));
				case "/http_replay_guide-record_show":
					return Bytes.GetBytes(Record(query["record_request"]));
				case "/http_replay_guide-change_record_options":
					return Bytes.GetBytes(Change(query["channel_id"], query["record_request"]));
			}
			context.Response.StatusCode = 404;
			return new byte[0];
		}

		// The __Q_ query: 4 key bytes, then "name=<path>" through ReplayCryptBlock with that key.
		static FileInfo ShowFile(string q)
		{
			byte[] data = Unhex(q);
			ReplayCrypt.ReplayCryptBlock(ref data, BitConverter.ToUInt32(data, 0), data.Length - 4, 4);
			string name = Bytes.GetString(data, 4, data.Length - 4);
			Console.WriteLine("httpfs " + name);
			return new FileInfo(Path.Combine(showDir, Path.GetFileName(name.Substring(name.IndexOf('=') + 1))));
		}

		static byte[] Unhex(string hex)
		{
			byte[] data = new byte[hex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return data;
		}

		static int Hex(string hex, int at, int length)
		{
			return Convert.ToInt32(hex.Substring(at, length), 16);
		}

		// The program record gives title, start and tuning, the record request the minutes. No slot when a single entry
		// overlaps; else one: the record request, 4 bytes, then the unit's name and model, 36 bytes.
		static string Slots(string program, string request)
		{
			int start = Hex(program, 40, 8), minutes = Hex(request, 40, 8);
			string tuning = Hex(program, 24, 8).ToString();
			string[] station = { "", "0" };
			lock (shows)
			{
				foreach (string[] r in entries)
					if (r[1] == "3" && start < Convert.ToInt32(r[3]) + Convert.ToInt32(r[4]) * 60 && Convert.ToInt32(r[3]) < start + minutes * 60)
						return "n_slots=0x0\n";
				foreach (string[] s in shows)
					if (s[9] == tuning)
						station = new string[] { s[10], s[12] };
				string title = Bytes.GetString(Unhex(program.Substring(88, Hex(program, 72, 2) * 2 - 2)));
				offered[request.Substring(8, 20)] = new string[] { "0", "3", title, start.ToString(), minutes.ToString(), tuning, station[0], station[1], "0" };
			}
			string name = (Get("friendlyName", "") + " (" + Get("modelNumber", "") + ")").PadRight(36, '\0').Substring(0, 36);
			return "n_slots=0x1\nslot_len=0x70\nslot=" + request.Substring(0, 144) + "00000000" + BitConverter.ToString(Bytes.GetBytes(name)).Replace("-", "");
		}

		// Records the slot offered for the request's date as a guide entry with a channel ID after all others.
		static string Record(string request)
		{
			string[] recording;
			lock (shows)
			{
				if (!offered.TryGetValue(request.Substring(8, 20), out recording))
					return "record_result=0x80820005\n";
				int id = 0;
				foreach (string[] s in shows.Concat(entries))
					id = Math.Max(id, Convert.ToInt32(s[0]));
				recording[0] = (id + 1).ToString();
				entries.Add(recording);
			}
			Console.WriteLine("record_show channel " + recording[0] + ": " + recording[2] + " at " + recording[3] + " for " + recording[4] + " min, tuning " + recording[5] + " (" + recording[6] + ")");
			return "record_result=0x0\n";
		}

		// Moves a guide entry (by its channel ID) to the request's start and minutes.
		static string Change(string channelID, string request)
		{
			lock (shows)
				foreach (string[] r in entries)
					if (Convert.ToInt32(r[0]).ToString("x2") == channelID)
					{
						DateTimeOffset start = new DateTimeOffset(Hex(request, 8, 4), Hex(request, 12, 4), Hex(request, 16, 4), Hex(request, 20, 4), Hex(request, 24, 4), 0, TimeSpan.Zero);
						r[3] = start.ToUnixTimeSeconds().ToString();
						r[4] = Hex(request, 40, 8).ToString();
						Console.WriteLine("changed recording " + r[0] + ": " + r[2] + " at " + r[3] + " for " + r[4] + " min");
						return "00000000";
					}
			return "80820005";
		}

		static string[] Find(string showID)
		{
			lock (shows)
				foreach (string[] show in shows)
					if (show[2] == showID || "0x" + Convert.ToInt32(show[2]).ToString("x") == showID)
						return show;
			return null;
		}

		static string Delete(string showID, string channelID)
		{
			string[] show = Find(showID);
			if (show == null || "0x" + Convert.ToInt32(show[0]).ToString("x") != channelID)
				return "80820005";
			lock (shows)
				shows.Remove(show);
			foreach (string ext in new string[] { ".mpg", ".evt", ".ndx" })
				File.Delete(Path.Combine(showDir, show[2] + ext));
			Console.WriteLine("deleted show " + show[2] + " (" + show[5] + ")");
			return "00000000";
		}

		static long Size(string showID, string ext)
		{
			FileInfo info = new FileInfo(Path.Combine(showDir, showID + ext));
			return info.Exists ? info.Length : 0;
		}

		// The guide bytes: headers, one ReplayChannel a channel ID, then the shows, by the unit's generator.
		public static byte[] Guide()
		{
			string version = Get("guide", Convert.ToInt32(Get("modelNumber", "5000")) >= 5000 ? "5" : "4.3");
			Type generator = version == "4.3" ? typeof(Create4_3ReplayGuide) : version == "4.5" ? typeof(Create4_5ReplayGuide) : typeof(CreateReplayGuide);
			List<string[]> list;
			lock (shows)
				list = new List<string[]>(shows);
			SortedDictionary<int, List<string[]>> channels = new SortedDictionary<int, List<string[]>>();
			foreach (string[] show in list)
			{
				int id = Convert.ToInt32(show[0]);
				if (!channels.ContainsKey(id))
					channels[id] = new List<string[]>();
				channels[id].Add(show);
			}
			StringBuilder guide = new StringBuilder();
			guide.Append(Call(generator, "GetHeaders", channels.Count + entries.Count, list.Count));
			foreach (KeyValuePair<int, List<string[]>> channel in channels)
			{
				string[] s = channel.Value[0];
				guide.Append(Call(generator, "GetReplayChannel", 0, 0, channel.Key, 0, "", "", "", "", "", "", "", "", "", 0, 0, 0, 0L,
					new string[] { s[1], channel.Value.Count.ToString(), s[3], s[9], s[10], s[11], (Convert.ToInt32(s[4]) * 60).ToString(), s[12] }));
			}
			// A guide entry is a channel record with its kind at 580, and a theme's search bits at 512 and words at 524.
			foreach (string[] e in entries)
			{
				char[] record = Call(generator, "GetReplayChannel", 0, 0, Convert.ToInt32(e[0]), 0, "", "", "", "", "", "", "", "", "", 0, 0, 0, 0L,
					new string[] { e[2], "0", e[3], e[5], e[6], e[6], (Convert.ToInt32(e[4]) * 60).ToString(), e[7] }).ToCharArray();
				record[583] = (char)Convert.ToInt32(e[1]);
				record[515] = (char)Convert.ToInt32(e[8]);
				e[2].CopyTo(0, record, 524, e[2].Length);
				guide.Append(record);
			}
			foreach (string[] s in list)
			{
				int seconds = Convert.ToInt32(s[4]) * 60;
				guide.Append(Call(generator, "GetReplayShows", Convert.ToInt32(s[3]), Convert.ToInt32(s[4]), Convert.ToInt32(s[0]), Convert.ToInt32(s[2]),
					s[5], s[6], s[7], "", "", "", "", "", s[8], seconds, (int)(Size(s[2], ".ndx") / 32), (int)Size(s[2], ".ndx"), Size(s[2], ".mpg"), 0, s[1],
					Convert.ToInt32(s[9]), Convert.ToInt32(s[12]), s[11], s[10], 0));
			}
			return Encoding.Default.GetBytes(guide.ToString());
		}

		static string Call(Type generator, string method, params object[] args)
		{
			return (string)generator.GetMethod(method).Invoke(null, args);
		}

		// The reply the units send: chunks with 8-digit lowercase hex sizes around the attached guide file.
		static byte[] Snapshot()
		{
			MemoryStream body = new MemoryStream();
			byte[] start = Bytes.GetBytes("guide_file_name=" + DateTime.UtcNow.Ticks + "\n#####ATTACHED_FILE_START#####");
			body.Write(start, 0, start.Length);
			byte[] guide = Guide();
			body.Write(guide, 0, guide.Length);
			byte[] end = Bytes.GetBytes("#####ATTACHED_FILE_END#####\n");
			body.Write(end, 0, end.Length);
			byte[] all = body.ToArray();
			MemoryStream reply = new MemoryStream();
			for (int at = 0; at < all.Length; at += 4096)
			{
				int n = Math.Min(4096, all.Length - at);
				byte[] size = Bytes.GetBytes(n.ToString("x8") + "\r\n");
				reply.Write(size, 0, size.Length);
				reply.Write(all, at, n);
				reply.Write(Bytes.GetBytes("\r\n"), 0, 2);
			}
			reply.Write(Bytes.GetBytes("00000000\r\n\r\n"), 0, 12);
			Console.WriteLine("snapshot: " + guide.Length + " guide bytes, " + shows.Count + " shows");
			return reply.ToArray();
		}

		static string Description()
		{
			StringWriter text = new StringWriter();
			XmlWriter xml = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true });
			xml.WriteStartElement("root", "urn:schemas-upnp-org:device-1-0");
			xml.WriteStartElement("device");
			xml.WriteElementString("deviceType", "urn:replaytv-com:device:ReplayDevice:1");
			foreach (string name in new string[] { "friendlyName", "modelNumber", "serialNumber", "isn", "ivsPort", "ivsNickname" })
				xml.WriteElementString(name, Get(name, ""));
			xml.WriteEndElement();
			xml.WriteEndElement();
			xml.Close();
			return "<?xml version=\"1.0\"?>" + text;
		}

		// Answers an M-SEARCH for ReplayDevices (or all devices) with a unicast 200 carrying this unit's LOCATION.
		static void Ssdp()
		{
			string[] group = Get("ssdpAddress", "239.255.255.250:1900").Split(':');
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
			socket.Bind(new IPEndPoint(IPAddress.Any, Convert.ToInt32(group[1])));
			try
			{
				socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(group[0]), IPAddress.Any));
			}
			catch (SocketException e)
			{
				Console.WriteLine("no SSDP (no multicast route?): " + e.Message);
				return;
			}
			byte[] message = new byte[2048];
			while (true)
			{
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				string text = Encoding.ASCII.GetString(message, 0, socket.ReceiveFrom(message, ref from));
				if (!text.StartsWith("M-SEARCH") || (text.IndexOf("urn:replaytv-com:device:ReplayDevice:1") < 0 && text.IndexOf("ssdp:all") < 0))
					continue;
				Console.WriteLine("M-SEARCH from " + from);
				string answer = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age = 1830\r\nEXT:\r\nLOCATION: http://" + address + "/Device_Descr.xml\r\n"
					+ "SERVER: StandIns UPnP/1.0\r\nST: urn:replaytv-com:device:ReplayDevice:1\r\n"
					+ "USN: uuid:" + Get("serialNumber", address) + "::urn:replaytv-com:device:ReplayDevice:1\r\n\r\n";
				using (UdpClient reply = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 0)))
				{
					byte[] bytes = Encoding.ASCII.GetBytes(answer);
					reply.Send(bytes, bytes.Length, (IPEndPoint)from);
				}
			}
		}
	}
}
