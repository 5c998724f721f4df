/*
 * Converts a binary guide file, named after a unit's serial number, into an XML channel and show
 * listing and into rows of a SQLite replayguide table. SaveGuideAsXML reads the first four bytes
 * through CheckVersion and hands the file to one of two parsers. The parsers differ mainly in
 * header offsets, channel record size and show record size (444 or 512 bytes). Each parser loads
 * the whole file, builds a channel-number-to-name SortedList, then walks the fixed-size show
 * records inside one database transaction. Records whose value at offset 388 is below 15 go into
 * the XML under per-channel elements, and every record is inserted as a row. Multi-byte numbers
 * are read most significant byte first by ReplayByteToInt, and accented characters are folded to
 * ASCII by ReplaceUTF8InString before they reach the XML.
 */
using System;
using System.Data;
using System.ServiceProcess;
using Finisar.SQLite;
using System.Net.Mail;
using System.Text;
using System.Xml.XPath;
using System.Xml;
using IxteTix.Logger;
using System.IO;
using System.Collections;

namespace IxteTix.Replay
{
	/// <summary>
	/// Loads in a ReplayGuide from a IxteTix4000 or 5000 .guide file
	/// from disk and converts the shows to XML objects.
	/// </summary>
	public class ReplayGuide
	{

		/// <summary>
		/// Path of the binary input, built in the constructor from IxteTixService.aPath and the
		/// serial number; every reader in the class opens it again from disk.
		/// </summary>
		private string guideFile;
		/// <summary>
		/// Output path for the XML, with the same serial-number stem as the input; opening an
		/// XmlTextWriter on it creates or overwrites the file.
		/// </summary>
		private string guideXMLFile;
		/// <summary>
		/// Used only to label the show count written to IxteTixLogger after a successful parse.
		/// </summary>
		private string fname;
		/// <summary>
		/// Forms both file names and is stored in the serialnumber column of each inserted row.
		/// </summary>
		private string serial;

		public ReplayGuide(string replay, string rserial)
		{
			fname = replay;
			serial = rserial;
			// The parts are joined with a literal backslash, so an aPath that already ends in a
			// separator gives a doubled one.
			guideFile = IxteTixService.aPath + "\\"+ serial +".guide";
			guideXMLFile = IxteTixService.aPath + "\\" + serial + ".xml";
		}

		/// <summary>
		/// Check the version of the ReplayGuide file (4000 or 5000)
		/// </summary>
		private int CheckVersion()
		{
			// Reads only the first four bytes, and each call opens the file again, so callers that
			// use it inside a loop read the header from disk every time.
			FileStream replayGuide;
			// Callers check File.Exists first, because File.OpenRead throws for a missing file.
			replayGuide = File.OpenRead(guideFile);
			
			byte[] replayGuideBytes = new byte[4];
			replayGuide.Read(replayGuideBytes, 0, 4);
			replayGuide.Close();
			
			// The four header bytes are combined most significant first, and three exact values
			// are recognised as 1, 2 or 3; anything else gives -1. SaveGuideAsXML sends 1 to the
			// 444-byte-record parser and 2 or 3 to the 512-byte one, where 2 and 3 differ only in
			// header offsets.
			int val = ReplayByteToInt(replayGuideBytes, 0, 4);
			switch (val)
			{
				case 196609:
					return 1;
				case 327681:
					return 2;
				case 2:
					return 3;
				default:
					return -1;
			}
		}

		/// <summary>
		/// This function is responsible for parsing in IxteTix 4000/5000 guide 
		/// binary file and outputing the data in XML.
		/// </summary>
		public int SaveGuideAsXML()
		{
			// -1 stays the result when the guide file is absent or its header value is not
			// recognised; otherwise the parser's own 1 or -1 is returned.
			int returnValue = -1;

			if (File.Exists(guideFile))
			{
				// Exceptions raised before a parser enters its try block are not caught and reach
				// this method's caller. These include opening the database, reading the file and
				// building the channel list.
				switch (CheckVersion())
				{
					case 1:
						returnValue = Save4000GuideAsXML();
						break;
					case 2:
					case 3:
						returnValue = Save5000GuideAsXML();
						break;
					default:
						break;
				}
			}
			return returnValue;
		}

