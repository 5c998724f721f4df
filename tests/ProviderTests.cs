using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Finisar.SQLite;
using Xunit;

namespace IxteTix.Tests
{
	// The recorders' guide protocol through the running service: the provider plugins answer from the
	// database filled here and from the upstream stand-in, reached through http_proxy.
	[Collection("service")]
	public class ProviderTests : IClassFixture<ProviderTests.Service>
	{
		/// <summary>
		/// Code page 28591 maps each byte 0–255 to one char and back, so string offsets equal byte
		/// offsets and binary fields survive a round trip.
		/// </summary>
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		/// <summary>
		/// Local midnight of today in seconds since 1970, counted on local wall-clock time;
		/// schedule rows and upstream guide lines are placed at offsets from it.
		/// </summary>
		static readonly int Today = (int)(DateTime.Today - new DateTime(1970, 1, 1)).TotalSeconds;
		/// <summary>
		/// The guide test expects this title cut to its first 37 letters plus "...", 40 letters in
		/// all.
		/// </summary>
		const string LongTitle = "A Programme Title Much Longer Than Forty Letters";

		/// <summary>
		/// A single instance is shared by every test of ProviderTests; the field initializers run
		/// before the constructor, so the upstream starts before the host.
		/// </summary>
		public class Service : IDisposable
		{
			/// <summary>
			/// StartUpstream returns only after port 3128 answers, so the host starts with its
			/// upstream reachable.
			/// </summary>
			public Process Upstream = StartUpstream();
			public ServiceHost Host = new ServiceHost("env:http_proxy", "http://127.0.0.50:3128/");

			public Service()
			{
				// A constructor that throws yields no object to dispose, so the two processes are
				// stopped here before the exception goes on.
				try
				{
					Fill();
				}
				catch
				{
					Dispose();
					throw;
				}
			}

			void Fill()
			{
				// The database file is touched only once the service listens on port 80.
				ServiceHost.WaitForPort(80);
				using (SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(ServiceHost.Out, "ixtetix.db")))
				{
					db.Open();
					// One command serves every Insert, which clears its parameters before each
					// row.
					SQLiteCommand cmd = db.CreateCommand();
					// Station 10001 is 0x2711, the bytes 0x27, 0x11 that the headend test reads
					// back.
					Insert(cmd, "stations (id, callSign, name)", 10001, "KAAA", "Station A");
					Insert(cmd, "stations (id, callSign, name)", 10002, "KBBB", "Station B");
					// Local lineups are numbered in insertion order: the zipcode and headend tests
					// expect this one as IXTETIX1 and the antenna lineup below as IXTETIX2.
					Insert(cmd, "lineups (name, type)", "Comcast Digital", "Cable");
					Insert(cmd, "lineups (name, type)", "Comcast", "Antenna");
					Insert(cmd, "lineups (name, type)", "A satellite lineup whose name is longer than the provider field", "Satellite");
					// The first lineup maps both stations, to channels 3 and 4; the antenna lineup
					// maps only 10001, to channel 7; the satellite lineup maps none.
					Insert(cmd, "lineupmaps (name, station, channel)", "Comcast Digital", 10001, 3);
					Insert(cmd, "lineupmaps (name, station, channel)", "Comcast Digital", 10002, 4);
					Insert(cmd, "lineupmaps (name, station, channel)", "Comcast", 10001, 7);
					Insert(cmd, "programs (id, title, subtitle, description)", "EP1", "Morning News", "Day one", "News");
					Insert(cmd, "programs (id, title, subtitle, description)", "EP2", "Evening Film", "", "A film");
					Insert(cmd, "programs (id, title, subtitle, description)", "EP3", "Cooking Hour", "Soup", "Soups");
					// EP1 runs from midnight for three hours, and EP2 starts at 20:00 (72000 s)
					// for two hours, both on 10001.
					Insert(cmd, "schedules (program, station, unixtime, unixduration, repeat, hdtv)", "EP1", 10001, Today, 10800, "false", "false");
					Insert(cmd, "schedules (program, station, unixtime, unixduration, repeat, hdtv)", "EP2", 10001, Today + 72000, 7200, "false", "false");
					// EP3 starts at 01:00 on 10002, leaving the hour from midnight that the guide
					// test expects filled with "No Info".
					Insert(cmd, "schedules (program, station, unixtime, unixduration, repeat, hdtv)", "EP3", 10002, Today + 3600, 3600, "true", "false");
					// Title, episode title and genres that leave no room for the description.
					Insert(cmd, "programs (id, title, subtitle, description)", "EP4", LongTitle, new string('e', 120), "Long");
					// EP4 runs at 02:00 (7200 s) for 30 minutes on station 10002.
					Insert(cmd, "schedules (program, station, unixtime, unixduration, repeat, hdtv)", "EP4", 10002, Today + 7200, 1800, "false", "false");
					// Twelve genre rows, together with the 120-letter episode title, crowd the
					// record EP4 is written into.
					for (int i = 0; i < 12; i++) Insert(cmd, "programGenre (id, class)", "EP4", "Action");
				}
				// As DoGuideUpdate does after an update: the guide plugin reloads the database.
				Assert.StartsWith("HTTP/1.1 200", Latin1.GetString(Send("GET /ChannelGuideRefresh HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n")));
			}

