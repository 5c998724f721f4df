using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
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

		// A lost or refused upstream answer costs the NTP proxy only that request: nothing listens on ntpip
		// for the first request, the upstream (here a socket of the test) drops the second and answers the third.
		[Fact]
		public void NtpProxyAnswersAgainAfterARefusedAndALostUpstreamAnswer()
		{
			using (ServiceHost host = new ServiceHost())
			using (UdpClient client = new UdpClient())
			{
				host.Setting("running", "1");
				client.Client.ReceiveTimeout = 2000;
				client.Connect("127.0.0.1", 123);
				IPEndPoint from = null;
				client.Send(new byte[48], 48);
				Assert.Throws<SocketException>(() => client.Receive(ref from));
				using (UdpClient upstream = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.61"), 123)))
				{
					upstream.Client.ReceiveTimeout = 15000;
					client.Client.ReceiveTimeout = 15000;
					byte[] lost = new byte[48], answered = new byte[48];
					lost[0] = 1;
					answered[0] = 2;
					client.Send(lost, 48);
					Assert.Equal(lost, upstream.Receive(ref from));
					client.Send(answered, 48);
					Assert.Equal(answered, upstream.Receive(ref from));
					upstream.Send(new byte[] { 9, 9 }, 2, from);
					Assert.Equal(new byte[] { 9, 9 }, client.Receive(ref from));
				}
			}
		}

		// Recorder requests that no plugin answers go through http_proxy to the upstream, here a listener of
		// the test: with their method and body, and back byte for byte, also when the upstream sends its body
		// chunked (forwarded whole, no longer marked chunked) or closes before its Content-Length. A
		// proxy-style POST keeps its method, so its plugin (SProvider for putsyslog.pl) answers it.
		[Fact]
		public void ProxiedRequestsKeepTheirMethodBodyAndBytes()
		{
			TcpListener upstream = new TcpListener(IPAddress.Parse("127.0.0.51"), 3131);
			upstream.Start();
			try
			{
				using (ServiceHost host = new ServiceHost("env:http_proxy", "http://127.0.0.51:3131/"))
				{
					ServiceHost.WaitForPort(80);
					string forwarded;
					string reply = Exchange(upstream, "POST /cgi-bin/2.0/putnews.pl HTTP/1.1\r\nHost: production.replaytv.net\r\nContent-Length: 5\r\n\r\nhello",
						"HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok", out forwarded);
					Assert.StartsWith("POST http://production.replaytv.net/cgi-bin/2.0/putnews.pl ", forwarded);
					Assert.EndsWith("\r\n\r\nhello", forwarded);
					Assert.EndsWith("\r\n\r\nok", reply);
					reply = Exchange(upstream, "GET /swupdate/v5.bin HTTP/1.1\r\nHost: production.replaytv.net\r\n\r\n",
						"HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\n\u001f\u008b\u0080\u00e9\u00ff\r\n0\r\n\r\n", out forwarded);
					Assert.DoesNotContain("chunked", reply);
					Assert.EndsWith("\r\n\r\n\u001f\u008b\u0080\u00e9\u00ff", reply);
					reply = Exchange(upstream, "GET /mirror/list HTTP/1.1\r\nHost: production.replaytv.net\r\n\r\n",
						"HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nabc", out forwarded);
					Assert.EndsWith("\r\n\r\nabc", reply);
					string syslog = Exchange(upstream, "POST http://production.replaytv.net/cgi-bin/2.0/putsyslog.pl HTTP/1.1\r\nHost: production.replaytv.net\r\nContent-Length: 5\r\n\r\nhello", null, out forwarded);
					Assert.StartsWith("HTTP/1.1 200 OK", syslog);
					Assert.EndsWith("\r\n\r\n", syslog);
				}
			}
			finally
			{
				upstream.Stop();
			}
		}

		// Sends a recorder's request to the service on port 80; with a reply, answers the request the service
		// forwards to upstream with it. Returns what the recorder got until the service closed (ten seconds at most).
		static string Exchange(TcpListener upstream, string request, string reply, out string forwarded)
		{
			Encoding latin1 = Encoding.GetEncoding(28591);
			forwarded = null;
			using (TcpClient recorder = new TcpClient("127.0.0.1", 80))
			{
				recorder.ReceiveTimeout = 10000;
				recorder.GetStream().Write(latin1.GetBytes(request), 0, request.Length);
				for (int i = 0; reply != null && i < 100 && !upstream.Pending(); i++) Thread.Sleep(100);
				if (reply != null)
				{
					using (TcpClient up = upstream.AcceptTcpClient())
					{
						up.ReceiveTimeout = 10000;
						NetworkStream s = up.GetStream();
						string seen = "";
						for (int c; !seen.EndsWith("\r\n\r\n") && (c = s.ReadByte()) >= 0; ) seen += (char)c;
						Match length = Regex.Match(seen, "Content-Length: (\\d+)");
						for (int i = length.Success ? int.Parse(length.Groups[1].Value) : 0; i > 0; i--) seen += (char)s.ReadByte();
						forwarded = seen;
						s.Write(latin1.GetBytes(reply), 0, reply.Length);
					}
				}
				MemoryStream got = new MemoryStream();
				recorder.GetStream().CopyTo(got);
				return latin1.GetString(got.ToArray());
			}
		}

		// Inodes of the UDP sockets on 127.0.0.1:port (port in hex, as /proc/net/udp writes it).
		static string[] Sockets(string port)
		{
			string[] lines = Array.FindAll(File.ReadAllLines("/proc/net/udp"), l => l.Contains(" 0100007F:" + port + " "));
			return Array.ConvertAll(lines, l => l.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[9]);
		}

		// An A query to the DNS proxy on 127.0.0.1:53 with an additional (EDNS) record, as resolvers send it; the
		// answer follows the question, its address in the answer's last four bytes.
		static string Resolve(string name)
		{
			MemoryStream query = new MemoryStream();
			query.Write(new byte[] { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 1 }, 0, 12);
			foreach (string label in name.Split('.'))
			{
				query.WriteByte((byte)label.Length);
				query.Write(Encoding.ASCII.GetBytes(label), 0, label.Length);
			}
			query.Write(new byte[] { 0, 0, 1, 0, 1 }, 0, 5);
			int at = (int)query.Length + 12;
			query.Write(new byte[] { 0, 0, 41, 16, 0, 0, 0, 0, 0, 0, 0 }, 0, 11);
			using (UdpClient udp = new UdpClient())
			{
				udp.Client.ReceiveTimeout = 8000;
				udp.Send(query.ToArray(), (int)query.Length, "127.0.0.1", 53);
				IPEndPoint from = null;
				byte[] reply = udp.Receive(ref from);
				return new IPAddress(new byte[] { reply[at], reply[at + 1], reply[at + 2], reply[at + 3] }).ToString();
			}
		}
	}

	// Runs one role of out/StandIns.exe until disposed.
	public class StandIn : IDisposable
	{
		private Process process;
		private StringBuilder output = new StringBuilder();

		public StandIn(string role, string address, params string[] files)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "StandIns.exe " + role + " " + address + " " + string.Join(" ", files));
			start.WorkingDirectory = ServiceHost.Out;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			process = Process.Start(start);
			process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			Wait("listening");
		}

		// What the stand-in wrote; Wait waits up to twenty seconds for a text.
		public string Output { get { lock (output) return output.ToString(); } }

		public bool Wait(string text)
		{
			for (int i = 0; i < 200 && !Output.Contains(text); i++) Thread.Sleep(100);
			return Output.Contains(text);
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit(5000);
		}
	}
}
