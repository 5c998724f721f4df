using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Finisar.SQLite;
using IxteTix.Logger;
using IxteTix.Replay;
using Microsoft.Win32;
using Xunit;

namespace IxteTix.Tests
{
	/// <summary>
	/// Shares the service collection with ServiceTests and UpdaterTests, whose tests bind the same
	/// ports and statics, so none of them overlap.
	/// </summary>
	[Collection("service")]
	public class RecorderTests : IDisposable
	{
		/// <summary>
		/// Test data sits beside the build output folder, at Out/../tests/data.
		/// </summary>
		private static readonly string Data = Path.Combine(ServiceHost.Out, "..", "tests", "data");
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own temp folder.
		/// </summary>
		private string dir = Path.Combine(Path.GetTempPath(), "ixtetix-rec-" + Guid.NewGuid().ToString("N"));
		private StandIn rtv5, rtv43, rtv45;

		public RecorderTests()
		{
			Directory.CreateDirectory(Path.Combine(dir, "rtv5"));
			foreach (string file in Directory.GetFiles(Path.Combine(Data, "rtv5")))
				File.Copy(file, Path.Combine(dir, "rtv5", Path.GetFileName(file)));
			// The database is made from ixtetix.sql, so a copy must sit in the folder that aPath
			// names next.
			File.Copy(Path.Combine(ServiceHost.Out, "ixtetix.sql"), Path.Combine(dir, "ixtetix.sql"));
			IxteTixService.aPath = dir;
			IxteTixService.IxteTixLogger = new FileLogger(Path.Combine(dir, "ixtetix.log"), false, true);
			IxteTixService.DebugLogger = new FileLogger(Path.Combine(dir, "debug.log"), false, true);
			// This logger gets no file name and writes nowhere.
			IxteTixService.SQLLogger = new FileLogger(null, false, false);
			// Writes the values that Configuration reads: the service addresses, this folder as
			// ShowPath, and the current minute as DownloadTimer, so a queued download is due at
			// once.
			RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\configuration");
			key.SetValue("wirnsip", "127.0.0.1");
			key.SetValue("ntpip", "127.0.0.61");
			key.SetValue("ShowPath", dir);
			key.SetValue("DownloadTimer", DateTime.Now.ToString("HH:mm"));
			// Built only after the registry values are written, so it picks them up.
			IxteTixService.config = new Configuration();
			rtv5 = new StandIn("recorder", "127.0.0.2", Path.Combine(Data, "rtv5.txt"), Path.Combine(dir, "rtv5"));
			rtv43 = new StandIn("recorder", "127.0.0.3", Path.Combine(Data, "rtv43.txt"));
			rtv45 = new StandIn("recorder", "127.0.0.4", Path.Combine(Data, "rtv45.txt"));
		}

		public void Dispose()
		{
			rtv5.Dispose();
			rtv43.Dispose();
			rtv45.Dispose();
		}

		private void AddRecorders()
		{
			SQLiteConnection conn = IxteTixService.OpenDatabase();
			SQLiteCommand command = conn.CreateCommand();
			command.CommandText = "INSERT INTO replays VALUES ('Den','RTV5504AB12345678',null,null,null,'127.0.0.2',5504,'1111','80','Den');"
				+ "INSERT INTO replays VALUES ('Living','RTV4504CD98765432',null,null,null,'127.0.0.3',4504,'4444','80','Living');"
				+ "INSERT INTO replays VALUES ('Bedroom','RTV4080EF11223344',null,null,null,'127.0.0.4',4080,'7777','80','Bed');"
				+ "INSERT INTO replays VALUES ('Off','RTV5000OFF',null,null,null,'127.0.0.9',5000,'9999','80','Off')";
			command.ExecuteNonQuery();
			conn.Close();
			// Has the service reload its recorders from the new rows; the test below then counts
			// all four.
			IxteTixService.ForceReplayUpdate();
		}

		/// <summary>
		/// Runs any SQL and returns each row as its columns joined by | with a newline after each
		/// row, so two rows of two columns give a|b\nc|d\n; a statement with no rows, such as an
		/// INSERT, gives an empty string.
		/// </summary>
		private static string Query(string sql)
		{
			SQLiteConnection conn = IxteTixService.OpenDatabase();
			SQLiteCommand command = conn.CreateCommand();
			command.CommandText = sql;
			SQLiteDataReader rdr = command.ExecuteReader();
			StringBuilder rows = new StringBuilder();
			while (rdr.Read())
			{
				for (int i = 0; i < rdr.FieldCount; i++) rows.Append(rdr.GetString(i) + (i + 1 < rdr.FieldCount ? "|" : "\n"));
			}
			rdr.Close();
			conn.Close();
			return rows.ToString();
		}