		private int Save5000GuideAsXML()
		{
			// hacking in SQL file generation
			SQLiteConnection dbcon = IxteTixService.OpenDatabase();
			// One command object is reused for every insert; BindShowValues clears its parameters
			// before each row.
			SQLiteCommand dbcmd = dbcon.CreateCommand();

			// All inserts share this transaction, which is committed on both the success and the
			// failure path, so rows inserted before an error are kept.
			IDbTransaction transaction = dbcon.BeginTransaction();

			XmlTextWriter textOut = new XmlTextWriter(guideXMLFile, System.Text.Encoding.UTF8);
			textOut.Formatting = Formatting.Indented;
			int numItems = 0;

			bool firstShow = true;

			// The result and channel-list elements stay open through the loop and are closed after
			// it or in the catch block.
			textOut.WriteStartElement("result");
			textOut.WriteStartElement("channel-list");

			UTF8Encoding UTF8 = new UTF8Encoding(true);
			Byte[] encodedBytes = UTF8.GetBytes("\r\n");

			FileStream replayGuide = File.OpenRead(guideFile);
			int size = (int)replayGuide.Length;
			Byte[] replayGuideBytes = new Byte[size];
			replayGuide.Read(replayGuideBytes, 0, size);
			replayGuide.Close();

			SortedList channelsFound = new SortedList();
			// Build5000Channels reads the channel count and table offset from the header bytes in
			// memory, but it also calls CheckVersion, which reads from disk, for each channel.
			channelsFound = Build5000Channels(replayGuideBytes);

			try
			{
				int lastChannel = 0;
				// Every show record in this format is 512 bytes; GetReplayShow copies the same
				// size.
				int recordSize = 512;
				ReplayByteToInt(replayGuideBytes, 16, 4);
				ReplayByteToInt(replayGuideBytes, 32, 4);
				// Header offsets for this format: the channel count sits at 16, the channel table
				// offset at 32, and the start of the show records at 36 (4.5 guides keep the 4000
				// header: 8, 20 and 24). A start past the end of the file leaves validGuideLen at
				// zero, so no shows are read.
				int startOfGuide = ReplayByteToInt(replayGuideBytes, CheckVersion() == 2 ? 24 : 36, 4);
				int validGuideLen = 0;
				if ((replayGuideBytes.Length - startOfGuide) >= 0)
				{
					validGuideLen = replayGuideBytes.Length - startOfGuide;
				}
				// validGuide holds everything from startOfGuide to the end of the file; currShow
				// is reused as the buffer for one record at a time.
				byte[] validGuide = new byte[validGuideLen];
				byte[] currShow = new byte[recordSize];

				if (validGuideLen > 0)
				{
					Array.Copy(replayGuideBytes, startOfGuide, validGuide, 0, validGuideLen);
					int val;
					// Only whole records are read and a trailing fragment is ignored: 1100 bytes
					// of show data leave 1100 and then 588 at val 0 and 1, then 76, which is under
					// 512, so two records are parsed.
					for (val = 0; (validGuideLen - (recordSize * val)) >= recordSize; val++)
					{
						Array.Copy(validGuide, (recordSize * val), currShow, 0, recordSize);

						DateTime showStartTimeGMT = new DateTime(1970, 1, 1, 0, 0, 0, 0);
						// Fields are read at fixed offsets inside the record; channel is the key
						// into channelsFound, and showid is the value GetReplayShow searches for.
						int channel = ReplayByteToInt(currShow, 0, 4);
						int showid = ReplayByteToInt(currShow, 4, 4);
						string quality = GetQuality(ReplayByteToInt(currShow, 12, 4));

						int counter;
						// The call sign is up to eight bytes at offset 44, cut at the first zero
						// byte; a field with no zero byte keeps all eight.
						for (counter = 0; counter < 8; counter++)
						{
							if (currShow[44 + counter] == 0x0)
								break;
						}
						string callSign = System.Text.Encoding.Default.GetString(currShow, 44, counter);

						// The station name follows the same rule with up to 32 bytes at offset 60.
						for (counter = 0; counter < 32; counter++)
						{
							if (currShow[60 + counter] == 0x0)
								break;
						}

						string statName = System.Text.Encoding.Default.GetString(currShow, 60, counter);

						int tuning = ReplayByteToInt(currShow, 108, 4);

						// The program record (at 104) holds the tuning at 116 and the TMS id at 128, which the
						// inserts store in the tuning and tmsID columns.
						int tmsid = ReplayByteToInt(currShow, 116, 4);
						// Bits of this value decide both how far the text fields are shifted and
						// which TV rating label applies.
						int genre = ReplayByteToInt(currShow, 120, 4);

						int hidelevel = 0;
						string tvRating = "";

						// Flag 0x40 adds 4 and flag 0x20 adds 8 to hidelevel, which is added to
						// the start of the text block at 148; with both flags set the shift is 12.
						if ((genre & 0x40) > 0)
							hidelevel += 4;
						if ((genre & 0x20) > 0)
							hidelevel += 8;

						// No rating is taken when only the 0x40 flag is set. Each later bit
						// overwrites an earlier match, so a value with bits 11 and 14 both set
						// ends as TV-PG.
						if (hidelevel != 4)
						{
							if (((genre >> 11) & 0x01) == 1)
								tvRating = "TV-14";
							if (((genre >> 12) & 0x01) == 1)
								tvRating = "TV-G";
							if (((genre >> 13) & 0x01) == 1)
								tvRating = "TV-MA";
							if (((genre >> 14) & 0x01) == 1)
								tvRating = "TV-PG";
							if (((genre >> 15) & 0x01) == 1)
								tvRating = "TV-Y";
							if (((genre >> 16) & 0x01) == 1)
								tvRating = "TV-Y7";
						}

						int localDST = ReplayByteToInt(currShow, 124, 4);

						int orgAirDate = ReplayByteToInt(currShow, 128, 4);
						// Each length byte counts one separator byte, hence the minus one. A
						// length byte of zero gives -1, which makes the GetString call for that
						// field throw and sends the method to its catch block.
						int progTitleLen = ReplayByteToInt(currShow, 140, 1) - 1;
						int progEpsodeTitleLen = ReplayByteToInt(currShow, 141, 1) - 1;
						int progDescriptionLen = ReplayByteToInt(currShow, 142, 1) - 1;
						int progActorsLen = ReplayByteToInt(currShow, 143, 1) - 1;
						int progGuestStarLen = ReplayByteToInt(currShow, 144, 1) - 1;
						int progSuzukiLen = ReplayByteToInt(currShow, 145, 1) - 1;
						int progProducerLen = ReplayByteToInt(currShow, 146, 1) - 1;
						int progDirectorLen = ReplayByteToInt(currShow, 147, 1) - 1;

						// The text fields lie back to back, each followed by one separator byte,
						// so the cursor moves by length plus one. With hidelevel 0 and a title
						// length byte of 6, the title is bytes 148 to 152 and the episode title
						// starts at 154.
						int dataRunner = 148 + hidelevel;     // marks our spot in the currShow byte array
						string progTitle = System.Text.Encoding.Default.GetString(currShow, dataRunner, progTitleLen + 0);
						dataRunner = dataRunner + (progTitleLen + 1);
						string progEpisodeTitle = System.Text.Encoding.Default.GetString(currShow, dataRunner, progEpsodeTitleLen);
						dataRunner = dataRunner + (progEpsodeTitleLen + 1);
						string progDescription = System.Text.Encoding.Default.GetString(currShow, dataRunner, progDescriptionLen);
						dataRunner = dataRunner + (progDescriptionLen + 1);
						string strProgActors = System.Text.Encoding.Default.GetString(currShow, dataRunner, progActorsLen);

						dataRunner = dataRunner + (progActorsLen + 1);
						string strProgGuestStars = System.Text.Encoding.Default.GetString(currShow, dataRunner, progGuestStarLen);
						dataRunner = dataRunner + (progGuestStarLen + 1);
						// The field measured by progSuzukiLen is not decoded, but its length still
						// moves the cursor so that the producer and director fields are found.
						dataRunner = dataRunner + (progSuzukiLen + 1);
						string strProgProducers = System.Text.Encoding.Default.GetString(currShow, dataRunner, progProducerLen);
						dataRunner = dataRunner + (progProducerLen + 1);
						string strProgDirectors = System.Text.Encoding.Default.GetString(currShow, dataRunner, progDirectorLen);

						int source = ReplayByteToInt(currShow, 380, 4);
						// Only records whose value here is below 15 are written to the XML; all
						// records are inserted into the database.
						int proglen = ReplayByteToInt(currShow, 388, 4);
						int progduration = ReplayByteToInt(currShow, 392, 4);
						// The stored duration is in seconds and is rounded to whole minutes, half
						// up: 5430 seconds is 90 minutes with 30 left over, giving 91.
						int duration = progduration / 60;
						if ((progduration % 60) >= 30)
						{
							duration = duration + 1;
						}
						int goppass = ReplayByteToInt(currShow, 396, 4);
						int startH = ReplayByteToInt(currShow, 426, 1);
						int startM = ReplayByteToInt(currShow, 427, 1);
						// The byte at 427 is then added to the minutes, so 91 with a 2 there
						// becomes 93.
						duration = duration + startM;
						// The value at 124 counts seconds from the 1970 epoch; here the byte at
						// 426 times 60 is subtracted first, so 3600 with a 1 there gives 3540
						// seconds, or 00:59:00 on the epoch day.
						localDST = (localDST - (startH * 60));
						string showduration = duration.ToString();
						showStartTimeGMT = showStartTimeGMT.AddSeconds(localDST);
						// The invariant-culture text is written to the XML and parsed back below,
						// so its format must stay readable by DateTime.Parse.
						string showDateTimeUTC = showStartTimeGMT.ToString("yyyy-MM-dd HH:mm:ss.000", System.Globalization.DateTimeFormatInfo.InvariantInfo);

						// The SortedList indexer returns null for a channel number missing from
						// the table; BindShowValues stores that null as an empty string.
						string channelName = (string)channelsFound[channel];
						string showTitle = channelName;

						string strAppearanceTitle = progTitle;
						string strProgEpisodeTitle = progEpisodeTitle;
						string description = progDescription;

						// When the value at 108 is zero, the channel name is used as the title and
						// the decoded program title becomes the description.
						if (tuning == 0)
						{
							strProgEpisodeTitle = progEpisodeTitle;
							showTitle = channelName;
							description = progTitle;
							strAppearanceTitle = channelName;
						}

						// if the episode title begins with (HDTV) 
						//       remove it from the episode title
						if (strProgEpisodeTitle.StartsWith("(HDTV)"))
						{
							// This removes "(HDTV)" and the one character that follows it, if any.
							strProgEpisodeTitle = strProgEpisodeTitle.Remove(0, Math.Min(7, strProgEpisodeTitle.Length));
						}
						// if episodetitle = null 
						//      episodetitle = the show's title
						if ((strProgEpisodeTitle == null) || (strProgEpisodeTitle.Length <= 0) || (progEpsodeTitleLen <= 0))
						{
							strProgEpisodeTitle = strAppearanceTitle;
						}

						if (proglen < 15)
						{
							// A new channel element is opened whenever the channel differs from
							// the last record written, so a channel that reappears after another
							// one gets a second element. firstShow keeps the very first element
							// from closing a predecessor.
							if (channel != lastChannel)
							{
								if (firstShow)
								{
									firstShow = false;
								}
								else
								{
									textOut.WriteEndElement();
								}
								textOut.WriteStartElement("channel");
								textOut.WriteAttributeString("title", ReplaceUTF8InString(showTitle));
								textOut.WriteAttributeString("channelID", channel.ToString());
							}

							textOut.WriteStartElement("show");
							if ((source == 1) || (source == 3))
							{
								textOut.WriteAttributeString("title", ReplaceUTF8InString(strAppearanceTitle));
							}
							else
							{
								textOut.WriteAttributeString("title", ReplaceUTF8InString(strAppearanceTitle));
							}

							textOut.WriteAttributeString("description", ReplaceUTF8InString(description));
							textOut.WriteAttributeString("episodeTitle", ReplaceUTF8InString(strProgEpisodeTitle));
							textOut.WriteAttributeString("startTimeGMT", showDateTimeUTC);
							textOut.WriteAttributeString("durationInMinutes", showduration);
							textOut.WriteAttributeString("quality", quality);
							textOut.WriteAttributeString("showID", showid.ToString());
							textOut.WriteEndElement();

						}

						// Parsing the invariant string gives a DateTime of unspecified kind, which
						// ToLocalTime treats as UTC before converting it to the machine's time
						// zone.
						DateTime showStartTimeLocal = DateTime.Parse(showDateTimeUTC);

						showStartTimeLocal = showStartTimeLocal.ToLocalTime();
						// This text, which uses the current culture's AM/PM designator, is what
						// goes into the recordtime column.
						string showStartTimeLocalSQL = showStartTimeLocal.ToString("yyyy/MM/dd hh:mm tt");
						// numItems counts every inserted record, including those left out of the
						// XML.
						numItems++;

						// The logged statement is only text for SQLLogger; the row itself is
						// written by the parameterised command below.
						IxteTixService.SQLLogger.Log("INSERT INTO replayguide (serialnumber, program, episode, description, recordtime, duration, quality, showid, channel, channelID, actors, gueststars, producers, director, GOPcount, tuning, tmsID, callSign, stationName, tvRating) " + 
							"VALUES ('" + serial + "','" + strAppearanceTitle + "','" + strProgEpisodeTitle + "','" + description + "','" + showStartTimeLocalSQL + "','" + showduration + "','" + quality + "','" + showid.ToString() + "','" + channelName + "','" + channel.ToString() + "','" + strProgActors + "','" + strProgGuestStars + "','" +
							strProgProducers + "','" + strProgDirectors + "','" + goppass + "','" + tmsid + "','" + orgAirDate + "','" + callSign + "','" + statName + "','" + tvRating + "')"); 
 

						// Placeholders @p0 to @p19 are filled by position, so the argument order
						// in the BindShowValues call must match the column list; goppass goes to
						// GOPcount.
						dbcmd.CommandText = "INSERT INTO replayguide (serialnumber, program, episode, description, recordtime, duration, quality, showid, channel, channelID, actors, gueststars, producers, director, GOPcount, tuning, tmsID, callSign, stationName, tvRating) " + 
							"VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p19)"; 
						BindShowValues(dbcmd, serial, strAppearanceTitle, strProgEpisodeTitle, description, showStartTimeLocalSQL, showduration, quality, showid.ToString(), channelName, channel.ToString(), strProgActors, strProgGuestStars,
							strProgProducers, strProgDirectors, goppass.ToString(), tmsid.ToString(), orgAirDate.ToString(), callSign, statName, tvRating);
						dbcmd.ExecuteNonQuery(); 

						// This remembers the channel of the last record written to the XML, so the
						// next one knows whether to open a new channel element.
						if (proglen < 15)
							lastChannel = channel;
					}
				}

				// The channel element is closed only if one was opened, then channel-list and
				// result are closed.
				if (!firstShow)
				{
					textOut.WriteEndElement();
				}
				textOut.WriteEndElement();
				textOut.WriteEndElement();

				IxteTixService.IxteTixLogger.Log("Added " + numItems + " ReplayGuide shows for " + fname);

			}
			catch (Exception ecx)
			{
				// The catch closes the elements this method opened, flushes and closes the file,
				// commits the rows inserted so far and reports -1, logging the exception to
				// DebugLogger.
				if (!firstShow)
				{
					textOut.WriteEndElement();
				}
				textOut.WriteEndElement();
				textOut.WriteEndElement();
				textOut.Flush();
				textOut.Close();

				transaction.Commit();
				dbcon.Close();
				dbcon = null;

				IxteTixService.DebugLogger.Log("Save5kGuide: " + ecx);

				return -1;
			}

			// On success the writer is flushed and closed before the transaction is committed and
			// the connection closed, and 1 is returned.
			textOut.Flush();
			textOut.Close();

			transaction.Commit();
			dbcon.Close();
			dbcon = null;

			return 1;
		}

