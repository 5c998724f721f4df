/*
 * Drives the configuration pages on port 8923 and the main pages on port 80 of a hosted service,
 * checking the pages' replies and, after Stop, the settings the service kept. Each test starts its
 * host through Started, which waits for running before any request. Pages that change in the
 * background are polled with GetUntil, and log messages with LogUntil from a saved length. Form
 * values go in URL-encoded, and the asserts check they are decoded before saving and HTML-escaped
 * when shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace IxteTix.Tests
{
	// The web configuration pages (ServerManagement, ChannelRemap, RemoteControl) through the running service.
	[Collection("service")]
	public class ManagePagesTests
	{
		const string Config = "http://127.0.0.1:8923/manage/";
		const string Main = "http://127.0.0.1/manage/";

		// The service once it has finished starting (a restart or update asked for earlier would race its start).
		static ServiceHost Started()
		{
			ServiceHost host = new ServiceHost();
			// The returned value is not checked here.
			host.Setting("running", "1");
			return host;
		}

		// Waits up to ten seconds for a page to contain the text.
		static string GetUntil(string url, string text)
		{
			string page = "";
			// 50 tries with 200 ms pauses. A WebException, as while a server restarts, counts as a
			// page without the text, and the last page is returned even without it so the caller's
			// assert fails.
			for (int i = 0; i < 50 && !page.Contains(text); i++)
			{
				try { page = ServiceHost.Get(url); } catch (WebException) { }
				if (!page.Contains(text)) Thread.Sleep(200);
			}
			return page;
		}

		[Fact]
		public void ReplaysAreAddedRefusedOnBadTypeAndDeleted()
		{
			using (Started())
			{
				Assert.Contains("NAME=\"serial\"", ServiceHost.Get(Config + "ConfigureReplays"));
				// 'Den+%26+Co' decodes to "Den & Co", which the list shows as "Den &amp; Co".
				Assert.Contains("New Replay added.", ServiceHost.Get(Config + "ConfigureReplays?name=Den+%26+Co&serial=RTV1&ipaddress=127.0.0.2&type=4000&lineup1=&lineup2=&lineup3=&UPDATE=UPDATE"));
				// A non-numeric type ends in WebException, and the list check below shows nothing
				// was stored.
				Assert.Throws<WebException>(() => ServiceHost.Get(Config + "ConfigureReplays?name=Bad&serial=RTV2&type=abc"));
				string list = ServiceHost.Get(Config + "ConfigureReplays");
				Assert.Contains("<TD>Den &amp; Co</TD>", list);
				Assert.DoesNotContain("Bad", list);
				Assert.Contains("Replay Deleted.", ServiceHost.Get(Config + "ConfigureReplays?name=Den+%26+Co&delete=true"));
				Assert.DoesNotContain("Den", ServiceHost.Get(Config + "ConfigureReplays"));
			}
		}

		[Fact]
		public void PpvDriversAreAddedAndDeleted()
		{
			using (Started())
			{
				Assert.Contains("New PPV Driver added.", ServiceHost.Get(Config + "ConfigurePPV?driver=DISH&provider=My+Dish&timezone=EST&UPDATE=UPDATE"));
				Assert.Contains("ConfigurePPV?driver=DISH&delete=true", ServiceHost.Get(Config + "ConfigurePPV"));
				Assert.Contains("PPV Driver Deleted.", ServiceHost.Get(Config + "ConfigurePPV?driver=DISH&delete=true"));
				Assert.DoesNotContain("driver=DISH", ServiceHost.Get(Config + "ConfigurePPV"));
			}
		}

		[Fact]
		public void SettingsPagesSaveDecodedValuesAndPoopliTurnsOff()
		{
			using (ServiceHost host = Started())
			{
				ServiceHost.Get(Config + "ConfigureIxtetix?wirnsip=127.0.0.1&dnsserver=127.0.0.62&dopoopli=TRUE&UPDATE=UPDATE");
				Assert.Contains("NAME=\"dopoopli\" CHECKED", ServiceHost.Get(Config + "ConfigureIxtetix"));
				// A second save without dopoopli turns it off, so the box is then written with
				// VALUE and without CHECKED.
				Assert.Contains("Configuration updated.", ServiceHost.Get(Config + "ConfigureIxtetix?wirnsip=127.0.0.1&dnsserver=127.0.0.63&UPDATE=UPDATE"));
				Assert.Contains("NAME=\"dopoopli\" VALUE", ServiceHost.Get(Config + "ConfigureIxtetix"));
				// '+' and the %-escapes decode to "joe smith" and "a&b%c".
				ServiceHost.Get(Config + "ConfigureDataDirect?datadirectlogin=joe+smith&datadirectpassword=a%26b%25c&UPDATE=UPDATE");
				Assert.Contains("VALUE=\"joe smith\"", ServiceHost.Get(Config + "ConfigureDataDirect"));
				// Settings are read after Stop: dopoopli is kept as "false", and the password
				// reads back as a&amp;b%c.
				host.Stop();
				Assert.Equal("false", host.Setting("dopoopli"));
				Assert.Equal("127.0.0.63", host.Setting("dnsserver"));
				Assert.Equal("a&amp;b%c", host.Setting("datadirectpassword"));
			}
		}

		// The tray writes the login while the service runs: the service takes it at once, and its stop keeps it.
		[Fact]
		public void LoginTakesTheTraysNewUserAndStopKeepsIt()
		{
			using (ServiceHost host = Started())
			{
				string values = Path.Combine(host.Registry, "LocalMachine/software/ixtetix/configuration/values.xml");
				// The login pair goes into the service's registry file before its closing tag
				// while the service runs.
				File.WriteAllText(values, File.ReadAllText(values).Replace("</values>", "<value name=\"LoginUser\" type=\"string\">tray</value><value name=\"LoginPassword\" type=\"string\">p4ss</value></values>"));
				Assert.Contains("Logged in.", ServiceHost.Get(Main + "Login?user=tray&password=p4ss"));
				Assert.Contains("Login failed.", ServiceHost.Get(Main + "Login?user=tray&password=wrong"));
				host.Stop();
				Assert.Equal("0", host.Setting("running"));
				Assert.Equal("tray", host.Setting("LoginUser"));
				Assert.Equal("p4ss", host.Setting("LoginPassword"));
			}
		}

		[Fact]
		public void RemapFormPostRewritesTheCsv()
		{
			using (Started())
			{
				string csv = Path.Combine(ServiceHost.Out, "remapchan.csv");
				// Deleted first so the file is written by the post alone.
				File.Delete(csv);
				Assert.Contains("<FORM METHOD=\"POST\">", ServiceHost.Get(Main + "ConfigureRemap"));
				using (WebClient client = new WebClient())
				{
					// A null proxy sends the post straight to 127.0.0.1.
					client.Proxy = null;
					// Two rows in one form: 5 "AB C" to 7 "X&Y", and a row for 6 with an empty
					// newchan.
					Assert.Contains("Channel Remapping updated", client.UploadString(Main + "ConfigureRemap", "oldchan=5&newchan=7&oldcs=AB+C&newcs=X%26Y&oldchan=6&newchan=&oldcs=Q&newcs=R&UPDATE=UPDATE"));
				}
				string[] lines = File.ReadAllLines(csv);
				// The file ends with the decoded first row.
				Assert.Equal("5,AB C,7,X&Y", lines[lines.Length - 1]);
				Assert.True(File.Exists(csv + ".bak"));
			}
		}

		[Fact]
		public void RemapPageShowsTheCsvsMappingPastBlankAndShortLines()
		{
			string csv = Path.Combine(ServiceHost.Out, "remapchan.csv");
			// A comment, a full mapping, a blank line and a two-field line; the page must still
			// show new channel 9 for 7,KAAA.
			File.WriteAllText(csv, "#FORMAT old_channel,old_callsign,new_channel,new_callsign\n7,KAAA,9,KZZZ\n\n8,KBBB\n");
			// Station 10001 with callSign KAAA on channel 7 of a lineup, so the remap page has a
			// row for it.
			using (ServiceHost host = new ServiceHost(new string[0], "INSERT INTO stations (id, callSign, name) VALUES (10001, 'KAAA', 'Station A'); INSERT INTO lineupmaps (name, station, channel) VALUES ('Comcast', 10001, 7);"))
			{
				host.Setting("running", "1");
				Assert.Contains("NAME=newchan TYPE=\"TEXT\" VALUE=\"9\"", ServiceHost.Get(Main + "ConfigureRemap"));
			}
			// Removed so later hosted runs do not read it.
			File.Delete(csv);
		}

		[Fact]
		public void GuideUpdateLoadsTheNewReplayAndTheRemoteSendsItsCodes()
		{
			// Filled by the listener thread, so each access locks it.
			List<string> codes = new List<string>();
			using (Started())
			using (HttpListener recorder = new HttpListener())
			{
				ServiceHost.Get(Config + "ConfigureReplays?name=Den&serial=RTV1&ipaddress=127.0.0.2&type=4000&UPDATE=UPDATE");
				// The update loads the replay just added; the remote page is polled until it lists
				// the replay's address.
				Assert.Contains("Manual Guide update initiated.", ServiceHost.Get(Config + "GuideUpdate"));
				string remote = GetUntil("http://127.0.0.1/remote/ShowRemote", "VALUE=\"127.0.0.2\"");
				Assert.Contains("VALUE=\"127.0.0.2\"", remote);
				Assert.Contains("name=\"K181\" value=\"1\"", remote);
				// The listener takes the replay's address and port 80 and records each request's
				// path and cioc value.
				recorder.Prefixes.Add("http://127.0.0.2:80/");
				recorder.Start();
				// Background thread: once the listener is disposed, GetContext throws and the loop
				// ends quietly.
				new Thread(delegate ()
				{
					try
					{
						while (true)
						{
							HttpListenerContext c = recorder.GetContext();
							lock (codes) codes.Add(c.Request.Url.AbsolutePath + "?" + c.Request.QueryString["cioc"]);
							c.Response.Close();
						}
					}
					catch (Exception) { }
				}) { IsBackground = true }.Start();
				// One key K181_K932; the service answers 204 and must have sent two cioc messages,
				// 181 then 32, by then, since nothing waits afterwards.
				WebRequest request = WebRequest.Create("http://127.0.0.1/remote/SendCode?replay=127.0.0.2&K181_K932=1");
				request.Proxy = null;
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				{
					Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
				}
				lock (codes) Assert.Equal(new[] { "/httputils-sendciomessage?181", "/httputils-sendciomessage?32" }, codes.ToArray());
			}
		}

		[Fact]
		public void RestartsRestartAndThePagesAnswerAgain()
		{
			using (Started())
			{
				string log = Path.Combine(ServiceHost.Out, "ixtetix.log");
				// The log length now, so LogUntil searches only what the restarts add.
				int from = File.ReadAllText(log).Length;
				Assert.Contains("Guide server is only available", ServiceHost.Get(Config + "GuideServer"));
				Assert.Contains("IxteTix Server is restarting.", ServiceHost.Get(Config + "RestartIxtetixServer"));
				// Waits for the restart in the log, then for the main pages to serve a form again.
				Assert.Contains("Starting new IxteTix Server.", LogUntil(log, from, "Starting new IxteTix Server."));
				Assert.Contains("FORM", GetUntil(Main + "ConfigureRemap", "FORM"));
				Assert.Contains("Configuration Server is restarting.", ServiceHost.Get(Config + "RestartConfigServer"));
				// The same wait for the configuration server, then for its pages on 8923.
				Assert.Contains("Creating new configuration server.", LogUntil(log, from, "Creating new configuration server."));
				Assert.Contains("FORM", GetUntil(Config + "ConfigureIxtetix", "FORM"));
			}
		}

		// Waits up to fifteen seconds for the log, from the given length on, to contain the text.
		static string LogUntil(string log, int from, string text)
		{
			string added = "";
			// 150 tries 100 ms apart; Substring(from) needs the log not to have shrunk below from,
			// or it throws ArgumentOutOfRangeException.
			for (int i = 0; i < 150 && !added.Contains(text); i++)
			{
				Thread.Sleep(100);
				added = File.ReadAllText(log).Substring(from);
			}
			return added;
		}
	}
}