		[Fact]
		public void RecordersLoadAndTheirGuidesParseForEveryVersion()
		{
			// Two refreshes in a row; the exact row list asserted below shows that the second adds
			// no duplicate shows.
			AddRecorders();
			IxteTixService.GetGuideInfo(false);
			IxteTixService.GetGuideInfo(false);

			Assert.Equal(4, IxteTixService.replays.Count);
			Assert.Equal(2, ((ReplayType)IxteTixService.replays["Den"]).guideEntries.Count);
			// The logger is closed before its file is read, so what it wrote is in the file.
			IxteTixService.IxteTixLogger.Close();
			Assert.Contains("There was an error refreshing the recording guide.", File.ReadAllText(Path.Combine(dir, "ixtetix.log")));
			// Ordered by showid, so rows from different recorders interleave as in the expected
			// text.
			string rows = Query("SELECT serialnumber,program,episode,duration,quality,showid,channelID,tuning,tmsID,callSign FROM replayguide ORDER BY showid");
			Assert.Equal("RTV5504AB12345678|Nature Hour|Wolves of Yellowstone|60|HIGH|1183000000|10|7|55501|KQED\n"
				+ "RTV5504AB12345678|Late News|Late News|30|MEDIUM|1183100000|12|4|55502|KRON\n"
				+ "RTV4504CD98765432|Cooking Show|Bread|30|STANDARD|1183200000|3|9|55501|KQED\n"
				+ "RTV4080EF11223344|Movie Night|Movie Night|120|HIGH|1183300000|5|11|55503|KGO\n"
				+ "RTV5504AB12345678|Nature Hour|Deep Sea|30|STANDARD|1183600000|10|7|55501|KQED\n", rows);
			Assert.Contains("<channel title=\"Cooking Show\" channelID=\"3\">", File.ReadAllText(Path.Combine(dir, "RTV4504CD98765432.xml")));
			// 1183000000 is the first show's id; read as Unix seconds in UTC it gives this start
			// time, so no local zone shift is applied.
			Assert.Contains("startTimeGMT=\"2007-06-28 03:06:40.000\"", File.ReadAllText(Path.Combine(dir, "RTV5504AB12345678.xml")));
		}

		[Fact]
		public void BuildToDoPostsTheShowListsToPoopli()
		{
			AddRecorders();
			// Turns the upload on; finally turns it off again, so later tests in this process do
			// not post.
			IxteTixService.config.dopoopli = true;
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:3130/", false, new string[] { "127\\.0\\.0\\.[2-9]" });
			try
			{
				using (StandIn poopli = new StandIn("poopli", "*:3130", dir + "/poopli"))
				{
					Directory.CreateDirectory(dir + "/poopli");
					IxteTixService.BuildToDo();
					// The counts follow the guide rows: Den has three shows on channels 10 and 12,
					// and Living has one show on channel 3.
					Assert.Contains("upload sn=RTV5504AB12345678: 2 channels, 3 shows\n", poopli.Output);
					Assert.Contains("upload sn=RTV4504CD98765432: 1 channels, 1 shows\n", poopli.Output);
				}
			}
			finally
			{
				// The process-wide default proxy is restored even when an assertion fails.
				WebRequest.DefaultWebProxy = proxy;
				IxteTixService.config.dopoopli = false;
			}
			// The uploaded copy must have the same text as the XML guide written locally.
			Assert.Equal(File.ReadAllText(Path.Combine(dir, "RTV5504AB12345678.xml")), File.ReadAllText(Path.Combine(dir, "poopli", "RTV5504AB12345678.xml")));
		}

		// A BuildToDo that cannot open its database gives the queue back, so the next one runs.
		[Fact]
		public void FailedBuildToDoGivesTheQueueBack()
		{
			// No ixtetix.sql was copied into rtv5, so BuildToDo cannot open its database there and
			// throws.
			IxteTixService.aPath = Path.Combine(dir, "rtv5");
			Assert.ThrowsAny<Exception>(() => IxteTixService.BuildToDo());
			IxteTixService.aPath = dir;
			// Runs on a background thread with a 30 s join, so a queue that is never given back
			// fails the test instead of hanging it.
			Thread next = new Thread(IxteTixService.BuildToDo);
			next.IsBackground = true;
			next.Start();
			Assert.True(next.Join(30000));
		}