		private int Save4000GuideAsXML()
		{

			// Forces a garbage collection before the whole file is loaded into memory.
			GC.Collect();

			// hacking in SQL file generation
			SQLiteConnection dbcon = IxteTixService.OpenDatabase();
			SQLiteCommand dbcmd = dbcon.CreateCommand();

			IDbTransaction transaction = dbcon.BeginTransaction();

			XmlTextWriter textOut = new XmlTextWriter(guideXMLFile, System.Text.Encoding.UTF8);
			textOut.Formatting = Formatting.Indented;

			textOut.WriteStartElement("result");
			textOut.WriteStartElement("channel-list");

			int numItems = 0;

			bool firstShow = true;

			FileStream replayGuide = File.OpenRead(guideFile);
			int size = (int)replayGuide.Length;
			Byte[] replayGuideBytes = new Byte[size];
			replayGuide.Read(replayGuideBytes, 0, size);
			replayGuide.Close();

			SortedList channelsFound = new SortedList();
			channelsFound = Build4000Channels(replayGuideBytes);

			try
			{
				int lastChannel = 0;
				// Records in this format are 444 bytes, and the header gives the channel count at
				// 8, the channel table offset at 20 and the first show record at 24.
				int recordSize = 444;

				ReplayByteToInt(replayGuideBytes, 8, 4);
				ReplayByteToInt(replayGuideBytes, 20, 4);
				int startOfGuide = ReplayByteToInt(replayGuideBytes, 24, 4);
				int validGuideLen = 0;
				if ((replayGuideBytes.Length - startOfGuide) >= 0)
				{
					validGuideLen = replayGuideBytes.Length - startOfGuide;
				}
				byte[] validGuide = new byte[validGuideLen];
				byte[] currShow = new byte[recordSize];

				if (validGuideLen > 0)
				{
					Array.Copy(replayGuideBytes, startOfGuide, validGuide, 0, validGuideLen);
					int val;
					// Same whole-record rule as the 512-byte parser: 1000 bytes give two records,
					// and the last 112 are left unread.
					for (val = 0; (validGuideLen - (recordSize * val)) >= recordSize; val++)
					{
						Array.Copy(validGuide, (recordSize * val), currShow, 0, recordSize);

						DateTime showStartTimeGMT = new DateTime(1970, 1, 1, 0, 0, 0, 0);
						// Record fields up to offset 427 sit at the same places as in the 512-byte
						// format and are decoded the same way.
						int channel = ReplayByteToInt(currShow, 0, 4);
						int showid = ReplayByteToInt(currShow, 4, 4);
						string quality = GetQuality(ReplayByteToInt(currShow, 12, 4));

						int counter;
						for (counter = 0; counter < 8; counter++)
						{
							if (currShow[44 + counter] == 0x0)
								break;
						}
						string callSign = System.Text.Encoding.Default.GetString(currShow, 44, counter);

						for (counter = 0; counter < 32; counter++)
						{
							if (currShow[60 + counter] == 0x0)
								break;
						}

						string statName = System.Text.Encoding.Default.GetString(currShow, 60, counter);

						int tuning = ReplayByteToInt(currShow, 108, 4);

						// The program record (at 104) holds the tuning at 116 and the TMS id at 128, which the
						// inserts store in the tuning and tmsID columns.
						int tmsid = ReplayByteToInt(currShow, 116, 4);
						int genre = ReplayByteToInt(currShow, 120, 4);

						int hidelevel = 0;
						string tvRating = "";

						if ((genre & 0x40) > 0)
							hidelevel += 4;
						if ((genre & 0x20) > 0)
							hidelevel += 8;

						if (hidelevel != 4)
						{
							if (((genre >> 11) & 0x01) == 1)
								tvRating = "TV-14";
							if (((genre >> 12) & 0x01) == 1)
								tvRating = "TV-G";
							if (((genre >> 13) & 0x01) == 1)
								tvRating = "TV-MA";
							if (((genre >> 14) & 0x01) == 1)
								tvRating = "TV-PG";
							if (((genre >> 15) & 0x01) == 1)
								tvRating = "TV-Y";
							if (((genre >> 16) & 0x01) == 1)
								tvRating = "TV-Y7";
						}

						int localDST = ReplayByteToInt(currShow, 124, 4);
						// In this parser the start time is the value at 124 added to the epoch
						// with no adjustment.
						showStartTimeGMT = showStartTimeGMT.AddSeconds(localDST);

						int orgAirDate = ReplayByteToInt(currShow, 128, 4);
						int progTitleLen = ReplayByteToInt(currShow, 140, 1) - 1;
						int progEpsodeTitleLen = ReplayByteToInt(currShow, 141, 1) - 1;
						int progDescriptionLen = ReplayByteToInt(currShow, 142, 1) - 1;
						int progActorsLen = ReplayByteToInt(currShow, 143, 1) - 1;
						int progGuestStarLen = ReplayByteToInt(currShow, 144, 1) - 1;
						int progSuzukiLen = ReplayByteToInt(currShow, 145, 1) - 1;
						int progProducerLen = ReplayByteToInt(currShow, 146, 1) - 1;
						int progDirectorLen = ReplayByteToInt(currShow, 147, 1) - 1;

						int dataRunner = 148 + hidelevel;     // marks our spot in the currShow byte array
						string progTitle = System.Text.Encoding.Default.GetString(currShow, dataRunner, progTitleLen + 0);
						dataRunner = dataRunner + (progTitleLen + 1);
						string progEpisodeTitle = System.Text.Encoding.Default.GetString(currShow, dataRunner, progEpsodeTitleLen);
						dataRunner = dataRunner + (progEpsodeTitleLen + 1);
						string progDescription = System.Text.Encoding.Default.GetString(currShow, dataRunner, progDescriptionLen);
						dataRunner = dataRunner + (progDescriptionLen + 1);
						string strProgActors = System.Text.Encoding.Default.GetString(currShow, dataRunner, progActorsLen);

						dataRunner = dataRunner + (progActorsLen + 1);
						string strProgGuestStars = System.Text.Encoding.Default.GetString(currShow, dataRunner, progGuestStarLen);
						dataRunner = dataRunner + (progGuestStarLen + 1);
						dataRunner = dataRunner + (progSuzukiLen + 1);
						string strProgProducers = System.Text.Encoding.Default.GetString(currShow, dataRunner, progProducerLen);
						dataRunner = dataRunner + (progProducerLen + 1);
						string strProgDirectors = System.Text.Encoding.Default.GetString(currShow, dataRunner, progDirectorLen);

						int source = ReplayByteToInt(currShow, 380, 4);
						int proglen = ReplayByteToInt(currShow, 388, 4);
						int progduration = ReplayByteToInt(currShow, 392, 4);
						int duration = progduration / 60;
						if ((progduration % 60) >= 30)
						{
							duration = duration + 1;
						}
						int goppass = ReplayByteToInt(currShow, 396, 4);
						int startH = ReplayByteToInt(currShow, 426, 1);
						int startM = ReplayByteToInt(currShow, 427, 1);
						duration = duration + startM;
						localDST = (localDST - (startH * 60));
						string showduration = duration.ToString();
						string showDateTimeUTC = showStartTimeGMT.ToString("yyyy-MM-dd HH:mm:ss.000", System.Globalization.DateTimeFormatInfo.InvariantInfo);

						string channelName = (string)channelsFound[channel];
						string showTitle = channelName;

						string strAppearanceTitle = progTitle;
						string strProgEpisodeTitle = progEpisodeTitle;
						string description = progDescription;

						if (tuning == 0)
						{
							strProgEpisodeTitle = progEpisodeTitle;
							showTitle = channelName;
							description = progTitle;
							strAppearanceTitle = channelName;
						}

						// if the episode title begins with (HDTV) 
						//       remove it from the episode title
						if (strProgEpisodeTitle.StartsWith("(HDTV)"))
						{
							strProgEpisodeTitle = strProgEpisodeTitle.Remove(0, Math.Min(7, strProgEpisodeTitle.Length));
						}

						// if episodetitle = null 
						//      episodetitle = the show's title
						if ((strProgEpisodeTitle == null) || (strProgEpisodeTitle.Length <= 0) || (progEpsodeTitleLen <= 0))
						{
							strProgEpisodeTitle = strAppearanceTitle;
						}

						if (proglen < 15)
						{
							if (channel != lastChannel)
							{
								if (firstShow)
								{
									firstShow = false;
								}
								else
								{
									textOut.WriteEndElement();
								}
								textOut.WriteStartElement("channel");
								// This overload passes an empty namespace, so the attributes are
								// written unprefixed, as in the 512-byte parser.
								textOut.WriteAttributeString("title", "", ReplaceUTF8InString(showTitle));
								textOut.WriteAttributeString("channelID", "", channel.ToString());
							}

							textOut.WriteStartElement("show");
							textOut.WriteAttributeString("title", "", ReplaceUTF8InString(strAppearanceTitle));
							textOut.WriteAttributeString("description", "", ReplaceUTF8InString(description));
							textOut.WriteAttributeString("episodeTitle", "", ReplaceUTF8InString(strProgEpisodeTitle));
							textOut.WriteAttributeString("startTimeGMT", "", showDateTimeUTC);
							textOut.WriteAttributeString("durationInMinutes", "", showduration);
							textOut.WriteAttributeString("quality", "", quality);
							textOut.WriteAttributeString("showID", "", showid.ToString());
							textOut.WriteEndElement();

						}

						DateTime showStartTimeLocal = DateTime.Parse(showDateTimeUTC);

						showStartTimeLocal = showStartTimeLocal.ToLocalTime();
						string showStartTimeLocalSQL = showStartTimeLocal.ToString("yyyy/MM/dd hh:mm tt");
						numItems++;

						// The 4k prefix marks log lines from this parser.
						IxteTixService.SQLLogger.Log("4k INSERT INTO replayguide (serialnumber, program, episode, description, recordtime, duration, quality, showid, channel, channelID, actors, gueststars, producers, director, GOPcount, tuning, tmsID, callSign, stationName, tvRating) " + 
							"VALUES ('" + serial + "','" + strAppearanceTitle + "','" + strProgEpisodeTitle + "','" + description + "','" + showStartTimeLocalSQL + "','" + showduration + "','" + quality + "','" + showid.ToString() + "','" + channelName + "','" + channel.ToString() + "','" + strProgActors + "','" + strProgGuestStars + "','" +
							strProgProducers + "','" + strProgDirectors + "','" + goppass + "','" + tmsid + "','" + orgAirDate + "','" + callSign + "','" + statName + "','" + tvRating + "')"); 
 
						dbcmd.CommandText = "INSERT INTO replayguide (serialnumber, program, episode, description, recordtime, duration, quality, showid, channel, channelID, actors, gueststars, producers, director, GOPcount, tuning, tmsID, callSign, stationName, tvRating) " + 
							"VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p19)"; 
						BindShowValues(dbcmd, serial, strAppearanceTitle, strProgEpisodeTitle, description, showStartTimeLocalSQL, showduration, quality, showid.ToString(), channelName, channel.ToString(), strProgActors, strProgGuestStars,
							strProgProducers, strProgDirectors, goppass.ToString(), tmsid.ToString(), orgAirDate.ToString(), callSign, statName, tvRating);

						dbcmd.ExecuteNonQuery(); 

						if (proglen < 15)
							lastChannel = channel;
					}
				}

				if (!firstShow)
				{
					textOut.WriteEndElement();
				}
				textOut.WriteEndElement();
				textOut.WriteEndElement();

				IxteTixService.IxteTixLogger.Log("Added " + numItems + " ReplayGuide shows for " + fname);

			}
			catch (Exception)
			{
				// Unlike the 512-byte parser, the exception is not logged; the elements are
				// closed, the rows inserted so far are committed and -1 is returned.
				if (!firstShow)
				{
					textOut.WriteEndElement();
				}
				textOut.WriteEndElement();
				textOut.WriteEndElement();
				textOut.Flush();
				textOut.Close();

				transaction.Commit();
				dbcon.Close();
				dbcon = null;

				return -1;
			}

			textOut.Flush();
			textOut.Close();
			textOut = null;

			transaction.Commit();
			dbcon.Close();
			dbcon = null;

			return 1;
		}

