/*
 * Copies the replays and lineups tables between the SQLite database and two comma-separated text
 * files in the service's application folder, one table row per text line. ExportRL writes each
 * table to its file and keeps the previous file as a .bak copy. ImportRL reads those files back
 * and replaces each table's contents inside one transaction. Both methods open their own
 * connection through IxteTixService.OpenDatabase and close it before returning, and they log any
 * exception instead of rethrowing it. The export writes ten fields per replay line and four per
 * lineup line, which is the layout the import splits apart again.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Linq;
using System.ServiceProcess;
using System.Web.Services;
using Finisar.SQLite;
using System.Configuration.Install;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.SessionState;
using System.Linq.Expressions;

namespace IxteTix
{
    public class ImportExport
    {
        /// <summary>
        /// Runs without a transaction and writes the replays file before reading lineups, so if the
        /// lineups step fails, the new replays file and its backup are already in place.
        /// </summary>
        public static void ExportRL()
        {
            SQLiteConnection dbcon;
            SQLiteCommand sqlCommand;
            string sqlQuery;

            dbcon = IxteTixService.OpenDatabase();
            sqlCommand = dbcon.CreateCommand();
            try
            {
                // aPath is joined with a literal backslash, so it is expected to have no trailing
                // separator.
                string replayfile = IxteTixService.aPath + "\\ixtetix.replays";
                string lineupfile = IxteTixService.aPath + "\\ixtetix.lineups";
                string name = null;
                string serialnumber = null;
                string lineup1 = null;
                string lineup2 = null;
                string lineup3 = null;
                string ipaddress = null;
                string type = null;
                string lname = null;
                string ldevice = null;
                string ltype = null;
                string lpostalCode = null;
                StreamWriter file;
                IxteTixService.IxteTixLogger.Log("Exporting Replays and Lineups to file.");
                // Export Replays
                if (!File.Exists(replayfile))
                {
                    file = new StreamWriter(File.Create(replayfile), Encoding.Default);
                }
                else
                {
                    // File.Copy without an overwrite flag throws if the destination exists, so the
                    // old backup is removed first; only one earlier generation of the file is ever
                    // kept.
                    if (File.Exists(replayfile + ".bak"))
                    {
                        File.Delete(replayfile + ".bak");
                    }
                    File.Copy(replayfile, replayfile + ".bak");
                    File.Delete(replayfile);
                    file = new StreamWriter(File.Create(replayfile), Encoding.Default);
                }
                // Columns are read by position, so columns 0 through 9 must be readable as strings
                // in table order; ORDER BY name sorts the file by its first field.
                sqlQuery = "SELECT * FROM replays ORDER BY name";
                sqlCommand.CommandText = sqlQuery;
                IDataReader dr = sqlCommand.ExecuteReader();
                while (dr.Read())
                {
                    name = dr.GetString(0);
                    serialnumber = dr.GetString(1);
                    lineup1 = dr.GetString(2);
                    lineup2 = dr.GetString(3);
                    lineup3 = dr.GetString(4);
                    ipaddress = dr.GetString(5);
                    type = dr.GetString(6);
                    // Values are written as they are, with no quoting, so a line splits back into
                    // exactly ten fields on import only when no value contains a comma.
                    file.WriteLine(name + "," + serialnumber + "," + lineup1 + "," + lineup2 + "," + lineup3 + "," + ipaddress + "," + type + "," + dr.GetString(7) + "," + dr.GetString(8) + "," + dr.GetString(9));
                    // Flushing after each row means rows written before an exception stay in the
                    // file even though the writer is not closed on that path.
                    file.Flush();
                }
                dr.Close();
                file.Close();
                IxteTixService.IxteTixLogger.Log("Replay(s) exported to file: " + replayfile);

                // Export Lineups
                if (!File.Exists(lineupfile))
                {
                    file = new StreamWriter(File.Create(lineupfile), Encoding.Default);
                }
                else
                {
                    if (File.Exists(lineupfile + ".bak"))
                    {
                        File.Delete(lineupfile + ".bak");
                    }
                    File.Copy(lineupfile, lineupfile + ".bak");
                    File.Delete(lineupfile);
                    file = new StreamWriter(File.Create(lineupfile), Encoding.Default);
                }
                // The four columns are named explicitly and there is no ORDER BY, so lines follow
                // whatever order SQLite returns.
                sqlQuery = "SELECT name, device, type, postalCode FROM lineups";
                sqlCommand.CommandText = sqlQuery;
                dr = sqlCommand.ExecuteReader();
                while (dr.Read())
                {
                    lname = dr.GetString(0);
                    ldevice = dr.GetString(1);
                    ltype = dr.GetString(2);
                    lpostalCode = dr.GetString(3);
                    file.WriteLine(lname + "," + ldevice + "," + ltype + "," + lpostalCode);
                    file.Flush();
                }
                dr.Close();
                file.Close();
                dbcon.Close();
                dbcon = null;
                IxteTixService.IxteTixLogger.Log("Lineup(s) exported to file: " + lineupfile);
            }
            catch (Exception ex)
            {
                dbcon.Close();
                dbcon = null;
                IxteTixService.IxteTixLogger.Log("ExportRL(): " + ex);
            }
        }

        /// <summary>
        /// Lineups are imported before replays, and both tables share the single transaction begun
        /// below. A missing file only skips its own table, leaving that table's existing rows in
        /// place while the other file still loads.
        /// </summary>
        public static void ImportRL()
        {
            SQLiteConnection dbcon;
            SQLiteCommand sqlCommand;
            string sqlQuery;

            dbcon = IxteTixService.OpenDatabase();
            sqlCommand = dbcon.CreateCommand();
            IDbTransaction trans = dbcon.BeginTransaction();
            try
            {
                string replayfile = IxteTixService.aPath + "\\ixtetix.replays";
                string lineupfile = IxteTixService.aPath + "\\ixtetix.lineups";
                string line = null;
                IxteTixService.IxteTixLogger.Log("Importing Replays and Lineups from file.");
                //Import Lineups
                if (!File.Exists(lineupfile))
                {
                    IxteTixService.IxteTixLogger.Log(lineupfile + " NOT found!  Skipping import of lineups");
                }
                else
                {
                    // Rows are deleted before the file is read; an exception on a later line
                    // rolls the whole import back.
                    sqlQuery = "DELETE FROM lineups";
                    sqlCommand.CommandText = sqlQuery;
                    sqlCommand.ExecuteNonQuery();
                    StreamReader file = new StreamReader(lineupfile, Encoding.Default);
                    while ((line = file.ReadLine()) != null)
                    {
                        // Split yields one field per comma-separated piece. A blank or short line
                        // has fewer than four fields, so the index throws, the catch runs, and
                        // nothing from this import is kept.
                        string[] fields = line.Split(',');
                        sqlQuery = "INSERT INTO lineups (name, device, type, postalCode) VALUES ('" + Quote(fields[0]) + "','" + Quote(fields[1]) + "','" + Quote(fields[2]) + "','" + Quote(fields[3]) + "')";
                        sqlCommand.CommandText = sqlQuery;
                        sqlCommand.ExecuteNonQuery();
                    }
                    file.Close();
                    IxteTixService.IxteTixLogger.Log("Lineup(s) imported from file: " + lineupfile);
                }
                // Import Replays
                if (!File.Exists(replayfile))
                {
                    IxteTixService.IxteTixLogger.Log(replayfile + " NOT found!  Skipping import of Replays");
                }
                else
                {
                    sqlQuery = "DELETE FROM replays";
                    sqlCommand.CommandText = sqlQuery;
                    sqlCommand.ExecuteNonQuery();
                    StreamReader file = new StreamReader(replayfile, Encoding.Default);
                    while ((line = file.ReadLine()) != null)
                    {
                        string[] fields = line.Split(',');
                        // A line with fewer than ten fields is taken as the seven-column layout,
                        // and only the first seven columns are set.
                        if (fields.Length < 10)
                        {
                            // The named column list leaves the last three replay columns to
                            // whatever the table supplies for omitted columns.
                            sqlQuery = "INSERT INTO replays (name, serialnumber, lineup1, lineup2, lineup3, ipaddress, type) VALUES ('" + Quote(fields[0]) + "','" + Quote(fields[1]) + "','" + Quote(fields[2]) + "','" + Quote(fields[3]) + "','" + Quote(fields[4]) + "','" + Quote(fields[5]) + "','" + Quote(fields[6]) + "')";
                            sqlCommand.CommandText = sqlQuery;
                        }
                        else
                        {
                            // With no column list, the ten fields map to the table's columns
                            // strictly by position, matching the order the export wrote them;
                            // fields past the tenth are ignored.
                            sqlQuery = "INSERT INTO replays VALUES ('" + Quote(fields[0]) + "','" + Quote(fields[1]) + "','" + Quote(fields[2]) + "','" + Quote(fields[3]) + "','" + Quote(fields[4]) + "','" + Quote(fields[5]) + "','" + Quote(fields[6]) + "','" + Quote(fields[7]) + "','" + Quote(fields[8]) + "','" + Quote(fields[9]) + "')";
                            sqlCommand.CommandText = sqlQuery;
                        }
                        sqlCommand.ExecuteNonQuery();
                    }
                    file.Close();
                    IxteTixService.IxteTixLogger.Log("Replay(s) imported from file: " + replayfile);
                }
                // The commit is reached only after both files have been read without error. Until
                // then, the earlier DELETE statements are not made permanent.
                trans.Commit();
                dbcon.Close();
                dbcon = null;
            }
            catch (Exception ex)
            {
                // Closing rolls back, so both tables keep their rows.
                dbcon.Close();
                dbcon = null;
                IxteTixService.IxteTixLogger.Log("ImportRL(): " + ex);
            }
        }

        // Escapes a value for use inside a single-quoted SQL literal
        private static string Quote(string value)
        {
            // Null is passed back unchanged; otherwise every apostrophe is doubled, so O'Brien
            // becomes O''Brien and sits inside the surrounding single quotes as one literal.
            if (value == null)
            {
                return value;
            }
            return value.Replace("'", "''");
        }
    }
};
