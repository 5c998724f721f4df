/*
 * Serializes a recorder guide snapshot as fixed-size big-endian binary records, each returned as a
 * string decoded with Encoding.Default. GetHeaders stores the channel and show counts and emits
 * the 64-byte snapshot header, followed by the 776-byte group block. GetReplayChannel and
 * GetReplayShows each load one entry into shared static fields and emit either a 712-byte channel
 * record or a 512-byte show record. ReplayShow nests the 80-byte Channel block and the 272-byte
 * FixedProgramRecord, and ReplayChannel wraps a whole ReplayShow record. Every builder therefore
 * reads whatever the most recent Get call stored, and the header's offsets depend on the counts
 * given to GetHeaders.
 */
using System;
using System.Text;

namespace IxteTix.Replay
{
	/// <summary>
	/// All serialization state is static, so one entry is built at a time, and each Get call
	/// overwrites the fields left by the previous entry.
	/// </summary>
	public class CreateReplayGuide
	{
		/// <summary>
		/// Only the hex helpers need an instance; the record builders are all static.
		/// </summary>
		public CreateReplayGuide()
		{
		}


		/// <summary>
		/// The counts are read only by GuideSnapshotHeader, which derives the section offsets from
		/// them, so pass the final totals. The result is 840 bytes before decoding: the 64-byte
		/// header plus the 776-byte group block.
		/// </summary>
		public static string GetHeaders(int channels, int numshows)
        {
                numChannels = channels;
                numShows = numshows;

                string headers = GuideSnapshotHeader();
                headers += GroupData();

                return headers;
        }	

        /// <summary>
        /// Builds one 712-byte channel record from channelID and replayChannelInfo. The array must
        /// hold at least eight entries: 0 title, 1 store flag, 2 event time, 3 tuning, 4 station
        /// ID, 5 station name, 6 length in seconds, 7 TMS ID. Entries 1, 2, 3, 6 and 7 must parse
        /// as integers, or Convert throws to the caller.
        /// </summary>
        public static string GetReplayChannel(int eventTime, int duration, int channelID, 
            int showID, string title, string episode, string description, string actors, 
            string guests, string suzuki, string producer, string director, string quality, 
            int seconds, int gopCount, int indexSize, long mpegSize, string[] replayChannelInfo )

        {
            ReplayChannelTitle = replayChannelInfo[0];
            ChannelID = channelID;
            EventTime = Convert.ToInt32(replayChannelInfo[2]);
            Seconds = Convert.ToInt32(replayChannelInfo[6]);
            // Seconds is read before it is cleared below, so Duration holds whole minutes: 5400
            // seconds gives 90, and any remainder is dropped.
            Duration = Seconds / 60;
            // The event time doubles as the show ID.
            ShowID = EventTime;
            Title = ReplayChannelTitle;
            Episode = "";
            Description = "";
            Actors = "";
            Guests = "";
            Suzuki = "";
            Producer = "";
            Director = "";
            Quality = "Standard";
            // Cleared after Duration is taken, so the packet-count slot of the embedded show
            // record is written as 0.
            Seconds = 0;
            GOPCount = 0;
            IndexSize = 0;
            MpegSize = 0;
            Tuning = Convert.ToInt32(replayChannelInfo[3]);
            StationID = replayChannelInfo[4];
            StationName = replayChannelInfo[5];
            TmsID = Convert.ToInt32(replayChannelInfo[7]);
            Stored = Convert.ToInt16(replayChannelInfo[1]);
            // Store and keep are always written with the same value for channel records.
            Keep = Stored;
            // These are static, so they are reset on every call before the line-input test can
            // change them.
            InputSource = 3;
            UseTuner = 1;
            ChannelFlag = 4;
            // A tuning of 65535 with a station ID such as "Line2" marks a line input. The last
            // character becomes the input source (2 here), the tuner is switched off and the
            // channel flag becomes 13. A non-digit last character makes Convert.ToInt32 throw
            // before any record is built.
            if ((Tuning == 65535) && (StationID.StartsWith("Line")))
            {
                InputSource = Convert.ToInt32(StationID.Substring(StationID.Length - 1, 1));
                UseTuner = 0;
                ChannelFlag = 13;               
            }
            // If any nested builder fails, ReplayChannel returns the string "0" instead of a
            // record.
            return ReplayChannel();
        }

		/// <summary>
		/// Loads one show entry into the static fields and returns its 512-byte show record. Unlike
		/// GetReplayChannel, the entry's values come from the parameters rather than from an info
		/// array.
		/// </summary>
		public static string GetReplayShows(int eventTime, int duration, int channelID, 
												int showID, string title, string episode
												, string description, string actors, string guests, string suzuki,
												string producer,string director, string quality, int seconds, int gopCount,
												int indexSize, long mpegSize, int sortHint, string replayChannelTitle,
                                                int tuning, int tmsID, string stationName, string stationID, int tvRating)