		private static string sqlEscape(string toescape)
		{
			// Delegates to IxteTixService.sqlEscape.
			return IxteTixService.sqlEscape(toescape);
		}

		private static void BindShowValues(IDbCommand cmd, params string[] values)
		{
			// Replaces the command's parameters with @p0, @p1 and so on, in the order the values
			// are given, and stores a null value as an empty string; callers pass 20 values for
			// the 20 placeholders.
			cmd.Parameters.Clear();
			for (int i = 0; i < values.Length; i++)
			{
				IDbDataParameter param = cmd.CreateParameter();
				param.ParameterName = "@p" + i.ToString();
				param.Value = (values[i] == null) ? "" : values[i];
				cmd.Parameters.Add(param);
			}
		}

		private SortedList BuildChannels()
		{
			// Returns null when the guide file is missing or its version is not recognised;
			// otherwise it reads the file itself and returns the channel table for the detected
			// format.
			SortedList results = null;

			if (File.Exists(guideFile))
			{
				FileStream replayGuide;
				replayGuide = File.OpenRead(guideFile);

				byte[] replayGuideBytes = new byte[replayGuide.Length];
				replayGuide.Read(replayGuideBytes, 0, replayGuideBytes.Length);
				replayGuide.Close();

				switch (CheckVersion())
				{
					case 1:
						results = Build4000Channels(replayGuideBytes);
						break;
					case 2:
					case 3:
						results = Build5000Channels(replayGuideBytes);
						break;
					default :
						break;
				}
			}

			return results;
		}

