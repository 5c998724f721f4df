using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace IxteTix.Tests
{
	// Tests that bind the service's fixed ports run one at a time.
	[CollectionDefinition("service", DisableParallelization = true)]
	public class ServiceCollection
	{
	}

	/// <summary>
	/// Runs out/IxteTix.exe under mono-service as the README starts it, with its own registry folder
	/// seeded with the given configuration values, and an empty database.
	/// </summary>
	public class ServiceHost : IDisposable
	{
		public static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
		public readonly string Registry = Path.Combine(Path.GetTempPath(), "ixtetix-reg-" + Guid.NewGuid().ToString("N"));
		private Process process;
		private readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

		// What the service wrote to its console; waits up to ten seconds for the expected text.
		public string Output(string expected)
		{
			for (int i = 0; i < 100 && !Output().Contains(expected); i++) Thread.Sleep(100);
			return Output();
		}

		public string Output()
		{
			lock (output) return output.ToString();
		}

		public ServiceHost(params string[] settings) : this(settings, null)
		{
		}

		// With sql: the service starts on a database made from ixtetix.sql and then filled by sql.
		public ServiceHost(string[] settings, string sql)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			values["wirnsip"] = "127.0.0.1";
			values["ntpip"] = "127.0.0.61";
			values["dnsserver"] = "127.0.0.62";
			values["ssdpAddress"] = "239.77.0.1:1900";
			Dictionary<string, string> environment = new Dictionary<string, string>();
			for (int i = 0; i + 1 < settings.Length; i += 2)
			{
				// "env:NAME" settings go to the service's environment (http_proxy, no_proxy).
				(settings[i].StartsWith("env:") ? environment : values)[settings[i].Replace("env:", "")] = settings[i + 1];
			}
			// "plugins\\<DLL name>" settings go to the key Software\IxteTix\plugins ("0" turns a plugin off).
			foreach (string sub in new string[] { "configuration", "plugins" })
			{
				string key = Path.Combine(Registry, "LocalMachine/software/ixtetix/" + sub);
				Directory.CreateDirectory(key);
				using (StreamWriter w = new StreamWriter(Path.Combine(key, "values.xml")))
				{
					w.WriteLine("<values>");
					foreach (KeyValuePair<string, string> v in values)
					{
						if (v.Key.StartsWith("plugins\\") != (sub == "plugins")) continue;
						w.WriteLine("<value name=\"" + v.Key.Substring(v.Key.IndexOf('\\') + 1) + "\" type=\"string\">" + System.Security.SecurityElement.Escape(v.Value) + "</value>");
					}
					w.WriteLine("</values>");
				}
			}
			File.Delete(Path.Combine(Out, "ixtetix.db"));
			if (sql != null)
			{
				IxteTixService.aPath = Out;
				Finisar.SQLite.SQLiteConnection db = IxteTixService.OpenDatabase();
				Finisar.SQLite.SQLiteCommand command = db.CreateCommand();
				command.CommandText = sql;
				command.ExecuteNonQuery();
				db.Close();
			}
			ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Registry, "lock") + " IxteTix.exe");
			start.WorkingDirectory = Out;
			start.UseShellExecute = false;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
			start.EnvironmentVariables["no_proxy"] = "127.0.0.1";
			foreach (KeyValuePair<string, string> v in environment) start.EnvironmentVariables[v.Key] = v.Value;
			start.RedirectStandardOutput = true;
			foreach (KeyValuePair<string, string> v in environment) start.EnvironmentVariables[v.Key] = v.Value;
			process = Process.Start(start);
			process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			WaitForPort(8923);
		}

		// Waits up to ten seconds for a registry value to be written.
		public string Setting(string name, string expected)
		{
			for (int i = 0; i < 100 && Setting(name) != expected; i++) Thread.Sleep(100);
			return Setting(name);
		}

		public string Setting(string name)
		{
			string xml = File.ReadAllText(Path.Combine(Registry, "LocalMachine/software/ixtetix/configuration/values.xml"));
			int at = xml.IndexOf("name=\"" + name + "\"");
			if (at < 0) return null;
			int start = xml.IndexOf('>', at) + 1;
			return xml.Substring(start, xml.IndexOf('<', start) - start);
		}

		public static string Get(string url)
		{
			using (WebClient client = new WebClient())
			{
				client.Proxy = null;
				return client.DownloadString(url);
			}
		}

		public static void WaitForPort(int port)
		{
			for (int i = 0; i < 300; i++)
			{
				try
				{
					using (TcpClient c = new TcpClient("127.0.0.1", port)) return;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			throw new TimeoutException("nothing listens on port " + port);
		}

		// SIGTERM, as the README stops the service; mono-service then runs OnStop.
		public void Stop()
		{
			if (process.HasExited) return;
			Process.Start("kill", "-TERM " + process.Id).WaitForExit();
			if (!process.WaitForExit(15000)) process.Kill();
		}

		public void Dispose()
		{
			Stop();
			process.WaitForExit(5000);
		}
	}
}