		{
			EventTime = eventTime;
			Duration = duration;
			ChannelID = channelID;
			ShowID = showID;
			Title = title;
			Episode = episode;
			Description = description;
			Actors = actors;
			Guests = guests;
			Suzuki = suzuki;
			Producer = producer;
			Director = director;
			Quality = quality;
			Seconds = seconds;
			GOPCount = gopCount;
			IndexSize = indexSize;
			MpegSize = mpegSize;
			SortHint = sortHint;
			ReplayChannelTitle = replayChannelTitle;
			Tuning = tuning;
			TmsID = tmsID;
			StationID = stationID;
			StationName = stationName;
            InputSource = 3;
            UseTuner = 1;
            ChannelFlag = 0;
            TvRating = tvRating;
            // This is the same line-input test as in GetReplayChannel, but the channel flag stays
            // 0 because the show record does not carry it.
            if ((Tuning == 65535) && (StationID.StartsWith("Line")))
            {
                InputSource = Convert.ToInt32(StationID.Substring(StationID.Length - 1, 1));
                UseTuner = 0;
            }
			// When a nested builder fails, ReplayShow returns the single byte for "0", so callers
			// receive "0" rather than 512 bytes.
			return System.Text.Encoding.Default.GetString(ReplayShow());
		}
					
		/// <summary>
		/// Offsets count from the start of the file. The first 840 bytes hold this 64-byte block
		/// and the 776-byte GroupData block, then come the 712-byte channel records, then the
		/// 512-byte show records.
		/// </summary>
		private static string GuideSnapshotHeader()
		{
			byte[] magicNumber = new Byte[2];
			byte[] version = new Byte[2];
			byte[] headerSize = new Byte[4];
			byte[] numReplayChannels = new Byte[4];
			byte[] numVideoRecordings = new Byte[4];
			byte[] numChannels = new Byte[4];
			byte[] numChannels_ = new Byte[4];
			byte[] headersOffset = new Byte[4];
			byte[] headersSize = new Byte[4];
			byte[] channelsOffset = new Byte[4];
			byte[] replayShowsOffset = new Byte[4];
			byte[] channelListOffset = new Byte[4];
			byte[] resub = new Byte[4];
			byte[] expires = new Byte[4];
			byte[] sortHint = new Byte[4];
			byte[] unused = new Byte[4];
			byte[] unused2 = new Byte[4];

			// 840 is 64 header bytes plus 776 group bytes, which is where the channel section
			// begins.
			int headers = 840;

			magicNumber = ReplayIntToByte(0, 2);
			version = ReplayIntToByte(2, 2);
			headerSize = ReplayIntToByte(64, 4);
			numReplayChannels = ReplayIntToByte(2, 4);
			numVideoRecordings = ReplayIntToByte(5, 4);
			// The channel count is written twice, at offsets 16 and 20.
			numChannels = ReplayIntToByte(CreateReplayGuide.numChannels, 4);
			numChannels_ = ReplayIntToByte(CreateReplayGuide.numChannels, 4);
			headersOffset = ReplayIntToByte(0, 4);
			headersSize = ReplayIntToByte(64, 4);
			channelsOffset = ReplayIntToByte(headers, 4);
			// With 2 channels and 3 shows, channels start at 840, shows at 840 + 2*712 = 2264, and
			// the channel list at 2264 + 3*512 = 3800.
			replayShowsOffset = ReplayIntToByte((headers + (CreateReplayGuide.numChannels * 712)), 4);
			channelListOffset = ReplayIntToByte((headers + (CreateReplayGuide.numChannels * 712) + (CreateReplayGuide.numShows * 512)), 4);
			resub = ReplayIntToByte(0, 4);
			expires = ReplayIntToByte(0, 4);
			sortHint = ReplayIntToByte(1, 4);
			unused = ReplayIntToByte(2, 4);
			unused2 = ReplayIntToByte(0, 4);

			byte[] guideSnapshot = new Byte[64];

			// Fields are packed back to back, so each destination offset must equal the previous
			// offset plus that field's width, or neighbouring fields get overwritten.
			Array.Copy(magicNumber, 0, guideSnapshot, 0, 2);
			Array.Copy(version, 0, guideSnapshot, 2, 2);
			Array.Copy(headerSize, 0, guideSnapshot, 4, 4);
			Array.Copy(numReplayChannels, 0, guideSnapshot, 8, 4);
			Array.Copy(numVideoRecordings, 0, guideSnapshot, 12, 4);
			Array.Copy(numChannels, 0, guideSnapshot, 16, 4);
			Array.Copy(numChannels_, 0, guideSnapshot, 20, 4);
			Array.Copy(headersOffset, 0, guideSnapshot, 24, 4);
			Array.Copy(headersSize, 0, guideSnapshot, 28, 4);
			Array.Copy(channelsOffset, 0, guideSnapshot, 32, 4);
			Array.Copy(replayShowsOffset, 0, guideSnapshot, 36, 4);
			Array.Copy(channelListOffset, 0, guideSnapshot, 40, 4);
			Array.Copy(resub, 0, guideSnapshot, 44, 4);
			Array.Copy(expires, 0, guideSnapshot, 48, 4);
			Array.Copy(sortHint, 0, guideSnapshot, 52, 4);
			Array.Copy(unused, 0, guideSnapshot, 56, 4);
			Array.Copy(unused2, 0, guideSnapshot, 60, 4);

			return Encoding.Default.GetString(guideSnapshot);


		}


