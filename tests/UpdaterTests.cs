using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace IxteTix.Tests
{
	[Collection("service")]
	public class UpdaterTests
	{
		// IxteTixMon.exe updatequiet (what IxteTixService.CheckForUpdates starts) against the update server stand-in,
		// in a folder of its own. Its progress window is a form, so it runs under Xvfb.
		[Fact]
		public void UpdateQuietReplacesListedFilesAndBacksUpOldOnesButNothingWhenServerUnchanged()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ixtetix-upd-" + Guid.NewGuid().ToString("N"));
			string server = Path.Combine(dir, "server");
			Directory.CreateDirectory(server);
			File.Copy(Path.Combine(ServiceHost.Out, "IxteTixMon.exe"), Path.Combine(dir, "IxteTixMon.exe"));
			// The manifest holds a # comment, a file to fetch, and an option line for a file that
			// is fetched only where it is installed.
			File.WriteAllText(Path.Combine(server, "files.txt"), "# manifest\nshellcmds\noption IVSProvider.conf\n");
			File.WriteAllText(Path.Combine(server, "shellcmds"), "new");
			File.WriteAllText(Path.Combine(server, "IVSProvider.conf"), "not installed here, so not fetched");
			File.WriteAllText(Path.Combine(dir, "shellcmds"), "old");
			string updates = Path.Combine(dir, "registry/LocalMachine/software/ixtetix/updates");
			Directory.CreateDirectory(updates);
			// A LastCheck far in the past makes a check due at once.
			File.WriteAllText(Path.Combine(updates, "values.xml"), "<values><value name=\"LastCheck\" type=\"string\">01/01/2020 00:00:00</value></values>");
			// Serves the server folder on port 8091, where http_proxy sends the updater.
			using (new StandIn("updates", "*:8091", server))
			{
				UpdateQuiet(dir);
				Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "shellcmds")));
				// There is exactly one Backup folder, and it holds the old shellcmds.
				string[] backups = Directory.GetDirectories(dir, "Backup *");
				Assert.Equal("old", File.ReadAllText(Path.Combine(Assert.Single(backups), "shellcmds")));
				Assert.False(File.Exists(Path.Combine(dir, "IVSProvider.conf")));

				// A check more than two minutes later, with nothing new on the server, leaves a local change alone.
				File.WriteAllText(Path.Combine(updates, "values.xml"), Regex.Replace(File.ReadAllText(Path.Combine(updates, "values.xml")), "(\"LastCheck\"\\s+type=\"string\">)[^<]*", "${1}01/01/2020 00:00:00"));
				File.WriteAllText(Path.Combine(dir, "shellcmds"), "local");
				UpdateQuiet(dir);
				// Nothing changed on the server, so the local edit stays and no second backup is
				// made.
				Assert.Equal("local", File.ReadAllText(Path.Combine(dir, "shellcmds")));
				Assert.Single(Directory.GetDirectories(dir, "Backup *"));
			}
		}

		// The pages the tray's menu opens for the updater settings and the log.
		[Fact]
		public void ConfigureUpdaterStoresTheCheckTimeAndViewLogFileShowsTheLog()
		{
			using (ServiceHost host = new ServiceHost())
			{
				// Waits for running = 1, so the pages are up.
				host.Setting("running", "1");
				Assert.Contains("NAME=\"TimeToCheck\" VALUE=\"02:00\"", ServiceHost.Get("http://127.0.0.1:8923/manage/ConfigureUpdater"));
				// 03%3A30 is 03:30 URL-encoded; the request sends no DoBackup field, and the
				// stored value is false.
				ServiceHost.Get("http://127.0.0.1:8923/manage/ConfigureUpdater?TimeToCheck=03%3A30&CheckInterval=1&UPDATE=UPDATE");
				string updates = File.ReadAllText(Path.Combine(host.Registry, "LocalMachine/software/ixtetix/updates/values.xml"));
				Assert.Matches("\"TimeToCheck\"\\s+type=\"string\">03:30<", updates);
				Assert.Matches("\"DoBackup\"\\s+type=\"string\">false<", updates);
				Assert.Contains("Ready to intercept/proxy ReplayTV requests", ServiceHost.Get("http://127.0.0.1:8923/manage/ViewLogFile"));
			}
		}

		// A check 30 days ahead, past the int milliseconds one Thread.Sleep takes, waits on the timer's thread.
		[Fact]
		public void UpdateTimerWaitsThirtyDays()
		{
			// 30 days is 2592000000 ms, above int.MaxValue of 2147483647.
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\updates"))
			{
				key.SetValue("TimeToCheck", "02:00");
				key.SetValue("CheckInterval", "30");
			}
			// Keeps a logger that another test set, or else uses one that writes nowhere.
			IxteTixService.IxteTixLogger = IxteTixService.IxteTixLogger ?? new IxteTix.Logger.FileLogger(null, false, false);
			UpdateTimer timer = new UpdateTimer();
			timer.Start();
			System.Threading.Thread.Sleep(1000);
			// Still alive after 1 s, so the long wait neither threw nor returned at once.
			Assert.True(timer.UTUThread.IsAlive);
			// Aborted so that the 30-day wait does not outlive the test.
			timer.UTUThread.Abort();
			timer.Stop();
		}

		static void UpdateQuiet(string dir)
		{
			// The -a option picks a free X display for the updater's form.
			ProcessStartInfo start = new ProcessStartInfo("xvfb-run", "-a mono IxteTixMon.exe updatequiet");
			start.WorkingDirectory = dir;
			start.UseShellExecute = false;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
			start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:8091";
			Process process = Process.Start(start);
			// The run must end within 60 s with exit code 0.
			Assert.True(process.WaitForExit(60000));
			Assert.Equal(0, process.ExitCode);
		}
	}
}