		private SortedList Build4000Channels(byte[] guideData)
		{
			// Channel records are 624 bytes laid end to end from the offset stored at header
			// position 20, and their count is at 8. Each key is the number at record offset 32,
			// and each value is the name at 68.
			SortedList channels = new SortedList();
			int channelCount = ReplayByteToInt(guideData, 8, 4);

			for (int forCounter = 0; forCounter < channelCount; forCounter++)
			{
				byte[] currChannel = new byte[624];
				byte[] channelName = new byte[48];

				// A record that runs past the end of the file throws here, outside the inner try,
				// so the exception reaches the caller.
				Array.Copy(guideData, ReplayByteToInt(guideData, 20, 4) + (forCounter * 624), currChannel, 0, 624);

				int channelNumber = ReplayByteToInt(currChannel, 32, 4);

				// check for crap in the data file... don't throw a fit, carry on as if nothing happened
				try
				{
					// A name with no zero byte in its 48 bytes makes IndexOf return -1 and
					// Substring throw, and a repeated channel number makes SortedList.Add throw.
					// Either way the catch skips that channel, so the first entry for a number is
					// kept.
					Array.Copy(currChannel, 68, channelName, 0, 48);
					string strChannelName = System.Text.Encoding.Default.GetString(channelName);
					int firstNull = strChannelName.IndexOf('\0');
					string finalStr = strChannelName.Substring(0, firstNull);

					channels.Add(channelNumber, finalStr);
				}
				catch
				{ }
			}

			return channels;
		}