		/// <summary>
		/// Builds the 776-byte group block that follows the header: a size of 776 and a zero
		/// manual-trigger count, then zeros throughout. The last copy writes nothing while
		/// fileNameString is empty; non-empty text would land at offset 264.
		/// </summary>
		private static string GroupData()
		{
			byte[] size = new Byte[4];
			byte[] manualTriggers = new Byte[4];
			byte[] fileName = new Byte[128];
			byte[] destInfo = new Byte[128];
			byte[] groupID = new Byte[512];

			int manual = 0;
			int listSize = 776;
			string fileNameString = "";

			size = ReplayIntToByte(listSize, 4);
			manualTriggers = ReplayIntToByte(manual, 4);
			fileName = ReplayIntToByte(manual, 128);
			destInfo = ReplayIntToByte(0, 128);

			byte[] groupDataMap = new Byte[listSize];

			Array.Copy(size, 0, groupDataMap, 0, 4);
			Array.Copy(manualTriggers, 0, groupDataMap, 4, 4);
			Array.Copy(fileName, 0, groupDataMap, 8, 128);
			Array.Copy(destInfo, 0, groupDataMap, 136, 128);
			Array.Copy(Encoding.Default.GetBytes(fileNameString), 0, groupDataMap, 264, fileNameString.Length);

			return Encoding.Default.GetString(groupDataMap);

		}


