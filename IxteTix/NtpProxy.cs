using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using Microsoft.Win32;

namespace IxteTix {
	public class NtpProxy {
		Thread ntpThread;
		bool stoppedService;
		string ntpip;
		string wirnsip;
		ServiceController timeService;
		Socket uptime;
		UdpClient ntpserver;
		
		public void t_StartServer() {
			try {
				// A missing key or an empty ntpip ends the thread before binding (logged below).
				RegistryKey r = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration");
				ntpip = (string)r.GetValue("ntpip", "");
				r.Close();
				
				uptime = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				ntpserver = new UdpClient(ntpip, 123);
				ntpserver.Client.ReceiveTimeout = 5000;
				IPEndPoint ePnt = new IPEndPoint(Dns.Resolve(ntpip).AddressList[0], 123);
				IPEndPoint ePnt2 = new IPEndPoint(IPAddress.Parse(wirnsip), 123);			
				uptime.Bind(ePnt2);
			
				while (true) {
					// Datagrams above 1024 bytes are cut by ReceiveFrom.
					Byte[] dgram = new Byte[0x400];
					IPEndPoint epnt2 = new IPEndPoint(IPAddress.Parse(wirnsip), 123);
					EndPoint epnt = epnt2;
				
					// ReceiveFrom replaces epnt with the client's address, so the reply goes back
					// to whoever asked.
					int rec = uptime.ReceiveFrom(dgram, ref epnt);
				
					IxteTixService.IxteTixLogger.Log("[NTP] Proxying request to " + ntpip);

					try {
						// Could use send/write here, autoresolved by AddressFamily of the socket
						// However, use this for clarity, to make it easier to see.
						ntpserver.Send(dgram, rec);
				
						// Waits up to the receive timeout for the upstream server's answer; a lost or
						// refused answer costs only this request.
						Byte[] dgram2 = ntpserver.Receive(ref ePnt);

						// After receiving, use SendTo, since we've already established the EndPoint from the first socket.
						uptime.SendTo(dgram2, epnt);
					}
					catch (SocketException e) {
						IxteTixService.IxteTixLogger.Log("[NTP] No answer from " + ntpip + ": " + e.Message);
					}
				}
			}
			catch (Exception e) {
				// StopServer closing the sockets ends the proxy here, and so does any other error, which
				// the log shows.
				IxteTixService.IxteTixLogger.Log("[NTP] Proxy stopped: " + e.Message);
			}
		}
		
		public void StartServer() {
			ntpThread = new Thread(new ThreadStart(t_StartServer));
			ntpThread.Start();			
		}
		
		// Closing the sockets ends the thread's blocking receive, so a new proxy can bind port 123.
		public void StopServer() {
			if (uptime != null) {
				uptime.Close();
			}
			if (ntpserver != null) {
				ntpserver.Close();
			}
		}
		
		/// <summary>
		/// Stops a running Windows Time service so this proxy can bind UDP 123 without conflict.
		/// The finalizer restarts it, but only if it was stopped here.
		/// </summary>
		public NtpProxy(string l_wirnsip) {
			stoppedService = false;
			ntpip="";
			
			wirnsip = l_wirnsip;

			try {
				ServiceController[] services = ServiceController.GetServices();
				foreach (ServiceController service in services) {
					if (service.ServiceName.Equals("W32Time") && (service.Status).ToString().Equals("Running")) {
						timeService = service;
						IxteTixService.IxteTixLogger.Log("[NTP] Detected Windows Time Service.  Temporarily stopping it to run proxy.");
						service.Stop();
						service.WaitForStatus(ServiceControllerStatus.Stopped);
						stoppedService = true;
					}
				}
			} catch (Exception) {
			}
			
		}
		
		~NtpProxy() {
			try {
				if (stoppedService) {
					timeService.Start();
					timeService.WaitForStatus(ServiceControllerStatus.Running);
				}
			} catch (Exception) {
			}
		}
	}
}
