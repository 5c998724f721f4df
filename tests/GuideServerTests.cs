/*
 * Drives the service's web server over raw TCP on port 80 and checks the HTML of its guide grid,
 * popups, to-do lists, searches, slot scheduling, recorder guide, lookups and login. A class
 * fixture starts one ServiceHost with a seeded database, and every test in the class shares it.
 * Tests that add rows or change settings either undo them or check only what they added. The
 * seeded recorder's address has no listener, so every call that contacts it reports an error.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace IxteTix.Tests
{
	// The service with three days of guide data for one lineup, and the replay "Den" on an address where
	// nothing listens (127.0.0.9).
	public class GuideServerService : IDisposable
	{
		/// <summary>
		/// This rounds the current Unix time down to a half hour and subtracts an hour. For
		/// example, 10:47 becomes 10:30 and then 9:30, so the first airing began 60 to 90 minutes
		/// ago. Being static, the value is computed once and is shared with the slot test.
		/// </summary>
		public static readonly long Base = (IxteTixService.UnixTime(DateTime.UtcNow) / 1800) * 1800 - 3600;
		/// <summary>
		/// The trailing "/" lets the tests append a file name directly.
		/// </summary>
		public readonly string Shows = Path.Combine(Path.GetTempPath(), "ixtetix-shows-" + Guid.NewGuid().ToString("N")) + "/";
		public readonly ServiceHost Host;

		public GuideServerService()
		{
			// All seed rows go into one SQL batch, which is handed to the ServiceHost constructor.
			StringBuilder sql = new StringBuilder(
				"INSERT INTO stations VALUES (1001,'KAAA','Station A','NBC','5');INSERT INTO stations VALUES (1002,'KBBB','Station B','CBS','7');" +
				"INSERT INTO lineupmaps VALUES ('TEST',1001,5,'','','','','');INSERT INTO lineupmaps VALUES ('TEST',1002,7,'','','','','');" +
				"INSERT INTO programs VALUES ('EP001','','News Hour','Tonight','The news of the day.','','','','2004','','','','','');" +
				"INSERT INTO programs VALUES ('EP002','','The {Curly} Show','Braces','Plenty of ampersands & quotes.','','','','','','','','','');" +
				"INSERT INTO productionCrew VALUES ('EP002','Actor','Jane','Doe');" +
				"INSERT INTO replays VALUES ('Den','RTV5000A','TEST','','','127.0.0.9',5000,'11111-22222-33333','80','den');" +
				"INSERT INTO replayguide VALUES ('RTV5000A','Old Movie','','A film.','2026-01-02 20:00:00','90','Standard',1234567,'5','3','','','','','100','5','1001','KAAA','Station A','');");
			// With 3600-second steps over 259200 seconds, each station gets 72 hourly airings, 144
			// schedule rows in all.
			for (long t = Base; t < Base + 3 * 86400; t += 3600)
			{
				sql.Append("INSERT INTO schedules VALUES ('EP001',1001," + t + ",'',3600,'','false','','','false','true','','','');");
				sql.Append("INSERT INTO schedules VALUES ('EP002',1002," + t + ",'',3600,'','true','','','true','false','','','');");
			}
			// Both to-do rows start at Base+7200, the same slot, one for each program. The compact
			// list is expected to hide the second one.
			foreach (string row in new string[] { "'EP001',1001," + (Base + 7200) + ",5,0", "'EP002',1002," + (Base + 7200) + ",7,1" })
			{
				sql.Append("INSERT INTO todo VALUES ('RTV5000A','TEST'," + row + ",1.0,0,0,3,1,3600,3600,0,0,0,0,0,1,127,0,1);");
			}
			Directory.CreateDirectory(Shows);
			// A download.tmp left by an earlier run is removed, so the download test reads only
			// this run's output.
			File.Delete(Path.Combine(ServiceHost.Out, "download.tmp"));
			// Settings are passed as name/value pairs. The login user and password here are the
			// ones the login test uses.
			Host = new ServiceHost(new string[] { "ShowPath", Shows, "LoginUser", "admin", "LoginPassword", "s3cret" }, sql.ToString());
			// The tests start only once port 80 accepts connections.
			ServiceHost.WaitForPort(80);
		}

		public void Dispose()
		{
			Host.Dispose();
		}
	}

	/// <summary>
	/// The shared "service" collection keeps xUnit from running these tests in parallel with
	/// GuideDataTests, which also moves IxteTixService.aPath and uses the database.
	/// </summary>
	[Collection("service")]
	public class GuideServerTests : IClassFixture<GuideServerService>
	{
		private readonly GuideServerService service;

		public GuideServerTests(GuideServerService service)
		{
			this.service = service;
		}

		// The whole reply of the main server, headers included.
		private static string Get(string path)
		{
			// CopyTo reads until the server closes the connection. A reply that kept the
			// connection open would make this call hang.
			using (TcpClient client = new TcpClient("127.0.0.1", 80))
			{
				NetworkStream stream = client.GetStream();
				byte[] request = Encoding.Default.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
				stream.Write(request, 0, request.Length);
				MemoryStream reply = new MemoryStream();
				stream.CopyTo(reply);
				return Encoding.Default.GetString(reply.ToArray());
			}
		}

		/// <summary>
		/// Each character becomes its code in lowercase hex, at least two digits. For example,
		/// "A+B" becomes "412b42", so '+', '&amp;' and '%' pass through the query string unchanged.
		/// </summary>
		private static string Hex(string text)
		{
			StringBuilder hex = new StringBuilder();
			foreach (char c in text) hex.AppendFormat("{0:x2}", (int)c);
			return hex.ToString();
		}

		[Fact]
		public void GridGuideShowsTheReplaysLineupWithItsCastBelowTheSiteHeader()
		{
			string page = Get("/manage/GuideServer?replay=Den");
			Assert.StartsWith("HTTP/1.1 200 OK", page);
			Assert.Contains("function contentTop()", page);
			Assert.Contains("<BR>KAAA</FONT>", page);
			Assert.Contains(">News Hour</FONT>", page);
			Assert.Contains(">The {Curly} Show</FONT>", page);
			Assert.Contains("&actors=" + Hex("Jane Doe"), page);
		}

		// The program popup from the grid and from a search shows the episode line's markup as formatting.
		[Fact]
		public void ProgramPopupFormatsTheEpisodeLineFromGridAndSearch()
		{
			foreach (string path in new string[] { "/manage/GuideServer?replay=Den", "/manage/ShowSearch?field=title&option=contains&showtitle=Curly" })
			{
				string page = Get(path);
				// "popUp('" is 7 characters long, so the offset lands on the '/'. The substring
				// then runs to the closing quote, which gives the popup's path.
				int at = page.IndexOf("popUp('/") + 7;
				string popup = Get(page.Substring(at, page.IndexOf("'", at) - at));
				Assert.Matches("<B>Episode: </B>(Tonight|Braces)<BR>", popup);
				Assert.DoesNotContain("&lt;", popup);
			}
		}

		[Fact]
		public void ToDoListShowsRecordingsAndItsCompactFormHidesConflicts()
		{
			string full = Get("/manage/ToDoListFull");
			// Each list page stores its form in the CompactToDo setting, so the default passed
			// here is not used.
			Assert.Equal("false", service.Host.Setting("CompactToDo", "false"));
			Assert.Contains("News Hour", full);
			Assert.Contains("The {Curly} Show", full);
			Assert.Contains("type=record", full);
			string compact = Get("/manage/ToDoListCompact");
			Assert.Equal("true", service.Host.Setting("CompactToDo", "true"));
			Assert.Contains("News Hour", compact);
			Assert.DoesNotContain("Curly", compact);
			// A rebuild makes the list anew from the recorders' guides, and Den's has nothing.
			Assert.Contains("The ToDo List is being rebuilt.", Get("/manage/RebuildToDo"));
			// The rebuild runs in the background, so the list is polled up to 100 times at 100 ms
			// intervals, about 10 seconds.
			for (int i = 0; i < 100 && Get("/manage/ToDoList").Contains("News Hour"); i++) Thread.Sleep(100);
			Assert.DoesNotContain("News Hour", Get("/manage/ToDoList"));
		}

		[Fact]
		public void ShowSearchFindsATitleByEachField()
		{
			Assert.Contains("ACTION=\"/manage/ShowSearch\"", Get("/manage/DoShowSearch"));
			// Each field and option combination matches only the seeded second program: by title,
			// description, either field, crew member or channel 7.
			foreach (string search in new string[] { "field=title&option=contains&showtitle=Curly", "field=description&option=startswith&showtitle=Plenty",
				"field=both&option=endswith&showtitle=quotes.", "field=cast&option=is&showtitle=Jane+Doe", "field=channel&option=is&showtitle=7" })
			{
				string page = Get("/manage/ShowSearch?" + search);
				Assert.Contains(">The {Curly} Show</FONT>", page);
				Assert.DoesNotContain("News Hour", page);
			}
			// A search with no condition for its option and field, or with no values, finds nothing.
			foreach (string search in new string[] { "?field=channel&option=soundex&showtitle=7", "" })
			{
				// The results header appears even when nothing is found.
				Assert.Contains("(5000 Results Max)", Get("/manage/ShowSearch" + search));
			}
		}

		[Fact]
		public void SlotRequestOffersTheFormAndReportsAReplayThatDoesNotAnswer()
		{
			// Hex keeps '+' and '%' in the subtitle from being changed by URL decoding, so the
			// form must show them literally.
			string form = Get("/manage/SlotRequest?ShowTime=" + GuideServerService.Base + "&title=" + Hex("News Hour") + "&subtitle=" + Hex("A+B 100%"));
			Assert.Contains("Schedule the show: </B><BR>\n\t<B>News Hour</B>", form);
			Assert.Contains("A+B 100%", form);
			Assert.Contains("<OPTION VALUE=\"Den\">Den", form);
			string schedule = Get("/manage/SlotRequest?year=2026&month=1&day=2&hour=3&minute=0&duration=60&tuning=5&recordtype=3&replayid=Den&title=" + Hex("News Hour") + "&submit=Schedule");
			Assert.Contains("ERROR: Error while contacting the ReplayTV Unit.", schedule);
			// A slotdata of 144 zeros reaches the recorder call, which fails because nothing
			// listens at the recorder's address.
			Assert.Contains("ERROR: Error while contacting the ReplayTV Unit: http://127.0.0.9/http_replay_guide-record_show", Get("/manage/DoSlotRecord?replayid=Den&quality=1&slotdata=" + new string('0', 144)));
			// The slot form submitted with no slot picked.
			Assert.Contains("ERROR: No slotdata passed to DoSlotRecord()", Get("/manage/DoSlotRecord?replayid=Den&quality=1"));
			// An unknown recorder name makes the page fail with status 500.
			Assert.StartsWith("HTTP/1.1 500", Get("/manage/SlotRequest?replayid=Nobody&submit=Schedule&year=2026&month=1&day=2"));
		}

		// A row the pages cannot read fails the page; its connection is closed, so the database stays writable.
		[Fact]
		public void ReplayGuideAndToDoListThatFailLeaveTheDatabaseWritable()
		{
			// Both 3000000000 values are beyond Int32's maximum of 2147483647, so these rows
			// cannot be read as ints.
			Sql("INSERT INTO replayguide (serialnumber, program, showid) VALUES ('RTV5000A','Bad Row',3000000000);" +
				"INSERT INTO todo VALUES ('RTV5000A','TEST','EP001',1001," + (GuideServerService.Base + 18000) + ",5,0,1.0,0,0,3,1,3600,3600,0,0,0,0,0,1,3000000000,0,1);");
			Assert.Contains("Unable to display the ReplayGuide.", Get("/manage/ReplayGuide"));
			Assert.Contains("Unable to display the ToDoList.", Get("/manage/ToDoList"));
			// The rows are removed so that later tests on the shared fixture see only the seeded
			// data.
			Sql("DELETE FROM replayguide WHERE program='Bad Row';DELETE FROM todo WHERE daysofweek=3000000000;");
		}

		private static void Sql(string sql)
		{
			Finisar.SQLite.SQLiteConnection db = IxteTixService.OpenDatabase();
			Finisar.SQLite.SQLiteCommand command = db.CreateCommand();
			command.CommandText = sql;
			command.ExecuteNonQuery();
			db.Close();
		}

		[Fact]
		public void ReplayGuideListsShowsThatAreQueuedAndUnqueuedForDownload()
		{
			// The showID matches the seeded replayguide row.
			string details = Get("/manage/ManageReplayShow?showID=1234567&replay=Den&replayIP=127.0.0.9");
			Assert.Contains("<B>Show:        </B>Old Movie", details);
			Assert.Contains("Download Later", details);
			Assert.Contains("Old Movie has been added to the download queue", Get("/manage/ManageReplayShow?showID=1234567&replay=Den&replayIP=127.0.0.9&channelID=3&action=1&submit=Submit"));
			// Queuing a show writes an XML file named after its title into the show folder.
			Assert.True(File.Exists(service.Shows + "Old Movie.xml"));
			Assert.Contains("don't d/l", Get("/manage/ReplayGuide"));
			// Choosing d/l later answers 204, empties download.tmp and removes the queued XML
			// file.
			Assert.StartsWith("HTTP/1.1 204", Get("/manage/ReplayGuideShow?showID=1234567&replayIP=127.0.0.9&replay=Den&channelID=3&action=1&Download=d%2Fl+later"));
			Assert.Equal("", File.ReadAllText(Path.Combine(ServiceHost.Out, "download.tmp")));
			Assert.False(File.Exists(service.Shows + "Old Movie.xml"));
			Assert.Contains("d/l later", Get("/manage/ReplayGuide"));
		}

		// A show that is not in the replay guide: the page shows the request's names as text.
		[Fact]
		public void ManageReplayShowWritesTheRequestsNamesAsText()
		{
			// Hex-encoded names carry '&' without splitting the query. The replay name uses %26
			// for the same reason.
			string show = "/manage/ManageReplayShow?showID=99&replayIP=127.0.0.9&program=" + Hex("Tom & Jerry") + "&subtitle=" + Hex("Cats & Mice");
			string form = Get(show + "&replay=Mom+%26+Dad&description=" + Hex("Salt & pepper"));
			Assert.Contains("<B>Show:        </B>Tom &amp; Jerry</FONT>", form);
			Assert.Contains("<B>Episode:     </B>Cats &amp; Mice</FONT>", form);
			Assert.Contains("<B>Description: </B>Salt &amp; pepper</FONT>", form);
			Assert.Contains("NAME=\"replay\" VALUE=\"Mom &amp; Dad\"", form);
			// The send fails because the recorder's address has no listener. The message still
			// shows the names escaped.
			Assert.Contains("Show: Tom &amp; Jerry - Cats &amp; Mice (99) sent from den to 11111-22222-33333 failed.", Get(show + "&replay=Den&submit=Submit&action=3&recipientISN=11111-22222-33333"));
		}

		[Fact]
		public void GuideImagesAreGifs()
		{
			string reply = Get("/img/guideimage/?color=blue&type=double&open=open");
			// The blank line after the Content-Type header is followed by the GIF89a signature, so
			// the body is a GIF.
			Assert.Contains("Content-Type: image/gif\r\n\r\nGIF89a", reply);
		}

		[Fact]
		public void IsnLookupReportsAnRddnsServerThatDoesNotAnswer()
		{
			Assert.Contains("NAME=\"isn\"", Get("/manage/RddnsLookup"));
			// The lookup form has an isn field. Submitting it reports the RDDNS server as down
			// because it gets no answer.
			Assert.Contains("RDDNS Server down or not answering", Get("/manage/RddnsLookup?isn=11111-22222-33333&Submit=Submit"));
		}

		[Fact]
		public void RefreshesAnswerAtOnce()
		{
			Assert.Contains("The Replay Guides are being fetched", Get("/manage/ReplayGuideUpdate"));
			Assert.Contains("The cast lists of the Channel Guide are being reloaded.", Get("/RefreshGuideCast"));
		}

		[Fact]
		public void LoginGivesTheCookieOnlyForTheConfiguredUser()
		{
			// A wrong password gets no cookie. The configured user gets the cookie and a redirect
			// to the remote page.
			Assert.Contains("Login failed.", Get("/manage/Login?user=admin&password=wrong"));
			string reply = Get("/manage/Login?user=admin&password=s3cret");
			Assert.Contains("Set-Cookie: IxteTix=admin; path=/", reply);
			Assert.Contains("URL=/remote/ShowRemote", reply);
		}
	}
}