		/// <summary>
		/// Builds the 272-byte program block: 44 bytes of fixed fields, then 228 bytes of
		/// NUL-separated strings in the order title, episode, description, actors, guests, suzuki,
		/// producer, director. Strings are shortened in place in the static fields, so later
		/// readers see the truncated text. Any exception is swallowed, and the partly filled,
		/// otherwise zero block is returned.
		/// </summary>
		private static byte[] FixedProgramRecord()
		{
			byte[] program = new Byte[272];
			try
			{
				byte[] totalSize = new Byte[4];
				byte[] currentSize = new Byte[4];
				byte[] groupID = new Byte[4];
				byte[] state = new Byte[4];
				byte[] MpaaRating = new Byte[4];
				byte[] eventTime = new Byte[4];
				byte[] tmsID = new Byte[4];
				byte[] duration = new Byte[2];
				byte[] unused = new Byte[1];
				byte[] deleted = new Byte[1];
				byte[] manualTuning = new Byte[1];
				byte[] unused5 = new Byte[1];
				byte[] year = new Byte[2];
				byte[] titleSize = new Byte[1];
				byte[] episodeSize = new Byte[1];
				byte[] descriptionSize = new Byte[1];
				byte[] actorsSize = new Byte[1];
				byte[] guestsSize = new Byte[1];
				byte[] directorSize = new Byte[1];
				byte[] producerSize = new Byte[1];
				byte[] suzukiSize = new Byte[1];
				byte[] stringData = new Byte[228];

				int iRecordSize = 272;
				int iStringDataSize = 0;
				// This budget counts one terminator per string. The running total iStringDataSize
				// is checked against it before each later string is added.
				int iMaxStringSize = 220;

				// The title is capped at 40 characters: 37 are kept, plus "...".
				if (Title.Length > 40)
				{
					Title = Title.Substring(0, 40 - 3) + "...";
				}
			
				iStringDataSize += Title.Length;
				iStringDataSize += 1;
				
				// The episode is capped at 100 characters: 97 are kept, plus "...".
				if (Episode.Length > 100)
				{
					Episode = Episode.Substring(0, 100 - 3) + "...";
				}

				iStringDataSize += Episode.Length;
				iStringDataSize += 1;
				
				// The description fills whatever the budget leaves, minus 3 for the ellipsis.
				// Example: a 6-character title and an empty episode bring the total to 8, so a
				// 250-character description is cut to 220 - 8 - 3 = 209 characters plus "...", and
				// the total becomes 221. Descriptions of 3 characters or fewer are left as they
				// are.
				if ((iStringDataSize + Description.Length) > iMaxStringSize)
				{
					if (Description.Length > 3)
					{
					    Description = Description.Substring(0, (iMaxStringSize - iStringDataSize) - 3) + "...";
					}
				}
				
				
				iStringDataSize += Description.Length;
				iStringDataSize += 1;
				// When over budget, actors are cut to the space left and then back to the last
				// comma, so no partial name survives. With no space left, as in the 221 example,
				// the list becomes empty. A cut that contains no comma keeps the raw prefix.
				if ((iStringDataSize + Actors.Length) > iMaxStringSize)
				{
					if ((iMaxStringSize - iStringDataSize) >= 1)
					{
						Actors = Actors.Substring(0,(iMaxStringSize - iStringDataSize));
					}
					else
					{
						Actors = "";
					}

					if (Actors.LastIndexOf(",")>=0)
					{
						Actors = Actors.Substring(0,Actors.LastIndexOf(","));
					}
				}
				
				iStringDataSize += Actors.Length;
				iStringDataSize += 1;
				// Guests, suzuki, producer and director repeat the same rule: cut to the space
				// left, then back to the last comma, measured against the running total.
				if ((iStringDataSize + Guests.Length) > iMaxStringSize)
				{
					if ((iMaxStringSize - iStringDataSize) >= 1)
					{
						Guests = Guests.Substring(0,(iMaxStringSize - iStringDataSize));
					}
					else
					{
						Guests = "";
					}

					if (Guests.LastIndexOf(",")>=0)
					{
						Guests = Guests.Substring(0,Guests.LastIndexOf(","));
					}
				}

				iStringDataSize += Guests.Length;
				iStringDataSize += 1;
				if ((iStringDataSize + Suzuki.Length) > iMaxStringSize)
				{
					if ((iMaxStringSize - iStringDataSize) >= 1)
					{
						Suzuki = Suzuki.Substring(0,(iMaxStringSize - iStringDataSize));
					}
					else
					{
						Suzuki = "";
					}

					if (Suzuki.LastIndexOf(",")>=0)
					{
						Suzuki = Suzuki.Substring(0,Suzuki.LastIndexOf(","));
					}
				}

				iStringDataSize += Suzuki.Length;
				iStringDataSize += 1;
				if ((iStringDataSize + Producer.Length) > iMaxStringSize)
				{
					if ((iMaxStringSize - iStringDataSize) >= 1)
					{
						Producer = Producer.Substring(0,(iMaxStringSize - iStringDataSize));
					}
					else
					{
						Producer = "";
					}

					if (Producer.LastIndexOf(",")>=0)
					{
						Producer = Producer.Substring(0,Producer.LastIndexOf(","));
					}
				}

				iStringDataSize += Producer.Length;
				iStringDataSize += 1;
				if ((iStringDataSize + Director.Length) > iMaxStringSize)
				{
					if ((iMaxStringSize - iStringDataSize) >= 1)
					{
						Director = Director.Substring(0,(iMaxStringSize - iStringDataSize));
					}
					else
					{
						Director = "";
					}

					if (Director.LastIndexOf(",")>=0)
					{
						Director = Director.Substring(0,Director.LastIndexOf(","));
					}
				}

				// Each size counts the terminating NUL and is written as a single byte; the caps
				// above keep every size within one byte.
				int titleSizeInt = Title.Length + 1;
				int episodeSizeInt = Episode.Length + 1;
				int descriptionSizeInt = Description.Length + 1;
				int actorsSizeInt = Actors.Length + 1;
				int guestsSizeInt = Guests.Length + 1;
				int suzukiSizeInt = Suzuki.Length + 1;
				int producerSizeInt = Producer.Length + 1;
				int directorSizeInt = Director.Length + 1;

				totalSize = ReplayIntToByte(iRecordSize, 4);
				currentSize = ReplayIntToByte(1, 4);
				groupID = ReplayIntToByte(1, 4);
				state = ReplayIntToByte(Tuning, 4);
				MpaaRating = ReplayIntToByte(TvRating, 4);
				eventTime = ReplayIntToByte(EventTime, 4);
				tmsID = ReplayIntToByte(TmsID, 4);
				// Duration is in minutes and is written as two big-endian bytes.
				duration = ReplayIntToByte(Duration, 2);
				unused = ReplayIntToByte(0, 1);
				deleted = ReplayIntToByte(0, 1);
				manualTuning = ReplayIntToByte(0, 1);
				unused5 = ReplayIntToByte(0, 1);
				year = ReplayIntToByte(0, 2);
				titleSize = ReplayIntToByte(titleSizeInt, 1);
				episodeSize = ReplayIntToByte(episodeSizeInt, 1);
				descriptionSize = ReplayIntToByte(descriptionSizeInt, 1);
				actorsSize = ReplayIntToByte(actorsSizeInt, 1);
				guestsSize = ReplayIntToByte(guestsSizeInt, 1);
				suzukiSize = ReplayIntToByte(suzukiSizeInt, 1);
				producerSize = ReplayIntToByte(producerSizeInt, 1);
				directorSize = ReplayIntToByte(directorSizeInt, 1);

				Array.Copy(totalSize, 0, program, 0, 4);
				Array.Copy(currentSize, 0, program, 4, 4);
				Array.Copy(groupID, 0, program, 8, 4);
				Array.Copy(state, 0, program, 12, 4);
				Array.Copy(MpaaRating, 0, program, 16, 4);
				Array.Copy(eventTime, 0, program, 20, 4);
				Array.Copy(tmsID, 0, program, 24, 4);
				Array.Copy(duration, 0, program, 28, 2);
				Array.Copy(unused, 0, program, 30, 1);
				Array.Copy(deleted, 0, program, 31, 1);
				Array.Copy(manualTuning, 0, program, 32, 1);
				Array.Copy(unused5, 0, program, 33, 1);
				Array.Copy(year, 0, program, 34, 2);
				Array.Copy(titleSize, 0, program, 36, 1);
				Array.Copy(episodeSize, 0, program, 37, 1);
				Array.Copy(descriptionSize, 0, program, 38, 1);
				Array.Copy(actorsSize, 0, program, 39, 1);
				Array.Copy(guestsSize, 0, program, 40, 1);
				Array.Copy(suzukiSize, 0, program, 41, 1);
				Array.Copy(producerSize, 0, program, 42, 1);
				Array.Copy(directorSize, 0, program, 43, 1);

				// copyIndex advances by each size, including its terminator, so one zero byte
				// separates the strings in the zero-initialised stringData. The number of bytes
				// copied equals the character count, which matches only when Encoding.Default
				// yields one byte per character.
				int copyIndex = 0;

				Array.Copy(Encoding.Default.GetBytes(Title), 0, stringData, copyIndex, Title.Length);
				copyIndex += titleSizeInt;
				Array.Copy(Encoding.Default.GetBytes(Episode), 0, stringData, copyIndex, Episode.Length);
				copyIndex += episodeSizeInt;
				Array.Copy(Encoding.Default.GetBytes(Description), 0, stringData, copyIndex, Description.Length);
				copyIndex += descriptionSizeInt;
				Array.Copy(Encoding.Default.GetBytes(Actors), 0, stringData, copyIndex, Actors.Length);
				copyIndex += actorsSizeInt;
				Array.Copy(Encoding.Default.GetBytes(Guests), 0, stringData, copyIndex, Guests.Length);
				copyIndex += guestsSizeInt;
				Array.Copy(Encoding.Default.GetBytes(Suzuki), 0, stringData, copyIndex, Suzuki.Length);
				copyIndex += suzukiSizeInt;
				Array.Copy(Encoding.Default.GetBytes(Producer), 0, stringData, copyIndex, Producer.Length);
				copyIndex += producerSizeInt;
				Array.Copy(Encoding.Default.GetBytes(Director), 0, stringData, copyIndex, Director.Length);

				Array.Copy(stringData, 0, program, 44, 228);				
			}
			catch(Exception)
			{
				
			}
			return program;
		}


