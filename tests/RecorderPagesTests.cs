using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace IxteTix.Tests
{
	// The service with a day of "News Hour" on KQED (channel 7 of lineup TEST), the recorders Den 5504 (stand-in 127.0.0.2,
	// tests/data/rtv5.txt) and Living Room (127.0.0.3, rtv43.txt), the upstream RDDNS stand-in that knows Living Room, and
	// a unit that only this server's directory (IVSProvider.conf) knows.
	public class RecorderPagesService : IDisposable
	{
		/// <summary>
		/// Unix time now, rounded down to the half hour, plus an hour: 10:47 UTC gives 10:30, then
		/// 11:30.
		/// </summary>
		public static readonly long Base = (IxteTixService.UnixTime(DateTime.UtcNow) / 1800) * 1800 + 3600;
		/// <summary>
		/// The trailing "/" lets paths be built by plain concatenation.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "ixtetix-pages-" + Guid.NewGuid().ToString("N")) + "/";
		public readonly StandIn Den, Living, Rddns;
		public readonly ServiceHost Host;

		public RecorderPagesService()
		{
			Directory.CreateDirectory(Dir + "rtv5");
			string data = Path.Combine(ServiceHost.Out, "..", "tests", "data");
			foreach (string file in Directory.GetFiles(Path.Combine(data, "rtv5")))
				File.Copy(file, Dir + "rtv5/" + Path.GetFileName(file));
			File.WriteAllText(Dir + "table", "127.0.0.3|80|4444-5555-6666\n");
			string sql = "INSERT INTO stations VALUES (55501,'KQED','KQED Public TV','PBS','9');INSERT INTO lineupmaps VALUES ('TEST',55501,7,'','','','','');" +
				"INSERT INTO programs VALUES ('EP001','','News Hour','Tonight','The news of the day.','','','','','','','','','');" +
				"INSERT INTO replays VALUES ('Den 5504','RTV5504AB12345678','TEST','','','127.0.0.2',5504,'1111-2222-3333','80','Den');" +
				"INSERT INTO replays VALUES ('Living Room','RTV4504CD98765432','','','','127.0.0.3',4504,'4444-5555-6666','80','Living');";
			// Hourly rows from two hours before Base to under a day after it: (86400 + 7200) /
			// 3600 = 26 rows.
			for (long t = Base - 7200; t < Base + 86400; t += 3600)
				sql += "INSERT INTO schedules VALUES ('EP001',55501," + t + ",'',3600,'','false','','','false','true','','','');";
			Den = new StandIn("recorder", "127.0.0.2", Path.Combine(data, "rtv5.txt"), Dir + "rtv5");
			Living = new StandIn("recorder", "127.0.0.3", Path.Combine(data, "rtv43.txt"));
			Rddns = new StandIn("rddns", "*:3128", Dir + "table");
			// The download queue starts empty.
			File.Delete(Path.Combine(ServiceHost.Out, "download.tmp"));
			File.WriteAllText(Path.Combine(ServiceHost.Out, "IVSProvider.conf"), "127.0.0.4|80|7777-8888-9999\n");
			// no_proxy keeps requests to the service and to both recorders off the proxy.
			Host = new ServiceHost(new string[] { "ShowPath", Dir, "env:http_proxy", "http://127.0.0.1:3128", "env:no_proxy", "127.0.0.1,127.0.0.2,127.0.0.3" }, sql);
			ServiceHost.WaitForPort(80);
		}

		public static string Get(string path)
		{
			return ServiceHost.Get("http://127.0.0.1" + path);
		}

		// Waits up to twenty seconds for a page to show a text.
		public static string Wait(string path, string text)
		{
			string page = Get(path);
			// Up to 100 more tries, 200 ms apart; the last page is returned even without the text,
			// and callers assert on it.
			for (int i = 0; i < 100 && !page.Contains(text); i++, Thread.Sleep(200)) page = Get(path);
			return page;
		}

		public void Dispose()
		{
			Host.Dispose();
			Den.Dispose();
			Living.Dispose();
			Rddns.Dispose();
			// The service writes config.xml at its start, as
			// SendShowReachesTheSourceRecorderWithTheTargetIsn relies on.
			File.Delete(Path.Combine(ServiceHost.Out, "config.xml"));
			File.Delete(Path.Combine(ServiceHost.Out, "IVSProvider.conf"));
		}
	}

	[Collection("service")]
	public class RecorderPagesTests : IClassFixture<RecorderPagesService>
	{
		/// <summary>
		/// The action goes last: 0 downloads, 1 queues or unqueues, 2 deletes, 3 sends.
		/// </summary>
		private const string Show = "/manage/ManageReplayShow?showID=1183000000&replay=Den+5504&replayIP=127.0.0.2&channelID=10&submit=Submit&action=";
		private readonly RecorderPagesService service;

		public RecorderPagesTests(RecorderPagesService service)
		{
			this.service = service;
			// Every test starts from a guide that lists Den's shows.
			Get("/manage/ReplayGuideUpdate");
			RecorderPagesService.Wait("/manage/ReplayGuide", "Wolves of Yellowstone");
		}

		private static string Get(string path)
		{
			return RecorderPagesService.Get(path);
		}

		[Fact]
		public void ScheduledRecordingReachesTheRecorderAndTheToDoList()
		{
			DateTime at = DateTimeOffset.FromUnixTimeSeconds(RecorderPagesService.Base).UtcDateTime;
			// The title is sent as two hex digits per letter: "News Hour" starts "4e6577".
			Assert.Contains("Show successfully added to the replay.", Get("/manage/SlotRequest?year=" + at.Year + "&month=" + at.Month + "&day=" + at.Day + "&hour=" + at.Hour +
				"&minute=" + at.Minute + "&duration=60&tuning=7&recordtype=3&quality=2&replayid=Den+5504&title=" + "News Hour".Aggregate("", (hex, c) => hex + ((int)c).ToString("x2")) + "&submit=Schedule"));
			// Den's output is the failure message.
			Assert.True(service.Den.Wait("record_show channel 13: News Hour at " + RecorderPagesService.Base + " for 60 min, tuning 7 (KQED)"), service.Den.Output);
			Get("/manage/RebuildToDo");
			Assert.Contains("News Hour", RecorderPagesService.Wait("/manage/ToDoList", "News Hour"));
		}

		[Fact]
		public void ReplayGuideShowsAreDownloadedQueuedUnqueuedAndDeleted()
		{
			Assert.Contains("is being downloaded", Get(Show + "0"));
			FileInfo mpg = new FileInfo(service.Dir + "Nature Hour - Wolves of Yellowstone.mpg");
			// Waits until the file is complete at 20000 bytes, up to 100 checks 200 ms apart.
			for (int i = 0; i < 100 && !(mpg.Exists && mpg.Length == 20000); i++, mpg.Refresh()) Thread.Sleep(200);
			Assert.Equal(File.ReadAllBytes(service.Dir + "rtv5/1183000000.mpg"), File.ReadAllBytes(mpg.FullName));
			Assert.Contains("has been added to the download queue", Get(Show + "1"));
			// A queue line starts with the recorder's address and the show id.
			Assert.Contains("127.0.0.2,1183000000,", File.ReadAllText(Path.Combine(ServiceHost.Out, "download.tmp")));
			Assert.Contains("has been removed from the download queue", Get(Show + "1&Download=d%2Fl+later"));
			// Unqueuing the only entry leaves the file empty.
			Assert.Equal("", File.ReadAllText(Path.Combine(ServiceHost.Out, "download.tmp")));
			Assert.Contains("Deep Sea has been deleted.", Get(Show.Replace("1183000000", "1183600000") + "2"));
			Assert.True(service.Den.Wait("deleted show 1183600000 (Nature Hour)"));
		}

		[Fact]
		public void SendShowReachesTheSourceRecorderWithTheTargetIsn()
		{
			// config.xml as the service wrote it at its start: this server is the recorders' RDDNS.
			string page = Get(Show + "3&recipientISN=7777-8888-9999");
			Assert.Contains("(1183000000) sent from Den to 7777-8888-9999 successful.", page);
			Assert.True(service.Den.Wait("ivs_send isn=7777-8888-9999 show_id=1183000000 rddns=127.0.0.1 accepted"), service.Den.Output + page);
		}
	}
}