		// config.xml, as the updater library reads it, keeps a recorder name and nickname with & and quotes.
		[Fact]
		public void ConfigXmlKeepsNamesWithAmpersandsAndQuotes()
		{
			// Query runs the INSERT too and returns an empty string; the & and the quotes are in
			// the name and nickname that config.xml must carry.
			Query("INSERT INTO replays VALUES ('Tom & Jerry','RTV5504AB12345678',null,null,null,'127.0.0.2',5504,'1111','80','Den \"2\"')");
			IxteTixService.ForceReplayUpdate();
			IxteTixService.WriteConfigXMLFile();
			// The library reads config.xml from this folder.
			Poopli_DLL.PoopliHelper.WorkingDir(dir);
			var unit = new Poopli_CLI.Poopli_CLI().options.Options.rtvList.ReplayDevices[0];
			Assert.Equal("Tom & Jerry", unit.friendlyName);
			Assert.Equal("Den \"2\"", unit.ivsNickname);
		}

		[Fact]
		public void QueuedShowDownloadsAtTheSetTimeThenSizesAndDelete()
		{
			// One queued line with recorder address, show id and the name to save under; the &
			// checks that the saved files keep that name as given.
			File.WriteAllText(Path.Combine(dir, "download.tmp"), "127.0.0.2,1183000000,Wolves & Den\n");
			// DownloadTimer was set to this minute in the constructor, so the queue is due as soon
			// as the timer starts.
			IxteTixService.myDownloadTimer = new DLTimer();
			IxteTixService.myDownloadTimer.Start();
			// Waits up to 300 × 100 ms = 30 s for the queue file to be renamed to .old.
			for (int i = 0; i < 300 && !File.Exists(Path.Combine(dir, "download.tmp.old")); i++) Thread.Sleep(100);

			// Each of the three files must arrive byte for byte from the rtv5 copy.
			foreach (string ext in new string[] { ".mpg", ".evt", ".ndx" })
				Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "rtv5", "1183000000" + ext)), File.ReadAllBytes(Path.Combine(dir, "Wolves & Den" + ext)));
			Assert.Contains("cioc=201", rtv5.Output);
			Assert.Equal(20000, FileStuff.GetFileSize("/Video/1183000000.mpg", "127.0.0.2"));
			Assert.Equal("80000000000,23740", new FileStuff("127.0.0.2").GetVolInfo());
			FileStuff delete = new FileStuff("1183000000", "127.0.0.2", "10");
			Assert.StartsWith("0000", delete.DeleteShow());
			Assert.False(File.Exists(Path.Combine(dir, "rtv5", "1183000000.mpg")));
		}

		// The service finds the recorders (and itself, by the description it serves) at start, announces itself, and nets up the first at the set minute.
		[Fact]
		public void ServiceDiscoversAnnouncesAndNetConnects()
		{
			// If now is 10:20:30, at is 10:21:30 and the set minute 10:21 is 30 s away; from
			// second 45 on, one more minute is added, so the service has at least 15 s to start
			// before its net-connect minute.
			DateTime at = DateTime.Now.AddMinutes(DateTime.Now.Second < 45 ? 1 : 2);
			using (Socket group = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				group.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				group.Bind(new IPEndPoint(IPAddress.Any, 1900));
				group.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse("239.77.0.1"), IPAddress.Any));
				// Receive throws after 10 s of silence, so a service that never announces fails
				// the test.
				group.ReceiveTimeout = 10000;
				using (ServiceHost host = new ServiceHost("upnpServer", "true", "NetConnect", "true", "NetConnectTime", "127|" + at.ToString("HH:mm")))
				{
					byte[] message = new byte[2048];
					string text;
					// Reads datagrams until one starts with NOTIFY; any other traffic on the group
					// is skipped.
					do text = Encoding.ASCII.GetString(message, 0, group.Receive(message));
					while (!text.StartsWith("NOTIFY"));
					Assert.Contains("LOCATION: http://127.0.0.1/Device_Descr.xml", text);
					for (int i = 0; i < 7 && !rtv45.Wait("cioc=201\n"); i++) ;
				}
			}
			// The service's database is in the build output folder, so Query must read there.
			IxteTixService.aPath = ServiceHost.Out;
			Assert.Equal("Bedroom 4.5|127.0.0.4|4080|7777-8888-9999|80|Bedroom\nDen 5504|127.0.0.2|5504|1111-2222-3333|80|Den\nIxteTix|127.0.0.1|4998||80|IxteTix\nLiving Room|127.0.0.3|4504|4444-5555-6666|80|Living\n",
				Query("SELECT name,ipaddress,type,isn,port,ivsNickname FROM replays ORDER BY name"));
			int next = 0;
			// Each code must come after the one before it: IndexOf starts at the previous match +
			// 1, and a miss gives -1 + 1 = 0, which fails the assertion with that code as its
			// message.
			foreach (string code in "200 164 164 182 184 183 197 187 181 164 201".Split(' '))
				Assert.True((next = rtv45.Output.IndexOf("cioc=" + code + "\n", next) + 1) > 0, code);
		}

		// A net connect time without its days is logged by the timer; the service goes on running.
		[Fact]
		public void NetConnectTimeWithoutDaysLeavesTheServiceRunning()
		{
			// 01:15 has no days part and no | before the time.
			using (ServiceHost host = new ServiceHost("NetConnect", "true", "NetConnectTime", "01:15"))
			{
				// Waits up to 10 s for the ready line on the console; the log page must then show
				// it too, so the service still serves after the bad time.
				host.Output("Ready to intercept/proxy ReplayTV requests");
				Assert.Contains("Ready to intercept/proxy ReplayTV requests", ServiceHost.Get("http://127.0.0.1:8923/manage/ViewLogFile"));
			}
		}

		[Fact]
		public void PseudoRecorderGuideKeepsSizesAndCutsCastLists()
		{
			// Joining 40 empty entries gives 39 ", " separators; replacing each comma gives 39
			// "Ann Actor, " of 11 characters, 429 in all, ending in a comma and a space.
			string actors = string.Join(", ", new string[40]).Replace(",", "Ann Actor,");
			string guide = CreateReplayGuide.GetHeaders(1, 1)
				+ CreateReplayGuide.GetReplayChannel(0, 0, 1, 0, "", "", "", "", "", "", "", "", "", 0, 0, 0, 0, new string[] { "Chan", "1", "1183000000", "7", "KQED", "KQED TV", "1800", "0" })
				+ CreateReplayGuide.GetReplayShows(1183000000, 30, 1, 1183000000, "Title", "Ep", "Desc", actors, "", "", "", "", "High", 1800, 10, 1234, 5000000000L, 0, "Chan", 7, 0, "KQED TV", "KQED", 0);
			// Written to the temp folder that aPath names, as PSEUDO.guide, for the ReplayGuide
			// below.
			File.WriteAllBytes(Path.Combine(dir, "PSEUDO.guide"), Encoding.Default.GetBytes(guide));
			new ReplayGuide("IxteTix", "PSEUDO").SaveGuideAsXML();

			string cast = Query("SELECT actors FROM replayguide");
			// The stored cast is cut: it still starts with the names, but it ends on a whole name
			// with no trailing comma.
			Assert.StartsWith("Ann Actor, Ann Actor", cast);
			Assert.EndsWith("Ann Actor\n", cast);
			string show43 = Create4_3ReplayGuide.GetReplayShows(0, 30, 1, 1, "T", "", "", "", "", "", "", "", "High", 1800, 0, 1234, 5000000000L, 0, "C", 7, 0, "S", "S", 0);
			// The 16 bytes from offset 428 read as 1234 and 5000000000 in two 8-byte big-endian
			// fields (0x4D2 and 0x12A05F200); 5000000000 is above 4294967295, so a 32-bit field
			// could not hold it.
			Assert.Equal("00000000000004D2000000012A05F200", BitConverter.ToString(Encoding.Default.GetBytes(show43), 428, 16).Replace("-", ""));
		}

		// A unit at 127.0.0.8 that reads each request, answers it with reply and closes the connection.
		private static TcpListener FakeUnit(string reply)
		{
			TcpListener unit = new TcpListener(IPAddress.Parse("127.0.0.8"), 80);
			unit.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
						using (TcpClient client = unit.AcceptTcpClient())
						{
							// One read of up to 4096 bytes is taken as the whole request before
							// the reply is sent.
							client.GetStream().Read(new byte[4096], 0, 4096);
							client.GetStream().Write(Encoding.Default.GetBytes(reply), 0, reply.Length);
						}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
			return unit;
		}

		// A unit that closes the guide request unanswered: the refresh ends and closes its connection.
		[Fact]
		public void GuideRefreshOfAUnitThatClosesAtOnceEnds()
		{
			TcpListener unit = FakeUnit("");
			// Building a ReplayType refreshes its guide, so the thread ends when the refresh does;
			// the 20 s join turns a hang into a failure.
			Thread refresh = new Thread(() => new ReplayType("Mute", "127.0.0.8", 4080, null, null, null, null, "RTV4080MUTE", "", "80", "Mute")) { IsBackground = true };
			refresh.Start();
			Assert.True(refresh.Join(20000));
			unit.Stop();
			foreach (string socket in File.ReadAllLines("/proc/net/tcp"))
				Assert.DoesNotContain("0800007F:0050 08", socket);
		}

		// Downloads replace an older, longer file; a broken one leaves no file; a cancel clears the busy flag.
		[Fact]
		public void ShowDownloadsReplaceDropAndCancel()
		{
			// An older, longer file of 1000 x's is in place; afterwards the file must hold exactly
			// the unit's bytes, with no old tail left.
			File.WriteAllText(Path.Combine(dir, "Wolves.evt"), new string('x', 1000));
			new FileStuff("/Video/1183000000.evt", "127.0.0.2", "\\Wolves.evt").DownLoadFile();
			Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "rtv5", "1183000000.evt")), File.ReadAllBytes(Path.Combine(dir, "Wolves.evt")));

			// The reply claims 100000 bytes but sends about a thousand and then closes, so the
			// download is broken.
			TcpListener unit = FakeUnit("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n00000000\n" + new string('x', 1000));
			new FileStuff("/Video/1.evt", "127.0.0.8", "\\Cut.evt").DownLoadFile();
			unit.Stop();
			Assert.False(File.Exists(Path.Combine(dir, "Cut.evt")));

			new FileStuff("/Video/1183000000.ndx", "127.0.0.2", "\\Wolves.ndx").DownLoadFile();
			// The flag is still set after DownLoadFile returns; the cancel must clear it.
			Assert.True(IxteTixService.isDownloading);
			FileStuff.CancelThread();
			// Joining the cancel thread makes sure it has finished before the flag is read.
			FileStuff.CancelDownloadThread.Join();
			Assert.False(IxteTixService.isDownloading);
		}

		// A show record left out of the XML (proglen 15 or more) does not stand for its channel's element.
		[Fact]
		public void GuideXmlOpensTheChannelOfAShowAfterOneLeftOut()
		{
			// Two channels, A numbered 1 and B numbered 2, for the three shows below.
			string[] a = { "A", "1", "1183000000", "7", "KQED", "KQED TV", "1800", "0" }, b = { "B", "1", "1183000000", "4", "KRON", "KRON TV", "1800", "0" };
			StringBuilder guide = new StringBuilder(CreateReplayGuide.GetHeaders(2, 3) + CreateReplayGuide.GetReplayChannel(0, 0, 1, 0, "", "", "", "", "", "", "", "", "", 0, 0, 0, 0, a)
				+ CreateReplayGuide.GetReplayChannel(0, 0, 2, 0, "", "", "", "", "", "", "", "", "", 0, 0, 0, 0, b));
			// Shows go on channels 1, 2 and 2; each id adds the builder's current length, so the
			// three ids differ.
			foreach (int channel in new int[] { 1, 2, 2 })
				guide.Append(CreateReplayGuide.GetReplayShows(1183000000 + guide.Length, 30, channel, 1183000000 + guide.Length, "Show", "Ep", "Desc", "", "", "", "", "", "High", 1800, 10, 1234, 5000, 0, "C", 7, 0, "KQED TV", "KQED", 0));
			// Puts 15 at a fixed offset inside a show record, so that show is left out of the XML.
			guide[840 + 2 * 712 + 512 + 391] = (char)15;
			File.WriteAllBytes(Path.Combine(dir, "PSEUDO.guide"), Encoding.Default.GetBytes(guide.ToString()));
			new ReplayGuide("IxteTix", "PSEUDO").SaveGuideAsXML();
			// Channel B's element must still appear even though one show was left out.
			Assert.Contains("<channel title=\"B\" channelID=\"2\">", File.ReadAllText(Path.Combine(dir, "PSEUDO.xml")));
		}

		// A record request names the channel it is to record (its tuning), as the program request does.
		[Fact]
		public void RecordRequestNamesItsChannel()
		{
			// From offset 40, the 32 hex digits hold 60 as 0000003C, then 2, then 3, then 7, each
			// as 8 digits; 7 is the third number passed to the constructor.
			string request = new RecordRequest(new DateTime(2007, 6, 28, 3, 0, 0), 60, 2, 7, 3, 0, 0, 0, 0, 127, 3, 0, 0).ToString();
			Assert.Equal("0000003C0000000200000003" + "00000007", request.Substring(40, 32));
		}
	}
}
