/*
 * Exercises guide updating end to end. Some tests drive a ServiceHost process over its HTTP manage
 * pages and wait on its log; others run the service in this process after InProcess and call its
 * methods directly or through reflection. Helper processes started by StandIn answer for
 * DataDirect, DirecTV, Dish and the recorder from files each test writes first. Results are read
 * from SQLite through Query, whose folder field must name the database the code under test used,
 * so every test sets it (to Out or a temp folder) before querying.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Finisar.SQLite;
using IxteTix.Logger;
using Microsoft.Win32;
using Xunit;

namespace IxteTix.Tests
{
	// The guide update jobs (DoGuideUpdate, XMLTV, PPV, ToDo) against the stand-ins of stubs/StandIns.
	[Collection("service")]
	public class GuideUpdateTests
	{
		/// <summary>
		/// The shared output folder: it holds StandIns.exe and ixtetix.sql, and for hosted runs the
		/// database, the log and the csv files the service reads.
		/// </summary>
		static readonly string Out = ServiceHost.Out;

		// Starts a stand-in role and waits until its address takes connections.
		static Process StandIn(string role, string address, string file)
		{
			// The helper runs under mono with role, address and file as three arguments; the
			// address is passed as given, star included.
			ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(Out, "StandIns.exe") + " " + role + " " + address + " " + file);
			string[] at = address.Replace("*", "127.0.0.1").Split(':');
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process p = Process.Start(start);
			// Up to 100 connection attempts 100 ms apart, about ten seconds; the first accepted
			// connection is closed at once and the process returned.
			for (int i = 0; i < 100; i++)
			{
				try { using (new TcpClient(at[0], at.Length > 1 ? int.Parse(at[1]) : 80)) return p; }
				catch (SocketException) { Thread.Sleep(100); }
			}
			// After the last failed attempt the process is returned anyway, so a helper that never
			// listens shows up as failed asserts later rather than here.
			return p;
		}

		// The folder of the database the test reads (in-process tests in other classes move aPath).
		static string folder;

		/// <summary>
		/// Runs one statement against folder's ixtetix.db on its own connection. For text starting
		/// with SELECT it returns the first column of each row followed by ';', e.g. rows 'A' and
		/// 'B' give "A;B;"; anything else runs as a non-query and returns the empty string.
		/// </summary>
		static string Query(string sql)
		{
			// New=False opens an existing file only, so the service must have created the database
			// in folder before the first call.
			SQLiteConnection c = new SQLiteConnection("Data Source=" + Path.Combine(folder, "ixtetix.db") + ";Version=3;New=False");
			c.Open();
			SQLiteCommand cmd = c.CreateCommand();
			cmd.CommandText = sql;
			StringBuilder rows = new StringBuilder();
			// The prefix test is case-sensitive: a lowercase select, or a CREATE TRIGGER, goes
			// through ExecuteNonQuery.
			if (sql.StartsWith("SELECT"))
			{
				// GetString(0) reads only the first column, which is why the tests join fields
				// with || into one value.
				SQLiteDataReader r = cmd.ExecuteReader();
				while (r.Read()) rows.Append(r.GetString(0) + ";");
				r.Close();
			}
			else cmd.ExecuteNonQuery();
			c.Close();
			return rows.ToString();
		}

		/// <summary>
		/// A new folder under the system temp path with a 32-hex-digit GUID suffix, so no two calls
		/// share it.
		/// </summary>
		static string Tmp()
		{
			string dir = Path.Combine(Path.GetTempPath(), "guideupdate" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// An in-process service: aPath in a temp folder with the schema, loggers there.
		static void InProcess()
		{
			// aPath and folder are set together so Query reads the same database this in-process
			// service writes.
			IxteTixService.aPath = folder = Tmp();
			File.Copy(Path.Combine(Out, "ixtetix.sql"), Path.Combine(IxteTixService.aPath, "ixtetix.sql"));
			IxteTixService.IxteTixLogger = new FileLogger(Path.Combine(IxteTixService.aPath, "ixtetix.log"), false, true);
			IxteTixService.SQLLogger = IxteTixService.DebugLogger = IxteTixService.IxteTixLogger;
			// A fresh Configuration so settings from an earlier in-process test do not carry over.
			IxteTixService.config = new Configuration();
			// Query connects with New=False and cannot create the file, so the service's own
			// OpenDatabase is called once before any Query.
			IxteTixService.OpenDatabase().Close();
		}

		static string Day(int d, int h, int m)
		{
			// Local time today plus d days, h hours and m minutes as yyyy-MM-ddTHH:mm:ssZ; the Z
			// is appended to the local clock reading without conversion, e.g. Day(1, 20, 0) is
			// tomorrow's date followed by T20:00:00Z.
			return string.Format("{0:yyyy-MM-dd}T{0:HH:mm:ss}Z", DateTime.Today.AddDays(d).AddHours(h).AddMinutes(m));
		}

		/// <summary>
		/// One hosted guide update fed from every source at once: DataDirect XML through the proxy
		/// helper, an XMLTV folder, the remap and add-channel csv files and the DirecTV sports PPV
		/// feed, followed by checks on each table.
		/// </summary>
		[Fact]
		public void GuideUpdateStoresDataDirectDaysRemappedWithXmltvAddedChannelsAndSportsPpv()
		{
			string dir = Tmp();
			string xtvd = Path.Combine(dir, "xtvd.xml");
			// Three stations and a Cable lineup with four maps, the last to station 10009, which
			// has no station entry. EP1 airs tomorrow at 20:00 as part 1 of 2, EP2 today at 23:00,
			// and EP3 two days on, which the asserts expect to be dropped with datadirectdays set
			// to 2.
			File.WriteAllText(xtvd, "<xtvd xmlns='urn:TMSWebServices' schemaVersion='1.3'><stations>"
				+ "<station id='10001'><callSign>WAAA</callSign><name>A</name><affiliate>ABC</affiliate></station>"
				+ "<station id='10002'><callSign>WBBB</callSign><name>B</name><affiliate>NBC</affiliate></station>"
				+ "<station id='10003'><callSign>PV701</callSign><name>PPV</name></station></stations>"
				+ "<lineups><lineup name='Cable' device='X' type='CableDigital' postalCode='10001'>"
				+ "<map station='10001' channel='2'/><map station='10002' channel='5'/><map station='10003' channel='701'/><map station='10009' channel='9'/></lineup></lineups><schedules>"
				+ "<schedule program='EP1' station='10001' time='" + Day(1, 20, 0) + "' duration='PT01H00M' repeat='true'><part number='1' total='2'/></schedule>"
				+ "<schedule program='EP2' station='10002' time='" + Day(0, 23, 0) + "' duration='PT00H30M' stereo='true'/>"
				+ "<schedule program='EP3' station='10002' time='" + Day(2, 20, 0) + "' duration='PT00H30M'/></schedules><programs>"
				+ "<program id='EP1'><title>Show One</title><showType>Series</showType></program><program id='EP2'><title>Show Two</title></program>"
				+ "<program id='EP3'><title>Out Of Window</title></program></programs>"
				+ "<productionCrew><crew program='EP1'><member><role>Actor</role><givenname>John</givenname><surname>Smith</surname></member></crew></productionCrew>"
				+ "<genres><programGenre program='EP1'><genre><class>Drama</class><relevance>0</relevance></genre></programGenre></genres></xtvd>");
			string xmltv = Path.Combine(dir, "xmltv");
			Directory.CreateDirectory(xmltv);
			// An XMLTV channel with tmsid 20007 and one programme tomorrow from 10:00 to 11:00;
			// its id is above 20000, so the id < 20000 filters below keep it out of the DataDirect
			// checks.
			File.WriteAllText(Path.Combine(xmltv, "air.xml"), "<tv><channel id='7.air'><display-name>7 KAIR</display-name><tmsid>20007</tmsid><channel-number>7</channel-number></channel>"
				+ "<programme start='" + DateTime.Today.AddDays(1).ToString("yyyyMMdd") + "100000 +0000' stop='" + DateTime.Today.AddDays(1).ToString("yyyyMMdd") + "110000 +0000' channel='7.air'><title>Air Show</title><tivo_prog_id>77</tivo_prog_id></programme></tv>");
			File.WriteAllText(Path.Combine(dir, "st.txt"), "701|PV701\n");
			File.WriteAllText(Path.Combine(dir, "pr.txt"), "P1|SH1|NBA League Pass|Basketball|2005|A B|Games|3\n");
			// Whole days from the Unix epoch to tomorrow's local midnight, the second field of the
			// episode line.
			long day = (long)(DateTime.Today.AddDays(1) - new DateTime(1970, 1, 1)).TotalDays;
			// Episode row for P1 on DTV701: 72000 and 7200 are seconds, twenty hours into the day
			// and two hours long.
			File.WriteAllText(Path.Combine(dir, "ep.txt"), "DTV701|" + day + "|72000|7200|P1\n");
			// Channel 5 WBBB becomes 105 WBBX; the # line is a comment.
			File.WriteAllText(Path.Combine(Out, "remapchan.csv"), "# old,call,new,call\n5,WBBB,105,WBBX\n");
			// Adds channel 300 EXTRA and a channel 5 AB to 'Cable - X'; channel 5 is free once
			// WBBB has moved to 105.
			File.WriteAllText(Path.Combine(Out, "addchannels.csv"), "300,EXTRA,Cable - X\n5,AB,Cable - X\n");
			// The DataDirect helper listens on every interface at 3128, the port given to the
			// service as http_proxy.
			Process dd = StandIn("datadirect", "*:3128", xtvd);
			Process dtv = StandIn("directv", "127.0.0.52", dir);
			// The hosted service keeps its database in Out.
			folder = Out;
			try
			{
				using (ServiceHost host = new ServiceHost("datadirectlogin", "short|zaplogin", "datadirectpassword", "x|zappass1", "datadirectdays", "2", "xmlTVpath", xmltv,
					"env:http_proxy", "http://127.0.0.1:3128", "env:no_proxy", "127.0.0.1,127.0.0.52"))
				{
					// The PPV feed URLs go straight into the registry file the hosted service
					// reads, each pointing at the DirecTV helper.
					string ppv = Path.Combine(host.Registry, "LocalMachine/software/ixtetix/ppv");
					Directory.CreateDirectory(ppv);
					File.WriteAllText(Path.Combine(ppv, "values.xml"), "<values><value name=\"DTVSportsStationsURL\" type=\"string\">http://127.0.0.52/st.txt</value>"
						+ "<value name=\"DTVSportsProgramsURL\" type=\"string\">http://127.0.0.52/pr.txt</value><value name=\"DTVSportsEpisodesURL\" type=\"string\">http://127.0.0.52/ep.txt</value></values>");
					// Nothing is inserted until Setting reports running as "1", so the rows below
					// reach a started service's database.
					Assert.Equal("1", host.Setting("running", "1"));
					// The DTVSPORTS row is what leads to P1 being imported from the sports feed
					// configured above.
					Query("INSERT INTO ppv VALUES ('DTVSPORTS','','')");
					// A schedule and program from yesterday; the OLD program is asserted gone
					// after the update.
					Query("INSERT INTO schedules (program, station, unixtime) VALUES ('OLD', 10001, " + IxteTixService.UnixTime(DateTime.Today.AddDays(-1)) + ")");
					Query("INSERT INTO programs (id, title) VALUES ('OLD', 'Yesterday')");
					File.WriteAllText(Path.Combine(Out, "ixtetix.log"), ""); // no messages of earlier runs
					// Port 8923 serves the manage pages; the call returns before the update has
					// finished.
					ServiceHost.Get("http://127.0.0.1:8923/manage/GuideUpdate");
					// The update runs on its own thread; it starts a fresh log and ends with the zap2it messages.
					for (int i = 0; i < 600 && !File.ReadAllText(Path.Combine(Out, "ixtetix.log")).Contains("Zap2It Messages"); i++) Thread.Sleep(100);

					// The lineup is stored as 'Cable - X', made from its name and device
					// attributes.
					Assert.Equal("Cable - X;", Query("SELECT name FROM lineups WHERE type='CableDigital'"));
					// AND binds tighter than OR, so this selects the lineup's channels below 300
					// plus channel 701 from any lineup. The remap shows as 105:10002, station
					// 10009 keeps its map, and the added channel 5 appears with the station id the
					// import gave it.
					Assert.Equal("2:10001;105:10002;701:10003;9:10009;5:56566;", Query("SELECT channel || ':' || station FROM lineupmaps WHERE name='Cable - X' AND channel < 300 OR channel = 701 ORDER BY station"));
					// Ids below 20000 leave out 20007 from XMLTV and the station ids of the added
					// channels.
					Assert.Equal("10001WAAA;10002WBBX;10003PV701;", Query("SELECT id || callSign FROM stations WHERE id < 20000 ORDER BY id"));
					// EP3 is absent, and P1 sits on station 10003, whose callSign PV701 matches
					// the feed's 701 line; ifnull turns missing repeat and part values into empty
					// fields.
					Assert.Equal("EP1,10001,true,1;EP2,10002,,;P1,10003,,;", Query("SELECT program || ',' || station || ',' || ifnull(repeat,'') || ',' || ifnull(partNumber,'') FROM schedules WHERE station < 20000 ORDER BY program"));
					// advisories IS NULL leaves out the XMLTV program, which the next assert finds
					// by advisories = 'air'.
					Assert.Equal("EP1Show One;EP2Show Two;P1NBA League Pass;", Query("SELECT id || title FROM programs WHERE id NOT LIKE 'INFO%' AND advisories IS NULL ORDER BY id"));
					Assert.Equal("EP1DramaActorSmith;", Query("SELECT g.id || g.class || c.role || c.surname FROM programGenre g, productionCrew c WHERE g.id = c.id"));
					Assert.Equal("", Query("SELECT id FROM programs WHERE id = 'OLD'"));
					Assert.Equal("Air Show;", Query("SELECT title FROM programs WHERE advisories = 'air'"));
					Assert.Equal("13;", Query("SELECT count(*) FROM schedules s, lineupmaps m WHERE s.station = m.station AND m.channel = 300 AND s.program = 'INFO20050118'"));
					// ORDER BY channel DESC puts 300 (EXTRA) before 5 (AB).
					Assert.Equal("EXTRA;AB;", Query("SELECT s.callSign FROM stations s, lineupmaps m WHERE s.id = m.station AND m.channel IN (300, 5) ORDER BY m.channel DESC"));
					// Only the date part of cgUpdateTime is compared.
					Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), host.Setting("cgUpdateTime").Substring(0, 10));
				}
				// Read after the host is disposed, so the log holds the whole run.
				Assert.Contains("Zap2It Messages: 1 programs from " + Day(1, 0, 0), File.ReadAllText(Path.Combine(Out, "ixtetix.log")));

				// The asynchronous download sends the window as download does.
				IWebProxy proxy = WebRequest.DefaultWebProxy;
				// The default proxy is swapped for this process so the web service class reaches
				// the DataDirect helper; the old one is put back in finally for later tests.
				WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:3128");
				try
				{
					DataDirect.xtvdWebService service = new DataDirect.xtvdWebService("zaplogin", "zappass1");
					// Begin/End pair over a one-day window from tomorrow; the reply's nodes are
					// joined so EP1 can be found in the raw XML.
					System.Xml.XmlNode[] reply = (System.Xml.XmlNode[])service.Enddownload(service.Begindownload(Day(1, 0, 0), Day(2, 0, 0), null, null));
					Assert.Contains("EP1", string.Concat(Array.ConvertAll(reply, node => node.OuterXml)));
				}
				finally
				{
					WebRequest.DefaultWebProxy = proxy;
				}
			}
			finally
			{
				// Helpers are killed and the csv files removed from the shared Out even when an
				// assert fails, since a later hosted run would otherwise pick them up.
				dd.Kill();
				dtv.Kill();
				File.Delete(Path.Combine(Out, "remapchan.csv"));
				File.Delete(Path.Combine(Out, "addchannels.csv"));
			}
		}

		// A grabber in a folder whose path has a space, and a source whose file breaks later on.
		[Fact]
		public void XmltvRunsTheGrabberInAFolderWithASpaceAndKeepsASourceWhoseFileBreaks()
		{
			// In-process service in a temp folder; the XMLTV folder is made inside it.
			InProcess();
			string dir = Path.Combine(folder, "xml tv"), when = DateTime.Today.AddDays(1).ToString("yyyyMMdd");
			Directory.CreateDirectory(Path.Combine(dir, ".xmltv"));
			File.WriteAllText(Path.Combine(dir, "xmltv.exe"), "#!/bin/sh\ncp \"$6\" \"$8\"\n"); // "NAME --days N --quiet --config-file CONF --output NAME.xml"
			// The script needs the execute bit; chmod is awaited before the import, and the quotes
			// keep the spaced path one argument.
			Process.Start("chmod", "+x '" + Path.Combine(dir, "xmltv.exe") + "'").WaitForExit();
			// The grabber copies its config to its output, so grab.conf holds the XMLTV it hands
			// back: channel 8 with tmsid 20008 and one programme tomorrow at 12:00.
			File.WriteAllText(Path.Combine(dir, ".xmltv", "grab.conf"), "<tv><channel id='8.grab'><tmsid>20008</tmsid><channel-number>8</channel-number></channel>"
				+ "<programme start='" + when + "120000 +0000' stop='" + when + "130000 +0000' channel='8.grab'><title>Grabbed Show</title></programme></tv>");
			File.WriteAllText(Path.Combine(dir, "air.xml"), "<tv><channel id='7.air'><tmsid>20007</tmsid><channel-number>7</channel-number></channel>"
				+ "<programme start='" + when + "100000 +0000' stop='" + when + "110000 +0000' channel='7.air'><title>Air Show</title></programme></tv>");
			new Xmltv.xmlTV().importXMLTV(dir, 2, 0);
			string rows = Query("SELECT p.title || ':' || s.station FROM programs p, schedules s WHERE s.program = p.id ORDER BY p.title");
			Assert.Equal("Air Show:20007;Grabbed Show:20008;", rows);
			// air.xml is cut off mid-document; the second import must keep what the first stored
			// for it.
			File.WriteAllText(Path.Combine(dir, "air.xml"), "<tv><channel id='7.air'><tmsid>20007</tmsid>");
			new Xmltv.xmlTV().importXMLTV(dir, 2, 0);
			Assert.Equal(rows, Query("SELECT p.title || ':' || s.station FROM programs p, schedules s WHERE s.program = p.id ORDER BY p.title"));
			// Lineup maps come from each channel's channel-number and tmsid.
			Assert.Equal("7:20007;8:20008;", Query("SELECT channel || ':' || station FROM lineupmaps ORDER BY channel"));
		}

		[Fact]
		public void DishPpvStoresProgramsOnTheirOwnChannelWithTheListedLength()
		{
			InProcess();
			// The ppv registry key must exist; it is created empty here.
			Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\ppv");
			// The DISH row names the 'Dish - D' lineup and EST, the same two values passed to
			// DoDishPPV below.
			Query("INSERT INTO ppv VALUES ('DISH','Dish - D','EST')");
			// The lineup already maps channel 101 to station 5; after the import, channel 101 is
			// expected on station 55501 with callSign PPV101.
			Query("INSERT INTO lineupmaps (name, station, channel) VALUES ('Dish - D', 5, 101)");
			Query("INSERT INTO lineupmaps (name, station, channel) VALUES ('Dish - D', 7, 10)");
			Query("INSERT INTO stations (id, callSign) VALUES (7, 'PPV10')");
			DateTime day = DateTime.Today.AddDays(1), later = DateTime.Today.AddDays(20);
			string file = Path.Combine(IxteTixService.aPath, "dish.txt");
			// A second showing 20 days on (January when run in late December), and a program whose page lists an odd time.
			File.WriteAllText(file, "55501|101|123|Big Fight|Sports|PG-13|***|2004|120|The fight.|" + day.Month + "/" + day.Day + "/" + day.Year + "|8:00PM, 11:00PM\n"
				+ "55501|101|123|Big Fight|Sports|PG-13|***|2004|120|The fight.|" + later.Month + "/" + later.Day + "/" + later.Year + "|8:00PM\n"
				+ "55501|101|124|Odd Show|Sports|PG|*|2004|60|Odd.|" + day.Month + "/" + day.Day + "/" + day.Year + "|9:00PM, TBA\n");
			// The Dish helper serves dish.txt as a proxy on 3129, made this process's default
			// proxy below.
			Process dish = StandIn("dish", "*:3129", file);
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:3129");
			string stored = "";
			try
			{
				// DoDishPPV is private static and called by reflection; any exception it let out
				// would arrive wrapped in TargetInvocationException and fail the test.
				typeof(IxteTixService).GetMethod("DoDishPPV", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "Dish - D", "EST" });
				// Expected: 20:00 and 23:00 on the first day and 20:00 twenty days later, each 120
				// minutes stored as 7200 seconds; the Odd Show line with TBA adds no row.
				stored = Query("SELECT station || ':' || unixtime || ':' || unixduration FROM schedules ORDER BY unixtime");
				// A failing insert leaves the schedules as they were.
				Query("CREATE TRIGGER fail BEFORE INSERT ON schedules BEGIN SELECT RAISE(ABORT, 'insert failed'); END");
				// With the trigger aborting every insert, this second run must handle the failure
				// itself and leave the snapshot unchanged, as the last assert checks.
				typeof(IxteTixService).GetMethod("DoDishPPV", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "Dish - D", "EST" });
			}
			finally
			{
				WebRequest.DefaultWebProxy = proxy;
				dish.Kill();
			}
			Assert.Equal("PPV101:101;", Query("SELECT s.callSign || ':' || m.channel FROM stations s, lineupmaps m WHERE s.id = m.station AND s.id = 55501"));
			// The listing with id 123 is stored as PV0000123000.
			Assert.Equal("Big Fight;", Query("SELECT title FROM programs WHERE id = 'PV0000123000'"));
			// The listed times are this machine's local times.
			Assert.Equal("55501:" + IxteTixService.UnixTime(day.AddHours(20).ToUniversalTime()) + ":7200;55501:" + IxteTixService.UnixTime(day.AddHours(23).ToUniversalTime())
				+ ":7200;55501:" + IxteTixService.UnixTime(later.AddHours(20).ToUniversalTime()) + ":7200;", stored);
			Assert.Equal(stored, Query("SELECT station || ':' || unixtime || ':' || unixduration FROM schedules ORDER BY unixtime"));
		}

		// Both DirecTV feeds in one PPV update, in either order of the rows: neither import removes the other's airings.
		[Fact]
		public void DirecTVPpvAndSportsKeepEachOthersAirings()
		{
			string dir = Tmp();
			long day = (long)(DateTime.Today.AddDays(1) - new DateTime(1970, 1, 1)).TotalDays;
			// File names are the feed name plus the table name's first two letters in lower case,
			// matching the URLs set below.
			File.WriteAllText(Path.Combine(dir, "DTVPPVst.txt"), "702|PV702\n");
			File.WriteAllText(Path.Combine(dir, "DTVPPVpr.txt"), "P2|SH2|Big Movie|Movie|2006|A B|A film.|4\n");
			File.WriteAllText(Path.Combine(dir, "DTVPPVep.txt"), "DTV702|" + day + "|72000|7200|P2\n");
			File.WriteAllText(Path.Combine(dir, "DTVSportsst.txt"), "701|PV701\n");
			File.WriteAllText(Path.Combine(dir, "DTVSportspr.txt"), "P1|SH1|NBA League Pass|Basketball|2005|A B|Games|3\n");
			File.WriteAllText(Path.Combine(dir, "DTVSportsep.txt"), "DTV701|" + day + "|75600|3600|P1\n");
			// Tomorrow's midnight in Unix seconds shifted by getMyTimeZoneOffset less half an
			// hour, taken in hours; with an offset of 0 it is day * 86400 - 1800, and P1's row
			// lands 75600 seconds after that.
			long at = day * 86400 + (long)((IxteTixService.getMyTimeZoneOffset() - 0.5) * 3600);
			Process dtv = StandIn("directv", "127.0.0.52", dir);
			try
			{
				// Two passes with the ppv rows inserted in opposite orders; each pass starts from
				// a fresh database.
				foreach (string[] rows in new string[][] { new string[] { "DTVPPV", "DTVSPORTS" }, new string[] { "DTVSPORTS", "DTVPPV" } })
				{
					InProcess();
					RegistryKey ppv = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\ppv");
					foreach (string feed in new string[] { "DTVPPV", "DTVSports" })
						foreach (string table in new string[] { "Stations", "Programs", "Episodes" })
							ppv.SetValue(feed + table + "URL", "http://127.0.0.52/" + feed + table.Substring(0, 2).ToLower() + ".txt");
					foreach (string row in rows)
						Query("INSERT INTO ppv VALUES ('" + row + "','','')");
					// Both PPV stations exist up front with callSigns matching the feeds' station
					// lines, mapped on 'DirecTV - D'.
					Query("INSERT INTO stations (id, callSign) VALUES (10003, 'PV701')");
					Query("INSERT INTO stations (id, callSign) VALUES (10004, 'PV702')");
					Query("INSERT INTO lineupmaps (name, station, channel) VALUES ('DirecTV - D', 10003, 701)");
					Query("INSERT INTO lineupmaps (name, station, channel) VALUES ('DirecTV - D', 10004, 702)");
					// DoPPV takes no arguments and works from the ppv rows; after it, both P1 and
					// P2 must still be scheduled.
					typeof(IxteTixService).GetMethod("DoPPV", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
					Assert.Equal("Big Movie;NBA League Pass;", Query("SELECT title FROM programs WHERE id IN ('P1', 'P2') ORDER BY id DESC"));
					// Each airing's unixtime is at plus the episode line's third field, and its
					// duration is the fourth field.
					Assert.Equal("P1:10003:" + (at + 75600) + ":3600;P2:10004:" + (at + 72000) + ":7200;",
						Query("SELECT program || ':' || station || ':' || unixtime || ':' || unixduration FROM schedules ORDER BY program"));
				}
			}
			finally
			{
				dtv.Kill();
			}
		}

		// A download that fails (nothing answers at the proxy) puts the backup back and schedules the retry.
		[Fact]
		public void BrokenDownloadRestoresTheBackupAndSchedulesTheRetry()
		{
			// Yesterday's local midnight in Unix seconds, the time of the OLD row the host starts
			// with.
			long yesterday = IxteTixService.UnixTime(DateTime.Today.AddDays(-1).ToUniversalTime());
			folder = Out;
			// Nothing listens on proxy port 3127, so the download fails, with backupDB on.
			using (ServiceHost host = new ServiceHost(new string[] { "datadirectlogin", "zaplogin", "datadirectpassword", "zappass1", "backupDB", "true",
				"env:http_proxy", "http://127.0.0.1:3127" }, "INSERT INTO schedules (program, station, unixtime) VALUES ('OLD', 10001, " + yesterday + ")"))
			{
				Assert.Equal("1", host.Setting("running", "1"));
				File.WriteAllText(Path.Combine(Out, "ixtetix.log"), "");
				ServiceHost.Get("http://127.0.0.1:8923/manage/GuideUpdate");
				// Polls the log every 100 ms, up to 600 times, for "Ready to intercept".
				for (int i = 0; i < 600 && !File.ReadAllText(Path.Combine(Out, "ixtetix.log")).Contains("Ready to intercept"); i++) Thread.Sleep(100);
				Assert.Equal("Failed", host.Setting("cgUpdateTime"));
				// The OLD row survives the failed update because the backup was put back.
				Assert.Equal("OLD;", Query("SELECT program FROM schedules"));
			}
			// Read after dispose, so the log is complete.
			string log = File.ReadAllText(Path.Combine(Out, "ixtetix.log"));
			Assert.Contains("Restoring database from: ", log);
			Assert.Contains("IxteTix will attempt another guide update in 2 hours.", log);
		}

		// One 5.x recorder with a repeat, a single and a theme (title match) entry over guide data of our own: the rebuilt
		// ToDo holds one recording each. The single ranks highest and records (0); the repeat's entry runs 30 minutes past
		// its show, into the single, so it clashes in guide time only (-1); the theme overlaps the single's show (1).
		[Fact]
		public void RebuildToDoPlansRepeatSingleAndThemeWithTheirConflicts()
		{
			// Tomorrow 20:00 local time in Unix seconds; every time below is an offset from it.
			long at = IxteTixService.UnixTime(DateTime.Today.AddDays(1).AddHours(20).ToUniversalTime());
			string unit = Path.Combine(Tmp(), "rtv.txt");
			File.WriteAllText(unit, "modelNumber=5504\nserialNumber=RTV5504TODO\nentry=1|1|News Hour|" + at + "|60|2|WAAA|10001|0\n"
				+ "entry=3|3|Movie|" + (at + 1800) + "|60|5|WBBB|10002|0\nentry=2|2|Cooking|0|30|0|THEME|0|8\n");
			// EP1 runs on 10001 from at to at + 1800, EP2 on 10002 from at + 1800 to at + 5400,
			// and EP3 on 10001 from at + 2700 to at + 4500. EP3 thus overlaps EP2, and a 60-minute
			// recording from at runs to at + 3600, past EP2's start.
			string sql = "INSERT INTO replays VALUES ('Den','RTV5504TODO','Cable - X',null,null,'127.0.0.2',5504,'1111','80','Den');"
				+ "INSERT INTO stations (id, callSign) VALUES (10001, 'WAAA');INSERT INTO stations (id, callSign) VALUES (10002, 'WBBB');"
				+ "INSERT INTO lineupmaps (name, station, channel) VALUES ('Cable - X', 10001, 2);INSERT INTO lineupmaps (name, station, channel) VALUES ('Cable - X', 10002, 5);"
				+ "INSERT INTO programs (id, title) VALUES ('EP1', 'News Hour');INSERT INTO programs (id, title) VALUES ('EP2', 'Movie');INSERT INTO programs (id, title) VALUES ('EP3', 'Cooking');"
				+ "INSERT INTO schedules (program, station, unixtime, unixduration) VALUES ('EP1', 10001, " + at + ", 1800);"
				+ "INSERT INTO schedules (program, station, unixtime, unixduration) VALUES ('EP2', 10002, " + (at + 1800) + ", 3600);"
				+ "INSERT INTO schedules (program, station, unixtime, unixduration) VALUES ('EP3', 10001, " + (at + 2700) + ", 1800)";
			Process rtv = StandIn("recorder", "127.0.0.2", unit);
			folder = Out;
			try
			{
				using (ServiceHost host = new ServiceHost(new string[] { "env:no_proxy", "127.0.0.1,127.0.0.2" }, sql))
				{
					Assert.Equal("1", host.Setting("running", "1"));
					File.WriteAllText(Path.Combine(Out, "ixtetix.log"), "");
					// RebuildToDo is requested on the main port 80 rather than 8923.
					ServiceHost.Get("http://127.0.0.1/manage/RebuildToDo");
					for (int i = 0; i < 300 && !File.ReadAllText(Path.Combine(Out, "ixtetix.log")).Contains("Completed conflict determination"); i++) Thread.Sleep(100);
					// tuning is each station's lineup channel: 2 for 10001 and 5 for 10002.
					Assert.Equal("EP1,10001,2,-1;EP2,10002,5,0;EP3,10001,2,1;", Query("SELECT program || ',' || station || ',' || tuning || ',' || conflict FROM todo ORDER BY program"));
				}
			}
			finally
			{
				rtv.Kill();
			}
		}

		[Fact]
		public void RemapUsesTheMatchingRowAndKeepsOtherChannels()
		{
			// ReMapChan reads remapchan.csv from aPath, so a fresh temp folder keeps Out's file
			// out of it.
			IxteTixService.aPath = Tmp();
			File.WriteAllText(Path.Combine(IxteTixService.aPath, "remapchan.csv"), "# only a comment\n\n");
			// With only a comment and a blank line nothing matches, and the input comes back as
			// "channel,callsign".
			Assert.Equal("5,WBBB", HeadEndRemap.ReMapChan("5", "WBBB"));
			File.WriteAllText(Path.Combine(IxteTixService.aPath, "remapchan.csv"), "5,WBBB,105,WBBX\n");
			Assert.Equal("105,WBBX", HeadEndRemap.ReMapChan("5", "WBBB"));
			// A channel not in the file passes through unchanged.
			Assert.Equal("6,WCCC", HeadEndRemap.ReMapChan("6", "WCCC"));
		}
	}
}
