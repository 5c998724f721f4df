using System;
using System.IO;
using System.Xml;
using Finisar.SQLite;
using Microsoft.Win32;
using Xunit;
using IxteTix.DataDirect;
using IxteTix.Logger;
using IxteTix.PPV.DirecTVSports;

namespace IxteTix.Tests
{
    [Collection("service")] // in-process tests move IxteTixService.aPath
    public class GuideDataTests
    {
        /// <summary>
        /// The GUID in "N" format gives 32 hex digits with no dashes, so each test gets its own
        /// folder. The copied ixtetix.sql comes from the test binaries' directory, and File.Copy
        /// throws if it is missing there.
        /// </summary>
        private static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "guidedata" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ixtetix.sql"), Path.Combine(dir, "ixtetix.sql"));
            return dir;
        }

        [Fact]
        public void ConvertReadsXtvdAndLeavesEmptySectionsEmpty()
        {
            // The path is set before Convert runs, because the messages file is written under it
            // and read back below.
            IxteTixService.aPath = NewFolder();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<xtvdResponse><messages><message>first</message><message>second</message></messages>" +
                "<xtvd xmlns='urn:TMSWebServices' schemaVersion='1.3'><stations><station id='10001'><callSign>WAAA</callSign></station></stations>" +
                "<lineups><lineup name='Cable' device='X'/></lineups><schedules/>" +
                "<programs><program id='EP1'><runTime>PT01H00M</runTime><showType>Series</showType></program></programs>" +
                "<genres><programGenre program='EP1'><genre><class>Drama</class></genre></programGenre></genres></xtvd></xtvdResponse>");
            // The messages element comes first and the xtvd element second. Convert takes an
            // object, and a plain string fails with InvalidCastException, as the last assertion
            // checks.
            XmlNode[] result = new XmlNode[] { doc.DocumentElement.ChildNodes[0], doc.DocumentElement.ChildNodes[1] };

            DataDirectListings listings = new DataDirectListings();
            listings.Convert(result);

            Xtvd x = listings.xtvdDocument.xtvd;
            Assert.Equal("WAAA", x.stations.station[0].callSign);
            Assert.Equal("10001", x.stations.station[0].id);
            // An empty lineup, an empty schedules element and an absent productionCrew section
            // must still give empty collections. Assert.Empty fails on null, so a null collection
            // would fail the test.
            Assert.Empty(x.lineups.lineup[0].map);
            Assert.Empty(x.schedules.schedule);
            Assert.Equal("PT01H00M", x.programs.program[0].runtime);
            Assert.Equal("Series", x.programs.program[0].showtype);
            Assert.Equal("Drama", x.genres.programGenre[0].genre[0].genreclass);
            Assert.Empty(x.productionCrew.crew);
            // The messages are written one per line, in document order.
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(IxteTixService.aPath + "\\zap2it.messages"));
            Assert.Throws<InvalidCastException>(() => new DataDirectListings().Convert("not a reply"));
        }

        [Fact]
        public void DTVSportsFetchesFileUrlsAndStoresThroughImportPPVData()
        {
            string dir = NewFolder();
            IxteTixService.aPath = dir;
            // The logger writes into the test folder so that GetDTVSports has somewhere to log.
            IxteTixService.IxteTixLogger = new FileLogger(dir + "\\ixtetix.log", false, true);
            File.WriteAllText(Path.Combine(dir, "st.txt"), "701|PV701\n");
            // The trailing CRLF and the empty line check that blank lines in the programs file are
            // skipped.
            File.WriteAllText(Path.Combine(dir, "pr.txt"), "P1|SH1|NBA League Pass|Basketball|2005|A B|Games|3\r\n\r\n");
            // Two airings. DTV701 resolves through the lineup row below to station 20001. DTV999
            // has no lineup row, so only one schedule is expected.
            File.WriteAllText(Path.Combine(dir, "ep.txt"), "DTV701|12800|3600|7200|P1\nDTV999|12800|3600|7200|P1\n");
            RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\ppv");
            key.SetValue("DTVSportsStationsURL", new Uri(Path.Combine(dir, "st.txt")).AbsoluteUri);
            key.SetValue("DTVSportsProgramsURL", new Uri(Path.Combine(dir, "pr.txt")).AbsoluteUri);
            key.SetValue("DTVSportsEpisodesURL", new Uri(Path.Combine(dir, "ep.txt")).AbsoluteUri);
            SQLiteConnection cnn = IxteTixService.OpenDatabase();
            SQLiteCommand cmd = cnn.CreateCommand();
            // The expected station 20001 and channel 701 come from this lineup row.
            cmd.CommandText = "INSERT INTO lineupmaps VALUES ('DirecTV','20001','701',NULL,'2000-06-19',NULL,NULL,NULL)";
            cmd.ExecuteNonQuery();
            cnn.Close();

            DTVSports.GetDTVSports();

            Assert.Single(DTVSports.aStations);
            cnn = IxteTixService.OpenDatabase();
            cmd = cnn.CreateCommand();
            cmd.CommandText = "SELECT p.series, p.title, p.showType, s.station, s.unixduration, s.duration FROM programs p, schedules s WHERE s.program = p.id";
            SQLiteDataReader r = cmd.ExecuteReader();
            Assert.True(r.Read());
            // Worked values: series SH1 is stored as H1, category Basketball as showType Sports,
            // and 7200 seconds as PT02H00M.
            Assert.Equal(new[] { "H1", "NBA League Pass", "Sports", "20001", "7200", "PT02H00M" },
                new[] { r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5) });
            Assert.False(r.Read());
            r.Close();
            cnn.Close();

            // A program without a series id rolls the program table back (P1 stays) and frees the database for the
            // airings; a malformed airing is skipped and the channel keeps its station.
            File.WriteAllText(Path.Combine(dir, "pr.txt"), "P2||Other|Basketball|2005|A B|More|3\n");
            // The first airing has an empty time, so it is skipped. The second adds time 12801
            // next to the earlier 12800, which gives the two schedules counted below.
            File.WriteAllText(Path.Combine(dir, "ep.txt"), "DTV701||3600|7200|P1\nDTV701|12801|3600|7200|P1\n");
            DTVSports.GetDTVSports();
            Assert.Equal("NBA League Pass:20001:701", Scalar("SELECT p.title || ':' || s.station || ':' || m.channel FROM programs p, schedules s, lineupmaps m WHERE s.program = p.id AND m.station = s.station"));
            Assert.Equal("1", Scalar("SELECT count(*) FROM programs"));
            Assert.Equal("2", Scalar("SELECT count(*) FROM schedules"));

            // A failing insert of airings closes their connection, so the next step finds the database free.
            Scalar("CREATE TRIGGER fail BEFORE INSERT ON schedules BEGIN SELECT RAISE(ABORT, 'insert failed'); END");
            DTVSports.GetDTVSports();
            Scalar("DROP TRIGGER fail");
            // The trigger aborts every insert into schedules, so the count stays at 2. Dropping
            // the trigger afterwards only succeeds if no connection still holds the database.
            Assert.Equal("2", Scalar("SELECT count(*) FROM schedules"));
        }

        /// <summary>
        /// Each query gets its own connection, closed at once, so no handle is left open between
        /// steps. Convert.ToString of the null result of a CREATE or DROP gives an empty string.
        /// </summary>
        private static string Scalar(string sql)
        {
            SQLiteConnection cnn = IxteTixService.OpenDatabase();
            SQLiteCommand cmd = cnn.CreateCommand();
            cmd.CommandText = sql;
            object value = cmd.ExecuteScalar();
            cnn.Close();
            return Convert.ToString(value);
        }
    }
}