			public void Dispose()
			{
				Host.Dispose();
				Upstream.Kill();
				Upstream.WaitForExit();
			}
		}

		// The upstream stand-in with a day of guide, one head-end, two providers and two plain files.
		public static Process StartUpstream()
		{
			string dir = Path.Combine(Path.GetTempPath(), "upstream" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// The first line starts at 01:00 today; the second starts at Today + 90000 s (25
			// hours), which is tomorrow, and the guide test expects it left out.
			File.WriteAllText(Path.Combine(dir, "guide.txt"), "20001|" + (Today + 3600) + "|60|Upstream Show|Pilot\n20001|" + (Today + 90000) + "|60|Tomorrow Show|x\n");
			File.WriteAllText(Path.Combine(dir, "headends.txt"), "CA00001|2|20001|KUPS|Upstream One\n");
			// Two upstream rows for zipcode 94041, with devices D1 and D2; the zipcode reply lists
			// these first, before the local lineups.
			File.WriteAllText(Path.Combine(dir, "zipcodes.txt"), "94041|CA00001|Comcast Digital Cable|C|D1\n94041|CA00002|Comcast Basic|C|D2\n");
			// Served as a plain file; the service only lets it through when its plugin is switched
			// off, as in PluginSwitchTests.
			File.WriteAllText(Path.Combine(dir, "getglobaldial3.pl"), "dial list");
			File.WriteAllText(Path.Combine(dir, "v5.bin"), "firmware");
			ProcessStartInfo start = new ProcessStartInfo("mono", "StandIns.exe upstream 127.0.0.50 " + string.Join(" ", Directory.GetFiles(dir)));
			start.WorkingDirectory = ServiceHost.Out;
			start.UseShellExecute = false;
			Process p = Process.Start(start);
			ServiceHost.WaitForPort(3128);
			return p;
		}

		static void Insert(SQLiteCommand cmd, string table, params object[] row)
		{
			// Without this, parameters left from an earlier, longer row would stay on the reused
			// command.
			cmd.Parameters.Clear();
			string names = "";
			for (int i = 0; i < row.Length; i++)
			{
				IDbDataParameter p = cmd.CreateParameter();
				p.ParameterName = "@p" + i;
				p.Value = row[i];
				cmd.Parameters.Add(p);
				names += (i > 0 ? "," : "") + p.ParameterName;
			}
			cmd.CommandText = "INSERT INTO " + table + " VALUES (" + names + ")";
			cmd.ExecuteNonQuery();
		}

		// A recorder's request: HTTP/1.1, its Host header naming the upstream, read until the server closes.
		public static byte[] Send(string request)
		{
			// Each request opens its own connection to the service.
			using (TcpClient c = new TcpClient("127.0.0.1", 80))
			{
				// A read that waits longer than 20 seconds fails the test instead of hanging it.
				c.ReceiveTimeout = 20000;
				byte[] b = Latin1.GetBytes(request);
				c.GetStream().Write(b, 0, b.Length);
				MemoryStream reply = new MemoryStream();
				// Reads until the server closes, so the bytes hold the status line, the headers
				// and the whole body whatever the headers announce.
				c.GetStream().CopyTo(reply);
				return reply.ToArray();
			}
		}

		public static byte[] Get(string path)
		{
			// The Host header names the upstream host, as a recorder's request does.
			return Send("GET " + path + " HTTP/1.1\r\nHost: production.replaytv.net\r\nAccept: */*\r\n\r\n");
		}

		public static byte[] Body(byte[] reply)
		{
			// Skips past the first blank line: for "HTTP/1.1 200 OK\r\n\r\nab" the blank line is
			// found at 15, at is 19, and the body is the two bytes "ab".
			int at = Latin1.GetString(reply).IndexOf("\r\n\r\n") + 4;
			byte[] body = new byte[reply.Length - at];
			Array.Copy(reply, at, body, 0, body.Length);
			return body;
		}

		static string Text(byte[] b, int offset, int length)
		{
			// Fields are NUL-padded to a fixed width: a 56-byte device field holding "D1" and 54
			// zero bytes gives "D1".
			return Latin1.GetString(b, offset, length).TrimEnd('\0');
		}

		[Fact]
		public void ZipcodeListsUpstreamProvidersThenOneRecordPerLocalLineup()
		{
			byte[] body = Body(Get("/cgi-bin/2.0/getzipcode2.pl?zipcode=94041"));
			// Each record is 124 bytes: id at 0 (8), name at 8 (56), type at 64 (4), device at 68
			// (56). There are five records: two upstream, then three local.
			Assert.Equal(5 * 124, body.Length);
			Assert.Equal("Comcast Basic", Text(body, 124 + 8, 56));
			Assert.Equal("IXTETIX1", Text(body, 2 * 124, 8));
			Assert.Equal("IxteTix - Comcast Digital", Text(body, 2 * 124 + 8, 56));
			Assert.Equal("D1", Text(body, 2 * 124 + 68, 56));
			// Device from the last upstream match, not from the record just added for "Comcast Digital".
			Assert.Equal("IxteTix - Comcast", Text(body, 3 * 124 + 8, 56));
			// The type field holds the first letter of the lineup type: "A" for Antenna, "S" for
			// Satellite.
			Assert.Equal("A", Text(body, 3 * 124 + 64, 4));
			Assert.Equal("D2", Text(body, 3 * 124 + 68, 56));
			// A long name is cut to its field and leaves type and device in place.
			Assert.Equal("IxteTix - A satellite lineup whose name is longer than t", Text(body, 4 * 124 + 8, 56));
			// "IxteTix - " (10 letters) plus the first 46 letters of the name exactly fill the
			// 56-byte field.
			Assert.Equal("S", Text(body, 4 * 124 + 64, 4));
			Assert.Equal("", Text(body, 4 * 124 + 68, 56));
		}

		[Fact]
		public void HeadendOfLocalLineupComesFromDatabaseOthersFromUpstream()
		{
			byte[] cable = Body(Get("/cgi-bin/2.0/getheadend.pl?headend=IXTETIX1&zipcode=94041"));
			// A 36-byte header, then 56-byte channel records.
			Assert.Equal(36 + 4 * 56, cable.Length);
			Assert.Equal(new byte[] { 1, 5 }, new byte[] { cable[0], cable[28] });
			// The first record opens with station 10001 (0x2711) in four bytes, then channel 3 in
			// two.
			Assert.Equal(new byte[] { 0, 0, 0x27, 0x11, 0, 3, 0 }, new ArraySegment<byte>(cable, 36, 7));
			Assert.Equal("KAAA", Text(cable, 36 + 8, 16));
			Assert.Equal("KBBB", Text(cable, 36 + 56 + 8, 16));
			Assert.Equal(0x58, cable[36 + 2 * 56 + 6]);

			byte[] antenna = Body(Get("/cgi-bin/2.0/getheadend.pl?headend=IXTETIX2&zipcode=94041"));
			Assert.Equal(36 + 56, antenna.Length);
			// The antenna lineup's single record holds channel 7 in its bytes 4 and 5.
			Assert.Equal(new byte[] { 0, 0, 7 }, new byte[] { antenna[0], antenna[36 + 4], antenna[36 + 5] });

			byte[] upstream = Body(Get("/cgi-bin/2.0/getheadend.pl?headend=CA00001&zipcode=94041"));
			Assert.Equal(36 + 56, upstream.Length);
			// The station name field of a record starts at 24 and is 32 bytes wide.
			Assert.Equal("Upstream One", Text(upstream, 36 + 24, 32));
		}

		[Fact]
		public void ChannelGuideServesLocalStationsFromDatabaseAndOthersFromUpstream()
		{
			// The date after "A", then each station after "C", joined by "_".
			string request = "/cgi-bin/2.0/getcg2.pl?A" + DateTime.Today.ToString("yyyyMMdd") + "C10001Z0_10002Z0_20001Z0";
			Dictionary<int, string> channels = new Dictionary<int, string>();
			// Asks again every 200 ms, up to 50 times, until a reply includes station 10002's
			// channel.
			for (int i = 0; i < 50 && !channels.ContainsKey(10002); i++)
			{
				Thread.Sleep(200);
				byte[] reply = Get(request);
				// Every reply must be gzip-encoded; its body is decompressed below.
				Assert.Contains("Content-Encoding: gzip", Latin1.GetString(reply));
				MemoryStream guide = new MemoryStream();
				new GZipStream(new MemoryStream(Body(reply)), CompressionMode.Decompress).CopyTo(guide);
				byte[] g = guide.ToArray();
				// Only the channels of the last reply are checked.
				channels.Clear();
				// Each channel: modified (4), station (4), length (4), then its shows.
				for (int at = 0; at + 12 <= g.Length; at += 12 + (g[at + 10] << 8 | g[at + 11]))
				{
					// The key is the low two bytes of the station field. A length of 0x00, 0x40
					// gives 64 bytes of shows, and the next channel starts 76 bytes on.
					channels[g[at + 6] << 8 | g[at + 7]] = Latin1.GetString(g, at + 12, g[at + 10] << 8 | g[at + 11]);
				}
			}
			Assert.Matches("(?s)Morning News.*Evening Film", channels[10001]);
			// The second channel's gap before its first show is filled from midnight on.
			Assert.Matches("(?s)No Info.*Cooking Hour", channels[10002]);
			Assert.Contains(LongTitle.Substring(0, 37) + "...", channels[10002]);
			Assert.Contains("Upstream Show", channels[20001]);
			// The upstream line at Today + 90000 s falls outside the day asked for.
			Assert.DoesNotContain("Tomorrow Show", channels[20001]);
		}

		[Fact]
		public void ZonesDialListAndSyslogAreAnsweredLocally()
		{
			// Both answers come from the service itself, although the upstream holds a dial list
			// file.
			Assert.StartsWith("HTTP/1.1 304 Not Modified", Latin1.GetString(Get("/cgi-bin/2.0/getmirror2.pl")));
			Assert.StartsWith("HTTP/1.1 304 Not Modified", Latin1.GetString(Get("/cgi-bin/2.0/getglobaldial3.pl")));
			// The syslog POST gets a 200 whose reply ends at the blank line after the headers,
			// with no body.
			string syslog = Latin1.GetString(Send("POST /cgi-bin/2.0/putsyslog.pl HTTP/1.1\r\nHost: production.replaytv.net\r\nContent-Length: 5\r\n\r\nhello"));
			Assert.StartsWith("HTTP/1.1 200 OK", syslog);
			Assert.EndsWith("\r\n\r\n", syslog);
		}

		[Fact]
		public void OtherRecorderRequestsGoToTheHostNamed()
		{
			Assert.Equal("firmware", Latin1.GetString(Body(Get("/swupdate/v5.bin"))));
			// A Host other than the upstream's gets a 404 ending in "no such host" and that name.
			string elsewhere = Latin1.GetString(Send("GET /cgi-bin/2.0/getnews.pl HTTP/1.1\r\nHost: elsewhere.example\r\n\r\n"));
			Assert.StartsWith("HTTP/1.1 404", elsewhere);
			Assert.EndsWith("no such host elsewhere.example", elsewhere);
		}
	}

