/*
 * Starts the real service through ServiceHost and checks from outside that it serves its manage
 * pages, writes its running flag to its registry, and keeps going through a connection flood, a
 * server restart and dropped clients. CoreRuleTests calls IxteTixService's static helpers
 * in-process for the queue gate, time conversion and escaping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace IxteTix.Tests
{
	/// <summary>
	/// Binds ports 80, 8923 and 5150, so these tests run one at a time with the other service
	/// tests.
	/// </summary>
	[Collection("service")]
	public class ServiceTests
	{
		[Fact]
		public void StartServesPagesAndStopRecordsIt()
		{
			using (ServiceHost host = new ServiceHost())
			{
				Assert.NotEmpty(ServiceHost.Get("http://127.0.0.1:8923/manage/index"));
				// Waits up to 10 s for the service to write running = 1.
				Assert.Equal("1", host.Setting("running", "1"));
				host.Stop();
				// Stop has already waited for the exit, so the value is read only once.
				Assert.Equal("0", host.Setting("running"));
			}
			Assert.Contains("Ready to intercept/proxy ReplayTV requests", File.ReadAllText(Path.Combine(ServiceHost.Out, "ixtetix.log")));
		}

		// Connections past a server's 100 are closed at once, and one open across a restart of its server
		// closes later: the service lives on through both. A StreamPort client that closes is closed too (no
		// socket left in CLOSE_WAIT).
		[Fact]
		public void ServersLetGoOfConnectionsPastTheLimitAcrossARestartAndClosed()
		{
			// StreamPort 5150 appears in /proc/net/tcp as :141E, since 0x141E = 5150.
			using (ServiceHost host = new ServiceHost("StreamPort", "5150"))
			{
				List<TcpClient> idle = new List<TcpClient>();
				// 120 idle clients, 20 past the limit of 100.
				for (int i = 0; i < 120; i++) idle.Add(new TcpClient("127.0.0.1", 8923));
				Thread.Sleep(1000);
				foreach (TcpClient c in idle) c.Close();
				Thread.Sleep(1000);
				Assert.NotEmpty(ServiceHost.Get("http://127.0.0.1:8923/manage/index"));
				// Held open across the restart and the 7 s wait.
				using (TcpClient open = new TcpClient("127.0.0.1", 80))
				{
					ServiceHost.Get("http://127.0.0.1:8923/manage/RestartIxtetixServer");
					Thread.Sleep(7000);
				}
				Thread.Sleep(1000);
				Assert.NotEmpty(ServiceHost.Get("http://127.0.0.1:8923/manage/index"));
				ServiceHost.WaitForPort(5150);
				Thread.Sleep(1000);
				// Split on spaces, field [3] is the state, and 08 is CLOSE_WAIT.
				Assert.DoesNotContain(File.ReadAllLines("/proc/net/tcp"), l => l.Contains(":141E ") && l.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[3] == "08");
			}
		}
	}

	public class CoreRuleTests
	{
		[Fact]
		public void QueueGateTakesOneAndToleratesExtraReleasesFromAnyThread()
		{
			// A release first leaves the gate free, whatever earlier use left it in.
			IxteTixService.deQueue();
			IxteTixService.waitForQueue();
			bool second = false;
			Thread waiter = new Thread(delegate () { IxteTixService.waitForQueue(); second = true; });
			waiter.Start();
			Thread.Sleep(200);
			// After 200 ms the second taker is still waiting.
			Assert.False(second);
			Thread releaser = new Thread(IxteTixService.deQueue);
			releaser.Start();
			Assert.True(waiter.Join(2000));
			// Two extra releases must not throw; the gate can then still be taken and released.
			IxteTixService.deQueue();
			IxteTixService.deQueue();
			IxteTixService.waitForQueue();
			IxteTixService.deQueue();
		}

		[Fact]
		public void TimesConvertWithoutZoneShiftExceptXmltvOffsets()
		{
			DateTime t = new DateTime(2005, 1, 18, 5, 0, 0);
			// UnixTime treats t as UTC; midnight at -0500 below is 05:00 UTC, so the XMLTV parser
			// gives the same 1106024400.
			Assert.Equal(1106024400L, IxteTixService.UnixTime(t));
			Assert.Equal(t, IxteTixService.MakeTime(1106024400L));
			Assert.Equal(1106024400L, IxteTixService.UnixTimeFromDataDirect("2005-01-18T05:00:00Z"));
			// 2 h 5 min = 7200 + 300 = 7500 s.
			Assert.Equal(7500L, IxteTixService.UnixTimeFromDataDirectDuration("PT02H05M"));
			Assert.Equal(1106024400L, IxteTixService.UnixTimeFromXmlTv("20050118000000 -0500"));
			Assert.Equal(1800L, IxteTixService.UnixTimeFromXmlTvDuration("20050118000000 -0500", "20050118003000 -0500"));
		}

		[Fact]
		public void EscapingStoresQuotesAsTildes()
		{
			Assert.Equal("Schindler~s List", IxteTixService.sqlEscape("Schindler's List"));
			Assert.Equal("Schindler's List", IxteTixService.sqlUnEscape("Schindler~s List"));
			Assert.Null(IxteTixService.sqlEscape(null));
			// é is U+00E9, which is 233 in decimal.
			Assert.Equal("Tom &amp; Jerry &lt;&#233;&gt;", IxteTixService.replaceXMLSpecialChar("Tom & Jerry <\u00e9>"));
		}
	}
}
