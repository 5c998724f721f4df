#region Using directives

using System;
using System.Collections;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using System.Data;
using Finisar.SQLite;
using System.Threading;
using System.Management;
using System.Diagnostics;
using System.Timers;

#endregion Using directives

namespace IxteTix
{
	public partial class IxteTixService : System.ServiceProcess.ServiceBase
	{
		#region Public Static Methods

        /// <summary>
        /// Runs the full rebuild. It shares the static `replays`, `config` and status fields with
        /// the rest of the service, and must not overlap another queued job, which is why all work
        /// after `waitForQueue` sits inside the try/finally.
        /// </summary>
        public static void BuildToDo()
		{
			// Blocks until this job may run. The matching `deQueue` is in the outer finally, so
			// the queue is released even when the rebuild throws.
			waitForQueue(); 
			try
			{
			// Both refreshes run before anything is deleted, so the loops below see the current
			// recorder list and guide entries.
			ForceReplayUpdate();
			GetGuideInfo(false);
			// The status text records whether the optional upload step is part of this run.
			if (config.dopoopli)
			{
				ixtetixStatus = "ReplayGuide/Poopli/ToDo";
			}
			else
			{
				ixtetixStatus = "ReplayGuide/ToDo";
			}

			IxteTixLogger.Log("Processing ToDo Information.");
			long conflictStart = 0;

			// The clearing deletes use their own short-lived connection. It is closed before
			// `AddManualShows` runs and a new one is opened for the transaction afterwards.
			SQLiteConnection sqlite_conn = OpenDatabase();
			SQLiteCommand sqlite_cmd;
			sqlite_cmd = sqlite_conn.CreateCommand();
			try
			{
				sqlite_cmd.CommandText = "DELETE FROM todo";
				sqlite_cmd.ExecuteNonQuery();
				// Guide rows whose program id starts with 'MR' are removed from both `programs`
				// and `schedules`, presumably so that `AddManualShows` below can write them again.
				sqlite_cmd.CommandText = "DELETE FROM programs WHERE substr(id,1,2) = 'MR'";
				sqlite_cmd.ExecuteNonQuery();
				sqlite_cmd.CommandText = "DELETE FROM schedules WHERE substr(program,1,2) = 'MR'";
				sqlite_cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				DebugLogger.Log("Delete: " + e);
			}
			sqlite_conn.Close();
			sqlite_conn = null;

			//Upload better replay shows
			for (int i = 0; i < replays.Count; i++)
			{
				// `replays` is indexed by position with `GetByIndex`; its key, read later with
				// `GetKey`, is used only in the summary log.
				Replay.ReplayType replay = (Replay.ReplayType)replays.GetByIndex(i);

				//if it's not a manual show and configured to use poopli, or if it's the pseudo-ivs clone active on the mconfig server
				if (replay.rtvtype != 4998 && replay.rtvtype != 4999 && config.dopoopli)
				{
					// The upload happens only when `config.dopoopli` is on, for ordinary recorders
					// or for the one type-4998 recorder that matches the configured address with
					// the extra checks.
					Poopli.UploadToPoopli(replay.serial, replay.name);
				}
				else if (replay.rtvtype == 4998 && replay.ip == config.wirnsip && doIVS && Convert.ToBoolean(Setting("up", "false".ToLower())) && config.dopoopli)
				{
					Poopli.UploadToPoopli(replay.serial, replay.name);
				}
				// The 500 ms pause runs for every recorder whether or not it uploaded, so four
				// recorders add about 2 seconds to the build.
				System.Threading.Thread.Sleep(500);
			}

			//take the raw replay and guide entries and turn them into the ToDo List
			AddManualShows();

			// One transaction wraps every insert, delete and conflict update that follows, so they
			// are committed together at the end.
			sqlite_conn = OpenDatabase();
			sqlite_cmd = sqlite_conn.CreateCommand();
			IDbTransaction TTodo;
			TTodo = sqlite_conn.BeginTransaction();

			int todos = 0;

			try
			{
				for (int j = 0; j < replays.Count; j++)
				{
					Replay.ReplayType replay = (Replay.ReplayType)replays.GetByIndex(j);
					if (replay.rtvtype != 4998 && replay.rtvtype != 4999)
					{
						todos = 0;
						IxteTixLogger.Log("Building ToDo List for: " + replay.name);
						long start = 0;
						long stop = 0;
						string recorder2 = "";
						DateTime currenttime;
						int tmp2 = 0;


						//lets go through all the shows
						start = DateTime.Now.Ticks;
						// `tmp` is the day offset from today: 0 through 13, so guide data is
						// searched over two weeks, one local calendar day at a time.
						for (int tmp = 0; tmp < 14; tmp++)
						{
							// Matches are collected per day and only inserted after every guide
							// entry for that day has been processed.
							ArrayList guidetodolist = new ArrayList();

							DateTime showstart;
							DateTime showenddaily;
							// `i` is the guide entry's index. It is stored in each result row, and
							// the entry's `numScheduled` counter is raised for every accepted
							// match.
							for (int i = 0; i < replay.guideEntries.Count; i++)
							{
								int replaytune = 0;

								Replay.ReplayGuideEntry guideentry = (Replay.ReplayGuideEntry)replay.guideEntries[i];

								// For single and repeat entries the stored station is the entry's
								// own `tmsid`. Theme matches overwrite `tmp2` with the station
								// column of each result row.
								tmp2 = guideentry.tmsid;

								// Padding is stored in minutes, while guide times are Unix
								// seconds, so it is multiplied by 60 before being added to an
								// airing's end.
								int afterpad = guideentry.afterPadding * 60;

								bool found;

								// The entry's start in local time. Its hour and minute set the
								// search time for the single and repeat cases.
								currenttime = MakeTime(guideentry.showTime).ToLocalTime();
								string subqueryadd = "";
								string querystart = "SELECT distinct c.channel, a.unixtime, a.unixduration, b.title, b.subtitle, b.description, b.id, c.name, c.station, a.repeat FROM schedules as a, programs as b, lineupmaps as c, stations as d ";

								// `channelType` picks the matching rule: 3 matches one exact
								// airing, 2 is a theme search over a whole day, and 1 finds the
								// nearest airing on each allowed day. Any other value adds
								// nothing.
								switch (guideentry.channelType)
								{
									case 3:
										#region (single shows-every day/different channels)
										// set up single show list
										if (MakeTime(guideentry.showTime + (guideentry.showDuration + guideentry.afterPadding) * 60).ToLocalTime() > DateTime.Now)
										{
											// The day window is local midnight plus `tmp` days, as
											// UTC. A single entry is handled only on the one day
											// whose window overlaps its padded airing.
											DateTime d1 = DateTime.Today;
											d1 = d1.AddDays(1 * tmp);
											showstart = d1.ToUniversalTime();

											// Overlap test: the padded end is at or after the
											// day's start, and the start is before the next day's
											// start.
											if (((MakeTime(guideentry.showTime + (guideentry.showDuration + guideentry.afterPadding) * 60) >= showstart) && MakeTime(guideentry.showTime) < showstart.AddDays(1)))
											{
												// Seconds are dropped so the start lines up with the
												// whole-minute `unixtime` values the query compares
												// by equality.
												DateTime stime = new DateTime(currenttime.Year, currenttime.Month, currenttime.Day, currenttime.Hour, currenttime.Minute, 0, 0);
												showenddaily = stime.ToUniversalTime();
												// `daysOfWeek` is a bitmask indexed by `DayOfWeek`
												// (Sunday = bit 0). For example, 62 sets bits 1–5,
												// Monday to Friday.
												int guideentryx = guideentry.daysOfWeek;

												//found with the right day of week
												if (((guideentryx >> ((int)(showenddaily.ToLocalTime().DayOfWeek))) & 1) == 1)
												{
													// A single show must match the title prefix, the
													// exact start time, the entry's station and its real
													// channel number.
													subqueryadd = "WHERE substr(b.title,0,37) LIKE '" + sqlEscapeToDo(guideentry.showTitle) + "' AND a.unixtime = " + UnixTime(showenddaily) + " AND a.program=b.id AND c.station='" + guideentry.tmsid + "' AND a.station=c.station AND c.station=d.id AND c.channel=" + guideentry.realTuning;

													SQLLogger.Log("Single: " + querystart + subqueryadd);

													sqlite_cmd.CommandText = querystart + subqueryadd;

													SQLiteDataReader single = sqlite_cmd.ExecuteReader();


													// Column 7 is the lineup name. It must equal one of
													// the recorder's three inputs, or the row is
													// skipped.
													while (single.Read())
													{
														found = true;
														recorder2 = single.GetString(7);

														// The input decides a channel offset of 0, 1000 or
														// 2000 that is added to the stored channel. For
														// example, channel 45 on the second input becomes
														// 1045.
														if (replay.input1 == recorder2)
														{
															replaytune = 0;
														}
														else if (replay.input2 == recorder2)
														{
															replaytune = 1000;
														}
														else if (replay.input3 == recorder2)
														{
															replaytune = 2000;
														}
														else
														{
															found = false;
														}

														if (found)
														{
															// Airings whose end plus after-padding has already
															// passed are dropped, so nothing that is finished
															// gets scheduled.
															if ((MakeTime(single.GetInt32(1) + single.GetInt32(2) + afterpad)).ToLocalTime() >= DateTime.Now)
															{
																try
																{
																	// Every match uses the same 27-slot row: [0] and
																	// [22] are the Unix start, [1] is the offset
																	// channel, [3] the local start, [11] the priority,
																	// [12] the program id, [14] the station, [15]/[16]
																	// the padding, [19] the rule's duration in minutes,
																	// [20] the lineup name, and [21] the aired duration
																	// in minutes. The insert loop reads it by these
																	// positions.
																	guidetodolist.Add(new object[] { single.GetInt32(1), single.GetInt32(0) + replaytune, sqlUnEscape(single.GetString(3)), MakeTime(single.GetInt32(1)).ToLocalTime(), MakeTime(single.GetInt32(1)).ToLocalTime().Month.ToString(), MakeTime(single.GetInt32(1)).ToLocalTime().Day, guideentry.showDuration, 0, guideentry.createTime, single.GetString(5), single.GetString(4), guideentry.Priority, single.GetString(6), i, tmp2, guideentry.beforePadding, guideentry.afterPadding, guideentry.channelType, guideentry.autorecord, guideentry.showDuration, recorder2, single.GetInt32(2) / 60, single.GetInt32(1), guideentry.channelID, guideentry.daysOfWeek, guideentry.category, guideentry.keep });
																	SQLLogger.Log("Add Single Recording: " + guideentry.showTitle);
																}
																catch (Exception)
																{ }
																((Replay.ReplayGuideEntry)replay.guideEntries[i]).numScheduled += 1;
															}
														}
													}
													single.Close();
												}
											}
										}

										#endregion
										break;
									case 2:
										#region (themes)
										// Theme searches cover the full local day `tmp`, from its
										// midnight up to (but not including) the next midnight,
										// converted to UTC.
										DateTime currenttime2 = DateTime.Today;
										currenttime2 = currenttime2.AddDays(1 * tmp);
										DateTime showstart2 = currenttime2.ToUniversalTime();
										DateTime currenttime3 = DateTime.Today;
										currenttime3 = currenttime3.AddDays(1 * tmp + 1);
										DateTime showend2 = currenttime3.ToUniversalTime();
										string themetitle = "";
										string themetitle2 = "";
										double priority = 0;
										// `channelTuning` bits choose which theme searches run:
										// bit 4 searches descriptions, bit 3 matches titles, bit 2
										// searches titles, bit 1 matches directors, and bit 0
										// matches actors. Several bits can be set, and each one
										// adds its own matches.
										if (((guideentry.channelTuning >> 4) & 1) == 1) // Theme Description Search
										{
											subqueryadd = "WHERE a.program=b.id AND a.station=c.station AND b.description LIKE '%" + sqlEscape(guideentry.showTitle) + "%' AND c.station=d.id AND a.unixtime >= " + UnixTime(showstart2) + " AND a.unixtime < " + UnixTime(showend2);
											SQLLogger.Log("Theme Description Search: " + querystart + subqueryadd);
											sqlite_cmd.CommandText = querystart + subqueryadd;

											SQLiteDataReader themedes = sqlite_cmd.ExecuteReader();


											while (themedes.Read())
											{
												found = true;
												tmp2 = themedes.GetInt32(8);

												recorder2 = themedes.GetString(7);

												if (replay.input1 == recorder2)
												{
													replaytune = 0;
												}
												else if (replay.input2 == recorder2)
												{
													replaytune = 1000;
												}
												else if (replay.input3 == recorder2)
												{
													replaytune = 2000;
												}
												else
												{
													found = false;
												}

												if (found)
												{
													// Theme matches get a fractional bonus so lower
													// channel numbers rank first within the same
													// priority. For example, priority 3 on channel 12
													// gives 3 + 9988/10000 = 3.9988. The bonus stays
													// below 1 only for channels under 10000.
													priority = guideentry.Priority + (10000.0 - themedes.GetInt32(0)) / 10000.0;

													guidetodolist.Add(new object[] { themedes.GetInt32(1), themedes.GetInt32(0) + replaytune, sqlUnEscape(themedes.GetString(3)), MakeTime(themedes.GetInt32(1)).ToLocalTime(), MakeTime(themedes.GetInt32(1)).ToLocalTime().Month.ToString(), MakeTime(themedes.GetInt32(1)).ToLocalTime().Day, themedes.GetInt32(2), 0, guideentry.createTime, themedes.GetString(5), themedes.GetString(4), priority, themedes.GetString(6), i, tmp2, guideentry.beforePadding, guideentry.afterPadding, guideentry.channelType, guideentry.autorecord, themedes.GetInt32(2) / 60, recorder2, themedes.GetInt32(2) / 60, themedes.GetInt32(1), guideentry.channelID, guideentry.daysOfWeek, guideentry.category, guideentry.keep });
													((Replay.ReplayGuideEntry)replay.guideEntries[i]).numScheduled += 1;
												}
											}
											themedes.Close();
										}
										// Unlike the single and repeat rules, theme title matching
										// does not limit the station or channel, so any lineup
										// tied to one of the recorder's inputs can match.
										if (((guideentry.channelTuning >> 3) & 1) == 1) // Theme Title Match
										{
											subqueryadd = "WHERE substr(b.title,0,37) LIKE '" + sqlEscapeToDo(guideentry.showTitle) + "' AND a.program=b.id AND a.station=c.station AND c.station=d.id AND a.unixtime >= " + UnixTime(showstart2) + " AND a.unixtime < " + UnixTime(showend2);
											SQLLogger.Log("Theme Title Match: " + querystart + subqueryadd);
											sqlite_cmd.CommandText = querystart + subqueryadd;
											SQLiteDataReader themetitle1 = sqlite_cmd.ExecuteReader();
											while (themetitle1.Read())
											{
												found = true;
												tmp2 = themetitle1.GetInt32(8);

												recorder2 = themetitle1.GetString(7);

												if (replay.input1 == recorder2)
												{
													replaytune = 0;
												}
												else if (replay.input2 == recorder2)
												{
													replaytune = 1000;
												}
												else if (replay.input3 == recorder2)
												{
													replaytune = 2000;
												}
												else
												{
													found = false;
												}

												if (found)
												{
													priority = guideentry.Priority + (10000.0 - themetitle1.GetInt32(0)) / 10000.0;

													guidetodolist.Add(new object[] { themetitle1.GetInt32(1), themetitle1.GetInt32(0) + replaytune, sqlUnEscape(themetitle1.GetString(3)), MakeTime(themetitle1.GetInt32(1)).ToLocalTime(), MakeTime(themetitle1.GetInt32(1)).ToLocalTime().Month.ToString(), MakeTime(themetitle1.GetInt32(1)).ToLocalTime().Day, themetitle1.GetInt32(2), 0, guideentry.createTime, themetitle1.GetString(5), themetitle1.GetString(4), priority, themetitle1.GetString(6), i, tmp2, guideentry.beforePadding, guideentry.afterPadding, guideentry.channelType, guideentry.autorecord, themetitle1.GetInt32(2) / 60, recorder2, themetitle1.GetInt32(2) / 60, themetitle1.GetInt32(1), guideentry.channelID, guideentry.daysOfWeek, guideentry.category, guideentry.keep });
													((Replay.ReplayGuideEntry)replay.guideEntries[i]).numScheduled += 1;
												}
											}
											themetitle1.Close();
										}
										// Title search wraps the text in '%' wildcards, so the
										// title only needs to contain it. Title match uses only
										// the escaped text.
										if (((guideentry.channelTuning >> 2) & 1) == 1) // Theme Title Search
										{
											subqueryadd = "WHERE a.program=b.id AND a.station=c.station AND b.title LIKE '%" + sqlEscape(guideentry.showTitle) + "%' AND c.station=d.id AND unixtime >= " + UnixTime(showstart2) + " AND a.unixtime < " + UnixTime(showend2);
											SQLLogger.Log("Theme Title Search: " + querystart + subqueryadd);
											sqlite_cmd.CommandText = querystart + subqueryadd;

											SQLiteDataReader themetitle2r = sqlite_cmd.ExecuteReader();


											while (themetitle2r.Read())
											{
												found = true;
												tmp2 = themetitle2r.GetInt32(8);

												recorder2 = themetitle2r.GetString(7);

												if (replay.input1 == recorder2)
												{
													replaytune = 0;
												}
												else if (replay.input2 == recorder2)
												{
													replaytune = 1000;
												}
												else if (replay.input3 == recorder2)
												{
													replaytune = 2000;
												}
												else
												{
													found = false;
												}

												if (found)
												{
													priority = guideentry.Priority + (10000.0 - themetitle2r.GetInt32(0)) / 10000.0;
													guidetodolist.Add(new object[] { themetitle2r.GetInt32(1), themetitle2r.GetInt32(0) + replaytune, sqlUnEscape(themetitle2r.GetString(3)), MakeTime(themetitle2r.GetInt32(1)).ToLocalTime(), MakeTime(themetitle2r.GetInt32(1)).ToLocalTime().Month.ToString(), MakeTime(themetitle2r.GetInt32(1)).ToLocalTime().Day, themetitle2r.GetInt32(2), 0, guideentry.createTime, themetitle2r.GetString(5), themetitle2r.GetString(4), priority, themetitle2r.GetString(6), i, tmp2, guideentry.beforePadding, guideentry.afterPadding, guideentry.channelType, guideentry.autorecord, themetitle2r.GetInt32(2) / 60, recorder2, themetitle2r.GetInt32(2) / 60, themetitle2r.GetInt32(1), guideentry.channelID, guideentry.daysOfWeek, guideentry.category, guideentry.keep });
													((Replay.ReplayGuideEntry)replay.guideEntries[i]).numScheduled += 1;
												}
											}
											themetitle2r.Close();
										}

										if (((guideentry.channelTuning >> 1) & 1) == 1) // Theme Subject Match
										{
											// The rule's text is split into a given name and a
											// surname. "Jane Q Doe" gives "Jane" and "Q Doe",
											// "Jane Doe" gives "Jane" and "Doe", and a single word
											// is used for both parts.
											themetitle = guideentry.showTitle.Split(' ')[0];

											if (guideentry.showTitle.Split(' ').Length > 2)
											{
												for (int y = 1; y < guideentry.showTitle.Split(' ').Length; y++)
												{
													themetitle2 = themetitle2 + guideentry.showTitle.Split(' ')[y] + " ";
												}
												themetitle2 = themetitle2.TrimEnd(' ');
											}
											else if (guideentry.showTitle.Split(' ').Length == 2)
											{
												themetitle2 = guideentry.showTitle.Split(' ')[1];
											}
											else if (guideentry.showTitle.Split(' ').Length < 2)
											{
												themetitle2 = guideentry.showTitle.Split(' ')[0];
											}
											// Joins the production crew table and matches both
											// name parts against rows whose role is 'Director'.
											subqueryadd = ", productionCrew as e WHERE a.program=b.id AND e.id=b.id AND a.station=c.station AND e.givenname LIKE '" + sqlEscape(themetitle) + "' AND e.surname LIKE '" + sqlEscape(themetitle2) + "' AND e.role='Director'" + " AND c.station=d.id AND unixtime >= " + UnixTime(showstart2) + " AND a.unixtime < " + UnixTime(showend2);
											SQLLogger.Log("Theme Director: " + querystart + subqueryadd);
											sqlite_cmd.CommandText = querystart + subqueryadd;

											SQLiteDataReader themesubject = sqlite_cmd.ExecuteReader();


											while (themesubject.Read())
											{
												found = true;
												recorder2 = themesubject.GetString(7);
												tmp2 = themesubject.GetInt32(8);

												if (replay.input1 == recorder2)
												{
													replaytune = 0;
												}
												else if (replay.input2 == recorder2)
												{
													replaytune = 1000;
												}
												else if (replay.input3 == recorder2)
												{
													replaytune = 2000;
												}
												else
												{
													found = false;
												}

												if (found)
												{
													priority = guideentry.Priority + (10000.0 - themesubject.GetInt32(0)) / 10000.0;
													guidetodolist.Add(new object[] { themesubject.GetInt32(1), themesubject.GetInt32(0) + replaytune, sqlUnEscape(themesubject.GetString(3)), MakeTime(themesubject.GetInt32(1)).ToLocalTime(), MakeTime(themesubject.GetInt32(1)).ToLocalTime().Month.ToString(), MakeTime(themesubject.GetInt32(1)).ToLocalTime().Day, themesubject.GetInt32(2), 0, guideentry.createTime, themesubject.GetString(5), themesubject.GetString(4), priority, themesubject.GetString(6), i, tmp2, guideentry.beforePadding, guideentry.afterPadding, guideentry.channelType, guideentry.autorecord, themesubject.GetInt32(2) / 60, recorder2, themesubject.GetInt32(2) / 60, themesubject.GetInt32(1), guideentry.channelID, guideentry.daysOfWeek, guideentry.category, guideentry.keep });
													((Replay.ReplayGuideEntry)replay.guideEntries[i]).numScheduled += 1;
												}
											}
											themesubject.Close();
										}
										if ((guideentry.channelTuning & 1) == 1) // Theme Actor Match
										{
											// The surname is cleared first so that text built by
											// the director block above is not added on again.
											themetitle2 = "";
											themetitle = guideentry.showTitle.Split(' ')[0];

											if (guideentry.showTitle.Split(' ').Length > 2)
											{
												for (int y = 1; y < guideentry.showTitle.Split(' ').Length; y++)
												{
													themetitle2 = themetitle2 + guideentry.showTitle.Split(' ')[y] + " ";
												}
												themetitle2 = themetitle2.TrimEnd(' ');
											}
											else if (guideentry.showTitle.Split(' ').Length == 2)
											{
												themetitle2 = guideentry.showTitle.Split(' ')[1];
											}
											else if (guideentry.showTitle.Split(' ').Length < 2)
											{
												themetitle2 = guideentry.showTitle.Split(' ')[0];
											}
											// This is the same name search as the director block,
											// but it matches the 'Actor' role.
											subqueryadd = ", productionCrew as e WHERE a.program=b.id AND e.id=b.id AND a.station=c.station AND e.givenname LIKE '" + sqlEscape(themetitle) + "' AND e.surname LIKE '" + sqlEscape(themetitle2) + "' AND e.role='Actor'" + " AND c.station=d.id AND unixtime >= " + UnixTime(showstart2) + " AND a.unixtime < " + UnixTime(showend2);
											SQLLogger.Log("Theme Actor: " + querystart + subqueryadd);
											sqlite_cmd.CommandText = querystart + subqueryadd;

											SQLiteDataReader themeactor = sqlite_cmd.ExecuteReader();


											while (themeactor.Read())
											{
												found = true;
												recorder2 = themeactor.GetString(7);
												tmp2 = themeactor.GetInt32(8);

												if (replay.input1 == recorder2)
												{
													replaytune = 0;
												}
												else if (replay.input2 == recorder2)
												{
													replaytune = 1000;
												}
												else if (replay.input3 == recorder2)
												{
													replaytune = 2000;
												}
												else
												{
													found = false;
												}

												if (found)
												{
													priority = guideentry.Priority + (10000.0 - themeactor.GetInt32(0)) / 10000.0;
													guidetodolist.Add(new object[] { themeactor.GetInt32(1), themeactor.GetInt32(0) + replaytune, sqlUnEscape(themeactor.GetString(3)), MakeTime(themeactor.GetInt32(1)).ToLocalTime(), MakeTime(themeactor.GetInt32(1)).ToLocalTime().Month.ToString(), MakeTime(themeactor.GetInt32(1)).ToLocalTime().Day, themeactor.GetInt32(2), 0, guideentry.createTime, themeactor.GetString(5), themeactor.GetString(4), priority, themeactor.GetString(6), i, tmp2, guideentry.beforePadding, guideentry.afterPadding, guideentry.channelType, guideentry.autorecord, themeactor.GetInt32(2) / 60, recorder2, themeactor.GetInt32(2) / 60, themeactor.GetInt32(1), guideentry.channelID, guideentry.daysOfWeek, guideentry.category, guideentry.keep });
													((Replay.ReplayGuideEntry)replay.guideEntries[i]).numScheduled += 1;
												}
											}
											themeactor.Close();
										}
										#endregion
										break;
									case 1:
										#region (repeat)
										// Set up a repeat channel type search

										currenttime2 = DateTime.Today;
										// The repeat search takes its date from day `tmp` and its
										// hour and minute from the rule's own start time.
										currenttime2 = currenttime2.AddDays(1 * tmp).ToUniversalTime();
										currenttime3 = new DateTime(currenttime2.Year, currenttime2.Month, currenttime2.Day, currenttime.Hour, currenttime.Minute, 0, 0); // Adjusting to the time we want.
										showstart2 = currenttime3.ToUniversalTime();

										// The day's bit in `daysOfWeek` must be set before the
										// rule is searched that day.
										if (((guideentry.daysOfWeek >> ((int)(showstart2.ToLocalTime().DayOfWeek))) & 1) == 1)
										{
											// The search window reaches one full padded length on
											// each side of the target time. For a 30-minute show
											// with 2 minutes before and 3 after, that is 35 × 60 =
											// 2100 seconds either way.
											long searchFrom = UnixTime(showstart2)-((guideentry.showDuration+guideentry.beforePadding+guideentry.afterPadding)*60);
											long searchTo = UnixTime(showstart2) + ((guideentry.showDuration + guideentry.beforePadding + guideentry.afterPadding) * 60);

											subqueryadd = "WHERE substr(b.title,0,37) LIKE '" + sqlEscapeToDo(guideentry.showTitle) + "' AND a.program=b.id AND c.station='"+guideentry.tmsid+"' AND a.station=c.station AND c.station=d.id AND c.channel=" + guideentry.realTuning + " AND a.unixtime >= " + searchFrom + " AND a.unixtime < " + searchTo;

											SQLLogger.Log("Repeat : " + querystart + subqueryadd);

											sqlite_cmd.CommandText = querystart + subqueryadd;

											SQLiteDataReader repeaty = sqlite_cmd.ExecuteReader();

											// Holds the best airing found so far. Only the airing
											// closest to the target time is kept for each day.
											Object[] highestRepeaty = null;

											while (repeaty.Read())
											{
												found = true;

												// When bit 5 of `flags` is set, rows whose repeat
												// column is "true" are skipped.
												if (((guideentry.flags >> 5) & 1) == 1 & repeaty.GetString(9) == "true")
												{
													found = false;
												}
												recorder2 = repeaty.GetString(7);

												if (replay.input1 == recorder2)
												{
													replaytune = 0;
												}
												else if (replay.input2 == recorder2)
												{
													replaytune = 1000;
												}
												else if (replay.input3 == recorder2)
												{
													replaytune = 2000;
												}
												else
												{
													found = false;
												}
												SQLLogger.Log("Title: " + repeaty.GetString(3));
												SQLLogger.Log("Provider: " + recorder2);
												if (found)
												{
													if ((MakeTime(repeaty.GetInt32(1) + repeaty.GetInt32(2) + afterpad)).ToLocalTime() >= DateTime.Now)
													{
														// A later row replaces the kept one only when its
														// start is strictly closer to the target time, so on
														// a tie the first row read wins. `numScheduled` is
														// still raised for every accepted row, not just the
														// kept one.
														if (highestRepeaty != null)
														{
															//compare the new and see if it's better
															if (Math.Abs((int)highestRepeaty[0] - UnixTime(showstart2)) > Math.Abs(repeaty.GetInt32(1) - UnixTime(showstart2)))
															{
																highestRepeaty = new object[] { repeaty.GetInt32(1), repeaty.GetInt32(0) + replaytune, sqlUnEscape(repeaty.GetString(3)), MakeTime(repeaty.GetInt32(1)).ToLocalTime(), MakeTime(repeaty.GetInt32(1)).ToLocalTime().Month.ToString(), MakeTime(repeaty.GetInt32(1)).ToLocalTime().Day, guideentry.showDuration, 0, guideentry.createTime, repeaty.GetString(5), repeaty.GetString(4), guideentry.Priority, repeaty.GetString(6), i, tmp2, guideentry.beforePadding, guideentry.afterPadding, guideentry.channelType, guideentry.autorecord, guideentry.showDuration, recorder2, repeaty.GetInt32(2) / 60, repeaty.GetInt32(1), guideentry.channelID, guideentry.daysOfWeek, guideentry.category, guideentry.keep };
																SQLLogger.Log("Add Repeat Recording - if: " + guideentry.showTitle + "  Scheduled for: " + MakeTime(repeaty.GetInt32(1)).ToLocalTime());
															}
														}
														else
														{
															highestRepeaty = new object[] { repeaty.GetInt32(1), repeaty.GetInt32(0) + replaytune, sqlUnEscape(repeaty.GetString(3)), MakeTime(repeaty.GetInt32(1)).ToLocalTime(), MakeTime(repeaty.GetInt32(1)).ToLocalTime().Month.ToString(), MakeTime(repeaty.GetInt32(1)).ToLocalTime().Day, guideentry.showDuration, 0, guideentry.createTime, repeaty.GetString(5), repeaty.GetString(4), guideentry.Priority, repeaty.GetString(6), i, tmp2, guideentry.beforePadding, guideentry.afterPadding, guideentry.channelType, guideentry.autorecord, guideentry.showDuration, recorder2, repeaty.GetInt32(2) / 60, repeaty.GetInt32(1), guideentry.channelID, guideentry.daysOfWeek, guideentry.category, guideentry.keep };
															SQLLogger.Log("Add Repeat Recording - else: " + guideentry.showTitle +"  Scheduled for: " +  MakeTime(repeaty.GetInt32(1)).ToLocalTime());

														}
														((Replay.ReplayGuideEntry)replay.guideEntries[i]).numScheduled += 1;
													}
												}
											}
											repeaty.Close();

											// At most one repeat per guide entry per day is added.
											if (highestRepeaty != null) // only add the closest repeat to the list
												guidetodolist.Add(highestRepeaty);

										}
										
										#endregion
										break;
									default:
										break;
								}


							}
							for (int k = 0; k < guidetodolist.Count; k++)
							{
								Object[] tmp1 = (Object[])guidetodolist[k];
								todos++;
								// Column values follow the row slots: the recorder serial, the
								// lineup name, the program id, the station, the Unix start, the
								// offset channel, then priority, padding, type, autorecord, and
								// both durations in seconds.
								sqlite_cmd.CommandText = "INSERT INTO todo VALUES ('" + sqlEscape(replay.serial) + "','" + sqlEscape((string)tmp1[20]) + "','" + sqlEscape((string)tmp1[12]) + "'," + (int)tmp1[14] + "," + MakeTime(((DateTime)tmp1[3]).ToUniversalTime()) + "," + (int)tmp1[1] + "," + 1 + "," + (double)tmp1[11] + "," + (int)tmp1[15] + "," + (int)tmp1[16] + "," + (int)tmp1[17] + "," + (int)tmp1[18] + "," + (int)tmp1[19] * 60 + "," + (int)tmp1[21] * 60 + "," + (int)tmp1[22] + ",";
								// Two padded windows follow. One uses the rule's duration and the
								// other uses the aired duration, both running from start minus
								// before-padding to start plus duration plus after-padding. For
								// example, start 1000000, 2 minutes before, 30 minutes and 3 after
								// gives 999880 to 1001980.
								sqlite_cmd.CommandText += MakeTime(((DateTime)tmp1[3]).ToUniversalTime()) - ((int)tmp1[15]) * 60 + "," + (MakeTime(((DateTime)tmp1[3]).ToUniversalTime()) + ((int)tmp1[19] * 60 + (int)tmp1[16] * 60)) + "," + ((int)tmp1[22] - (int)tmp1[15] * 60) + "," + ((int)tmp1[22] + (int)tmp1[21] * 60 + (int)tmp1[16] * 60) + "," + (int)tmp1[23] + "," + (int)tmp1[24] + "," +
									 (int)tmp1[25] + "," + (int)tmp1[26] + ")";
								SQLLogger.Log(sqlite_cmd.CommandText);
								sqlite_cmd.ExecuteNonQuery();
							}

						}

						// Where rows share serial, provider, program, station and start time, only
						// the highest-priority ones survive. Rows with equal top priority all
						// stay.
						sqlite_cmd.CommandText = "DELETE from todo where priority !=(select max(b.priority) from todo as b where (todo.serialnumber = b.serialnumber) and (todo.provider = b.provider) and (todo.program = b.program) and (todo.station = b.station) and (todo.unixtime = b.unixtime))";
						SQLLogger.Log(sqlite_cmd.CommandText);
						// The number of deleted rows is subtracted, so the log reports what
						// remains after de-duplication.
						todos -= sqlite_cmd.ExecuteNonQuery();
						stop = DateTime.Now.Ticks;

						// Ticks are 100 ns, so dividing by 10,000,000 gives seconds.
						IxteTixLogger.Log("Added "
										+ todos
										+ " ToDo entries for "
										+ replays.GetKey(j)
										+ " in " + ((float)((stop - start) / 10000000.0))
										+ " seconds.");
					}
				}

				// Conflict timing starts here, after every recorder's rows are in place.
				conflictStart = DateTime.Now.Ticks;

				//inserting conflicts - really basic.  just looks for conflicts wthin the same replay
				IxteTixLogger.Log("Determining conflicts...");
				SQLLogger.Log(sqlite_cmd.CommandText);
				sqlite_cmd.ExecuteNonQuery();
                // All four passes compare rows only with others that have the same serial. The
                // four OR'd tests are true whenever two windows overlap at all, including one
                // inside the other. For example, [10,20) and [15,25) meet the first test, and
                // since any row overlaps itself, a row with no other overlap also matches.
                sqlite_cmd.CommandText = "update todo set conflict = 0 where priority = (select max(b.priority) from todo as b where (todo.serialnumber = b.serialnumber) and (((todo.guidestart <= b.guidestart) AND (todo.guideend > b.guidestart)) or ((todo.guidestart  < b.guideend) AND (todo.guideend >= b.guideend)) or ((b.guidestart  <= todo.guidestart) AND (b.guideend > todo.guidestart)) or ((b.guidestart  < todo.guideend) AND (b.guideend >= todo.guideend))))";
				SQLLogger.Log(sqlite_cmd.CommandText);
				// First pass: a row is cleared (0) when its priority equals the highest among all
				// rows that overlap its guide window.
				sqlite_cmd.ExecuteNonQuery();
				//Find others, but not equal priorities
                sqlite_cmd.CommandText = "update todo set conflict = 0 where conflict = 1 and priority = (select max(b.priority) from todo as b where (todo.serialnumber = b.serialnumber) and ((b.conflict = 0 or b.priority = todo.priority) and (((todo.guidestart <= b.guidestart) AND (todo.guideend > b.guidestart)) or ((todo.guidestart  < b.guideend) AND (todo.guideend >= b.guideend)) or ((b.guidestart  <= todo.guidestart) AND (b.guideend > todo.guidestart)) or ((b.guidestart  < todo.guideend) AND (b.guideend >= todo.guideend)))))";
				SQLLogger.Log(sqlite_cmd.CommandText);
				// Second pass: a row that is still 1 is cleared when its priority equals the
				// highest among the overlapping rows that are already clear or have the same
				// priority.
				sqlite_cmd.ExecuteNonQuery();
				//Overlap conflicts
                sqlite_cmd.CommandText = "update todo set conflict = 1 where conflict = 0 and priority < (select max(b.priority) from todo as b where (todo.serialnumber = b.serialnumber) and ((b.conflict = 0) and (((todo.guidestart <= b.guidestart) AND (todo.guideend > b.guidestart)) or ((todo.guidestart  < b.guideend) AND (todo.guideend >= b.guideend)) or ((b.guidestart  <= todo.guidestart) AND (b.guideend > todo.guidestart)) or ((b.guidestart  < todo.guideend) AND (b.guideend >= todo.guideend)))))";
				SQLLogger.Log(sqlite_cmd.CommandText);
				// Third pass: a cleared row goes back to 1 if any overlapping cleared row has a
				// higher priority.
				sqlite_cmd.ExecuteNonQuery();
				//Update same program as conflict = -1
                sqlite_cmd.CommandText = "update todo set conflict = -1 where conflict = 1 and priority = (select max(b.priority) from todo as b where (todo.serialnumber = b.serialnumber) and (((todo.showstart <= b.showstart) AND (todo.showend > b.showstart)) or ((todo.showstart  < b.showend) AND (todo.showend >= b.showend)) or ((b.showstart  <= todo.showstart) AND (b.showend > todo.showstart)) or ((b.showstart  < todo.showend) AND (b.showend >= todo.showend))))";
				SQLLogger.Log(sqlite_cmd.CommandText);
				// Fourth pass: rows still at 1 whose priority equals the highest among rows
				// overlapping their aired-duration window are set to -1.
				sqlite_cmd.ExecuteNonQuery();

				// The one commit saves all inserts, deletes and conflict updates for every
				// recorder.
				TTodo.Commit();
			    sqlite_conn.Close();
			}
			catch (Exception e)
			{
				TTodo.Commit();
				sqlite_conn.Close();
				DebugLogger.Log("IxteTixService.BuildToDo() Exception: " + e + "\n" + e.StackTrace);
			}

			// This elapsed time covers only the conflict passes, measured from `conflictStart`.
			long end = DateTime.Now.Ticks;
			IxteTixLogger.Log("Completed conflict determination in "
							+ ((float)((end - conflictStart) / 10000000.0))
							+ " seconds.");

			IxteTixLogger.Log("Done.");

			}
			finally
			{
			// Releases the queue taken by `waitForQueue` on both the normal and exception paths.
			deQueue();
			}
			LoadTodoData();

			// When `isWin32NT` is false, the build ends by calling the synchronizer's NTP update.
			if (isWin32NT == false)
			{
				Synchronizer.NTPUpdater(true);
			}
		}
		#endregion Public Static Methods
	}
}
