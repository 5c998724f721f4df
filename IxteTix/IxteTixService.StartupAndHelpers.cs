/*
 * Hosts the Windows service entry points and the static state shared by every thread: loggers,
 * configuration, the recorder list, servers, timers and status flags. StartIxteTix builds that
 * state in a fixed order, with the configuration first and the recorders and their guides last;
 * OnStop stops the servers and ends the process. The helpers open the SQLite database and
 * serialize long database work through waitForQueue and deQueue, which callers must pair. They
 * also convert between epoch seconds and the listing and XMLTV time formats, and start the
 * recorder-refresh, guide-update and delayed-restart threads.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Finisar.SQLite;
using IxteTix.Logger;
using IxteTix.Server;

namespace IxteTix
{
	public partial class IxteTixService : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// These are created in StartIxteTix and are null before it runs. RotateLog and
		/// RestartIxtetixServer may replace IxteTixLogger, so callers read the field each time
		/// rather than keeping a copy.
		/// </summary>
		public static FileLogger IxteTixLogger;
		public static FileLogger DebugLogger;
		public static FileLogger SQLLogger;
		/// <summary>
		/// This is the directory holding the service's assembly, set first in StartIxteTix. The
		/// logs, the database, its schema script and download.tmp are all found there.
		/// </summary>
		public static string aPath;
		public static string delimeter = Path.DirectorySeparatorChar.ToString();
		public static Configuration config;
		/// <summary>
		/// Maps recorder name to Replay.ReplayType. ForceReplayUpdate rebuilds it under the
		/// SyncRoot lock, and GetGuideInfo loops over a copy of its values.
		/// </summary>
		public static SortedList replays = new SortedList();
		public static ArrayList realTodo = new ArrayList();
		/// <summary>
		/// True on NT-family Windows.
		/// </summary>
		public static bool isWin32NT = Environment.OSVersion.Platform == PlatformID.Win32NT;
		public static bool doIVS;
		public static bool doNetConnect;
		public static bool doSecurity;
		/// <summary>
		/// Set true when a restart is scheduled.
		/// </summary>
		public static bool ixtetixBusy;
		/// <summary>
		/// Mirrors the waitForQueue gate: true while the slot is held.
		/// </summary>
		public static bool ixtetixDBbusy;
		public static bool isDownloading;
		public static bool guideUpdate;
		public static bool PoopliSender;
		/// <summary>
		/// Status text: "Starting" and "IDLE" around StartIxteTix, and "Restarting" once a restart
		/// is scheduled.
		/// </summary>
		public static string ixtetixStatus = "IDLE";
		public static string ixtetixVersion = typeof(IxteTixService).Assembly.GetName().Version.ToString();
		public static string poopliVersion = typeof(Poopli_DLL.PoopliHelper).Assembly.GetName().Version.ToString();
		// The site header: menu and status in a DIV that each page fills further and closes. Pages that
		// then call contentTop() keep it fixed at the top, above their content. Also the scripts the
		// guide pages call.
		public static string ixtetixHeader = @"<html><head><title>IxteTix</title>
<style type=""text/css"">
#top {top: 0; left: 0; width: 100%; background-color: #29414A; color: white; font-family: Verdana; font-size: 9pt}
#top a {color: white}
.download {background-color: #66FF33}
</style>
<script type=""text/javascript"">
function headerHeight() { var top = document.getElementById('top'); return top.style.position == 'fixed' ? top.offsetHeight : 0; }
function contentTop() {
  var top = document.getElementById('top');
  document.write('<div style=""height: ' + top.offsetHeight + 'px""></div>');
  top.style.position = 'fixed';
}
// The guide names each row by the leading digits of its channel number and by its callsign.
function mozScroll(channel) {
  var anchors = document.getElementsByName(String(channel).toLowerCase());
  if (anchors.length > 0) window.scrollTo(0, anchors[0].getBoundingClientRect().top + window.pageYOffset - headerHeight());
}
function setOnMouseOver(title) { window.status = title; }
// A recorded show's download button: marks the row and turns its label before the form is sent.
function dlShow(id) {
  var button = document.getElementById('B' + id);
  var queue = button.value == 'd/l later';
  document.getElementById(id).className = queue ? 'download' : '';
  button.value = queue ? ""don't d/l"" : 'd/l later';
}
function delShow(id, name, confirmDelete) {
  if (confirmDelete == 'true' && !window.confirm('Delete ' + name + '?')) return false;
  document.getElementById(id).style.textDecoration = 'line-through';
  return true;
}
</script></head><body>
<div id=""top""><div id=""status"">IxteTix " + ixtetixVersion + @": <!--STATUS--></div>
<a href=""/manage/index"">Configuration</a> | <a href=""/manage/GuideServer"">Channel Guide</a> | <a href=""/manage/ToDoList"">ToDo List</a> | <a href=""/manage/ReplayGuide"">Replay Guide</a> | <a href=""/manage/DoShowSearch"">Show Search</a> | <a href=""/manage/RddnsLookup"">ISN Lookup</a><br>
";
		// The remote's buttons when aPath\IxtetixRemote.csv is missing: the keys its keyboard mapper sends
		// (digits 180-189, Backspace/Delete 134, Space 932, sent as 32).
		public static string remoteHtml = "<TR ALIGN=\"CENTER\"><TD><input type=\"submit\" name=\"K181\" value=\"1\"></TD><TD><input type=\"submit\" name=\"K182\" value=\"2\"></TD><TD><input type=\"submit\" name=\"K183\" value=\"3\"></TD></TR>\r\n"
			+ "<TR ALIGN=\"CENTER\"><TD><input type=\"submit\" name=\"K184\" value=\"4\"></TD><TD><input type=\"submit\" name=\"K185\" value=\"5\"></TD><TD><input type=\"submit\" name=\"K186\" value=\"6\"></TD></TR>\r\n"
			+ "<TR ALIGN=\"CENTER\"><TD><input type=\"submit\" name=\"K187\" value=\"7\"></TD><TD><input type=\"submit\" name=\"K188\" value=\"8\"></TD><TD><input type=\"submit\" name=\"K189\" value=\"9\"></TD></TR>\r\n"
			+ "<TR ALIGN=\"CENTER\"><TD><input type=\"submit\" name=\"K134\" value=\"Del\"></TD><TD><input type=\"submit\" name=\"K180\" value=\"0\"></TD><TD><input type=\"submit\" name=\"K932\" value=\"Space\"></TD></TR>\r\n";
		public static long lastRDDNSstatus;
		public static string currentRDDNSStatus = "";
		public static int DDAttempt;
		public static System.Timers.Timer GuideRecoveryTimer;
		/// <summary>
		/// A single-shot 5-second timer; each RestartIxtetixServer call replaces it.
		/// </summary>
		public static System.Timers.Timer restartTimer;
		/// <summary>
		/// ixtetixServer listens on config.wirnsip, configurationServer on loopback port 8923 only,
		/// and ISPbypassServer on config.ispport when that isn't "0".
		/// </summary>
		public static ReplayNetworkServer ixtetixServer;
		public static ReplayNetworkServer configurationServer;
		public static ReplayNetworkServer ISPbypassServer;
		public static NtpProxy myNtpProxy;
		public static DNSProxy myDNSProxy;
		public static DLTimer myDownloadTimer;
		public static NetConnectTimer myNetConnectTimer;
		public static UDPMulticastListener myUDPMulticastListener;
		public static GuideTimer myGuideTimer;
		public static Xmltv.xmlTV myxmlTV;
		public static Thread autoAddthread;
		/// <summary>
		/// The monitor for the waitForQueue/deQueue gate; it guards queueCount.
		/// </summary>
		public static readonly object connectionLock = new object();
		// The guide snapshot of the IxteTix pseudo-recorder when it has none of its own: an empty guide.
		public static string ReplayGuide = Replay.CreateReplayGuide.GetHeaders(0, 0);
		/// <summary>
		/// Kept so IsReplayUpdating and IsGuideUpdating can ask whether the last started thread is
		/// still alive.
		/// </summary>
		private static Thread replayThread;
		private static Thread guideThread;
		/// <summary>
		/// 0 while the gate is free, 1 while it is held.
		/// </summary>
		private static int queueCount;

		public IxteTixService()
		{
			ServiceName = "IxteTix";
			CanStop = true;
			// These flags let the service control manager call OnStop and OnShutdown.
			CanShutdown = true;
		}

		public static void Main()
		{
			// Blocks, dispatching service control requests, until the service stops.
			ServiceBase.Run(new IxteTixService());
		}

		protected override void OnStart(string[] args)
		{
			// The whole startup, including guide and to-do loading, runs before OnStart returns.
			StartIxteTix();
		}

		protected override void OnStop()
		{
			if (configurationServer != null)
			{
				configurationServer.Stop();
			}
			// ISPbypassServer stays null when ispport is "0".
			if (ISPbypassServer != null)
			{
				ISPbypassServer.Stop();
			}
			StopIxteTix();
			// The proxies' and timers' threads are foreground threads with no stop of their own.
			Environment.Exit(0);
		}

		protected override void OnShutdown()
		{
			OnStop();
		}

		// Starts the servers and timers in the order the restart handlers use, then loads the recorders.
		public static void StartIxteTix()
		{
			// Assembly.Location gives the service's own path, not the process's working directory.
			aPath = Path.GetDirectoryName(typeof(IxteTixService).Assembly.Location);
			IxteTixLogger = new FileLogger(aPath + "\\ixtetix.log", true, true);
			DebugLogger = new FileLogger(aPath + "\\debug.log", false, true);
			SQLLogger = new FileLogger(aPath + "\\sql.log", false, false);
			IxteTixLogger.Log("Starting IxteTix " + ixtetixVersion);
			ixtetixStatus = "Starting";
			PoopliSender = true;
			// Loaded before anything below reads config; it also creates the registry key if it is
			// missing.
			config = new Configuration();
			RegistryKey configKey = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\configuration");
			// These two settings are read here rather than through Configuration.
			// Convert.ToBoolean throws on any text other than true/false.
			doNetConnect = Convert.ToBoolean((string)configKey.GetValue("NetConnect", "false"));
			doSecurity = Convert.ToBoolean((string)configKey.GetValue("DoLogin", "false"));
			configKey.Close();

			IxteTixLogger.Log("Starting configuration server.");
			configurationServer = new ReplayNetworkServer("127.0.0.1", 8923, false, delimeter);
			configurationServer.Start();
			IxteTixLogger.Log("Starting IxteTix Server on " + config.wirnsip);
			ixtetixServer = new ReplayNetworkServer(config.wirnsip, delimeter);
			ixtetixServer.Start();
			// This is read after the main server has been created and started.
			doIVS = ReplayNetworkServer.PluginsLoaded.Contains("IVSProvider");
			// "0" turns the secondary server off. Any other value goes through Convert.ToInt32,
			// which throws on non-numeric text and ends startup here.
			if (config.ispport != "0")
			{
				IxteTixLogger.Log("Starting Secondary Web Server on " + config.wirnsip + ":" + config.ispport);
				ISPbypassServer = new ReplayNetworkServer(config.wirnsip, Convert.ToInt32(config.ispport), true, delimeter);
				ISPbypassServer.Start();
			}
			// Only whether download.tmp exists in aPath decides whether the download timer starts.
			if (File.Exists(aPath + "\\download.tmp"))
			{
				myDownloadTimer = new DLTimer();
				myDownloadTimer.Start();
			}
			if (doNetConnect)
			{
				myNetConnectTimer = new NetConnectTimer();
				myNetConnectTimer.Start();
			}
			// Invoked directly, with null sender and event arguments, so it runs on this thread
			// before the steps below.
			TriggerRestartServers(null, null);
			if (config.upnpServer)
			{
				IxteTixLogger.Log("Starting UPNP");
				myUDPMulticastListener = new UDPMulticastListener();
				myUDPMulticastListener.StartServer();
				myUDPMulticastListener.SendUPNPTimer();
			}
			myGuideTimer = new GuideTimer();
			myGuideTimer.Start();
			// Only the existence of the updates key is tested, and it is closed at once.
			RegistryKey updatesKey = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\updates");
			if (updatesKey != null)
			{
				updatesKey.Close();
				new UpdateTimer().Start();
			}
			// The default "" leaves the stream socket server off.
			if (config.StreamPort != "")
			{
				new SocketServer().StartServer();
			}

			// Recorders must be loaded first, because GetGuideInfo walks replays, which stays
			// empty until ForceReplayUpdate fills it.
			ForceReplayUpdate();
			GetGuideInfo(false);
			WriteConfigXMLFile();
			LoadTodoData();
			// With no recorders yet, look for them and open the page that configures them.
			if (replays.Count == 0 || !config.configured)
			{
				AutoAddThread();
				StartReplayPageThread();
			}
			// running is set to "1" only after every step above has succeeded; an earlier
			// exception leaves it unwritten.
			configKey = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\configuration");
			configKey.SetValue("running", "1");
			configKey.Close();
			ixtetixStatus = "IDLE";
			IxteTixLogger.Log("Ready to intercept/proxy ReplayTV requests");
		}

		// A value of Software\IxteTix\configuration. Mono keeps a key's values as first loaded while any handle to it is
		// open in the process, so the handle is closed at once.
		public static string Setting(string name, string defaultValue)
		{
			// OpenSubKey returns null when the key doesn't exist, so this throws before
			// Configuration has created the key. A non-string value makes the cast throw.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration"))
				return (string)key.GetValue(name, defaultValue);
		}

		// An opened connection to aPath\ixtetix.db, created from ixtetix.sql when it is missing.
		public static SQLiteConnection OpenDatabase()
		{
			// The caller owns the returned connection and must Close it.
			string file = Path.Combine(aPath, "ixtetix.db");
			bool create = !File.Exists(file);
			// Concatenating the bool yields "New=True" or "New=False". Whether to create is
			// decided by the file alone: if the schema script fails after Open has made the file,
			// later calls open it without running the script.
			SQLiteConnection connection = new SQLiteConnection("Data Source=" + file + ";Version=3;New=" + create + ";Compress=True");
			connection.Open();
			if (create)
			{
				SQLiteCommand command = connection.CreateCommand();
				command.CommandText = File.ReadAllText(Path.Combine(aPath, "ixtetix.sql"));
				command.ExecuteNonQuery();
			}
			return connection;
		}

		// A one-slot gate for long database work. It has no owner: any thread may release it, and a
		// release of a free gate does nothing.
		public static void waitForQueue()
		{
			// Wait sits in a loop because PulseAll wakes every waiter. With A holding the slot and
			// B and C waiting, deQueue wakes both: the first to reacquire the lock finds 0 and
			// takes the slot, and the other sees 1 and waits again.
			lock (connectionLock)
			{
				while (queueCount > 0)
				{
					Monitor.Wait(connectionLock);
				}
				// Not reentrant: a thread that calls waitForQueue twice without deQueue blocks
				// itself forever.
				queueCount = 1;
				ixtetixDBbusy = true;
			}
		}

		public static void deQueue()
		{
			lock (connectionLock)
			{
				// Each waitForQueue needs exactly one deQueue on every path, exceptions included,
				// or every later waiter blocks.
				queueCount = 0;
				ixtetixDBbusy = false;
				Monitor.PulseAll(connectionLock);
			}
		}

		// Moves ixtetix.log to ixtetix.log.old and starts a new one.
		public static void RotateLog()
		{
			// The logger is closed first so the file can be copied and deleted; Copy overwrites an
			// existing ixtetix.log.old.
			IxteTixLogger.Close();
			File.Copy(aPath + "\\ixtetix.log", aPath + "\\ixtetix.log.old", true);
			File.Delete(aPath + "\\ixtetix.log");
			IxteTixLogger = new FileLogger(aPath + "\\ixtetix.log", true, true);
		}

		// Seconds since 1970 to a DateTime, and back; no time zone is applied either way.
		public static DateTime MakeTime(long unixSeconds)
		{
			// The Kind is Unspecified: 86400 gives 2 January 1970, 00:00, whatever the local zone.
			return new DateTime(1970, 1, 1).AddSeconds(unixSeconds);
		}

		public static long MakeTime(DateTime time)
		{
			return UnixTime(time);
		}

		public static long UnixTime(DateTime time)
		{
			// The cast truncates fractional seconds toward zero; times before 1970 give negative
			// values.
			return (long)(time - new DateTime(1970, 1, 1)).TotalSeconds;
		}

		// DataDirect times are UTC, "yyyy-MM-ddTHH:mm:ssZ".
		public static long UnixTimeFromDataDirect(string time)
		{
			// T and Z are matched as literals, so the wall time is used as-is. For example,
			// "2005-01-01T00:00:00Z" gives 1104537600.
			return UnixTime(DateTime.ParseExact(time, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
		}

		// DataDirect durations are "PThhHmmM".
		public static long UnixTimeFromDataDirectDuration(string duration)
		{
			// XmlConvert reads ISO 8601 durations: "PT01H30M" gives 5400.
			return (long)System.Xml.XmlConvert.ToTimeSpan(duration).TotalSeconds;
		}

		// XMLTV times are "yyyyMMddHHmmss +zzzz"; the offset is honoured.
		public static long UnixTimeFromXmlTv(string time)
		{
			string[] parts = time.Trim().Split(' ');
			// Only the first 14 characters count, so any trailing characters are dropped; a
			// shorter string throws.
			long result = UnixTime(DateTime.ParseExact(parts[0].Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture));
			// Without an offset part, the time is taken as UTC.
			if (parts.Length > 1)
			{
				int offset = int.Parse(parts[1], CultureInfo.InvariantCulture);
				// Turns the hhmm offset into seconds and subtracts it to reach UTC. "+0100" gives
				// 100/100*60 + 0 = 60 minutes, so 3600 s are subtracted. Integer division
				// truncates toward zero, so "-0530" gives -5*60 + -30 = -330 minutes, and 19800 s
				// are added.
				result -= (offset / 100 * 60 + offset % 100) * 60;
			}
			return result;
		}

		public static long UnixTimeFromXmlTvDuration(string start, string stop)
		{
			// Each time is converted with its own offset, so start and stop in different zones
			// still give the real length.
			return UnixTimeFromXmlTv(stop) - UnixTimeFromXmlTv(start);
		}

		public static double getMyTimeZoneOffset()
		{
			// Hours, possibly fractional (5.5 for +05:30), with daylight saving applied as of the
			// current moment.
			return TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours;
		}

		// The database keeps ' as ~.
		public static string sqlEscape(string text)
		{
			// Every ' becomes ~, and sqlUnEscape turns every ~ back into '. So a ~ in the original
			// text returns as ': "a~b" reads back as "a'b".
			return text == null ? null : text.Replace("'", "~");
		}

		public static string sqlUnEscape(string text)
		{
			return text == null ? null : text.Replace("~", "'");
		}

		// The production crew by program id, "Given Surname, Given Surname": actors, guest stars,
		// executive producers and directors (the guide plugins CGProvider and GuideServer).
		public static void LoadCast(out SortedList actorsList, out SortedList guestsList, out SortedList producersList, out SortedList directorsList)
		{
			IxteTixService.IxteTixLogger.Log("Loading Production Crew data.");
				
			// Only reads, inside a transaction that is committed on both the success and the
			// failure path.
			SQLiteConnection myCon2 = IxteTixService.OpenDatabase();
			SQLiteCommand cmd2 = myCon2.CreateCommand();
			IDbTransaction myTran2 = myCon2.BeginTransaction();

			// The lists are assigned before the try, so callers always get four non-null lists,
			// partly filled if a query fails.
			actorsList = new SortedList();
			guestsList = new SortedList();
			directorsList = new SortedList();
			producersList = new SortedList();
			try {


				IxteTixService.SQLLogger.Log("SELECT id, givenname, surname from productionCrew where role = 'Actor' ORDER BY id");
				cmd2.CommandText = "SELECT id, givenname, surname from productionCrew where role = 'Actor' ORDER BY id";
				IDataReader myReader2 = cmd2.ExecuteReader();

				// ORDER BY id groups the rows, and names repeated for one id are joined with ", "
				// in reader order. Rows (P1, Ann, Lee) and (P1, Bo, Kim) give "Ann Lee, Bo Kim".
				while (myReader2.Read())
				{
					if (actorsList.ContainsKey(myReader2.GetString(0)))
					{
						actorsList[myReader2.GetString(0)] = actorsList[myReader2.GetString(0)] + ", " + (sqlUnEscape(myReader2.GetString(1)) + " " + sqlUnEscape(myReader2.GetString(2)));
					}
					else
					{
						actorsList.Add(myReader2.GetString(0),(sqlUnEscape(myReader2.GetString(1)) + " " + sqlUnEscape(myReader2.GetString(2))));
					}
				}
				myReader2.Close();

				IxteTixService.SQLLogger.Log("SELECT id, givenname, surname from productionCrew where role = 'Guest Star' ORDER BY id");
				cmd2.CommandText = "SELECT id, givenname, surname from productionCrew where role = 'Guest Star' ORDER BY id";
				myReader2 = cmd2.ExecuteReader();

				while (myReader2.Read())
				{
					if (guestsList.ContainsKey(myReader2.GetString(0)))
					{
						guestsList[myReader2.GetString(0)] = guestsList[myReader2.GetString(0)] + ", " + (sqlUnEscape(myReader2.GetString(1)) + " " + sqlUnEscape(myReader2.GetString(2)));
					}
					else
					{
						guestsList.Add(myReader2.GetString(0),(sqlUnEscape(myReader2.GetString(1)) + " " + sqlUnEscape(myReader2.GetString(2))));
					}
				}
				myReader2.Close();

				IxteTixService.SQLLogger.Log("SELECT id, givenname, surname from productionCrew where role = 'Executive Producer' ORDER BY id");
				cmd2.CommandText = "SELECT id, givenname, surname from productionCrew where role = 'Executive Producer' ORDER BY id";
				myReader2 = cmd2.ExecuteReader();

				while (myReader2.Read())
				{
					if (producersList.ContainsKey(myReader2.GetString(0)))
					{
						producersList[myReader2.GetString(0)] = producersList[myReader2.GetString(0)] + ", " + (sqlUnEscape(myReader2.GetString(1)) + " " + sqlUnEscape(myReader2.GetString(2)));
					}
					else
					{
						producersList.Add(myReader2.GetString(0),(sqlUnEscape(myReader2.GetString(1)) + " " + sqlUnEscape(myReader2.GetString(2))));
					}
				}
				myReader2.Close();

				IxteTixService.SQLLogger.Log("SELECT id, givenname, surname from productionCrew where role = 'Director' ORDER BY id");
				cmd2.CommandText = "SELECT id, givenname, surname from productionCrew where role = 'Director' ORDER BY id";
				myReader2 = cmd2.ExecuteReader();

				while (myReader2.Read())
				{
					if (directorsList.ContainsKey(myReader2.GetString(0)))
					{
						directorsList[myReader2.GetString(0)] = directorsList[myReader2.GetString(0)] + ", " + (sqlUnEscape(myReader2.GetString(1)) + " " + sqlUnEscape(myReader2.GetString(2)));
					}
					else
					{
						directorsList.Add(myReader2.GetString(0),(sqlUnEscape(myReader2.GetString(1)) + " " + sqlUnEscape(myReader2.GetString(2))));
					}
				}
				myReader2.Close();
				myTran2.Commit();
				myCon2.Close();
				myCon2 = null;
			}
			catch (Exception ex) {
				myTran2.Commit();
				myCon2.Close();
				myCon2 = null;
			}
		}

		public static string sqlEscapeToDo(string text)
		{
			return sqlEscape(text);
		}

		public static string replaceXMLSpecialChar(string text)
		{
			StringBuilder result = new StringBuilder();
			// SecurityElement.Escape turns < > & " ' into entities, and then each char above 127
			// becomes a decimal reference: é becomes "&#233;".
			foreach (char c in System.Security.SecurityElement.Escape(text))
			{
				result.Append(c < 128 ? c.ToString() : "&#" + (int)c + ";");
			}
			return result.ToString();
		}

		// Refills replays from the replays table; each ReplayType fetches its recorder's guide.
		public static void ForceReplayUpdate()
		{
			// Colors follow row position in name order and repeat after six: the seventh recorder
			// gets blue again (6 % 6 = 0).
			string[] colors = { "blue", "green", "red", "yellow", "purple", "orange" };
			ArrayList found = new ArrayList();
			SQLiteConnection conn = OpenDatabase();
			try
			{
				SQLiteCommand command = conn.CreateCommand();
				command.CommandText = "SELECT name,serialnumber,lineup1,lineup2,lineup3,ipaddress,type,isn,port,ivsNickname FROM replays ORDER BY name";
				SQLiteDataReader rdr = command.ExecuteReader();
				while (rdr.Read())
				{
					// The constructor takes the columns in a different order from the SELECT:
					// name, ipaddress, type (an integer), the three lineups, then serialnumber,
					// isn, port and ivsNickname.
					found.Add(new Replay.ReplayType(rdr.GetString(0), rdr.GetString(5), rdr.GetInt32(6), colors[found.Count % colors.Length],
						rdr.GetString(2), rdr.GetString(3), rdr.GetString(4), rdr.GetString(1), rdr.GetString(7), rdr.GetString(8), rdr.GetString(9)));
				}
				rdr.Close();
			}
			finally
			{
				conn.Close();
			}
			// The new list is swapped in only after the reads succeed and the connection is
			// closed, so a failed read leaves replays as it was. A duplicated name keeps its last
			// row.
			lock (replays.SyncRoot)
			{
				replays.Clear();
				foreach (Replay.ReplayType replay in found)
				{
					replays[replay.name] = replay;
				}
			}
		}

		public static void RefreshReplays()
		{
			// A foreground thread; IsReplayUpdating reports it while it runs.
			replayThread = new Thread(new ThreadStart(ForceReplayUpdate));
			replayThread.Start();
		}

		public static bool IsReplayUpdating()
		{
			// Also counts the auto-add thread.
			return (replayThread != null && replayThread.IsAlive) || (autoAddthread != null && autoAddthread.IsAlive);
		}

		// A recorder is alive when its port 80 takes a connection within two seconds.
		public static bool IsReplayAlive(string ip)
		{
			try
			{
				using (TcpClient client = new TcpClient())
				{
					// Wait returns false once two seconds pass, and a failed connect makes Wait
					// throw, which is caught below. Disposing the client abandons a still-pending
					// attempt.
					return client.ConnectAsync(ip, 80).Wait(2000) && client.Connected;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		// Parses each recorder's guide into the replayguide table (in place of its rows, when it has a
		// guide) and <serial>.xml; with refresh, the guide is fetched again first. Each recorder is
		// tried up to tries times.
		public static void GetGuideInfo(bool refresh, int tries)
		{
			// Loops over a copy of the values, so a concurrent ForceReplayUpdate can't change the
			// collection mid-loop.
			foreach (Replay.ReplayType replay in new ArrayList(replays.Values))
			{
				// break ends the retries after the first success. With tries of 3, two failures
				// and then a success make three attempts; tries of 0 or less skips the recorder.
				for (int attempt = 0; attempt < tries; attempt++)
				{
					try
					{
						if (refresh)
						{
							replay.LoadGuide();
						}
						// Old rows are deleted only when a guide file exists, so a recorder
						// without one keeps its previous rows.
						if (File.Exists(replay.guideFile))
						{
							SQLiteConnection conn = OpenDatabase();
							SQLiteCommand command = conn.CreateCommand();
							command.CommandText = "DELETE FROM replayguide WHERE serialnumber=@serial";
							System.Data.IDbDataParameter serial = command.CreateParameter();
							serial.ParameterName = "@serial";
							serial.Value = replay.serial;
							command.Parameters.Add(serial);
							command.ExecuteNonQuery();
							conn.Close();
						}
						new Replay.ReplayGuide(replay.name, replay.serial).SaveGuideAsXML();
						break;
					}
					catch (Exception e)
					{
						// Any exception from fetching, deleting or saving is logged, and the next
						// attempt follows.
						DebugLogger.Log("GetGuideInfo(" + replay.name + "): " + e);
					}
				}
			}
		}

		public static void UpdateGuide()
		{
			// A call made while the last started update thread is alive returns at once.
			if (IsGuideUpdating())
			{
				return;
			}
			guideUpdate = true;
			guideThread = new Thread(new ThreadStart(DoGuideUpdate));
			guideThread.Start();
		}

		public static bool IsGuideUpdating()
		{
			return guideThread != null && guideThread.IsAlive;
		}

		// Same scheme as RestartConfigServer.
		public static void RestartIxtetixServer()
		{
			// When the logger's fileLogger flag is false, it is replaced by a FileLogger built
			// with the parameterless constructor.
			if (IxteTixLogger.fileLogger == false)
			{
				IxteTixLogger = new FileLogger();
			}
			if (restartTimer != null)
			{
				// Stopping the pending timer makes repeated calls collapse: calls at 0 s and 3 s
				// give one restart, at 8 s.
				restartTimer.Stop();
			}
			ixtetixBusy = true;
			ixtetixStatus = "Restarting";
			restartTimer = new System.Timers.Timer();
			restartTimer.Elapsed += new System.Timers.ElapsedEventHandler(TriggerIxtetixRestart);
			restartTimer.Interval = 5000;
			// With AutoReset false, TriggerIxtetixRestart runs once, on a thread-pool thread.
			restartTimer.AutoReset = false;
			restartTimer.Start();
		}

		// The update check belongs to the tray program: it is started with "updatequiet" (or "update").
		public static void CheckForUpdates(bool quiet)
		{
			// Process.Start throws when IxteTixMon.exe is missing from aPath.
			System.Diagnostics.Process.Start(Path.Combine(aPath, "IxteTixMon.exe"), quiet ? "updatequiet" : "update");
		}
	}
}
