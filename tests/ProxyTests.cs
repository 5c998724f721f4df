using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace IxteTix.Tests
{
	[Collection("service")]
	public class ProxyTests
	{
		// The SNTP request goes through NTPClient, the client Synchronizer.NTPUpdater sets the clock with
		// (here with updateSystemTime false, so the machine's clock is left alone). After the restart ports
		// 123 and 53 must each have one socket, the new proxy's: Mono binds with SO_REUSEADDR, so an old
		// proxy left running would keep a second socket on the port.
		[Fact]
		public void NtpAndDnsProxiesAnswerBeforeAndAfterRestart()
		{
			string hosts = Path.GetTempFileName();
			File.WriteAllText(hosts, "127.0.0.99 www.example.org\n");
			using (StandIn ntp = new StandIn("ntp", "127.0.0.61"))
			using (StandIn dns = new StandIn("dns", "127.0.0.62", hosts))
			using (ServiceHost host = new ServiceHost())
			{
				host.Setting("running", "1");
				string ntpSocket = Sockets("007B")[0], dnsSocket = Sockets("0035")[0];
				for (int round = 0; round < 2; round++)
				{
					NTPClient client = new NTPClient("127.0.0.1");
					client.Connect(false);
					Assert.InRange(client.TransmitTimestamp, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
					Assert.Equal("127.0.0.1", Resolve("ntp-production.replaytv.net"));
					Assert.Equal("127.0.0.99", Resolve("www.example.org"));
					if (round == 0)
					{
						ServiceHost.Get("http://127.0.0.1:8923/manage/RestartIxtetixServer");
						Thread.Sleep(7000);
					}
				}
				Assert.NotEqual(ntpSocket, Assert.Single(Sockets("007B")));
				Assert.NotEqual(dnsSocket, Assert.Single(Sockets("0035")));
			}
		}

		// Inodes of the UDP sockets on 127.0.0.1:port (port in hex, as /proc/net/udp writes it).
		static string[] Sockets(string port)
		{
			string[] lines = Array.FindAll(File.ReadAllLines("/proc/net/udp"), l => l.Contains(" 0100007F:" + port + " "));
			return Array.ConvertAll(lines, l => l.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[9]);
		}

		// An A query to the DNS proxy on 127.0.0.1:53; the answer's address is the last four bytes.
		static string Resolve(string name)
		{
			MemoryStream query = new MemoryStream();
			query.Write(new byte[] { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 12);
			foreach (string label in name.Split('.'))
			{
				query.WriteByte((byte)label.Length);
				query.Write(Encoding.ASCII.GetBytes(label), 0, label.Length);
			}
			query.Write(new byte[] { 0, 0, 1, 0, 1 }, 0, 5);
			using (UdpClient udp = new UdpClient())
			{
				udp.Client.ReceiveTimeout = 8000;
				udp.Send(query.ToArray(), (int)query.Length, "127.0.0.1", 53);
				IPEndPoint from = null;
				byte[] reply = udp.Receive(ref from);
				return new IPAddress(new byte[] { reply[reply.Length - 4], reply[reply.Length - 3], reply[reply.Length - 2], reply[reply.Length - 1] }).ToString();
			}
		}
	}

	// Runs one role of out/StandIns.exe until disposed.
	public class StandIn : IDisposable
	{
		private Process process;

		public StandIn(string role, string address, params string[] files)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "StandIns.exe " + role + " " + address + " " + string.Join(" ", files));
			start.WorkingDirectory = ServiceHost.Out;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			process = Process.Start(start);
			process.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit(5000);
		}
	}
}
