/*
 * Manages the service's network servers and timers, all held in static state shared across the
 * partial class. Restart requests arm a one-shot timer, and its handler tears components down and
 * rebuilds them. TriggerIxtetixRestart rebuilds nearly everything from a freshly loaded
 * Configuration. TriggerConfigRestart rebuilds only the loopback configuration server and its side
 * services, and TriggerRestartServers recycles just the NTP and DNS proxies. The completed
 * handlers reset ixtetixBusy and ixtetixStatus so other work can proceed.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using System.Net.Sockets;
using System.Timers;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using System.Web;
using System.Web.Services.Protocols;
using System.Web.Services.Description;
using System.CodeDom;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Xml.Serialization;
using Microsoft.Win32;
using Poopli_DLL;
using IxteTix.Logger;
using IxteTix.Server;
using Finisar.SQLite;

namespace IxteTix
{
	public partial class IxteTixService : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// Full rebuild, run on a timer thread. The order matters: the main server is stopped
		/// before the configuration reload, so the new server binds config.wirnsip as just read. If
		/// any step throws, the error is logged and rethrown, and the busy flags at the end are not
		/// reset.
		/// </summary>
		public static void TriggerIxtetixRestart(Object sender, System.Timers.ElapsedEventArgs eArgs)
		{
            // Fresh plugin lists, so plugins tracked by the old server are not carried over into
            // the new one.
            ReplayNetworkServer.PluginsLoaded = new System.Collections.ArrayList();
            ReplayNetworkServer.CurrentPluginsLoaded = new System.Collections.ArrayList();
            try
            {
                // The handler may run with the timer already stopped or unset, so any failure here
                // is ignored.
                restartTimer.Stop();
            }
            catch (Exception)
            {
            }

            try
            {
                IxteTixLogger.Log("Stopping IxteTix Server.");
                ixtetixServer.Stop();
                IxteTixLogger.Log("Loading Configuration.");
                config = new Configuration();

                IxteTixLogger.Log("Collecting free memory");
                System.GC.Collect();

                IxteTixLogger.Log("Creating new IxteTix Server.");
                ixtetixServer = new ReplayNetworkServer(config.wirnsip, delimeter);
                IxteTixLogger.Log("Starting new IxteTix Server.");
                ixtetixServer.Start();

                if (ISPbypassServer != null)
                {
                    ISPbypassServer.Stop();
                }
                // An ispport of "0" turns the secondary server off. Any other text must parse as
                // an integer, or Convert.ToInt32 throws and the restart aborts through the catch
                // below.
                if (config.ispport != "0")
                {
                    IxteTixLogger.Log("Starting Secondary Web Server on " + config.wirnsip + ":" + config.ispport);
                    ISPbypassServer = new ReplayNetworkServer(config.wirnsip, Convert.ToInt32(config.ispport), true, delimeter);
                    ISPbypassServer.Start();
                }

                // A download.tmp file in aPath signals a pending download. A new DLTimer is
                // started only when no download thread is still alive, so one in progress is not
                // duplicated.
                if (System.IO.File.Exists(aPath + "\\download.tmp"))
                {
                    if (myDownloadTimer == null || myDownloadTimer.DLThread.IsAlive == false)
                    {
                        myDownloadTimer = new DLTimer();
                        myDownloadTimer.Start();
                    }
                }

                if (myNetConnectTimer != null)
                {
                    myNetConnectTimer.Stop();
                }
                if (doNetConnect == true)
                {
                    myNetConnectTimer = new NetConnectTimer();
                    myNetConnectTimer.Start();
                }

                // The old UPnP listener is stopped here in every case, but a new one is started
                // further down only if config.upnpServer is set.
                if (myUDPMulticastListener != null)
                {
                    myUDPMulticastListener.StopServer();
                    myUDPMulticastListener.StopTimer();
                }


                IxteTixLogger.Log("Stopping NTP proxy server.");
                myNtpProxy.StopServer();
                myNtpProxy = null;

                IxteTixLogger.Log("Collecting free memory");
                System.GC.Collect();

                myNtpProxy = new NtpProxy(config.wirnsip);
                IxteTixLogger.Log("Starting new NTP Proxy server.");
                myNtpProxy.StartServer();

                IxteTixLogger.Log("Starting new DNS Proxy");
                if (myDNSProxy != null)
                {
                    myDNSProxy.StopServer();
                }
                myDNSProxy = new DNSProxy();
                myDNSProxy.StartServer();

                if (config.upnpServer == true)
                {
                    IxteTixLogger.Log("Starting UPNP");
                    myUDPMulticastListener = new UDPMulticastListener();
                    myUDPMulticastListener.StartServer();
                    myUDPMulticastListener.SendUPNPTimer();
                }
                IxteTixLogger.Log("Done.");

            }
            catch (Exception ixtetixException)
            {
                DebugLogger.Log("IxteTixService.RestartIxtetixServer() " + ixtetixException);
                throw ixtetixException;
            }
            ixtetixDBbusy = false;
            ixtetixBusy = false;
            ixtetixStatus = "IDLE";
		}

        /// <summary>
        /// Waits briefly for the thread pool to have at least 5 free worker threads, then returns
        /// whether or not it does. Each pass rereads the count and then sleeps 100 ms. tries runs 0
        /// through 6, so at most 7 sleeps (about 700 ms) happen before the break.
        /// </summary>
        public static void checkThreads()
        {
            int workerThreads, completionPortThreads;
            ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);
            int tries = 0;
            while (workerThreads < 5)
            {
                ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);
                Thread.Sleep(100);
                if (tries > 5)
                {
                    break;
                }
                tries++;
            }
        
        }

        /// <summary>
        /// Marks the service as stopped by writing running = "0" under
        /// HKLM\Software\IxteTix\configuration, after stopping the main server. It then closes the
        /// logger, so logging after this call depends on the logger being recreated.
        /// </summary>
        public static void StopIxteTix()
        {
            try
            {
                
                IxteTixLogger.Log("Stopping IxteTix Server.");
                if (ixtetixServer != null)
                {
                    ixtetixServer.Stop();
                }
                RegistryKey configKey = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", true);
                configKey.SetValue("running", "0");
                configKey.Close();
                IxteTixLogger.Log("Done.");
                IxteTixLogger.Close();
            }
            catch (Exception ixtetixException)
            {
                DebugLogger.Log("IxteTixService.StopIxteTix() " + ixtetixException);
                throw ixtetixException;
            }
        
        }

        /// <summary>
        /// Schedules TriggerConfigRestart to run once, 5 seconds from now, on a timer thread. Any
        /// pending restart timer is stopped and replaced, so repeated calls within the window
        /// collapse into one restart.
        /// </summary>
        public static void RestartConfigServer()
		{
            // A file logger is ensured here, presumably so that logging from the restart goes to
            // file.
            if (IxteTixLogger.fileLogger == false)
            {
                IxteTixLogger = new FileLogger();
            }
            if (restartTimer != null)
            {
                restartTimer.Stop();
            }
            restartTimer = new System.Timers.Timer();
            restartTimer.Elapsed += new System.Timers.ElapsedEventHandler(TriggerConfigRestart);
            restartTimer.Enabled = true;
            restartTimer.Interval = 5000;
            // AutoReset false makes the timer fire a single time. Enabled was already set above,
            // so Start only restates that.
            restartTimer.AutoReset = false;
            restartTimer.Start();
		}

        /// <summary>
        /// Rebuilds the configuration server on loopback port 8923, so it is reachable only from
        /// the local machine. It does not reload Configuration, so the secondary server reuses the
        /// current config values.
        /// </summary>
        public static void TriggerConfigRestart(Object sender, System.Timers.ElapsedEventArgs eArgs)
		{
            if (IxteTixLogger.fileLogger == false)
            {
                IxteTixLogger = new FileLogger();
            }
			try 
			{
                restartTimer.Stop();
			}
			catch (Exception) 
			{
			}

            try
            {
                IxteTixLogger.Log("Stopping configuration server.");
                configurationServer.Stop();
                IxteTixLogger.Log("Collecting free memory");
                System.GC.Collect();
                IxteTixLogger.Log("Creating new configuration server.");
                configurationServer = new ReplayNetworkServer("127.0.0.1", 8923, false, delimeter);
                IxteTixLogger.Log("Starting new configuration server.");
                configurationServer.Start();

                if (ISPbypassServer != null)
                {
                    ISPbypassServer.Stop();
                }
                if (config.ispport != "0")
                {
                    IxteTixLogger.Log("Starting Secondary Web Server on " + config.wirnsip + ":" + config.ispport);
                    ISPbypassServer = new ReplayNetworkServer(config.wirnsip, Convert.ToInt32(config.ispport), true, delimeter);
                    ISPbypassServer.Start();
                }


                if (System.IO.File.Exists(aPath + "\\download.tmp"))
                {
                    if (myDownloadTimer == null || myDownloadTimer.DLThread.IsAlive == false)
                    {
                        myDownloadTimer = new DLTimer();
                        myDownloadTimer.Start();
                    }
                }

                if (myNetConnectTimer != null)
                {
                    myNetConnectTimer.Stop();
                }
                if (doNetConnect == true)
                {
                    myNetConnectTimer = new NetConnectTimer();
                    myNetConnectTimer.Start();
                }

                IxteTixLogger.Log("Done.");
            }
            catch (Exception ixtetixException)
            {
                DebugLogger.Log("IxteTixService.RestartConfigServer() " + ixtetixException);
                throw ixtetixException;
            }
            // Unlike TriggerIxtetixRestart, this path does not clear ixtetixDBbusy.
            ixtetixBusy = false;
            ixtetixStatus = "IDLE";
		}

        /// <summary>
        /// Same one-shot timer pattern as RestartConfigServer, but with a 100 ms delay and the
        /// NTP/DNS proxy handler.
        /// </summary>
        public static void RestartServers()
        {
            if (restartTimer != null)
            {
                restartTimer.Stop();
            }
            restartTimer = new System.Timers.Timer();
            restartTimer.Elapsed += new System.Timers.ElapsedEventHandler(TriggerRestartServers);
            restartTimer.Enabled = true;
            restartTimer.Interval = 100;
            restartTimer.AutoReset = false;
            restartTimer.Start();
        }

        /// <summary>
        /// Stops and nulls each proxy before recreating it, so their ports can be bound again.
        /// Unlike the other handlers, errors are only logged and not rethrown, so the busy flags
        /// and status below are reset even when a proxy fails to start.
        /// </summary>
        public static void TriggerRestartServers(Object sender, System.Timers.ElapsedEventArgs eArgs)
        {
            try
            {
                restartTimer.Stop();
            }
            catch (Exception)
            {
            }

            try
            {
                if (myNtpProxy != null)
                {
                    myNtpProxy.StopServer();
                    myNtpProxy = null;
                }
                if (myDNSProxy != null)
                {
                    myDNSProxy.StopServer();
                    myDNSProxy = null;
                }

                System.GC.Collect();

                myNtpProxy = new NtpProxy(config.wirnsip);
                myNtpProxy.StartServer();
                myDNSProxy = new DNSProxy();
                myDNSProxy.StartServer();
            }
            catch (Exception ixtetixException)
            {
                DebugLogger.Log("IxteTixService.RestartServers() " + ixtetixException);
            }
            ixtetixBusy = false;
            ixtetixStatus = "IDLE";
        }

        /// <summary>
        /// Sets the Poopli working directory to aPath before creating the CLI object, then returns
        /// the integer result of the send call. The RDDNS override is used only when altServer is
        /// true and poopliVersion starts with "1.0". For example, "1.0.4" takes the override, while
        /// "1.1" or "10.0" uses the normal Send.
        /// </summary>
        public static int SendShow(string replay, string showID, string ISN, bool altServer)
		{
			PoopliHelper.WorkingDir( aPath );
			Poopli_CLI.Poopli_CLI ixtetixPoopli = new Poopli_CLI.Poopli_CLI();
            int urlError = 1;
            if (altServer == true && poopliVersion.StartsWith("1.0"))
            {
                Console.WriteLine("Using RDDNS Override");
                urlError = ixtetixPoopli.SendRDDNSOverride(replay, showID, ISN);
            }
            else
            {
                urlError = ixtetixPoopli.Send(replay, showID, ISN);
            }
            return urlError;
		}

        /// <summary>
        /// Runs a SQLite VACUUM, bracketed by waitForQueue and deQueue, so it waits its turn behind
        /// other queued database work. While it runs, ixtetixStatus reads "DB Cleanup".
        /// </summary>
        private static void VacuumDatabase()
        {
            waitForQueue();
            ixtetixStatus = "DB Cleanup";
            SQLiteConnection conn = OpenDatabase();
            SQLiteCommand command = conn.CreateCommand();
            // Errors from VACUUM are swallowed. The finally block still closes the connection, and
            // deQueue is then reached so the queue is released.
            try
            {
                IxteTixLogger.Log("Vacuuming database");
                SQLLogger.Log("VACUUM");

                command.CommandText = "VACUUM";
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
            finally
            {
                conn.Close();
            }
            deQueue();
        }

	}


}