		private SortedList Build5000Channels(byte[] guideData)
		{
			SortedList channels = new SortedList();
			// Version 2 keeps the count at 8 and the table offset at 20, and other versions use 16
			// and 32. Records are 712 bytes, with the number at 572 and the name at 608.
			int channelCount = ReplayByteToInt(guideData, CheckVersion() == 2 ? 8 : 16, 4);

			for (int forCounter = 0; forCounter < channelCount; forCounter++)
			{
				byte[] currChannel = new byte[712];
				byte[] channelName = new byte[48];

				// CheckVersion is evaluated again here for every channel, reading the file header
				// from disk each time.
				Array.Copy(guideData, ReplayByteToInt(guideData, CheckVersion() == 2 ? 20 : 32, 4) + (forCounter * 712), currChannel, 0, 712);

				int channelNumber = ReplayByteToInt(currChannel, 572, 4);

				// check for crap in the data file... don't throw a fit, carry on as if nothing happened
				try
				{
					Array.Copy(currChannel, 608, channelName, 0, 48);
					string strChannelName = System.Text.Encoding.Default.GetString(channelName);
					int firstNull = strChannelName.IndexOf('\0');
					string finalStr = strChannelName.Substring(0, firstNull);

					channels.Add(channelNumber, finalStr);
				}
				catch
				{ }
			}

			return channels;
		}