		/// <summary>
		/// Builds the 80-byte channel block embedded in every show record: tuner flags, the TMS ID
		/// as cid, the low 16 bits of Tuning, the station ID at 20, the station name at 36,
		/// "HEADEND" at 68 and the full Tuning value again at 76. Station ID gets 16 bytes and name
		/// 32 before the next field starts. On an exception the error is printed and a one-byte "0"
		/// array is returned.
		/// </summary>
		private static byte[] Channel()
		{
			try
			{
				byte[] size = new Byte[4];
				byte[] useTuner = new Byte[4];
				byte[] hasTuner = new Byte[4];
				byte[] cid = new Byte[4];
				byte[] subschan = new Byte[2];
				byte[] MinorAnalog = new Byte[1];
				byte[] ResState = new Byte[1];
				byte[] stationNameBytes = new Byte[16];
				byte[] netName = new Byte[32];
				byte[] zero = new Byte[4];

				int ReplayChanSize = 80;
				string snameString = StationID;
				string namString = StationName;
				string netnameString = "HEADEND";
				size = ReplayIntToByte(ReplayChanSize, 4);
				useTuner = ReplayIntToByte(UseTuner, 4);
				hasTuner = ReplayIntToByte(1, 4);
				cid = ReplayIntToByte(TmsID, 4);
				// Only the low two bytes of Tuning fit here, so 65535 becomes FF FF.
				subschan = ReplayIntToByte(Tuning, 2);
				MinorAnalog = ReplayIntToByte(0, 1);
				ResState = ReplayIntToByte(1, 1);
				zero = ReplayIntToByte(Tuning, 4);

				byte[] ch = new Byte[ReplayChanSize];

				Array.Copy(size, 0, ch, 0, 4);
				Array.Copy(useTuner, 0, ch, 4, 4);
				Array.Copy(hasTuner, 0, ch, 8, 4);
				Array.Copy(cid, 0, ch, 12, 4);
				Array.Copy(subschan, 0, ch, 16, 2);
				Array.Copy(MinorAnalog, 0, ch, 18, 1);
				Array.Copy(ResState, 0, ch, 19, 1);
				Array.Copy(Encoding.Default.GetBytes(snameString), 0, ch, 20, snameString.Length);
				Array.Copy(Encoding.Default.GetBytes(namString), 0, ch, 36, namString.Length);
				Array.Copy(Encoding.Default.GetBytes(netnameString), 0, ch, 68, netnameString.Length);
				Array.Copy(zero, 0, ch, 76, 4);

				return ch;
			}
			catch(Exception e)
			{
				Console.WriteLine("Channel: " + e);
			}
			return Encoding.Default.GetBytes("0");
		}

