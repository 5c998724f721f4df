/*
 * Serves the HTML pages of a small management web interface and applies the settings that are
 * submitted back through them. HandleMessage parses the request line, sends the path to one page
 * method, and appends that method's HTML after the shared header, whose status placeholder is
 * filled from IxteTixService.ixtetixStatus. The configuration pages use GET forms that submit to
 * their own path. A request without a query string renders the form, and a request with one
 * applies the values to the SQLite database, to IxteTixService.config or to the registry. Database
 * work is done under IxteTixService.connectionLock, on a connection that is opened and closed for
 * each step. A guide update runs on a background thread, which changes the shared status string
 * shown in later page headers.
 */
using System;
using System.Data;
using System.Web;
using Finisar.SQLite;
using System.Threading;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace IxteTix
{
        /// <summary>
        /// Each page method is called on the instance that received the request, so the
        /// updateThread field is per instance, while the three static settings and the two static
        /// constants are shared by every instance.
        /// </summary>
        public class ServerManagmentPlugin
        {
                /// <summary>
                /// Holds the most recent manual guide-update thread so UpdateGuide can refuse to
                /// start a second one while it is alive; it stays null until the first update is
                /// requested.
                /// </summary>
                private Thread updateThread = null;
                /// <summary>
                /// Set through SetRNSIP; SetRNSPort and SetDelimeter fill the next two statics the
                /// same way. All three are static, so a value set through any instance is seen by
                /// all of them.
                /// </summary>
                private static string rnsip;
                private static int rnsport;
                private static string delimeter;
                /// <summary>
                /// Both values are fixed and are only returned by GetHTTPCapabilities and
                /// GetHTTPVersion.
                /// </summary>
                private static int CAP_HANDLES_BOTH = 0;
                private static int VERSION_HANDLES_BOTH = 12;
                public ServerManagmentPlugin() {}
                /// <summary>
                /// Returns 0, taken from the static field CAP_HANDLES_BOTH.
                /// </summary>
                public int GetHTTPCapabilities()
                        {
                                return CAP_HANDLES_BOTH;
                        }

                public int GetHTTPVersion()
                        {
                                return VERSION_HANDLES_BOTH;
                        }

                /// <summary>
                /// Lists the 11 paths this handler answers, and each one matches a case in
                /// HandleMessage. Adding a page means adding its path to this array (and growing
                /// the array size) as well as adding a switch case there.
                /// </summary>
                public string[] GetHTTPRequests()
                        {
                           string[] hr = new string[11];
                           hr[0] = "/manage/ConfigureIxtetix";
                           hr[1] = "/manage/ConfigureReplays";
                           hr[2] = "/manage/ConfigureDataDirect";
                           hr[3] = "/manage/ConfigurePPV";
                           hr[4] = "/manage/GuideUpdate";
                           hr[5] = "/manage/index";
                           hr[6] = "/manage/GuideServer";
                           hr[7] = "/manage/RestartIxtetixServer";
                           hr[8] = "/manage/RestartConfigServer";
                           hr[9] = "/manage/ViewLogFile";
                           hr[10] = "/manage/ConfigureUpdater";
                           return hr;
                        }

                /// <summary>
                /// Writes a static field, so the value is shared by every instance rather than just
                /// this one.
                /// </summary>
                public void SetRNSIP(string l_rnsIp)
                        {
                                rnsip = l_rnsIp;
                        }

                public void SetRNSPort(int l_rnsPort)
                        {
                                rnsport = l_rnsPort;
                        }

                public void SetDelimeter(string l_delimeter)
                        {
                                delimeter = l_delimeter;
                        }

                /// <summary>
                /// Makes a value usable inside a single-quoted SQL string literal by doubling every
                /// apostrophe, so "it's" becomes "it''s". A null value becomes an empty string, so
                /// the INSERT statements below store '' rather than failing on a null
                /// concatenation.
                /// </summary>
                private static string SqlText(string value)
                        {
                                // Form fields that never appear in the query keep their ""
                                // defaults, so in this file null only comes from a direct caller.
                                if(value == null)
                                        {
                                                return "";
                                        }
                                // Only apostrophes are changed, so the value must be placed
                                // between single quotes in the SQL text.
                                return value.Replace("'", "''");
                        }

                /// <summary>
                /// Runs on the background thread started by UpdateGuide. It sets the shared status,
                /// starts the service's update and then blocks until the service reports that the
                /// update is finished.
                /// </summary>
                private void DoGuideUpdate()
                        {
                                // Every page rendered while this runs shows this text, because
                                // HandleMessage puts ixtetixStatus into the header of each
                                // response.
                                IxteTixService.ixtetixStatus = "UPDATING GUIDE";
                                IxteTixService.UpdateGuide();
                                // Polls every 5 seconds. The thread stays alive until the
                                // service's update ends, and that is what makes UpdateGuide turn
                                // down a second request in the meantime.
                                while(IxteTixService.IsGuideUpdating())
                                        {
                                                Thread.Sleep(5000);
                                        }
                                // Resets the status only after polling ends. If UpdateGuide or
                                // IsGuideUpdating throws, this line is skipped and the status
                                // keeps its previous text.
                                IxteTixService.ixtetixStatus = "IDLE";
                        }

                /// <summary>
                /// Returns at once with a short HTML message and never waits for the update.
                /// Whether a new thread starts depends only on whether the previous one is still
                /// alive.
                /// </summary>
                private string UpdateGuide()
                        {

                                // Null covers the first request, and IsAlive false covers a
                                // finished update, so only a running update blocks a new one.
                                if(updateThread == null || !updateThread.IsAlive)
                                        {
                                                ThreadStart starter = new ThreadStart(DoGuideUpdate);
                                                updateThread = new Thread(starter);
                                                // As a background thread it does not keep the
                                                // process running when the foreground threads end.
                                                updateThread.IsBackground = true;
                                                updateThread.Start();
                                                return "<FONT FACE=\"Verdana\" SIZE=\"2\">Manual Guide update initiated.</FONT>";
                                        }
                                else
                                        {
                                                return "<FONT FACE=\"Verdana\" SIZE=\"2\">Another update is currently running.  Refusing to start another.</FONT>";
                                        }
                        }

                /// <summary>
                /// With no query string it renders the list of stored replays plus an add form.
                /// With a query it either deletes one row or inserts one row, decided by whether a
                /// "delete" key appears. Query pairs are handled left to right, so a field only
                /// counts if it comes before "delete".
                /// </summary>
                private string UpdateReplaysConfiguration(string requestValues)
                        {
                                string name = "";
                                string serial = "";
                                string address = "";
                                string lineup1 = "";
                                string lineup2 = "";
                                string lineup3 = "";
                                // The default used when the query has no "type" pair; the form
                                // offers the values 5000 and 4000.
                                int type = 5000;
                                // Null means the path had no '?', as passed by HandleMessage. An
                                // empty string after '?' still takes this branch and inserts a row
                                // of empty values with type 5000.
                                if(requestValues != null)
                                        {
                                                // Each pair is split on its first and later '='
                                                // characters, and only the text up to the second '='
                                                // is used as the value. A pair without '=' throws on
                                                // val[1], and HandleMessage then returns a 500
                                                // response.
                                                string[] vars = requestValues.Split('&');
                                                foreach(string var in vars)
                                                        {
                                                                string[] val = var.Split('=');
                                                                switch(val[0])
                                                                        {
                                                                                // The delete runs as soon as the key is seen and
                                                                                // uses the name parsed so far. With
                                                                                // "name=A%20B&delete=true" it removes rows named "A
                                                                                // B", while "delete=true&name=A" deletes rows whose
                                                                                // name is empty. The value of "delete" is never
                                                                                // read.
                                                                                case "delete":
                                                                                        lock(IxteTixService.connectionLock)
                                                                                                        {
                                                                                                                SQLiteConnection dbcon = IxteTixService.OpenDatabase();
                                                                                                                SQLiteCommand dbcmd = dbcon.CreateCommand();
                                                                                                                // Every replay with this exact name is removed,
                                                                                                                // since the name is the only condition.
                                                                                                                dbcmd.CommandText = "DELETE FROM replays WHERE name='" + SqlText(name) + "'";
                                                                                                                dbcmd.ExecuteNonQuery();
                                                                                                                dbcon.Close();
                                                                                                        }
                                                                                        // Returning here stops parsing, so any pairs after
                                                                                        // "delete" are ignored and no insert happens.
                                                                                        return "<FONT FACE=\"Verdana\" SIZE=\"2\">Replay Deleted.</FONT>";
                                                                                case "name":
                                                                                        // UrlDecode turns "+" and %XX sequences back into
                                                                                        // text, so "Living+Room" is stored as "Living Room".
                                                                                        name = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "serial":
                                                                                        serial = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "ipaddress":
                                                                                        address = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "lineup1":
                                                                                        lineup1 = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "lineup2":
                                                                                        lineup2 = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "lineup3":
                                                                                        lineup3 = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "type":
                                                                                        // A non-numeric type throws here before anything is
                                                                                        // written, and the request ends as a 500 response.
                                                                                        type = Int32.Parse(HttpUtility.UrlDecode(val[1]));
                                                                                        break;
                                                                        }
                                                        }
                                                // An insert runs for any non-null query without
                                                // "delete", including the form's own submit, which
                                                // also sends UPDATE=UPDATE. That pair falls through
                                                // the switch and is ignored.
                                                lock(IxteTixService.connectionLock)
                                                        {
                                                                SQLiteConnection dbcon = IxteTixService.OpenDatabase();
                                                                SQLiteCommand dbcmd = dbcon.CreateCommand();
                                                                // Text columns are quoted and escaped by SqlText,
                                                                // while type is written unquoted because it was
                                                                // already parsed as an int.
                                                                dbcmd.CommandText = "INSERT INTO replays (name, serialnumber, lineup1, lineup2, lineup3, ipaddress, type) VALUES('" + SqlText(name) + "', '" + SqlText(serial) + "', '" + SqlText(lineup1) + "', '" + SqlText(lineup2) + "', '" + SqlText(lineup3) + "', '" + SqlText(address) + "', " + type + ")";
                                                                dbcmd.ExecuteNonQuery();
                                                                dbcon.Close();
                                                        }
                                                return "<FONT FACE=\"Verdana\" SIZE=\"2\">New Replay added.</FONT>";
                                        }
                                else
                                        {
                                                // The list view reads the replays and lineups tables
                                                // in two separate locked blocks, each with its own
                                                // connection.
                                                string resp = "<TABLE BORDER=\"1\"><TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">Configured Replays</FONT></TD></TR>";
                                                lock(IxteTixService.connectionLock)
                                                        {
                                                                SQLiteConnection dbcon = IxteTixService.OpenDatabase();
                                                                SQLiteCommand dbcmd = dbcon.CreateCommand();
                                                                // Column 0 of each row is read as the replay name,
                                                                // both for display and for the delete link. This
                                                                // relies on the name being the first column of the
                                                                // table.
                                                                dbcmd.CommandText = "SELECT * FROM replays";
                                                                IDataReader dbreader = dbcmd.ExecuteReader();
                                                                while(dbreader.Read())
                                                                        {
                                                                                // The name is URL-encoded for the query string and
                                                                                // then HTML-encoded for the attribute. A name "A&B"
                                                                                // becomes "A%26B" in the link, so clicking it sends
                                                                                // back name=A%26B followed by delete=true, which is
                                                                                // the order the delete case needs.
                                                                                resp += "<TR><TD>" + HttpUtility.HtmlEncode(dbreader.GetString(0)) + "</TD><TD><A HREF=\"/manage/ConfigureReplays?name=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(dbreader.GetString(0))) + "&delete=true\"><FONT FACE=\"Verdana\" COLOR=\"BLACK\" SIZE=\"2\">Delete</FONT></A></TD></TR>";
                                                                        }
                                                                dbreader.Close();
                                                                dbcon.Close();
                                                                resp += "</TABLE>";
                                                        }
                                                // The first option has an empty value, so choosing
                                                // "None" stores an empty string for that lineup.
                                                string lineups = "\n<OPTION VALUE=\"\">None\n";
                                                lock(IxteTixService.connectionLock)
                                                        {
                                                                SQLiteConnection db_con = IxteTixService.OpenDatabase();
                                                                SQLiteCommand db_cmd = db_con.CreateCommand();
                                                                db_cmd.CommandText = "SELECT name FROM lineups";
                                                                IDataReader db_reader = db_cmd.ExecuteReader();
                                                                while(db_reader.Read())
                                                                        {
                                                                                // Each lineup name becomes one option, with its
                                                                                // value and label both HTML-encoded. The same option
                                                                                // list is used in all three lineup selects of the
                                                                                // form.
                                                                                lineups += "<OPTION VALUE=\"" + HttpUtility.HtmlEncode(db_reader.GetString(0)) + "\">" + HttpUtility.HtmlEncode(db_reader.GetString(0)) + "\n";
                                                                        }
                                                                db_reader.Close();
                                                                db_con.Close();
                                                                resp += "</TABLE>";
                                                        }
                                                // The field names in this form (name, serial,
                                                // ipaddress, type, lineup1 to lineup3) must match
                                                // the switch cases above, or submitted values are
                                                // silently ignored.
                                                resp += "<FORM METHOD=\"GET\"><TABLE><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Name:</FONT></TD><TD><INPUT TYPE=\"text\" NAME=\"name\" VALUE=\"\"></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Serial Number:</FONT></TD><TD><INPUT TYPE=\"text\" NAME=\"serial\" VALUE=\"\"></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">IP Address:</FONT></TD><TD><INPUT TYPE=\"text\" NAME=\"ipaddress\" VALUE=\"\"></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Type:</FONT></TD><TD><SELECT NAME=\"type\"><OPTION VALUE=\"5000\">RTV 5000<OPTION VALUE=\"4000\">RTV 4000</SELECT></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Lineup 1 (Offset 0):</FONT></TD><TD><SELECT NAME=\"lineup1\">" + lineups + "</SELECT></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Lineup 2 (Offset 1000):</FONT></TD><TD><SELECT NAME=\"lineup2\">" + lineups + "</SELECT></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Lineup 3 (Offset 2000):</FONT></TD><TD><SELECT NAME=\"lineup3\">" + lineups + "</SELECT></TD></TR><TR><TD COLSPAN=\"2\" ALIGN=\"RIGHT\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";
                                                return resp;
                                        }
                        }

                /// <summary>
                /// Follows the same pattern as the replay page for the ppv table. A query
                /// containing "delete" removes rows by the driver parsed so far, and any other
                /// non-null query inserts one row of driver, provider and timezone.
                /// </summary>
                private string UpdatePPVConfiguration(string requestValues)
                        {
                                string driver = "";
                                string provider = "";
                                string timezone = "";
                                if(requestValues != null)
                                        {
                                                string[] vars = requestValues.Split('&');
                                                foreach(string var in vars)
                                                        {
                                                                string[] val = var.Split('=');
                                                                switch(val[0])
                                                                        {
                                                                                // As with replays, the generated link lists driver
                                                                                // before delete=true, so the driver is known when
                                                                                // the delete runs.
                                                                                case "delete":
                                                                                        lock(IxteTixService.connectionLock)
                                                                                                        {
                                                                                                                SQLiteConnection dbcon = IxteTixService.OpenDatabase();
                                                                                                                SQLiteCommand dbcmd = dbcon.CreateCommand();
                                                                                                                // Every ppv row whose driver equals the parsed value
                                                                                                                // is removed.
                                                                                                                dbcmd.CommandText = "DELETE FROM ppv WHERE driver='" + SqlText(driver) + "'";
                                                                                                                dbcmd.ExecuteNonQuery();
                                                                                                                dbcon.Close();
                                                                                                        }
                                                                                        return "<FONT FACE=\"Verdana\" SIZE=\"2\">PPV Driver Deleted.</FONT>";
                                                                                case "driver":
                                                                                        driver = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "provider":
                                                                                        provider = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "timezone":
                                                                                        timezone = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                        }
                                                        }
                                                lock(IxteTixService.connectionLock)
                                                        {
                                                                SQLiteConnection dbcon = IxteTixService.OpenDatabase();
                                                                SQLiteCommand dbcmd = dbcon.CreateCommand();
                                                                // No column list is given, so the three values must
                                                                // match the ppv table's column count and order.
                                                                dbcmd.CommandText = "INSERT INTO ppv VALUES('" + SqlText(driver) + "', '" + SqlText(provider) + "', '" + SqlText(timezone) + "')";
                                                                dbcmd.ExecuteNonQuery();
                                                                dbcon.Close();
                                                        }
                                                return "<FONT FACE=\"Verdana\" SIZE=\"2\">New PPV Driver added.</FONT>";
                                        }
                                else
                                        {
                                                // The first column of each ppv row is shown and used
                                                // as the delete key.
                                                string resp = "<TABLE BORDER=\"1\"><TR><TD COLSPAN=\"2\"><FONT FACE=\"Verdana\" SIZE=\"2\">Configured PPV Drivers</FONT></TD></TR>";
                                                lock(IxteTixService.connectionLock)
                                                        {
                                                                SQLiteConnection dbcon = IxteTixService.OpenDatabase();
                                                                SQLiteCommand dbcmd = dbcon.CreateCommand();
                                                                dbcmd.CommandText = "SELECT * FROM ppv";
                                                                IDataReader dbreader = dbcmd.ExecuteReader();
                                                                while(dbreader.Read())
                                                                        {
                                                                                // The driver goes through URL-encoding and then
                                                                                // HTML-encoding before it is placed in the href.
                                                                                resp += "<TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">" + HttpUtility.HtmlEncode(dbreader.GetString(0)) + "</FONT></TD><TD><A HREF=\"/manage/ConfigurePPV?driver=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(dbreader.GetString(0))) + "&delete=true\"><FONT FACE=\"Verdana\" SIZE=\"2\" COLOR=\"BLACK\">Delete</FONT></A></TD></TR>";
                                                                        }
                                                                dbreader.Close();
                                                                dbcon.Close();
                                                                resp += "</TABLE>";
                                                        }
                                                // The driver select offers a single fixed value,
                                                // while provider and timezone are free text stored
                                                // as typed.
                                                resp += "<FORM METHOD=\"GET\"><TABLE><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Driver:</FONT></TD><TD><SELECT NAME=\"driver\"><OPTION VALUE=\"DISH\">DISH Network</SELECT></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Provider:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"provider\" VALUE=\"\"></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">TimeZone:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"timezone\" VALUE=\"\"></TD></TR><TR><TD COLSPAN=\"2\" ALIGN=\"RIGHT\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";
                                                return resp;
                                        }
                        }

                /// <summary>
                /// Renders or applies the login and password held in the first element of the
                /// config arrays. After saving, the page says a restart is required, since no
                /// running component is told about the new values.
                /// </summary>
                private string UpdateDataDirectConfiguration(string requestValues)
                        {
                                if(requestValues != null)
                                        {
                                                string[] vars = requestValues.Split('&');
                                                foreach(string var in vars)
                                                        {
                                                                string[] val = var.Split('=');
                                                                switch(val[0])
                                                                        {
                                                                                case "datadirectlogin":
                                                                                        // Only index 0 of the array is read or written on
                                                                                        // this page.
                                                                                        IxteTixService.config.datadirectlogin[0] = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "datadirectpassword":
                                                                                        IxteTixService.config.datadirectpassword[0] = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                        }                        
                                                        }
                                                // The config is saved even when no known key was
                                                // present. The in-memory config is changed before
                                                // the save, so a failing save leaves it changed in
                                                // memory but not on disk.
                                                IxteTixService.config.Save();
                                                return "<FONT FACE=\"Verdana\" SIZE=\"2\">Configuration updated.</FONT><BR><FONT FACE=\"Verdana\" SIZE=\"1\">NOTE: A server restart is required</FONT>";
                                        }
                                else
                                        {
                                                // Both fields are filled from the current config.
                                                // The password is HTML-encoded into a visible text
                                                // input, which is what lets it round-trip through
                                                // the form unchanged.
                                                return "<FORM METHOD=\"GET\"><TABLE><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">DataDirect Login:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"datadirectlogin\" VALUE=\"" + HttpUtility.HtmlEncode(IxteTixService.config.datadirectlogin[0]) + "\"></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">DataDirect Password:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"datadirectpassword\" VALUE=\"" + HttpUtility.HtmlEncode(IxteTixService.config.datadirectpassword[0]) + "\"></TD></TR><TR><TD COLSPAN=\"2\" ALIGN=\"RIGHT\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";
                                        }
                        }

                /// <summary>
                /// Applies or renders the wirnsip, dnsserver and dopoopli settings of the shared
                /// config object.
                /// </summary>
                private string UpdateIxtetixConfiguration(string requestValues)
                        {
                                if(requestValues != null)
                                        {
                                                string[] vars = requestValues.Split('&');
                                                IxteTixService.config.dopoopli = false;
                                                foreach(string var in vars)
                                                        {
                                                                string[] val = var.Split('=');
                                                                switch(val[0])
                                                                        {
                                                                                case "wirnsip":
                                                                                        IxteTixService.config.wirnsip = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "dnsserver":
                                                                                        IxteTixService.config.dnsserver = HttpUtility.UrlDecode(val[1]);
                                                                                        break;
                                                                                case "dopoopli":
                                                                                        // Only the presence of the key matters; its value,
                                                                                        // "TRUE" from the form, is not read.
                                                                                        IxteTixService.config.dopoopli = true;
                                                                                        break;
                                                                        }                        
                                                        }
                                                // Fields missing from the query keep their previous
                                                // values, except dopoopli, which was reset above.
                                                IxteTixService.config.Save();
                                                return "<FONT FACE=\"Verdana\" SIZE=\"2\">Configuration updated.</FONT><BR><FONT FACE=\"Verdana\" SIZE=\"1\">NOTE: A server restart is required</FONT>";
                                        }
                                else
                                        {
                                                // CHECKED is emitted only when dopoopli is true, so
                                                // the form echoes the current value, and
                                                // resubmitting it unchanged keeps the setting.
                                                return "<FORM METHOD=\"GET\"><TABLE><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">IxteTix IP:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"wirnsip\" VALUE=\"" + HttpUtility.HtmlEncode(IxteTixService.config.wirnsip) + "\"></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">DNS Server IP:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"dnsserver\" VALUE=\"" + HttpUtility.HtmlEncode(IxteTixService.config.dnsserver) + "\"></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Send Guide Data To Poopli:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"dopoopli\" " + (IxteTixService.config.dopoopli ? "CHECKED " : "") + "VALUE=\"TRUE\"></TD></TR><TR><TD COLSPAN=\"2\" ALIGN=\"RIGHT\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";
                                        }
                        }

                // The update settings the tray's updater and the service's UpdateTimer read (registry updates).
                private string UpdateUpdaterConfiguration(string requestValues)
                        {
                                // CreateSubKey opens the key, or creates it if it is missing, and
                                // the same handle serves both the read and the write branches.
                                // Each branch closes it before returning.
                                RegistryKey rk = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\updates");
                                if(requestValues != null)
                                        {
                                                // This follows the checkbox rule used for dopoopli:
                                                // the value is stored as "false" first and turned to
                                                // "true" only if the DoBackup key is present.
                                                rk.SetValue("DoBackup", "false");
                                                string[] vars = requestValues.Split('&');
                                                foreach(string var in vars)
                                                        {
                                                                string[] val = var.Split('=');
                                                                switch(val[0])
                                                                        {
                                                                                // Both names fall through to one case, and the query
                                                                                // key itself is used as the registry value name. The
                                                                                // two field names in the form must therefore match
                                                                                // the registry value names exactly.
                                                                                case "TimeToCheck":
                                                                                case "CheckInterval":
                                                                                        // Values are stored as strings exactly as decoded,
                                                                                        // with no check of the HH:mm or day-count format.
                                                                                        rk.SetValue(val[0], HttpUtility.UrlDecode(val[1]));
                                                                                        break;
                                                                                case "DoBackup":
                                                                                        rk.SetValue("DoBackup", "true");
                                                                                        break;
                                                                        }
                                                        }
                                                rk.Close();
                                                return "<FONT FACE=\"Verdana\" SIZE=\"2\">Configuration updated.</FONT><BR><FONT FACE=\"Verdana\" SIZE=\"1\">NOTE: A server restart is required</FONT>";
                                        }
                                // Missing registry values show defaults of "02:00", "0" and
                                // "true". The checkbox is checked only when the stored string is
                                // exactly "true", which matches what the write branch stores.
                                string resp = "<FORM METHOD=\"GET\"><TABLE><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Check for updates at (HH:mm):</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"TimeToCheck\" VALUE=\"" + HttpUtility.HtmlEncode((string)rk.GetValue("TimeToCheck", "02:00")) + "\"></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Days between checks:</FONT></TD><TD><INPUT TYPE=\"TEXT\" NAME=\"CheckInterval\" VALUE=\"" + HttpUtility.HtmlEncode((string)rk.GetValue("CheckInterval", "0")) + "\"></TD></TR><TR><TD><FONT FACE=\"Verdana\" SIZE=\"2\">Back up before updating:</FONT></TD><TD><INPUT TYPE=\"CHECKBOX\" NAME=\"DoBackup\"" + ((string)rk.GetValue("DoBackup", "true") == "true" ? " CHECKED" : "") + " VALUE=\"TRUE\"></TD></TR><TR><TD COLSPAN=\"2\" ALIGN=\"RIGHT\"><INPUT TYPE=\"SUBMIT\" NAME=\"UPDATE\" VALUE=\"UPDATE\"></TD></TR></TABLE></FORM>";
                                rk.Close();
                                return resp;
                        }

                // The service's log file, which the logger keeps open for writing.
                private string ViewLogFile()
                        {
                                // FileShare.ReadWrite lets this reader open the file while another
                                // handle has it open for writing. A narrower share mode would fail
                                // with a sharing violation. The path is built from
                                // IxteTixService.aPath with a backslash separator.
                                StreamReader log = new StreamReader(new FileStream(IxteTixService.aPath + "\\ixtetix.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.Default);
                                string text = log.ReadToEnd();
                                log.Close();
                                // The whole file is read into memory and HTML-encoded inside PRE,
                                // so log text containing markup is shown literally.
                                return "<PRE>" + HttpUtility.HtmlEncode(text) + "</PRE>";
                        }

                private string DoIndex()
                        {
                                return "";
                        }

                /// <summary>
                /// Receives the raw request text, and the data argument is not used. It returns the
                /// full HTTP response as bytes in the system's default encoding. Any exception in
                /// parsing or in a page method is caught, and the reply becomes a bare 500
                /// response.
                /// </summary>
                public byte[] HandleMessage(string message, byte[] data)
                        {
                                try
                                        {
                                                // For "GET /manage/ConfigurePPV?driver=X HTTP/1.1"
                                                // the first line splits on spaces into method, path
                                                // and protocol. A first line with no space makes
                                                // method[1] throw, which leads to the 500 response.
                                                string [] req = message.Split('\n');
                                                string [] method = req[0].Split(' ');
                                                // vars[0] is the path matched below and vars[1] is
                                                // the raw query string. Anything after a second '?'
                                                // is dropped, and with no '?' the page methods
                                                // receive null.
                                                string [] vars = method[1].Split('?');
                                                // Every page starts with the shared header, in which
                                                // the status placeholder is replaced by the current
                                                // service status.
                                                string resp = IxteTixService.ixtetixHeader.Replace("<!--STATUS-->", IxteTixService.ixtetixStatus);
                                                // A path not listed here adds nothing, so it still
                                                // returns 200 with only the header.
                                                switch(vars[0])
                                                        {
                                                                case "/manage/RestartIxtetixServer":
                                                                        IxteTixService.RestartIxtetixServer();
                                                                        resp += "<FONT FACE=\"Verdana\" SIZE=\"2\">IxteTix Server is restarting.</FONT><BR><FONT FACE=\"Verdana\" SIZE=\"1\">NOTE: If the IxteTix IP Address configuration setting has been changed, you will need to manually restart.</FONT>";
                                                                        break;
                                                                case "/manage/RestartConfigServer":
                                                                        IxteTixService.RestartConfigServer();
                                                                        resp += "<FONT FACE=\"Verdana\" SIZE=\"2\">Configuration Server is restarting.</FONT>";
                                                                        break;
                                                                case "/manage/GuideServer":
                                                                        resp += "<FONT FACE=\"Verdana\" SIZE=\"2\">Guide server is only available on the IxteTix Server.</FONT>";
                                                                        break;
                                                                case "/manage/ConfigureIxtetix":
                                                                        // Passing null when there is no query string is what
                                                                        // chooses the form view over the update path in each
                                                                        // configuration method.
                                                                        resp += UpdateIxtetixConfiguration(vars.Length > 1 ? vars[1] : null);
                                                                        break;
                                                                case "/manage/ConfigureDataDirect":
                                                                        resp += UpdateDataDirectConfiguration(vars.Length > 1 ? vars[1] : null);
                                                                        break;
                                                                case "/manage/ConfigureReplays":
                                                                        resp += UpdateReplaysConfiguration(vars.Length > 1 ? vars[1] : null);
                                                                        break;
                                                                case "/manage/ConfigurePPV":
                                                                        resp += UpdatePPVConfiguration(vars.Length > 1 ? vars[1] : null);
                                                                        break;
                                                                case "/manage/GuideUpdate":
                                                                        // The manual request is logged before UpdateGuide
                                                                        // decides whether to start, so refused requests are
                                                                        // logged too.
                                                                        IxteTixService.IxteTixLogger.Log("Guide update manually initiated.");
                                                                        resp += UpdateGuide();
                                                                        break;
                                                                case "/manage/index": resp += DoIndex(); break;
                                                                case "/manage/ViewLogFile": resp += ViewLogFile(); break;
                                                                case "/manage/ConfigureUpdater":
                                                                        resp += UpdateUpdaterConfiguration(vars.Length > 1 ? vars[1] : null);
                                                                        break;
                                                        }
                                                // The "r" format produces an RFC 1123 style date
                                                // string from the local clock.
                                                string date = string.Format("{0:r}", DateTime.Now);
                                                // The body follows the blank line after the headers,
                                                // and no Content-Length is sent. Connection: close
                                                // marks the end of the body when the connection
                                                // closes, and the cache headers stop browsers from
                                                // reusing stale configuration pages.
                                                return Encoding.Default.GetBytes("HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\nCache-control: no-cache\r\nCache-control: no-store\r\nPragma: no-cache\r\nExpires: 0\r\nLast-Modified: " + date + "\r\nConnection: close\r\n\r\n" + resp);
                                        }
                                catch(Exception e)
                                        {
                                                // The exception goes only to the console, and the
                                                // client does not see its message.
                                                Console.WriteLine("EX: " + e.Message + "\n" + e.StackTrace);
                                        }
                                // This is reached only through the catch block, since the try
                                // block returns on success.
                                return Encoding.Default.GetBytes("HTTP/1.1 500 ERROR\r\n\r\n");
                        }
        }
}
