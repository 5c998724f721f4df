using System;
using System.IO;
using System.Threading;
using Xunit;

namespace IxteTix.Tests
{
	[Collection("service")]
	public class ServiceTests
	{
		[Fact]
		public void StartServesPagesAndStopRecordsIt()
		{
			using (ServiceHost host = new ServiceHost())
			{
				Assert.NotEmpty(ServiceHost.Get("http://127.0.0.1:8923/manage/index"));
				Assert.Equal("1", host.Setting("running", "1"));
				host.Stop();
				Assert.Equal("0", host.Setting("running"));
			}
			Assert.Contains("Ready to intercept/proxy ReplayTV requests", File.ReadAllText(Path.Combine(ServiceHost.Out, "ixtetix.log")));
		}
	}

	public class CoreRuleTests
	{
		[Fact]
		public void QueueGateTakesOneAndToleratesExtraReleasesFromAnyThread()
		{
			IxteTixService.deQueue();
			IxteTixService.waitForQueue();
			bool second = false;
			Thread waiter = new Thread(delegate () { IxteTixService.waitForQueue(); second = true; });
			waiter.Start();
			Thread.Sleep(200);
			Assert.False(second);
			Thread releaser = new Thread(IxteTixService.deQueue);
			releaser.Start();
			Assert.True(waiter.Join(2000));
			IxteTixService.deQueue();
			IxteTixService.deQueue();
			IxteTixService.waitForQueue();
			IxteTixService.deQueue();
		}

		[Fact]
		public void TimesConvertWithoutZoneShiftExceptXmltvOffsets()
		{
			DateTime t = new DateTime(2005, 1, 18, 5, 0, 0);
			Assert.Equal(1106024400L, IxteTixService.UnixTime(t));
			Assert.Equal(t, IxteTixService.MakeTime(1106024400L));
			Assert.Equal(1106024400L, IxteTixService.UnixTimeFromDataDirect("2005-01-18T05:00:00Z"));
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
			Assert.Equal("Tom &amp; Jerry &lt;&#233;&gt;", IxteTixService.replaceXMLSpecialChar("Tom & Jerry <\u00e9>"));
		}
	}
}