		/// <summary>
		/// Builds the 512-byte show record from the static fields. It holds 24 bytes of IDs and
		/// settings, the Channel block at 24, FixedProgramRecord at 104, then stream sizes and
		/// flags up to 444, then 68 zero bytes. If Channel fails, its one-byte result makes the
		/// 80-byte copy throw, so the failure surfaces here as a printed exception and a one-byte
		/// "0" result.
		/// </summary>
		private static byte[] ReplayShow()
		{
			try
			{
				byte[] ReplayChannelID = new Byte[4];
				byte[] showID = new Byte[4];
				byte[] inputSource = new Byte[4];
				byte[] quality  = new Byte[4];
				byte[] WatchStatus = new Byte[4];
				byte[] WatchOffset  = new Byte[4];
				byte[] ch  = new Byte[80];
				byte[] fp = new Byte[272];
				byte[] compressionTypeWT = new Byte[4];
				byte[] audioFormatWT = new Byte[4];
				byte[] audioBugFixLevel = new Byte[4];
				byte[] duration = new Byte[4];
				byte[] packetsInGopCount = new Byte[4];
				byte[] packetSizeFromBytesInGOPCount = new Byte[4];
				byte[] previewOffset = new Byte[4]; 
				byte[] snippetOffset = new Byte[4];
				byte[] miscbitsfield = new Byte[4];
				byte[] reserved3 = new Byte[4];
				byte[] reserved4 = new Byte[4];
				byte[] reserved5 = new Byte[4];
				byte[] contentsFlags = new Byte[2];
				byte[] parity = new Byte[1];
				byte[] numBadSectors = new Byte[1];
				byte[] indexOffset = new Byte[8];
				byte[] mpegSize = new Byte[8];
				byte[] unused = new Byte[68];

				int RSSize = 512;

				ReplayChannelID = ReplayIntToByte(ChannelID, 4);
				showID = ReplayIntToByte(ShowID, 4);
				inputSource = ReplayIntToByte(InputSource, 4);
				quality = ReplayIntToByte(GetQuality(Quality), 4);
				WatchStatus = ReplayIntToByte(0, 4);
				WatchOffset = ReplayIntToByte(0, 4);
				ch = Channel();
				fp = FixedProgramRecord();
				compressionTypeWT = ReplayIntToByte(IVSStatus, 4);
				audioFormatWT = ReplayIntToByte(0, 4);
				audioBugFixLevel = ReplayIntToByte(0, 4);
				duration = ReplayIntToByte(0, 4);
				packetsInGopCount = ReplayIntToByte(Seconds, 4);
				packetSizeFromBytesInGOPCount = ReplayIntToByte(GOPCount, 4);
				previewOffset = ReplayIntToByte(0, 4); 
				snippetOffset = ReplayIntToByte(0, 4);
				// -1 fills all four bytes with FF; reserved3 gets the same bytes through the long
				// converter.
				miscbitsfield = ReplayIntToByte(-1, 4);
				reserved3 = ReplayLongToByte(-1, 4);
				reserved4 = ReplayIntToByte(0, 4);
				reserved5 = ReplayIntToByte(0, 4);
				contentsFlags = ReplayIntToByte(0, 2);
				parity = ReplayIntToByte(0, 1);
				numBadSectors = ReplayIntToByte(0, 1);
				// Both 64-bit fields are big-endian like the rest, and IndexSize is widened from
				// int.
				indexOffset = ReplayLongToByte(IndexSize, 8); 
				mpegSize = ReplayLongToByte(MpegSize, 8);
				unused = ReplayIntToByte(0, 68);

				byte[] rs = new Byte[RSSize];

				Array.Copy(ReplayChannelID, 0, rs, 0, 4);
				Array.Copy(showID, 0, rs, 4, 4);
				Array.Copy(inputSource, 0, rs, 8, 4);
				Array.Copy(quality, 0, rs, 12, 4);
				Array.Copy(WatchStatus, 0, rs, 16, 4);
				Array.Copy(WatchOffset, 0, rs, 20, 4);
				Array.Copy(ch, 0, rs, 24, 80);
				Array.Copy(fp, 0, rs, 104, 272);
				Array.Copy(compressionTypeWT, 0, rs, 376, 4);
				Array.Copy(audioFormatWT, 0, rs, 380, 4);
				Array.Copy(audioBugFixLevel, 0, rs, 384, 4);
				Array.Copy(duration, 0, rs, 388, 4);
				Array.Copy(packetsInGopCount, 0, rs, 392, 4);
				Array.Copy(packetSizeFromBytesInGOPCount, 0, rs, 396, 4);
				Array.Copy(previewOffset, 0, rs, 400, 4);
				Array.Copy(snippetOffset, 0, rs, 404, 4);
				Array.Copy(miscbitsfield, 0, rs, 408, 4);
				Array.Copy(reserved3, 0, rs, 412, 4);
				Array.Copy(reserved4, 0, rs, 416, 4);
				Array.Copy(reserved5, 0, rs, 420, 4);
				Array.Copy(contentsFlags, 0, rs, 424, 2);
				Array.Copy(parity, 0, rs, 426, 1);
				Array.Copy(numBadSectors, 0, rs, 427, 1);
				Array.Copy(indexOffset, 0, rs, 428, 8);
				Array.Copy(mpegSize, 0, rs, 436, 8);
				Array.Copy(unused, 0, rs, 444, 68);					
		
				return rs;
			}
			catch(Exception e)
			{
				Console.WriteLine("ReplayShow: " + e);
			}
			return Encoding.Default.GetBytes("0");
		}
		
