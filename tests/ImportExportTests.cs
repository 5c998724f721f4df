/*
 * Checks that ImportExport round-trips the replays and lineups tables through its files in a temp
 * aPath, how it treats a line with too many or too few fields, and that a failure in either
 * direction is logged; a second test checks the stream port against a hosted service. Rows reads
 * through the service's own OpenDatabase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Finisar.SQLite;
using IxteTix.Logger;
using Xunit;

namespace IxteTix.Tests
{
	[Collection("service")]
	public class ImportExportTests
	{
		[Fact]
		public void ExportThenImportRoundTripsAndANineFieldLineKeepsSevenColumns()
		{
			// A fresh folder with the schema; aPath and the logger point there before any database
			// access.
			string dir = Path.Combine(Path.GetTempPath(), "ixtetix-ie-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			File.Copy(Path.Combine(ServiceHost.Out, "ixtetix.sql"), Path.Combine(dir, "ixtetix.sql"));
			IxteTixService.aPath = dir;
			IxteTixService.IxteTixLogger = new FileLogger(Path.Combine(dir, "ixtetix.log"), false, true);
			// Ten columns for replays and four for lineups, the shapes the asserts read back.
			Rows("INSERT INTO replays VALUES ('Den', 'RTV1', 'Cable', '', '', '127.0.0.2', 5000, 'ISN1', '80', 'den')");
			Rows("INSERT INTO lineups VALUES ('Cable', 'Digital', 'CableA', '12345')");
			ImportExport.ExportRL();
			Rows("DELETE FROM replays; DELETE FROM lineups");
			ImportExport.ImportRL();
			Assert.Equal(new[] { "Den|RTV1|Cable|||127.0.0.2|5000|ISN1|80|den" }, Rows("SELECT * FROM replays"));
			Assert.Equal(new[] { "Cable|Digital|CableA|12345" }, Rows("SELECT * FROM lineups"));

			// A nine-field replays line: the row keeps its first seven fields, ISN2 and 80 are
			// dropped, and the last three columns come back empty.
			File.WriteAllText(Path.Combine(dir, "ixtetix.replays"), "Old,RTV2,Cable,,,127.0.0.3,4000,ISN2,80\n");
			ImportExport.ImportRL();
			Assert.Equal(new[] { "Old|RTV2|Cable|||127.0.0.3|4000|||" }, Rows("SELECT * FROM replays"));

			// A short line rolls the import back, and the error (like one of the export) is logged.
			File.WriteAllText(Path.Combine(dir, "ixtetix.lineups"), "Sat,Digital\n");
			// The two-field lineups line ends the import with IndexOutOfRangeException, and the
			// lineups table keeps its earlier row.
			ImportExport.ImportRL();
			Assert.Equal(new[] { "Cable|Digital|CableA|12345" }, Rows("SELECT * FROM lineups"));
			File.Delete(Path.Combine(dir, "ixtetix.replays"));
			// A folder named ixtetix.replays leaves the export unable to write that file, so it
			// logs an error.
			Directory.CreateDirectory(Path.Combine(dir, "ixtetix.replays"));
			ImportExport.ExportRL();
			// FileShare.ReadWrite lets the read open a log that a writer may still hold open.
			using (StreamReader log = new StreamReader(new FileStream(Path.Combine(dir, "ixtetix.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				string text = log.ReadToEnd();
				Assert.Contains("ImportRL(): System.IndexOutOfRangeException", text);
				Assert.Contains("ExportRL(): ", text);
			}
		}

		/// <summary>
		/// Opens through IxteTixService.OpenDatabase, so it reads the aPath database; every column
		/// is read with GetString, and a row becomes its fields joined by '|'. DELETE statements go
		/// through ExecuteReader too and give an empty list.
		/// </summary>
		static List<string> Rows(string sql)
		{
			List<string> rows = new List<string>();
			SQLiteConnection connection = IxteTixService.OpenDatabase();
			SQLiteCommand command = connection.CreateCommand();
			command.CommandText = sql;
			SQLiteDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				string[] fields = new string[reader.FieldCount];
				for (int i = 0; i < fields.Length; i++) fields[i] = reader.GetString(i);
				rows.Add(string.Join("|", fields));
			}
			connection.Close();
			return rows;
		}

		// The port check is the first client; the second must be accepted as well.
		[Fact]
		public void StreamPortAcceptsClientsInTurn()
		{
			using (ServiceHost host = new ServiceHost("StreamPort", "8930"))
			{
				ServiceHost.WaitForPort(8930);
				using (TcpClient second = new TcpClient("127.0.0.1", 8930))
				{
					// Output is searched for the second client's connect message.
					Assert.Contains("Client # 2 connected", host.Output("Client # 2 connected"));
				}
			}
		}
	}
}