		private byte[] GetReplayShow(int showID)
		{
			// Returns the raw record that contains a given show id, or null when the file is
			// absent or its version is unknown.
			byte[] toReturn = null;
			if (File.Exists(guideFile))
			{
				FileStream replayGuide;
				replayGuide = File.OpenRead(guideFile);

				byte[] replayGuideBytes = new byte[replayGuide.Length];
				replayGuide.Read(replayGuideBytes, 0, replayGuideBytes.Length);
				replayGuide.Close();

				// The id is searched for as four bytes, most significant first, anywhere in the
				// file. The record is taken to start four bytes earlier because showid sits at
				// record offset 4, and the first match found is used even if it lies in another
				// field.
				int posOfShow = FindInByteArray(replayGuideBytes, ReplayIntToByte(showID, 4));
				// An id that is not found gives -1 and then -5 here, and Array.Copy throws; so
				// does a match too close to the end of the file.
				posOfShow = posOfShow - 4;
				switch (CheckVersion())
				{
					case 1:
						toReturn = new byte[444];
						Array.Copy(replayGuideBytes, posOfShow, toReturn, 0, toReturn.Length);
						break;
					case 2:
					case 3:
						toReturn = new byte[512];
						Array.Copy(replayGuideBytes, posOfShow, toReturn, 0, toReturn.Length);
						break;
					default :
						break;
				}

			}

			return toReturn;
		}