		/// <summary>
		/// Builds the 712-byte channel record: a full ReplayShow record in the first 512 bytes,
		/// followed by 200 bytes of channel settings read from the same static fields. The title
		/// gets up to 48 bytes at 608, before the block at 656. A one-byte failure result from
		/// ReplayShow makes the 512-byte copy throw; the exception is then printed and "0"
		/// returned.
		/// </summary>
		private static string ReplayChannel()
		{
			try
			{
				byte[] record = new Byte[512];
				byte[] unusedEC = new Byte[60];		
				byte[] ReplayChannelID = new Byte[4];		
				byte[] schedTunes = new Byte[4];
				byte[] kindOfChannel = new Byte[4];
				byte[] pChannelUseWt = new Byte[4];
				byte[] storeRecordings = new Byte[4];
				byte[] keepRecordings = new Byte[4];
				byte[] unusedC = new Byte[1];
				byte[] language = new Byte[1];
				byte[] tmp = new Byte[1];
				byte[] channelFlag = new Byte[1];  
				byte[] unusedText2 = new Byte[8];
				byte[] unusedR = new Byte[48];
				byte[] unusedText3 = new Byte[32];
				byte[] unusedText4 = new Byte[8];
				byte[] fifthGenSchedTunes = new Byte[4];
				byte[] requestID = new Byte[4];
				byte[] ComcastStationID = new Byte[4];
				byte[] SDVStreamStatus = new Byte[4];

				int bufferSize = 712;


				record = ReplayShow();
				unusedEC = ReplayIntToByte(0, 60);
				ReplayChannelID = ReplayIntToByte(ChannelID, 4);
				schedTunes = ReplayIntToByte(0, 4);
				kindOfChannel = ReplayIntToByte(3, 4);
				pChannelUseWt = ReplayIntToByte(GetQuality(Quality), 4);
				storeRecordings = ReplayIntToByte(Stored, 4);
				keepRecordings = ReplayIntToByte(Keep, 4);
				unusedC = ReplayIntToByte(127, 1);
				language = ReplayIntToByte(0, 1);
				tmp = ReplayIntToByte(0, 1);
				channelFlag = ReplayIntToByte(ChannelFlag, 1); 
				unusedText2 = ReplayIntToByte(0, 8);
				unusedR = ReplayIntToByte(0, 32);
				unusedText3 = ReplayIntToByte(0, 8);
				fifthGenSchedTunes = ReplayIntToByte(3, 4);
				requestID = ReplayIntToByte(2, 4);
				ComcastStationID = ReplayIntToByte(-1, 4);
				SDVStreamStatus = ReplayIntToByte(0, 4);

				byte[] buf = new Byte[bufferSize];

				Array.Copy(record, 0, buf, 0, 512);
				Array.Copy(unusedEC, 0, buf, 512, 60);
				Array.Copy(ReplayChannelID, 0, buf, 572, 4);
				Array.Copy(schedTunes, 0, buf, 576, 4);
				Array.Copy(kindOfChannel, 0, buf, 580, 4);
				Array.Copy(pChannelUseWt, 0, buf, 584, 4);
				Array.Copy(storeRecordings, 0, buf, 588, 4);
				Array.Copy(keepRecordings, 0, buf, 592, 4);
				Array.Copy(unusedC, 0, buf, 596, 1);
				Array.Copy(language, 0, buf, 597, 1);
				Array.Copy(tmp, 0, buf, 598, 1);
				Array.Copy(channelFlag, 0, buf, 599, 1);
				Array.Copy(unusedText2, 0, buf, 600, 8);
				Array.Copy(Encoding.Default.GetBytes(ReplayChannelTitle), 0, buf, 608, ReplayChannelTitle.Length);
				Array.Copy(unusedR, 0, buf, 656, 32);
				Array.Copy(unusedText3, 0, buf, 688, 8);
				Array.Copy(fifthGenSchedTunes, 0, buf, 696, 4);
				Array.Copy(requestID, 0, buf, 700, 4);
				Array.Copy(ComcastStationID, 0, buf, 704, 4);
				Array.Copy(SDVStreamStatus, 0, buf, 708, 4);

				return Encoding.Default.GetString(buf);
			}
			catch(Exception e)
			{
				Console.WriteLine("ReplayChannel: " + e);
			}

			return "0";
		}
		
