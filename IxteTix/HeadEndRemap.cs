/*
 * Adds extra channels from addchannels.csv to the SQLite guide database and remaps lineup channels
 * from remapchan.csv, with both files read from IxteTixService.aPath. ReMapChan checks that the
 * remap file exists and then hands off to RemapChannels, which returns a "channel,callsign" pair.
 * AddChannels uses one connection and one transaction. It makes sure a placeholder program exists,
 * then for each CSV row adds the lineup mapping and station if they are missing and schedules the
 * placeholder on that station for 13 days. Station ids are built from the channel text followed by
 * the digit string StringToInt makes from the call sign.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Timers;
using System.ServiceProcess;
using System.Web.Services;
using Finisar.SQLite;

namespace IxteTix {
	public class HeadEndRemap {
		/// <summary>
		/// Without a remap file the result is just the inputs joined with a comma, e.g.
		/// ("101","ABC") gives "101,ABC".
		/// </summary>
		public static string ReMapChan(string lineupchan, string oldCS) {
			// this method reads through the remapchan.csv file and returns the new channel mapping.
			string remap = IxteTixService.aPath + @"\remapchan.csv";
			
			try {
				if (File.Exists(remap)) {
					return RemapChannels(lineupchan, oldCS);
					}
				return lineupchan + "," + oldCS;
			}
			catch (Exception e){
				throw e;
				}
		}
		
		/// <summary>
		/// Returns "newchannel,newcallsign" from the first row whose first two fields exactly match
		/// the inputs, otherwise the inputs. Any error while reading also returns the inputs.
		/// </summary>
		private static string RemapChannels(string oldchan, string oldCS) {
			string remap = IxteTixService.aPath + @"\remapchan.csv";
			string fileRead = null;
			string retval = oldchan + "," + oldCS;

			try {
				string[] tmp;
				StreamReader sr = new StreamReader(remap);
				while ((fileRead = sr.ReadLine()) != null) {
					// Lines starting with # and empty lines are skipped, and each line is split on
					// every comma, so a field can't itself contain a comma.
					if ((!fileRead.StartsWith("#"))&&(fileRead.Length > 0)){
						tmp = fileRead.Split(',');
						
						// Matching is exact and case-sensitive with no trimming, so "101 " or
						// "abc" will not match "101","ABC"; the first matching row wins.
						if ((tmp[0].Equals(oldchan))&&(tmp[1].Equals(oldCS))) {
							retval = tmp[2] + "," + tmp[3];
							break;
							}
						retval = oldchan + "," + oldCS;
						}
					}
				sr.Close();
				}
			catch(Exception ex) {
				return oldchan + "," + oldCS;
				}
			return retval;
			}

		/// <summary>
		/// Concatenates the decimal value of each byte of the text in the system default encoding,
		/// e.g. "AB" gives bytes 65 and 66, so "6566" and then 6566. A digit string longer than
		/// nine characters keeps its first eight. An empty input leaves an empty string, which
		/// Convert.ToInt64 rejects with an exception.
		/// </summary>
		private static long StringToInt(string toconvert) {
			byte[] StringBytes = Encoding.Default.GetBytes(toconvert);
			string HexValue = "";
			for (int i = 0; i < StringBytes.Length; i++ ) {
				HexValue = HexValue + StringBytes[i];
				}
			if (HexValue.Length > 9) {
				HexValue = HexValue.Substring(0,8);
				}
			return Convert.ToInt64(HexValue);
			}

		/// <summary>
		/// Doubles single quotes so a value can sit inside a '...' SQL literal; null passes through
		/// as null.
		/// </summary>
		private static string SqlEscape(string value) {
			return value == null ? null : value.Replace("'", "''");
			}

		public static void AddChannels() {
			string sPath = IxteTixService.aPath + @"\addchannels.csv";
			if (File.Exists(sPath)){
				SQLiteConnection conn = IxteTixService.OpenDatabase();
				SQLiteCommand cmd = conn.CreateCommand();
				IDbTransaction trans;
				string fileRead = "";
				trans = conn.BeginTransaction();
			// Fixed values for the placeholder program: the datefrom given to new lineup rows, the
			// program id, a duration just short of a full day in seconds (86399) and as text, and
			// the description that also serves as the title.
			string sSDate = "2005-01-18";
			string sPName = "INFO20050118";
			int sDur	  = 86399;
			string sDurStr= "PT23H59M";
			string sPDesc = "IxteTix Extra Channel";
			string sChan = "";
			int iStation = 0;
				try {
					IxteTixService.IxteTixLogger.Log("Adding additional channels.");
					IxteTixService.SQLLogger.Log ("AddChannels: SELECT id from programs where id = '" + sPName + "'");
					cmd.CommandText = "SELECT id from programs where id = '" + sPName + "'";
				IDataReader r = cmd.ExecuteReader();
				// The placeholder program is inserted only when it is absent, so later runs find
				// it and reuse it.
				if (r.Read()){
				r.Close();
					}
				else {
					r.Close();
			IxteTixService.SQLLogger.Log ("AddChannels: INSERT INTO programs (id, title, description) VALUES ('" + sPName + "','" + sPDesc + "','" + sPDesc + "')");
					cmd.CommandText = "INSERT INTO programs (id, title, description) VALUES ('" + sPName + "','" + sPDesc + "','" + sPDesc + "')";
					cmd.ExecuteNonQuery();
					}

					StreamReader sr = new StreamReader(sPath);
					while ((fileRead = sr.ReadLine()) != null) {
						if ((!fileRead.StartsWith("#"))&&(fileRead.Length > 0)){
						// The station id is the channel text followed by the call sign's
						// StringToInt digits, cut to its first eight characters when longer.
						// A non-numeric channel makes Convert throw.
						sChan = fileRead.Split(',')[0] + StringToInt(fileRead.Split(',')[1]);
						// Only the first eight characters are kept so the id fits an Int32, e.g.
						// channel "101" and call sign "AB" give "1016566", used whole, while "ABC"
						// gives "101656667", cut to 10165666.
						iStation = Convert.ToInt32(sChan.Length > 8 ? sChan.Substring(0,8) : sChan);
						// check to see if this station/channel mapping exists, if not add it
							IxteTixService.SQLLogger.Log ("AddChannels: SELECT station from lineupmaps where name='" + fileRead.Split(',')[2] + "' AND station=" + iStation + " AND channel='" + fileRead.Split (',')[0] + "'");
							// A mapping counts as existing only when name, station and channel all
							// match, and only then are the lineup and station rows left alone.
							cmd.CommandText = "SELECT station from lineupmaps where name='" + SqlEscape(fileRead.Split(',')[2]) + "' AND station=" + iStation + " AND channel='" + SqlEscape(fileRead.Split (',')[0]) + "'";
							r = cmd.ExecuteReader();
							if (r.Read()){
							r.Close();
								}
							else {
							r.Close();
									// insert line into lineupmaps to set channel and station number
					IxteTixService.SQLLogger.Log ("AddChannels: INSERT INTO lineupmaps (name,station,channel,datefrom) VALUES('" + fileRead.Split(',')[2] + "'," + iStation + ",'" + fileRead.Split (',')[0] + "','" + sSDate + "')");
									cmd.CommandText = "INSERT INTO lineupmaps (name,station,channel,datefrom) VALUES('" + SqlEscape(fileRead.Split(',')[2]) + "'," + iStation + ",'" + SqlEscape(fileRead.Split (',')[0]) + "','" + sSDate + "')";
									cmd.ExecuteNonQuery();
									// add the station to the stations table.
					IxteTixService.SQLLogger.Log ("AddChannels: DELETE FROM stations WHERE id=" + iStation);
									// Deleting any station with this id before the insert replaces
									// an earlier row, so two rows whose ids collide after cutting
									// leave the later call sign.
									cmd.CommandText = "DELETE FROM stations WHERE id=" + iStation;
									cmd.ExecuteNonQuery();
					IxteTixService.SQLLogger.Log ("AddChannels: INSERT INTO stations (id,callSign,name,affiliate) VALUES(" + iStation + ",'" + fileRead.Split(',')[1] + "','" + fileRead.Split(',')[1] + "','Satellite')"); 
									cmd.CommandText = "INSERT INTO stations (id,callSign,name,affiliate) VALUES(" + iStation + ",'" + SqlEscape(fileRead.Split(',')[1]) + "','IxteTix: " + SqlEscape(fileRead.Split(',')[1]) + "','Satellite')"; 
									cmd.ExecuteNonQuery();
									}
							}
								// add 13 days of programming.
							DateTime dt = DateTime.Today;
							DateTime newdt = DateTime.Today;
							for (int i = 0; i < 13; i++) {
								DateTime basetime = DateTime.Today;
								basetime = basetime.AddDays(i);
								dt = basetime.ToUniversalTime();
								// Each day is local midnight plus i days, converted to UTC, with
								// the time then set to 00:00 of that UTC date.
								newdt = new DateTime(dt.Year, dt.Month,dt.Day,0,0,0,0);
								// see if this entry is already in schedules
									IxteTixService.SQLLogger.Log ("select program from schedules where program='" + sPName + "' AND station=" + iStation + " AND unixtime=" + IxteTixService.MakeTime(newdt));
								cmd.CommandText = "select program from schedules where program='" + sPName + "' AND station=" + iStation + " AND unixtime=" + IxteTixService.MakeTime(newdt);
									IDataReader reader = cmd.ExecuteReader();
									// An existing schedule row for the same program, station and
									// time is kept, so a rerun adds only the missing days.
									if (reader.Read()){
										reader.Close();
										}
									else { 
										reader.Close ();
										if (iStation != 0) {
											// add new episode ot the schedules
							IxteTixService.SQLLogger.Log ("AddChannels: INSERT INTO schedules (program, station, unixtime, time, unixduration, duration) VALUES ('" + sPName + "','" + iStation + "','" + IxteTixService.MakeTime(newdt) + "','" + newdt + "','" + sDur + "','" + sDurStr + "')");
													cmd.CommandText = 
													"INSERT INTO schedules (program, station, unixtime, time, unixduration, duration) VALUES ('" + sPName + "','" + iStation + "','" + IxteTixService.MakeTime(newdt) + "','" + newdt + "','" + sDur + "','" + sDurStr + "')"; 
											cmd.ExecuteNonQuery();
											}
										}
									}
						}
					trans.Commit();
					conn.Close();
					conn = null;
					}
				catch (Exception ex){
					// Errors still commit, so rows written before the failure stay in the
					// database, and the error is logged rather than rethrown.
					trans.Commit();
					conn.Close();
					conn = null;
					IxteTixService.IxteTixLogger.Log("AddChannels(): " + ex);
					}
				}
			}
		}
	}