		private static int FindInByteArray(byte[] Haystack, byte[] Needle)
		{
			// Scans Haystack for consecutive bytes equal to Needle and returns the index where the
			// match began, or -1. Haystack 05 00 00 01 02 with Needle 00 00 01 02 starts matching
			// at i 1 and returns 1 when i reaches 4.
			int toRet = -1;
			int initial = -1;
			int matched = 0;

			for (int i = 0; i < Haystack.Length; i++)
			{
				if (Haystack[i] == Needle[matched])
				{
					if (matched == 0)
					{
						initial = i;
					}

					if (matched == (Needle.Length - 1))
					{
						return initial;
					}
					else
					{
						matched++;
					}
				}
				else
				{
					initial = -1;
					matched = 0;
				}
			}

			return toRet;
		}

		private static byte[] ReplayIntToByte(int val, int size)
		{

			// Fills from the last slot toward the first with successively higher bytes, giving the
			// order ReplayByteToInt reads: 258 with size 4 becomes 00 00 01 02.
			byte[] bytes = new byte[size];

			int byteCounter = size - 1;     // easier to read on little endian (7-0)
			int byteCounter2 = 0;
			while (byteCounter >= 0)
			{
				// The shift count is masked to 0 through 31, as C# does for int shifts, so sizes
				// above four repeat the low bytes in the leading slots.
				bytes[byteCounter] = (byte)((val >> ((byteCounter2 * 8) & 31)) & 0xFF);
				byteCounter--;
				byteCounter2++;
			}

			return bytes;
		}

		private int ReplayByteToInt(byte[] array, int offset, int length)
		{
			try
			{
				// Combines the bytes from offset, most significant first: the byte at position
				// length-1-i is weighted by 2 to the power 8i. For 00 00 01 02 the result is 2 +
				// 1*256 = 258, and single-byte reads return 0 to 255.
				byte[] localArray = new byte[length];
				// An offset or length past the end of the array makes Array.Copy throw, and the
				// catch passes the exception on to the caller.
				Array.Copy(array, offset, localArray, 0, length);
				int val = 0;

				for (int i = 0; i < length; i++)
				{
					if (i > 0)
					{
						if (localArray[length - i - 1] > 0)
						{
							// Math.Pow works in double, and the product is cast back to int.
							val = val + (int)((Math.Pow(2, (8 * i)) * localArray[length - i - 1]));
						}
						else
						{
							val = val + localArray[length - i - 1];
						}
					}
					else
					{
						val = val + localArray[length - i - 1];
					}
				}

				return val;
			}
			catch (Exception xcp)
			{
				throw xcp;
			}
		}

		private string GetQuality(int qualityCode)
		{
			// Only codes 0 and 1 have their own labels; every other value, negatives included,
			// maps to STANDARD.
			string strQ = "";
			switch (qualityCode)
			{
				case 0:
					strQ = "HIGH";
					break;
				case 1:
					strQ = "MEDIUM";
					break;
				default:
					strQ = "STANDARD";
					break;
			}

			return strQ;
		}

		public static string ReplaceUTF8InString(string text)
		{
			if (text != null)
			{
				// Each character in utf8 is replaced by the character at the same index in ascii,
				// so the two arrays must stay aligned entry for entry; "Café" becomes "Cafe". A
				// null text is returned unchanged, and because every replacement is ASCII, a later
				// pass never matches an earlier replacement.
				char[] utf8 = { '’', '‘', '´', '‚', '¡', '¢', '£', '¤', '¥', '¦', '§', '¨', '“', '”', '©', 'ª', '«', '¬', '\u00AD', '®', '¯', '°', '±', '²', '³', 'µ', '¶', '·', '¸', '¹', 'º', '»', '¼', '½', '¾', '¿', 'À', 'Á', 'Â', 'Ã', 'Ä', 'Å', 'Æ', 'Ç', 'È', 'É', 'Ê', 'Ë', 'Ì', 'Í', 'Î', 'Ï', 'Ð', 'Ñ', 'Ò', 'Ó', 'Ô', 'Õ', 'Ö', '×', 'Ø', 'Ù', 'Ú', 'Û', 'Ü', 'Ý', 'Þ', 'ß', 'à', 'á', 'â', 'ã', 'ä', 'å', 'æ', 'ç', 'è', 'é', 'ê', 'ë', 'ì', 'í', 'î', 'ï', 'ð', 'ñ', 'ò', 'ó', 'ô', 'õ', 'ö', '÷', 'ø', 'ù', 'ú', 'û', 'ü', 'ý', 'þ', 'ÿ' };
				char[] ascii =
					{ '\'', '\'', '\'', '\'', '!', 'c', 'L', 'o', 'Y', '|', 's', '\"', '\"', '\"', 'c', 'a', '<', '-', '-', 'r', '_', 'o', '+', '2', '3', 'u', 'P', '.', ',', '1', '0', '>', '1', '2', '3', '?', 'A', 'A', 'A', 'A', 'A', 'A', 'A', 'C', 'E', 'E', 'E', 'E', 'I', 'I', 'I', 'I', 'D', 'N', 'O', 'O', 'O', 'O', 'O', 'x', '0', 'U', 'U', 'U', 'U', 'Y', 'b', 'B', 'a', 'a', 'a', 'a', 'a', 'a', 'a', 'c', 'e', 'e', 'e', 'e', 'i', 'i', 'i', 'i', 'o', 'n', 'o', 'o', 'o', 'o', 'o', '/', 'o', 'u', 'u', 'u', 'u', 'y', 'b', 'y'
				};

				int count;
				for (count = 0; count < utf8.Length; count++)
				{
					// The IndexOf test skips Replace for characters that are not present.
					if (text.IndexOf(utf8[count]) >= 0)
					{
						text = text.Replace(utf8[count], ascii[count]);
					}
				}
			}

			return text;
		}
	}
}
