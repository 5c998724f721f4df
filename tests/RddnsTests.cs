using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using IxteTix.Logger;
using IxteTix.Replay;
using Microsoft.Win32;
using Poopli_DLL;
using Xunit;

namespace IxteTix.Tests
{
	/// <summary>
	/// IVSProvider as the recorders' RDDNS directory, ISN lookups and Send Show, against the rddns stand-in
	/// (the upstream, through http_proxy) and a stand-in recorder.
	/// </summary>
	[Collection("service")]
	public class RddnsTests : IDisposable
	{
		private readonly string table = Path.GetTempFileName();
		private readonly List<Process> standIns = new List<Process>();

		public RddnsTests()
		{
			// Sets IxteTixService's static logger and configuration in this test process, with
			// wirnsip written to the registry before the Configuration is made.
			IxteTixService.IxteTixLogger = new FileLogger(null, false, false);
			Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\configuration").SetValue("wirnsip", "127.0.0.1");
			IxteTixService.config = new Configuration();
			// Written as ip|port|isn; the first lookup expects exactly this unit back.
			File.WriteAllText(Path.Combine(ServiceHost.Out, "IVSProvider.conf"), "127.0.0.2|80|0001-0002-0003\n");
			// Deleting the cache keeps a run from answering with addresses saved by an earlier
			// one.
			File.Delete(Path.Combine(ServiceHost.Out, "IVSProvider.cache"));
			// The upstream table knows only 0004-0005-0006.
			File.WriteAllText(table, "127.0.0.3|80|0004-0005-0006\n");
		}

		public void Dispose()
		{
			foreach (Process p in standIns)
			{
				// A process that has already exited cannot be killed; Kill would throw.
				if (!p.HasExited)
				{
					p.Kill();
				}
			}
			File.Delete(Path.Combine(ServiceHost.Out, "IVSProvider.conf"));
			File.Delete(Path.Combine(ServiceHost.Out, "IVSProvider.cache"));
		}

		// Starts a stand-in role and waits until it listens.
		private Process StandIn(string role, string address, string file)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "StandIns.exe " + role + " " + address + " " + file);
			start.WorkingDirectory = ServiceHost.Out;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process p = Process.Start(start);
			standIns.Add(p);
			// Reads output lines until one starts with "listening on".
			while (!p.StandardOutput.ReadLine().StartsWith("listening on")) { }
			return p;
		}

		// The service, reaching the upstream RDDNS through the stand-in.
		private ServiceHost Service()
		{
			StandIn("rddns", "*:3128", table);
			// http_proxy is set only while the host starts, and cleared in finally even if the
			// start fails, so it reaches nothing this process starts later.
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:3128");
			try
			{
				ServiceHost host = new ServiceHost();
				ServiceHost.WaitForPort(80);
				return host;
			}
			finally
			{
				Environment.SetEnvironmentVariable("http_proxy", null);
			}
		}

		// A recorder's request to a servlet: gu (lookup) or ul (update).
		private static string Rd(string servlet, string query)
		{
			// Not kept alive: a later test's service must not get this service's connection.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1/rd/servlet/" + servlet + "?q=" + ReplayHelper.ByteArrayToHexString(ReplayCrypt.RDDNSEncrypt(query)).ToLower());
			// With no proxy, the request goes straight to the service on 127.0.0.1.
			request.Proxy = null;
			request.KeepAlive = false;
			using (WebResponse response = request.GetResponse())
			{
				MemoryStream body = new MemoryStream();
				response.GetResponseStream().CopyTo(body);
				return Encoding.ASCII.GetString(ReplayCrypt.RDDNSDecrypt(body.ToArray()));
			}
		}

		private static string Gu(string isn)
		{
			return Rd("gu", "isn=" + isn);
		}

		[Fact]
		public void DirectoryAnswersFromConfThenUpstreamThenCache()
		{
			using (Service())
			{
				Assert.Contains("isn=\"0001-0002-0003\" ip=\"127.0.0.2\" port=\"80\"", Gu("0001-0002-0003"));
				Assert.Contains("isn=\"0004-0005-0006\" ip=\"127.0.0.3\" port=\"80\"", Gu("0004-0005-0006"));
				Assert.Contains("ISN not found", Gu("0009-0009-0009"));
				// Third and fourth exchanges: the update reaches the upstream, whose next answer is the new address.
				Assert.StartsWith("1000 OK", Rd("ul", "isn=0004-0005-0006&ip=127.0.0.4&port=80"));
				Assert.Contains("isn=\"0004-0005-0006\" ip=\"127.0.0.4\" port=\"80\"", Gu("0004-0005-0006"));
				// Once the upstream is gone, the same lookup must still give the updated address.
				// Clearing the list keeps Dispose from killing it again.
				standIns[0].Kill();
				standIns[0].WaitForExit();
				standIns.Clear();
				Assert.Contains("isn=\"0004-0005-0006\" ip=\"127.0.0.4\" port=\"80\"", Gu("0004-0005-0006"));
			}
		}

		// The upstream's answer with no Content-Length, then cut short of the one it announces.
		[Fact]
		public void UpstreamAnswerWithoutLengthOrCutShortIsPassedOn()
		{
			string gu = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "gu");
			Directory.CreateDirectory(Path.GetDirectoryName(gu));
			standIns.Add(UpstreamReplyTests.StartRaw("127.0.0.51:3131", gu));
			using (new ServiceHost("env:http_proxy", "http://127.0.0.51:3131/"))
			{
				ServiceHost.WaitForPort(80);
				foreach (string headers in new string[] { "Connection: close", "Content-Length: 4000\r\nConnection: close" })
				{
					string ip = headers.Length > 20 ? "127.0.0.4" : "127.0.0.3";
					UpstreamReplyTests.Reply(gu, headers, ReplayCrypt.RDDNSEncrypt("<UnitTicket isn=\"0004-0005-0006\" ip=\"" + ip + "\" port=\"80\" lastupdateddate=\"2026-01-02 03:04:05\" />\n"));
					Assert.Contains("ip=\"" + ip + "\"", Gu("0004-0005-0006"));
				}
			}
		}

		[Fact]
		public void LookupUsesAGivenServerForThatCallOnly()
		{
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:3128", true, new string[] { @"127\.0\.0\.1" });
			try
			{
				using (Service())
				{
					Assert.Equal("ISN: 0001-0002-0003 IP: 127.0.0.2 Port: 80", Poopli_CLI.Poopli_CLI.RDDNSLookup2("0001-0002-0003", false, "127.0.0.1"));
					// With an empty server, 0001-0002-0003 is not found while 0004-0005-0006 is,
					// as in the upstream table; the server given for the first call did not stay
					// in effect.
					Assert.Equal("RDDNS Server up; ISN not found", Poopli_CLI.Poopli_CLI.RDDNSLookup2("0001-0002-0003", false, ""));
					Assert.Equal("ISN: 0004-0005-0006 IP: 127.0.0.3 Port: 80", Poopli_CLI.Poopli_CLI.RDDNSLookup2("0004-0005-0006", false, ""));
				}
			}
			finally
			{
				WebRequest.DefaultWebProxy = proxy;
			}
		}
	}
}
