/*
 * Sends a fixed series of remote-key commands to a unit at ipaddress over HTTP. Each command is a
 * GET to httputils-sendciomessage with a cioc code, followed by a pause. Start runs one series on
 * a new thread for the stored address. ConnectAll walks the service's replay list on its own
 * thread; for each reachable entry it sets ipaddress and then runs the series inline. Afterwards
 * it replaces the service's NetConnectTimer if doNetConnect is set. Each series holds a slot from
 * IxteTixService.waitForQueue for about five minutes.
 */
using System;

namespace IxteTix.Replay
{
	/// <summary>
	/// Summary description for NetConnect.
	/// </summary>
	public class NetConnect
	{
		/// <summary>
		/// NetConnect_t reads this field for every request, and ConnectAllThread overwrites it for
		/// each entry, so it must be set before each NetConnect_t call.
		/// </summary>
		public string ipaddress;
		public NetConnect(string ipaddress)
		{
			this.ipaddress = ipaddress;
		}
		/// <summary>
		/// Leaves ipaddress null; ConnectAllThread assigns it before each NetConnect_t call.
		/// </summary>
		public NetConnect(){}

		public void Start()
		{
			System.Threading.Thread NetConnectThread;
			NetConnectThread = new System.Threading.Thread(new System.Threading.ThreadStart(NetConnect_t));
			NetConnectThread.Start();
		}

		public void Stop()
		{
		}

		public void ConnectAll()
		{
			System.Threading.Thread NetConnectThread;
			NetConnectThread = new System.Threading.Thread(new System.Threading.ThreadStart(ConnectAllThread));
			NetConnectThread.Start();
		}

		private void ConnectAllThread()
		{
			// Refreshes IxteTixService.replays before the list is read below.
			IxteTixService.ForceReplayUpdate();
			
			System.Collections.SortedList NetUpThese = IxteTixService.replays;

			for(int i=0; i < NetUpThese.Count; i++)
			{
				ReplayType prt;
				prt = ((ReplayType)NetUpThese.GetByIndex(i));
				if(prt.rtvtype == 4998 || prt.rtvtype == 4999)
					continue;
				try
				{
					ipaddress = prt.ip;
					System.Console.WriteLine("IP: " + ipaddress);

					if(IxteTixService.IsReplayAlive(ipaddress))
					{
						// Runs on this thread, so each reachable unit takes about five and a half
						// minutes (the series plus the 30-second sleep) before the next entry is
						// tried.
						NetConnect_t();
						System.Threading.Thread.Sleep(30*1000);
					}
					else
						IxteTixService.IxteTixLogger.Log(prt.name + " is unreachable.  Skipping netconnect.");
				}
				catch(Exception)
				{
					IxteTixService.IxteTixLogger.Log("There was a problem with a netconnect for: " + ipaddress);
				}
			}

			// Stops any timer thread that is still running before a new timer replaces it.
			if(IxteTixService.myNetConnectTimer != null)
				if(IxteTixService.myNetConnectTimer.NCThread.IsAlive)
					IxteTixService.myNetConnectTimer.Stop();

			if(IxteTixService.doNetConnect)
			{
				// A pass with no reachable unit ends within the minute; the new timer must not
				// match that same minute again.
				System.Threading.Thread.Sleep(60*1000);
				IxteTixService.myNetConnectTimer = new NetConnectTimer();
				IxteTixService.myNetConnectTimer.Start();
			}
		}

		private void NetConnect_t()
		{
			//check to make sure we do not have too many worker threads running
			IxteTixService.waitForQueue();
			try
			{
				// If the key is missing, or netPowerDown is text other than true or false, an
				// exception is thrown here and the catch skips the whole series.
				Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration");

				bool netpowerdown = Convert.ToBoolean((string)rk.GetValue("netPowerDown", "true"));
				rk.Close();

				IxteTixService.IxteTixLogger.Log("Starting netconnect for Replay at " + ipaddress);
				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=200");	//network settings
				System.Threading.Thread.Sleep(500);

				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=164");	//up
				System.Threading.Thread.Sleep(500);

				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=164");	//up
				System.Threading.Thread.Sleep(500);

				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=182");	//down
				System.Threading.Thread.Sleep(500);

				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=184");	//enter
				System.Threading.Thread.Sleep(500);

				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=183");	//right
				System.Threading.Thread.Sleep(500);

				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=197");	//clear
				System.Threading.Thread.Sleep(500);

				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=187");	//save
				// Waits two seconds after save instead of the usual half second.
				System.Threading.Thread.Sleep(2000);

				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=181");	//home
				System.Threading.Thread.Sleep(500);

				HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=164");	//up
				System.Threading.Thread.Sleep(500);


				if(netpowerdown)
				{
					HTTPClient.GetAsString("http://" + this.ipaddress + "/httputils-sendciomessage?cioc=201");	//netpowerdown
					System.Threading.Thread.Sleep(500);
				}

				//Delay five minutes to allow Replay to build connection before disposing thread
				System.Threading.Thread.Sleep(1000*60*5);
				IxteTixService.IxteTixLogger.Log("NetConnect Done.");
			}
			catch(Exception)
			{
				IxteTixService.IxteTixLogger.Log("There was a problem with a netconnect for: " + ipaddress);
			}
			// deQueue sits outside the try, so the slot taken by waitForQueue is released both
			// after success and after a logged failure.
			IxteTixService.deQueue();
		}
	}
}
