/*
 * Runs a tray-icon controller for the IxteTix server. Main seeds registry defaults, opens the
 * configuration and updates keys, and picks service mode or plain-process mode. It can also run an
 * update for an "update" or "updatequiet" argument and exit; otherwise it builds a notify icon and
 * menu and runs a message loop. The registry value "running" ("1", "0", "-1") is the shared state:
 * start and stop handlers write it, and a one-second timer reads it to swap icons and menu states.
 * The updater fetches newer manifest-listed files into temppath, stops the server, backs up,
 * deletes, moves files in and restarts.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;


namespace ServiceController
{
	public sealed class modMain
	{
		/// <summary>
		/// Backing field for mobTimer; it is assigned only through that property, so the Elapsed
		/// handler is attached to exactly one timer at a time.
		/// </summary>
		private static System.Timers.Timer _mobTimer;


		/// <summary>
		/// Tray icon; its Icon is replaced by CheckIsRunning on state changes and blinked by
		/// StopService while it waits for the service.
		/// </summary>
		private static NotifyIcon mobNotifyIcon;
		/// <summary>
		/// Exists only when Main takes the service path; ExitController disposes it only when
		/// iDoService is still true.
		/// </summary>
		private static System.ServiceProcess.ServiceController mobServiceController;
		/// <summary>
		/// Set by CheckServiceAllowed (true on Win32NT), and cleared in Main when reading the
		/// service status throws, so later handlers use the process path instead.
		/// </summary>
		private static bool iDoService;
		/// <summary>
		/// Install directory; every file path here is built from it, mostly by appending
		/// backslash-separated names.
		/// </summary>
		private static string aPath = Application.StartupPath;
		/// <summary>
		/// Filled from the updates key by CheckForUpdates, which DoUpdates calls before its backup
		/// step, so the step sees the stored setting.
		/// </summary>
		private static bool DoBackup;

		private static ContextMenu _mobContextMenu;

		/// <summary>
		/// Starts as a value none of the handlers write, so the first timer tick always differs
		/// from the stored state and sets the icon and menu.
		/// </summary>
		private static string LastisRunning = " ";
		private static string sAppPath;
		/// <summary>
		/// Either the already running IxteTix process adopted in Main or a fresh Process; Main
		/// points its StartInfo at the batch file so StartService can launch it.
		/// </summary>
		private static Process IxteTixProcess = new Process();

		/// <summary>
		/// Opened writable in Main once CheckReg has made sure the key exists; CheckIsRunning
		/// closes and reopens it on every tick.
		/// </summary>
		private static Microsoft.Win32.RegistryKey regKey;
		private static Microsoft.Win32.RegistryKey regKeyUpdates;

		/// <summary>
		/// Base address for the update manifest and every file it lists; GetUpdatedFile appends the
		/// manifest-relative name to it.
		/// </summary>
		private static string UpdateServerPath = "http://updates.example/Updater/";

		/// <summary>
		/// Staging folder: downloads land here, keeping the manifest's first folder level, until
		/// DoUpdates moves them into aPath.
		/// </summary>
		private static string tempPath = aPath + "\\temppath\\";
		/// <summary>
		/// Absolute paths that CheckForUpdates collects from "delete" lines and DoUpdates removes;
		/// the list is never cleared, so a later check in the same run repeats earlier entries.
		/// </summary>
		private static ArrayList DeleteList = new ArrayList();
		/// <summary>
		/// Top-level menu indices in CreateMenu's order, separators included: 0 Stop, 1 Start, 3
		/// Configuration, 5 Administration, 13 to 18 Channel Guide through Remote Control. Adding
		/// or moving a menu item shifts these indices.
		/// </summary>
		private static int[] MenuList = new int[] { 0, 1, 3, 5, 13, 14, 15, 16, 17, 18 };

		/// <summary>
		/// Records how the last stop was done: true after a service Stop, false after killing the
		/// process. StartService uses the service controller only when this and iDoService are both
		/// true.
		/// </summary>
		private static bool iWasService = true;
		private static ContextMenu mobContextMenu {
			get {
				return _mobContextMenu;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				if ((_mobContextMenu != null))
				{
				}

				_mobContextMenu = value;
				if ((_mobContextMenu != null))
				{
				}

			}
		}

		/// <summary>
		/// Swapping the timer moves the Elapsed handler from the old instance to the new one, so a
		/// replaced timer stops calling mobTimer_Elapsed.
		/// </summary>
		private static System.Timers.Timer mobTimer {
			get {
				return _mobTimer;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				if ((_mobTimer != null))
					_mobTimer.Elapsed -= mobTimer_Elapsed;
				_mobTimer = value;
				if ((_mobTimer != null))
					_mobTimer.Elapsed += mobTimer_Elapsed;
			}
		}
		[STAThread()]
		public static void Main()
		{
			// CheckReg must run first because it creates the keys opened below; it and
			// CheckServiceAllowed run outside the try, so their exceptions bypass the message box
			// at the end.
			CheckReg();
			regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", true);
			regKeyUpdates = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\updates", true);
			CheckServiceAllowed();
			// Holds the state as "1" running, "0" stopped or "-1" pending; only a final "0" is
			// written to the registry.
			string s = "0";

			try {
				//if IxteTix is a service, i can either Start/Stop the server by using ServiceController
				if (iDoService) {
					mobServiceController = new System.ServiceProcess.ServiceController("IxteTix");
					try {
						mobServiceController.Refresh();
						// Statuses other than the four listed, such as Paused, leave s at "0", so
						// the process check below still runs.
						switch (mobServiceController.Status) {

							case ServiceControllerStatus.Running:
								s = "1";
								break;
							case ServiceControllerStatus.Stopped:
								s = "0";
								break;
							case ServiceControllerStatus.StartPending:
								s = "-1";
								break;
							case ServiceControllerStatus.StopPending:
								s = "-1";
								break;
						}
					} catch (Exception ex) {
						// If the service status cannot be read, the controller falls back to
						// driving the process directly for the rest of the run.
						iDoService = false;
					}

				}

				//nope, its just an application, i gotta launch the process
				if ((!iDoService) | (s == "0")) {
					s = "1";
					Process[] IxteTixProcesses = Process.GetProcessesByName("IxteTix");
					if ((IxteTixProcesses.GetLength(0) > 0)) {
						IxteTixProcess = IxteTixProcesses[0];
					} else {
						s = "0";
					}

					// With UseShellExecute the batch file runs through the shell, which lets the
					// Minimized window style apply, and the working directory makes relative paths
					// inside it resolve against the install folder.
					sAppPath = Application.StartupPath + "\\StartIxtetixMinimized.bat";
					IxteTixProcess.StartInfo.FileName = sAppPath;
					//The following three lines are incredibly important
					IxteTixProcess.StartInfo.UseShellExecute = true;
					IxteTixProcess.StartInfo.CreateNoWindow = false;
					IxteTixProcess.StartInfo.WorkingDirectory = Application.StartupPath;
					IxteTixProcess.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
				}

				// DO UPdates
				string[] args = GetCommandLineArgs();
				// Arguments are compared case-insensitively; the first "update" or "updatequiet"
				// runs DoUpdates and ends the process before any tray icon is made, so an update
				// run never reaches the message loop.
				if ((args.GetLength(0) > 0)) {
					for (int i = 0; i <= args.GetLength(0); i++) {
						if ((i < args.GetLength(0))) {
							string arg = args[i].ToLower();

							if (arg == "update") {
								DoUpdates(true);
								Application.Exit();
								Environment.Exit(0);
							} else if (arg == "updatequiet") {
								DoUpdates(false);
								Application.Exit();
								Environment.Exit(0);
							}

						}

					}
				}
				// Create Notification Icon
				mobNotifyIcon = new NotifyIcon();
				// The icon stays hidden until the menu and timer exist, so it cannot be clicked
				// before the handlers are ready.
				mobNotifyIcon.Visible = false;
				mobNotifyIcon.Text = "IxteTix Service Controller";
				// Create ContextMenu
				mobContextMenu = new ContextMenu();
				CreateMenu();

				// Add NotifyIcon ContextMenu
				mobNotifyIcon.ContextMenu = mobContextMenu;

				// Init Timer, Start it, Add Handler
				SetUpTimer();

				mobNotifyIcon.Visible = true;
				// A running or pending state is left as the registry already holds it; only a
				// stopped process is recorded here.
				if ((s == "0"))
					regKey.SetValue("running", s);
				// The loop has no main form; it runs until ExitController calls Application.Exit.
				Application.Run();

			} catch (Exception e) {
				// Any startup failure, including one rethrown by SetUpTimer or CreateMenu, ends
				// with a critical message box and exit.
				Interaction.MsgBox(e.Message.ToString(), MsgBoxStyle.Critical, null);
				Environment.Exit(0);
			}
		}

		private static void SetUpTimer()
		{
			try {
				// Ticks every 1000 ms repeatedly; SetUpTimer must be called on the thread that
				// later calls Application.Run, because the hidden control created here gives the
				// timer that thread for Elapsed.
				mobTimer = new System.Timers.Timer();
				mobTimer.AutoReset = true;
				mobTimer.Interval = 1000d;
				// Mono repaints the tray icon only on the thread that made it: elapse on that thread
				Control uiThread = new Control();
				uiThread.CreateControl();
				mobTimer.SynchronizingObject = uiThread;
				mobTimer.Start();

			} catch (Exception ex) {
				throw ex;
			}
		}
		/// <summary>
		/// Builds the menu in a fixed order; MenuList, SetMenuState and CheckIsRunning address
		/// items by index, and each "-" separator counts as one index.
		/// </summary>
		private static void CreateMenu()
		{
			try {

				//Main Menu Items
				mobContextMenu.MenuItems.Add(new MenuItem("Stop", StopService));
				mobContextMenu.MenuItems.Add(new MenuItem("Start", StartService));

				//Main Menu POPUP Configuration
				mobContextMenu.MenuItems.Add("-");

				MenuItem ConfigIxteTixMenu = new MenuItem("IxteTix", new EventHandler(ConfigureIxteTix));
				MenuItem ConfigReplaysMenu = new MenuItem("Replays", new EventHandler(ConfigureReplays));
				MenuItem ConfigDataDirectMenu = new MenuItem("DataDirect", new EventHandler(ConfigureDD));
				MenuItem ConfigPPVMenu = new MenuItem("PPV", new EventHandler(ConfigurePPV));
				MenuItem ConfigRemapMenu = new MenuItem("Channel Remap", new EventHandler(ConfigureRemap));
				MenuItem ConfigUpdaterMenu = new MenuItem("Updater", new EventHandler(ConfigureUpdater));

				mobContextMenu.MenuItems.Add("Configuration", new MenuItem[] {
			ConfigIxteTixMenu,
			ConfigReplaysMenu,
			ConfigDataDirectMenu,
			ConfigPPVMenu,
			ConfigRemapMenu,
			ConfigUpdaterMenu
		});
				mobContextMenu.MenuItems.Add("-");

				MenuItem RestartIxteTixMenu = new MenuItem("Restart IxteTix", new EventHandler(RestartIxteTix));
				MenuItem RestartConfigMenu = new MenuItem("Restart Config", new EventHandler(RestartConfig));
				MenuItem ViewLogMenu = new MenuItem("View Log", new EventHandler(ViewLog));
				MenuItem UpdateGuideMenu = new MenuItem("Update Guide", new EventHandler(UpdateGuide));
				MenuItem RebuildToDoMenu = new MenuItem("Rebuild ToDo", new EventHandler(RebuildToDo));
				mobContextMenu.MenuItems.Add("Administration", new MenuItem[] {
			RestartIxteTixMenu,
			RestartConfigMenu,
			ViewLogMenu,
			UpdateGuideMenu,
			RebuildToDoMenu
		});

				mobContextMenu.MenuItems.Add("-");
				mobContextMenu.MenuItems.Add(new MenuItem("Edit shellcmds", new EventHandler(EditShellCmds)));
				mobContextMenu.MenuItems.Add(new MenuItem("Edit IVSProvider.conf", new EventHandler(EditIVSProviderConf)));
				mobContextMenu.MenuItems.Add(new MenuItem("View Logfile", new EventHandler(ShowLog)));

				mobContextMenu.MenuItems.Add("-");
				mobContextMenu.MenuItems.Add(new MenuItem("Security", new EventHandler(DoSecurity)));
				mobContextMenu.MenuItems.Add("-");
				mobContextMenu.MenuItems.Add(new MenuItem("Channel Guide", new EventHandler(ChannelGuide)));
				mobContextMenu.MenuItems.Add(new MenuItem("Replay Guide", new EventHandler(ReplayGuide)));
				mobContextMenu.MenuItems.Add(new MenuItem("To Do", new EventHandler(ToDo)));
				mobContextMenu.MenuItems.Add(new MenuItem("Show Search", new EventHandler(ShowSearch)));
				mobContextMenu.MenuItems.Add(new MenuItem("ISN Lookup", new EventHandler(ISNLookup)));
				mobContextMenu.MenuItems.Add(new MenuItem("Remote Control", new EventHandler(Remote)));
				mobContextMenu.MenuItems.Add("-");
				mobContextMenu.MenuItems.Add(new MenuItem("About", new EventHandler(AboutBox)));
				mobContextMenu.MenuItems.Add(new MenuItem("Check for Updates", new EventHandler(RequestUpdate)));
				mobContextMenu.MenuItems.Add(new MenuItem("Exit", new EventHandler(ExitController)));
			} catch (Exception ex) {
				throw ex;
			}
		}


		/// <summary>
		/// Reads "running" once per tick, defaulting to "0", and acts only when it changed since
		/// the last tick. Values other than "1", "0" and "-1" are remembered but change nothing.
		/// </summary>
		private static void CheckIsRunning()
		{
			// Mono keeps a key as loaded while this process holds it open: reopen it to see the service's writes
			regKey.Close();
			regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", true);
			string running = Conversions.ToString(regKey.GetValue("running", "0"));
			if (running != LastisRunning) {
				LastisRunning = running;
				switch (running) {
					case "1":
					{
						// Icons come from resources embedded in this assembly; SetMenuState(true)
						// then enables the server-dependent items and disables Start.
						mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Running.ico"));
						SetMenuState(true);
						break;
					}
					case "0":
					{
						mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Stopped.ico"));
						SetMenuState(false);
						break;
					}
					case "-1":
					{
						// Pending: SetMenuState(false) disables Stop and the server-dependent
						// items and enables Start, and the next line turns Start off again, so
						// neither can be clicked until the state settles.
						mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Starting.ico"));
						SetMenuState(false);
						mobContextMenu.MenuItems[1].Enabled = false;
						break;
					}
				}
			}
		}
		private static void ConfigureIxteTix(object sender, EventArgs e)
		{
			try {
				// Like the handlers below, builds a URL from the stored server address and a fixed
				// path, and ignores any failure so a bad click does nothing visible.
				Open("http://" + getwiRNSip() + "/manage/ConfigureIxtetix");
			} catch (Exception ex) {
			}
		}

		private static void ConfigureReplays(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/ConfigureReplays");
			} catch (Exception ex) {
			}
		}

		private static void ConfigureDD(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/ConfigureDataDirect");
			} catch (Exception ex) {
			}
		}

		private static void ConfigurePPV(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/ConfigurePPV");
			} catch (Exception ex) {
			}
		}

		private static void ConfigureRemap(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/ConfigureRemap");
			} catch (Exception ex) {
			}
		}

		private static void ConfigureUpdater(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/ConfigureUpdater");
			} catch (Exception ex) {
			}
		}

		private static void RestartIxteTix(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/RestartIxtetixServer");
			} catch (Exception ex) {
			}
		}

		private static void RestartConfig(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/RestartConfigServer");
			} catch (Exception ex) {
			}
		}


		// A page in the browser or a file in the editor: through the shell (a file in notepad) on Windows, with
		// xdg-open (the desktop's browser and editor) elsewhere.
		private static void Open(string target)
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				Process.Start("xdg-open", "\"" + target + "\"");
			else if (target.StartsWith("http://"))
				Process.Start(target);
			else
				Process.Start("notepad.exe", target);
		}

		private static void ShowLog(object sender, EventArgs e)
		{
			try {
				// When the log file is absent nothing is opened and nothing is reported.
				if (File.Exists(aPath + "\\ixtetix.log"))
					Open(Path.Combine(aPath, "ixtetix.log"));
			} catch (Exception ex) {
			}
		}
		private static void ViewLog(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/ViewLogFile");
			} catch (Exception ex) {
			}
		}

		private static void UpdateGuide(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/GuideUpdate");
			} catch (Exception ex) {
			}
		}
		private static void RebuildToDo(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/RebuildToDo");
			} catch (Exception ex) {
			}
		}

		private static void ChannelGuide(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/GuideServer");
			} catch (Exception ex) {
			}
		}

		private static void ReplayGuide(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/ReplayGuide");
			} catch (Exception ex) {
			}
		}

		private static void ToDo(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/ToDoList");
			} catch (Exception ex) {
			}
		}

		private static void ShowSearch(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/DoShowSearch");
			} catch (Exception ex) {
			}
		}

		private static void ISNLookup(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/manage/RddnsLookup");
			} catch (Exception ex) {
			}
		}


		private static void Remote(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/remote/ShowRemote");
			} catch (Exception ex) {
			}
		}
		private static void EditShellCmds(object sender, EventArgs e)
		{
			try {
				// A missing file is created empty first so the editor always has something to
				// open; Close releases the new file's handle before the editor gets it.
				if (File.Exists(aPath + "\\shellcmds"))
					Open(Path.Combine(aPath, "shellcmds"));
				else {
					File.Create(aPath + "\\shellcmds").Close();
					Open(Path.Combine(aPath, "shellcmds"));
				}

			} catch (Exception ex) {
			}
		}

		private static void EditIVSProviderConf(object sender, EventArgs e)
		{
			try {
				if (File.Exists(aPath + "\\IVSProvider.conf"))
					Open(Path.Combine(aPath, "IVSProvider.conf"));
				else {
					File.Create(aPath + "\\IVSProvider.conf").Close();
					Open(Path.Combine(aPath, "IVSProvider.conf"));
				}

			} catch (Exception ex) {
			}
		}


		private static void DoRemote(object sender, EventArgs e)
		{
			try {
				Open("http://" + getwiRNSip() + "/remote/ShowRemote");
			} catch (Exception ex) {
			}
		}


		/// <summary>
		/// Stops the server by one of three routes. In service mode, a service that is already
		/// stopped or stopping means a standalone process is running, so it is killed. Otherwise
		/// the method waits up to 25 × 200 ms = 5 s for CanStop, blinking the icon, then stops the
		/// service or kills the process. In process mode it kills only when "running" equals 1.
		/// Every route writes "-1" first and "0" afterwards; with no IxteTix process, indexing [0]
		/// throws and the catch ends the stop silently.
		/// </summary>
		private static void StopService(object sender, EventArgs e)
		{
			try {
				Process[] IxteTixProcesses = Process.GetProcessesByName("IxteTix");
				if (iDoService) {
					mobServiceController.Refresh();
					if (mobServiceController.Status.Equals(ServiceControllerStatus.Stopped) | mobServiceController.Status.Equals(ServiceControllerStatus.StopPending)) {
						regKey.SetValue("running", "-1");
						IxteTixProcesses[0].Kill();
						Thread.Sleep(1000);
						regKey.SetValue("running", "0");
						iWasService = false;
					} else {

						for (int i = 0; (!mobServiceController.CanStop & i < 25); i++) {
							mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Running.ico"));
							Thread.Sleep(100);
							mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Starting.ico"));
							Thread.Sleep(100);
						}

						if ((mobServiceController.CanStop)) {
							regKey.SetValue("running", "-1");
							mobServiceController.Stop();
							// The array still holds the processes found before Stop, so polling
							// starts at once and re-lists every second until no IxteTix process
							// remains; this blocks the UI thread for the whole wait.
							while ((IxteTixProcesses.GetLength(0) > 0)) {
								IxteTixProcesses = Process.GetProcessesByName("IxteTix");
								Thread.Sleep(1000);
							}

							regKey.SetValue("running", "0");
							mobServiceController.Refresh();
							// Marks this stop as a service stop, so StartService will restart
							// through the service controller.
							iWasService = true;

						} else {
							regKey.SetValue("running", "-1");
							IxteTixProcesses[0].Kill();
							Thread.Sleep(1000);
							regKey.SetValue("running", "0");
							iWasService = false;
						}
					}
				} else {
					// The stored string "1" is compared numerically against the integer 1, so "1"
					// matches and "-1" or "0" do not.
					if (Operators.ConditionalCompareObjectEqual(regKey.GetValue("running", "0"), 1, false)) {
						regKey.SetValue("running", "-1");
						IxteTixProcesses[0].Kill();
						Thread.Sleep(1000);
						regKey.SetValue("running", "0");
						iWasService = false;
					}
				}

			} catch (Exception ex) {
			}

		}


		/// <summary>
		/// Service route: starts only a Stopped service and writes "-1" so the tray shows pending.
		/// Process route: acts only when "running" compares equal to 0, writes "-1", then launches
		/// the batch file.
		/// </summary>
		private static void StartService(object sender, EventArgs e)
		{
			try {
				if ((iDoService) & (iWasService)) {
					mobServiceController.Refresh();
					if (mobServiceController.Status.Equals(ServiceControllerStatus.Stopped)) {
						mobServiceController.Start();
						regKey.SetValue("running", "-1");
						mobServiceController.Refresh();
					}
				} else {

					if (Operators.ConditionalCompareObjectEqual(regKey.GetValue("running", "0"), 0, false)) {
						regKey.SetValue("running", "-1");
						regKey.Flush(); // Mono writes the whole key later, which would undo the "1" the started service writes
                        IxteTixProcess.Refresh();
						if (IxteTixProcess.Start())
						{
							// worked
						} else {
							// If Start reports that no new process began, a message is shown and
							// the method runs again; by then "running" is "-1", so the retry
							// passes the zero check and does nothing.
							Interaction.MsgBox("No start");
							StartService(sender, e);
                        }
					}


				}
			} catch (Exception ex) {
			}
		}

		private static void AboutBox(object sender, EventArgs e)
		{
			try {

				// The server's version is read by loading ixtetix.exe from the install folder; if
				// it is missing or unreadable the catch skips the whole box.
				Assembly myassembly = Assembly.LoadFrom(aPath + "\\ixtetix.exe");
				string WiRNSversion = myassembly.GetName().Version.ToString();

				StringBuilder sb = new StringBuilder();

				sb.Append("IxteTix Service Controller/Monitor");
				sb.Append("\r\n");
				sb.Append("\r\n");
				sb.Append("© 2005 example-author");
				sb.Append("\r\n");
				sb.Append("\r\n");
				sb.Append("http://ixtetix.example");
				sb.Append("\r\n");
				sb.Append("\r\n");
				sb.Append("IxteTix Version: ");
				sb.Append(WiRNSversion);
				sb.Append("\r\n");
				sb.Append("\r\n");
				sb.Append("IxteTixMon Version: ");
				sb.Append(Assembly.GetEntryAssembly().GetName().Version);
				Interaction.MsgBox(sb.ToString(), MsgBoxStyle.Information, null);
			} catch (Exception ex) {
			}
		}

		private static void DoSecurity(object sender, EventArgs e)
		{
			try {
				// Shows a new Security form through a late-bound call, without waiting for it to
				// close.
				NewLateBinding.LateCall(new Security(), null, "Show", new object[] { }, null, null, null, true);
			} catch (Exception ex) {
			}
		}

		private static void ExitController(object sender, EventArgs e)
		{
			try {
				// The timer is stopped first so no tick touches the icon after it is disposed;
				// hiding the icon before disposing removes it from the tray.
				mobTimer.Stop();
				mobTimer.Dispose();
				mobNotifyIcon.Visible = false;
				mobNotifyIcon.Dispose();
				if (iDoService)
					mobServiceController.Dispose();
				Application.Exit();
			} catch (Exception ex) {
			}
		}

		private static void RequestUpdate(object sender, EventArgs e)
		{
			// A manual request shows the progress form and obeys the same two-minute limit as any
			// other update run.
			DoUpdates(true);
		}

		/// <summary>
		/// Runs only when LastCheck is at least two minutes old: with LastCheck at 10:00:00, a call
		/// at 10:01:30 compares 09:59:30 against it and does nothing, while one at 10:02:00
		/// proceeds. LastCheck is overwritten at once, so a failed run still blocks another for two
		/// minutes.
		/// </summary>
		private static void DoUpdates(bool ForeGround)
		{
			DateTime lastCheck = Convert.ToDateTime(regKeyUpdates.GetValue("LastCheck"));

			if ((DateTime.Compare(DateTime.Now.AddMinutes(-2), lastCheck) >= 0)) {
				regKeyUpdates.SetValue("LastCheck", DateTime.Now.ToString());

				object frm1;
				bool WiRNSwasRunning = false;

				// The Updates form is driven through late-bound calls; EnableClose(false) keeps it
				// open while files are replaced.
				frm1 = new Updates();

				try {
					if (ForeGround) {
						NewLateBinding.LateCall(frm1, null, "Show", new object[] { }, null, null, null, true);
						NewLateBinding.LateCall(frm1, null, "EnableClose", new object[] { false }, null, null, null, true);
					}
					NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"CHECKING FOR UPDATES"}, null, null, null, true);
					NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"Last Update Check: " + lastCheck.ToString()}, null, null, null, true);

					// CheckForUpdates downloads newer files into tempPath and fills DeleteList;
					// true means there is something to apply.
					if (CheckForUpdates((Updates)frm1)) {
						NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"New Updates Found"}, null, null, null, true);
						string isRunning = Conversions.ToString(regKey.GetValue("running", "0"));
						// The server is stopped only if "running" is 1, and only then restarted at
						// the end; StopService blocks until the stop completes.
						if (Conversions.ToDouble(isRunning) == 1) {
							NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"Stopping IxteTix"}, null, null, null, true);
							StopService(null, System.EventArgs.Empty);
							WiRNSwasRunning = true;
						}

						if (DoBackup) {
							// The backup folder name carries the current time, so each run gets a
							// fresh folder.
							string backupPath = aPath + "\\Backup " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + "\\";
							Directory.CreateDirectory(backupPath);
							string FileListLocation = aPath + "\\files.txt";
							if (File.Exists(FileListLocation)) {
								StreamReader filestream = new StreamReader(FileListLocation);

								try {
									NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"Backing up current installation"}, null, null, null, true);
									string readValue = filestream.ReadLine();
									do {
										string CheckFileName;
										string fName;
										string filetobackup;
										string destination;
										if (readValue.Length > 0) {
											if (!readValue.StartsWith("#")) {
												// Lines starting "delete" or "option" lose their
												// first seven characters (the word and one space),
												// so "option data/a.xml" backs up "data/a.xml". Only
												// the folder before the first "/" is created, so
												// deeper paths need it to exist already.
												if ((readValue.ToLower().IndexOf("delete") == 0) | (readValue.ToLower().IndexOf("option") == 0)) {
													CheckFileName = Strings.Right(readValue, readValue.Length - 7);
												} else {
													CheckFileName = readValue;
												}
												fName = Strings.Replace(CheckFileName, "/", "\\", 1, -1, CompareMethod.Binary);
												filetobackup = aPath + "\\" + fName;
												destination = backupPath + fName;
												if (File.Exists(filetobackup)) {
													if ((CheckFileName.IndexOf("/") > 0)) {
														string path = backupPath + Strings.Left(CheckFileName, CheckFileName.IndexOf("/"));
														if (!Directory.Exists(path))
															Directory.CreateDirectory(path);
													}
													// File.Copy does not overwrite, so a name listed
													// twice throws on its second copy; the catch reports
													// it and ends the backup loop, but the update
													// continues.
													File.Copy(filetobackup, destination);
												}
											}
										}
										readValue = filestream.ReadLine();
									} while ((readValue != null));
								} catch (Exception ex) {
									NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"ERROR Backing up current installation: " + "\r\n" + ex.Message.ToString()}, null, null, null, true);
								}
								filestream.Close();
							}
						}

						if (DeleteList.Count > 0) {
							int i;
							// The extra pass with i equal to Count is skipped by the inner check;
							// a failed delete is reported and the loop goes on.
							for (i = 0; (i <= DeleteList.Count); i++) {
								if ((i < DeleteList.Count)) {
									NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"Deleting: " + DeleteList[i]}, null, null, null, true);
									try {
										File.Delete(Conversions.ToString(DeleteList[i]));
									} catch (Exception ex) {
										NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"ERROR Deleting " + DeleteList[i] + " : " + "\r\n" + ex.Message.ToString()}, null, null, null, true);
									}
								}
							}
						}

						// Each subfolder of tempPath maps to the folder of the same name under
						// aPath.
						string[] directories = Directory.GetDirectories(tempPath);
						foreach (string dir in directories) {
							DirectoryInfo dirinfo = new DirectoryInfo(dir);
							FileInfo[] files = dirinfo.GetFiles("*.*");
							foreach (FileInfo file in files) {
								string fullpath;
								bool fileOpen;
								FileStream fs;
								fullpath = aPath + "\\" + dirinfo.Name + "\\" + file.Name;
								if (File.Exists(fullpath)) {
									fileOpen = false;
									// Retries every 500 ms until the installed file can be opened
									// for writing, i.e. until the stopped server has released it;
									// the loop ends only when an open succeeds.
									while (!fileOpen) {
										try {
											fs = new FileStream(fullpath, FileMode.Append, FileAccess.Write);
											fs.Close();
											fileOpen = true;
										} catch {
											Thread.Sleep(500);
										}
									}
								}



								try {
									if (File.Exists(fullpath))
										File.Delete(fullpath);
								} catch (Exception ex) {
									NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"ERROR deleting " + fullpath + " : " + "\r\n" + ex.Message.ToString()
										}, null, null, null, true);
								}

								//Do the file move

								try {
									NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"Updating " + fullpath}, null, null, null, true);
									// The staged file's creation time was set by CheckForUpdates
									// to the server time plus one second; it is stored under
									// "folder/name", the same key CheckForUpdates reads next time,
									// and copied onto the installed file.
									DateTime fileDate = File.GetCreationTime(file.FullName);
									File.Move(file.FullName, fullpath);
									regKeyUpdates.SetValue(dirinfo.Name + "/" + file.Name, fileDate.ToString());
									try {
										File.SetCreationTime(fullpath, fileDate);
										File.SetLastWriteTime(fullpath, fileDate);
									} catch (Exception ex) {
										NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"ERROR setting file dates for " + fullpath + " : " + "\r\n" + ex.Message.ToString()
											}, null, null, null, true);
									}


								} catch (Exception ex) {
									NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"ERROR updating " + fullpath + " : " + "\r\n" + ex.Message.ToString()
										}, null, null, null, true);
								}

							}
						}

						//And DO the root folder
						DirectoryInfo root = new DirectoryInfo(tempPath);
						// Files directly in tempPath replace files directly in aPath.
						FileInfo[] rootfiles = root.GetFiles("*.*");
						//fixes the IxteTixMon Problem: the running IxteTixMon.exe can be renamed but not replaced, so it steps aside as IxteTixMon.ex~
						foreach (FileInfo rootfile in rootfiles) {
							string fullpath;
							if (string.Compare(rootfile.Name, "IxteTixMon.exe", false) == 0) {
								// Deleting a leftover .ex~ lets the rename succeed, since
								// File.Move fails when the destination exists; these two calls
								// have no catch of their own, so a failure goes to the outer
								// handler and ends the pass.
								File.Delete(aPath + "\\IxteTixMon.ex~");
								File.Move(aPath + "\\IxteTixMon.exe", aPath + "\\IxteTixMon.ex~");
							}
							fullpath = aPath + "\\" + rootfile.Name;

							try {
								if (File.Exists(fullpath))
									File.Delete(fullpath);
							} catch (Exception ex) {
								NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"ERROR deleting " + fullpath + " : " + "\r\n" + ex.Message.ToString()
									}, null, null, null, true);
							}

							//Do the file move
							NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"Updating " + fullpath}, null, null, null, true);
							try {
								DateTime fileDate = File.GetCreationTime(rootfile.FullName);
								File.Move(rootfile.FullName, fullpath);
								// As with subfolder files, the stored key matches the manifest
								// name, so the next check compares against this server time.
								regKeyUpdates.SetValue(rootfile.Name, fileDate.ToString());
								File.SetCreationTime(fullpath, fileDate);
								File.SetLastWriteTime(fullpath, fileDate);
							} catch (Exception ex) {
								NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"ERROR updating " + fullpath + " : " + "\r\n" + ex.Message.ToString()
									}, null, null, null, true);
							}

						}
					}
				} catch (Exception ex) {
					// An exception anywhere above skips the rest of the pass but still falls
					// through to the restart below.
					NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"ERROR in doUpdates - ABORTING : " + "\r\n" + ex.Message.ToString()}, null, null, null, true);

				}
				if (WiRNSwasRunning) {
					NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"Starting IxteTix"}, null, null, null, true);
					StartService(null, System.EventArgs.Empty);
				}
				NewLateBinding.LateCall(frm1, null, "UpdateStatus", new object[] {"UPDATE CHECK COMPLETE"}, null, null, null, true);
				NewLateBinding.LateCall(frm1, null, "EnableClose", new object[] {true}, null, null, null, true);

				// In quiet mode the form closes itself; a foreground run leaves it open with
				// closing enabled.
				if (!ForeGround)
					NewLateBinding.LateCall(frm1, null, "Close", new object[] { }, null, null, null, true);
			}
		}

		/// <summary>
		/// Returns the stored server address as an object holding a string, or a single space when
		/// "wirnsip" is absent; callers concatenate it into URLs.
		/// </summary>
		private static object getwiRNSip()
		{
			return Conversions.ToString(regKey.GetValue("wirnsip", " "));
		}

		/// <summary>
		/// With Running false, Stop, Configuration, Administration and items 13–18 are disabled and
		/// Start is enabled; with true the reverse. Items outside MenuList, such as Exit and About,
		/// are never touched.
		/// </summary>
		private static void SetMenuState(bool Running)
		{
			int i;
			int Loopto;
			for (i = 0, Loopto = modMain.MenuList.GetUpperBound(0); i <= Loopto; i++)
				mobContextMenu.MenuItems[modMain.MenuList[i]].Enabled = Running;
			if (Running)
				mobContextMenu.MenuItems[1].Enabled = false;
			else
				mobContextMenu.MenuItems[1].Enabled = true;
		}

		/// <summary>
		/// Only Win32NT gets service mode; it also writes 0 to the PerfProc "Disable Performance
		/// Counters" value, which needs write access to HKLM and throws if the key is absent.
		/// </summary>
		private static void CheckServiceAllowed()
		{
			OperatingSystem OSInfo = System.Environment.OSVersion;
			switch (OSInfo.Platform) {
				case PlatformID.Win32NT:
				{
					iDoService = true;
					Microsoft.Win32.RegistryKey keyPerf = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\PerfProc\\Performance", true);
					keyPerf.SetValue("Disable Performance Counters", 0);
					break;
				}


				default:
				{
					iDoService = false;
					break;
				}

			}

		}

		/// <summary>
		/// Runs once a second on the UI thread; any exception is swallowed, so a failed registry
		/// read only skips that tick.
		/// </summary>
		public static void mobTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try {
				if (iDoService)
					mobServiceController.Refresh();
				CheckIsRunning();
			} catch (Exception ex) {
			}
		}
		/// <summary>
		/// Creates the IxteTix keys and writes each default only when its value is missing, so
		/// settings already present are kept.
		/// </summary>
		private static void CheckReg()
		{
			Microsoft.Win32.RegistryKey key;
			Microsoft.Win32.RegistryKey keyupdates;
			key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\\\IxteTix", true);
			if ((key == null))
				key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\\\IxteTix");

			Microsoft.Win32.RegistryKey keyconfig = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\\\IxteTix\\\\configuration", true);
			if ((keyconfig == null)) {
				keyconfig = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\\\IxteTix\\\\configuration");
				keyconfig.SetValue("configured", "false".ToLower());
			}

			string myip = "";
			myip = GetIP();
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("wirnsip") == null, true, false)))
				keyconfig.SetValue("wirnsip", myip);
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("ntpip") == null, true, false)))
				keyconfig.SetValue("ntpip", "ntp-production.replaytv.net");
			// An ntpip equal to the server's own address is replaced with the default host.
			if (Operators.ConditionalCompareObjectEqual(keyconfig.GetValue("ntpip", ""), keyconfig.GetValue("wirnsip", ""), false))
				keyconfig.SetValue("ntpip", "ntp-production.replaytv.net");
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("doNTP") == null, true, false)))
				keyconfig.SetValue("doNTP", "1");
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("doDNS") == null, true, false)))
				keyconfig.SetValue("doDNS", "1");
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("ShowPath") == null, true, false)))
				keyconfig.SetValue("ShowPath", aPath + "\\\\shows\\\\");
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("SerialControl") == null, true, false)))
				keyconfig.SetValue("SerialControl", "false".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("GuideTimer") == null, true, false)))
				keyconfig.SetValue("GuideTimer", "10:15");
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("DownloadTimer") == null, true, false)))
				keyconfig.SetValue("DownloadTimer", "23:00");
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("DownloadPowerOff") == null, true, false)))
				keyconfig.SetValue("DownloadPowerOff", "true".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("DownloadAll") == null, true, false)))
				keyconfig.SetValue("DownloadAll", "false".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("ConfirmDelete") == null, true, false)))
				keyconfig.SetValue("ConfirmDelete", "true".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("ispport") == null, true, false)))
				keyconfig.SetValue("ispport", "0");
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("DoLogin") == null, true, false)))
				keyconfig.SetValue("DoLogin", "false".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("allowRemoteSecurity") == null, true, false)))
				keyconfig.SetValue("allowRemoteSecurity", "true".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("backupDB") == null, true, false)))
				keyconfig.SetValue("backupDB", "false".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("NetConnect") == null, true, false)))
				keyconfig.SetValue("NetConnect", "false".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("NetConnectTime") == null, true, false)))
				keyconfig.SetValue("NetConnectTime", "1|01:15");
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("awayMode") == null, true, false)))
				keyconfig.SetValue("awayMode", "false".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("upnpServer") == null, true, false)))
				keyconfig.SetValue("upnpServer", "false".ToLower());
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("serialNumber") == null, true, false))) {
				// Random.Next excludes its upper bound, so the suffix is 0–9999998 padded to seven
				// digits: 42 becomes "0000042".
				Random rnd = new Random();
				string serial = "RTV5516A5AA" + rnd.Next(0, 9999999).ToString("0000000");
				keyconfig.SetValue("serialNumber", serial.ToUpper());
			}
			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("uuid") == null, true, false)))
				keyconfig.SetValue("uuid", System.Guid.NewGuid().ToString());

			if (Conversions.ToBoolean(Interaction.IIf(keyconfig.GetValue("upnpHost") == null, true, false)))
				keyconfig.SetValue("upnpHost", Dns.GetHostName());

			Microsoft.Win32.RegistryKey keyppv;
			keyppv = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\\\IxteTix\\\\ppv", true);
			if ((keyppv == null))
				keyppv = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\\\IxteTix\\\\ppv");
			keyupdates = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\\\IxteTix\\\\updates", true);
			if ((keyupdates == null))
				keyupdates = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\\\IxteTix\\\\updates");

			if (Conversions.ToBoolean(Interaction.IIf(keyupdates.GetValue("LastCheck") == null, true, false)))
				keyupdates.SetValue("LastCheck", DateTime.Now.ToString());
			if (Conversions.ToBoolean(Interaction.IIf(keyupdates.GetValue("CheckInterval") == null, true, false)))
				keyupdates.SetValue("CheckInterval", "0");
			if (Conversions.ToBoolean(Interaction.IIf(keyupdates.GetValue("TimeToCheck") == null, true, false)))
				keyupdates.SetValue("TimeToCheck", "02:00");

			if (Conversions.ToBoolean(Interaction.IIf(keyupdates.GetValue("DoBackup") == null, true, false)))
				keyupdates.SetValue("DoBackup", "true");
			if (Conversions.ToBoolean(Interaction.IIf(keyupdates.GetValue("SuppressStatus") == null, true, false)))
				keyupdates.SetValue("SuppressStatus", "false");
			// Mono keeps keys opened by these doubled-backslash names apart from the ones Main opens: close them, saving them first
			keyupdates.Close();
			keyconfig.Close();
		}

		/// <summary>
		/// Returns the first address in the host entry, or an empty string when the list is empty.
		/// </summary>
		private static string GetIP()
		{
			string strHostName;
			IPHostEntry ipEntry;
			string myEntry = "";

			strHostName = Dns.GetHostName();
			ipEntry = Dns.GetHostByName(strHostName);
			foreach (IPAddress _addr in ipEntry.AddressList)
			{
				myEntry = _addr.ToString();
				break;
			}
			return myEntry;
		}



		/// <summary>
		/// First checks the manifest files.txt and, when the server copy is newer, moves it into
		/// aPath and stores its new time. Then it walks the manifest: "delete X" queues an existing
		/// local file; "option X" is checked only when X is already installed; other lines are
		/// always checked. A missing registry time or missing local file falls back to a fixed
		/// early date, forcing a download.
		/// </summary>
		private static bool CheckForUpdates(Updates frm1)
		{
			// CheckForUpdates checks each file listed in the file manifest on the update server
			//At this point, we only care if the server has been written to since we last had an update check...

			bool doUpdate = false;
			StreamReader filestream;
			string getThisFile;
			string path;
			bool doUpdateThisFile = false;
			DateTime lastCheck;
			string fName;

			if (!Directory.Exists(tempPath))
				Directory.CreateDirectory(tempPath);
			// Getting last update check
			lastCheck = DateTime.Parse(Conversions.ToString(regKeyUpdates.GetValue("LastCheck", DateTime.Now.ToString())));


			DoBackup = Convert.ToBoolean(regKeyUpdates.GetValue("DoBackup", "true"));
			frm1.UpdateStatus("Checking File Manifest");

			// First Check The File Manifest
			getThisFile = "files.txt";
			path = aPath + "\\" + getThisFile;
			lastCheck = DateTime.Parse(Conversions.ToString(regKeyUpdates.GetValue(getThisFile, DateTime.Parse("2005-07-10 23:59:59"))));
			//File manifest local?
			if (!File.Exists(path))
				lastCheck = DateTime.Parse("2005-07-10 23:59:59");
			// lastCheck is passed by reference and comes back as the server's Last-Modified plus
			// one second when a newer copy was downloaded.
			doUpdateThisFile = GetUpdatedFile(getThisFile, ref lastCheck, frm1);
			//new file manifest?
			if (doUpdateThisFile) {
				doUpdateThisFile = false;
				frm1.UpdateStatus("New File Manifest found");
				try {
					if (File.Exists(path))
						File.Delete(path);
					File.Move(tempPath + getThisFile, path);
				} catch (Exception ex) {
					frm1.UpdateStatus("ERROR Getting File Manifest: " + "\r\n" + ex.Message.ToString());
				}
				//Save LastChecken Date
				regKeyUpdates.SetValue(getThisFile, lastCheck.ToString());
			}
			//Doing The File Manifest

			string strFileText;

			if (File.Exists(path)) {
				//hopefully this solves the intermittent problem of IxteTix crashing/stopping on StreamReader.Open vs. StreamReader.Close...
				try {
					filestream = new StreamReader(path);

					strFileText = filestream.ReadLine();
					do {
						if (strFileText.Length > 0) {
							if (!strFileText.StartsWith("#")) {
								if (strFileText.ToLower().IndexOf("delete") == 0) {
									getThisFile = aPath + "\\" + Strings.Replace(Strings.Right(strFileText, strFileText.Length - 7), "/", "\\", 1, -1, CompareMethod.Binary);
									if (File.Exists(getThisFile)) {
										DeleteList.Add(getThisFile);
										frm1.UpdateStatus(getThisFile + " marked for DELETE");
										doUpdate = true;
									}
								} else {
									if (strFileText.ToLower().IndexOf("option") == 0) {
										// "option data/a.xml" checks for aPath\data\a.xml; when it
										// exists the line becomes "data/a.xml", otherwise it is
										// marked "skip".
										path = aPath + "\\" + Strings.Replace(Strings.Right(strFileText, strFileText.Length - 7), "/", "\\", 1, -1, CompareMethod.Binary);
										if (File.Exists(path)) {
											strFileText = Strings.Right(strFileText, strFileText.Length - 7);
										} else {
											strFileText = "skip";
										}
									}

									if (strFileText != "skip") {
										getThisFile = strFileText;
										fName = Strings.Replace(getThisFile, "/", "\\", 1, -1, CompareMethod.Binary);
										path = aPath + "\\" + fName;
										frm1.UpdateStatus("Checking " + fName);
										lastCheck = DateTime.Parse(Conversions.ToString(regKeyUpdates.GetValue(getThisFile, DateTime.Parse("2005-07-10 23:59:59"))));
										//File manifest local?
										if (!File.Exists(path))
											lastCheck = DateTime.Parse("2005-07-10 23:59:59");
										if (GetUpdatedFile(getThisFile, ref lastCheck, frm1)) {
											frm1.UpdateStatus("New Version of " + fName + " received");

											//Set the new file's date to the server file's new date

											File.SetCreationTime(tempPath + fName, lastCheck);
											doUpdate = true;
										}
									}
								}
							}
						}
						strFileText = filestream.ReadLine();
					} while ((strFileText != null));
					filestream.Close();
				} catch (Exception ex) {
					frm1.UpdateStatus("ERROR during Update.  ABORTING : " + "\r\n" + ex.Message.ToString());
					// Any exception abandons the whole list and returns false, so files already
					// downloaded this round are not applied.
					doUpdate = false;
				}
			}

			return doUpdate;

		}

		/// <summary>
		/// Sends a GET only to read Last-Modified, then downloads separately with WebClient. With a
		/// stored 11:00:00 and a server 12:00:00, the file is fetched and lastCheck becomes
		/// 12:00:01; next time 12:00:01 is not earlier than 12:00:00, so it is skipped. A network
		/// failure counts as no update.
		/// </summary>
		private static bool GetUpdatedFile(string FileName, ref DateTime lastCheck, Updates frm1)
		{
			//new file manifest?
			bool doUpdateThisFile = false;
			Uri myUri = new Uri(UpdateServerPath + FileName);
			HttpWebRequest myWebRequest = (HttpWebRequest)HttpWebRequest.Create(myUri);
			//body of the Update Server's Thought?
			myWebRequest.Method = "GET";
			myWebRequest.UserAgent = "Mozilla/5.0 (X11; U; Linux i786; en-US; rv:1.5) Gecko/20040130 Firebox/0.8";
			myWebRequest.Accept = "text/html";
			myWebRequest.KeepAlive = false;
			myWebRequest.Headers.Add("Cache-Control", "no-cache");
			HttpWebResponse myWebResponse;
			try {
				myWebResponse = (HttpWebResponse)myWebRequest.GetResponse();
				if ((DateTime.Compare(lastCheck, myWebResponse.LastModified) < 0)) {
					//adding 1 second to the server's time value...
					lastCheck = myWebResponse.LastModified.AddSeconds(1);
					doUpdateThisFile = true;
				}

				myWebResponse.Close();
			} catch (Exception ex) {
				//can't connect, assume old structure...
				doUpdateThisFile = false;
			}

			if (doUpdateThisFile) {
				try {
					WebClient client = new WebClient();
					client.BaseAddress = UpdateServerPath;
					string path;
					// Only the first folder level of the name is created under tempPath; an old
					// staged copy is deleted before downloading.
					if ((FileName.IndexOf("/") > 0)) {
						path = tempPath + Strings.Left(FileName, FileName.IndexOf("/"));
						if (!Directory.Exists(path))
							Directory.CreateDirectory(path);
					}
					string downloadFile;
					downloadFile = tempPath + Strings.Replace(FileName, "/", "\\", 1, -1, CompareMethod.Binary);
					if (File.Exists(downloadFile))
						File.Delete(downloadFile);
					frm1.UpdateStatus("Downloading: " + FileName);
					client.DownloadFile(FileName, downloadFile);
				} catch (Exception ex) {
					frm1.UpdateStatus("ERROR Downloading: " + FileName + " : " + "\r\n" + ex.Message.ToString());
					doUpdateThisFile = false;
				}
			}

			return doUpdateThisFile;
		}

		/// <summary>
		/// Interaction.Command returns the arguments without the program name; splitting on single
		/// spaces turns an empty command line into one empty string, which matches neither update
		/// keyword.
		/// </summary>
		private static string[] GetCommandLineArgs()
		{
			//  Convert the Command() string into an array
			const string strDivider = " ";
			string cmdLine;
			cmdLine = Interaction.Command();
			return cmdLine.Split(strDivider.ToCharArray());
		}

		/// <summary>
		/// Reads the default command for HTTP, lowercases it and, when it does not end in "exe",
		/// cuts it after the last ".exe"; any failure returns an empty string.
		/// </summary>
		private static string getDefaultBrowser()
		{
			string path = string.Empty;
			try {
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("HTTP\\shell\\open\\command", false);
				path = Convert.ToString(key.GetValue(null)).ToLower();
				if (!path.EndsWith("exe"))
					path = path.Substring(0, path.LastIndexOf(".exe") + 4);
				key.Close();
			} catch (Exception ex) {
				path = "";
			}

			return path;
		}

	}

}