	// Upstream replies as the raw upstream stand-in sends them: with no Content-Length (closed after the body),
	// or closed before the length they announce.
	[Collection("service")]
	public class UpstreamReplyTests
	{
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		// The raw upstream stand-in on ADDRESS:PORT, answering with the files named.
		public static Process StartRaw(string address, params string[] files)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "StandIns.exe upstream-raw " + address + " " + string.Join(" ", files));
			start.WorkingDirectory = ServiceHost.Out;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process p = Process.Start(start);
			p.StandardOutput.ReadLine();
			return p;
		}

		// The file the raw stand-in sends: a 200 status line, the header lines given, the body (as one chunk
		// where the headers say chunked).
		public static void Reply(string file, string headers, byte[] body)
		{
			MemoryStream reply = new MemoryStream();
			// A chunked reply gets the body length in hex as its chunk line: a 124-byte body gives
			// "7c\r\n".
			byte[] head = Latin1.GetBytes("HTTP/1.1 200 OK\r\n" + headers + "\r\n\r\n" + (headers.Contains("chunked") ? body.Length.ToString("x") + "\r\n" : ""));
			reply.Write(head, 0, head.Length);
			reply.Write(body, 0, body.Length);
			// "\r\n0\r\n\r\n" is seven bytes: the chunk's end, then the zero-length last chunk.
			if (headers.Contains("chunked")) reply.Write(Latin1.GetBytes("\r\n0\r\n\r\n"), 0, 7);
			File.WriteAllBytes(file, reply.ToArray());
		}

		[Fact]
		public void RepliesWithoutLengthOrCutShortReachTheRecorderUnchanged()
		{
			string dir = Path.Combine(Path.GetTempPath(), "raw" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// A 124-byte provider record with an id and a name of accented Latin-1 letters, which
			// must come back unchanged.
			byte[] provider = new byte[124];
			Latin1.GetBytes("CA00009").CopyTo(provider, 0);
			Latin1.GetBytes("T\u00e9l\u00e9 C\u00e2ble").CopyTo(provider, 8);
			byte[] headend = new byte[36 + 56];
			Latin1.GetBytes("Cha\u00eene \u00c9t\u00e9").CopyTo(headend, 36 + 24);
			MemoryStream guide = new MemoryStream();
			// Disposing the GZipStream writes the gzip end into guide; MemoryStream.ToArray still
			// works after the stream is closed.
			using (GZipStream gz = new GZipStream(guide, CompressionMode.Compress)) gz.Write(headend, 0, headend.Length);
			Process raw = StartRaw("127.0.0.51:3131", Path.Combine(dir, "getzipcode2.pl"), Path.Combine(dir, "getheadend.pl"), Path.Combine(dir, "getcg2.pl"));
			try
			{
				using (new ServiceHost("env:http_proxy", "http://127.0.0.51:3131/"))
				{
					ServiceHost.WaitForPort(80);
					// No length with close; a Content-Length of 4000 over a shorter body; a single
					// chunk.
					foreach (string headers in new string[] { "Connection: close", "Content-Length: 4000\r\nConnection: close", "Transfer-Encoding: chunked" })
					{
						Reply(Path.Combine(dir, "getzipcode2.pl"), headers, provider);
						Reply(Path.Combine(dir, "getheadend.pl"), headers, headend);
						Reply(Path.Combine(dir, "getcg2.pl"), headers, guide.ToArray());
						byte[] zipcodes = ProviderTests.Get("/cgi-bin/2.0/getzipcode2.pl?zipcode=94041");
						byte[] headends = ProviderTests.Get("/cgi-bin/2.0/getheadend.pl?headend=CA00009&zipcode=94041");
						byte[] guides = ProviderTests.Get("/cgi-bin/2.0/getcg2.pl?A" + DateTime.Today.ToString("yyyyMMdd") + "C20001Z0");
						// A chunked body is passed on whole, so its header is not.
						Assert.DoesNotContain("chunked", Latin1.GetString(zipcodes) + Latin1.GetString(headends) + Latin1.GetString(guides));
						Assert.Equal(provider, ProviderTests.Body(zipcodes));
						Assert.Equal(headend, ProviderTests.Body(headends));
						MemoryStream channels = new MemoryStream();
						new GZipStream(new MemoryStream(ProviderTests.Body(guides)), CompressionMode.Decompress).CopyTo(channels);
						// The guide reply carries the same gzip bytes, so it decompresses to the
						// headend bytes.
						Assert.Equal(headend, channels.ToArray());
					}
				}
			}
			finally
			{
				raw.Kill();
				raw.WaitForExit();
			}
		}
	}

	[Collection("service")]
	public class PluginSwitchTests
	{
		[Fact]
		public void PluginTurnedOffInRegistryLeavesItsRequestToTheUpstream()
		{
			Process upstream = ProviderTests.StartUpstream();
			try
			{
				// The extra pair sets plugins\NoPhoneNumbers to "0" for this host only.
				using (ServiceHost host = new ServiceHost("env:http_proxy", "http://127.0.0.50:3128/", "plugins\\NoPhoneNumbers", "0"))
				{
					ServiceHost.WaitForPort(80);
					// With that plugin off, the dial list comes from the upstream file, while the
					// mirror list is still answered locally with 304.
					Assert.Equal("dial list", Encoding.ASCII.GetString(ProviderTests.Body(ProviderTests.Get("/cgi-bin/2.0/getglobaldial3.pl"))));
					Assert.StartsWith("HTTP/1.1 304", Encoding.ASCII.GetString(ProviderTests.Get("/cgi-bin/2.0/getmirror2.pl")));
				}
			}
			finally
			{
				upstream.Kill();
				upstream.WaitForExit();
			}
		}
	}
}