		/// <summary>
		/// Maps a quality name to its code, ignoring case: standard is 2, medium is 1 and high is
		/// 0. Any other name also yields 0, and a null name throws from ToLower.
		/// </summary>
		private static int GetQuality(string quality)
		{
			int q = 0;

			switch (quality.ToLower())
			{
				case "standard":
				{
					q = 0x00000002; 
					break;
				}

				case "medium":
				{
					q = 0x00000001; 
					break;
				}

				case "high":
				{
					q = 0x00000000; 
					break;
				}
			}
			return q;
		}



		/// <summary>
		/// Writes val big-endian into size bytes: the last byte gets bits 0-7, the one before gets
		/// bits 8-15, and so on, so (840, 4) gives 00 00 03 48. The shift is masked to 0-31, so for
		/// sizes above 4 the four-byte pattern repeats toward the front; every such call here
		/// passes 0, which gives all zeros.
		/// </summary>
		private static byte[] ReplayIntToByte(int val, int size)
		{
			byte[] arr = new byte[size];

			int j = (size - 1);

			for (int i = 0; j >= 0; i++)
			{
				arr[j] = (byte) ((val >> ((i * 8) & 0x1f)) & 0xff);

				j--;
			}
			return arr;
		}

		/// <summary>
		/// Uses the same big-endian layout for 64-bit values, with the shift masked to 0-63. With
		/// size 4 only the low 32 bits are written, so -1 gives FF FF FF FF.
		/// </summary>
		private static byte[] ReplayLongToByte(long val, int size)
		{
			byte[] arr = new byte[size];

			int j = (size - 1);

			for (int i = 0; j >= 0; i++)
			{
				arr[j] = (byte) ((val >> ((i * 8) & 0x3f)) & 0xff);
				j--;
			}
			return arr;
		}

		


		/// <summary>
		/// Returns lowercase hex padded to at least len digits, so (255, 4) gives "00ff"; longer
		/// values are not cut.
		/// </summary>
		internal string convertToHex(int toConvert, int len)
		{
			return string.Format("{0:x"+len+"}", toConvert);
		}

		/// <summary>
		/// Copies the string's bytes into a zero-filled buffer of len bytes and returns them as
		/// lowercase hex without separators, so ("AB", 4) gives "41420000". A string longer than
		/// len bytes makes Array.Copy throw.
		/// </summary>
		internal string convertToHex(string toConvert, int len)
		{
			byte[] toConvertByte = new Byte[len];
			Array.Copy(Encoding.Default.GetBytes(toConvert), 0, toConvertByte, 0, Encoding.Default.GetBytes(toConvert).Length);

			return BitConverter.ToString(toConvertByte).Replace("-", "").ToLower();
		}
		

		/*
		 * 
		 * Global Variables 
		 * 
		 */

		//Guide Snapshot
		private static int numChannels = 0;
		/// <summary>
		/// Both snapshot counts are set by GetHeaders and read only by GuideSnapshotHeader.
		/// </summary>
		private static int numShows = 1;

		// Show Table Entry
		//FixedProgramRecord
		private static int EventTime=0;
		/// <summary>
		/// Duration is in minutes, as computed in GetReplayChannel or passed to GetReplayShows.
		/// </summary>
		private static int Duration=0;
		private static int ChannelID = 0;
		private static int ShowID = 0;
		/// <summary>
		/// FixedProgramRecord may shorten the text fields below in place.
		/// </summary>
		private static string Title = "";
		private static string Episode = "";
		private static string Description = "";
		private static string Actors = "";
		private static string Guests = "";
		private static string Suzuki = "";
		private static string Producer = "";
		private static string Director = "";
		private static string Quality = "";
		private static int Seconds = 0;
		private static int GOPCount = 0;
		private static int IndexSize = 0;
		private static long MpegSize = 0;
		private static int SortHint = 0;
		/// <summary>
		/// Written at offset 608 of the channel record and, in GetReplayChannel, also used as the
		/// show title.
		/// </summary>
		private static string ReplayChannelTitle = "";


		//Channel
		private static int Stored = 0;
		/// <summary>
		/// Keep is written next to Stored in the channel record, and GetReplayChannel sets it equal
		/// to Stored.
		/// </summary>
		private static int Keep = 0;
		private static int Tuning = 0;
		private static int TmsID = 0;
		private static string StationID = "";
		private static string StationName = "";

		/// <summary>
		/// These are the input routing defaults; both Get methods reset them before the line-input
		/// test.
		/// </summary>
		private static int InputSource = 3;
		private static int UseTuner = 1;
		/// <summary>
		/// Never reassigned; it is written as the compression field of each show record.
		/// </summary>
		private static int IVSStatus = 1;
		/// <summary>
		/// Read only by ReplayChannel: 4 for tuner channels and 13 for line inputs.
		/// </summary>
		private static int ChannelFlag = 4;
		private static int TvRating = 0;
	}
}
