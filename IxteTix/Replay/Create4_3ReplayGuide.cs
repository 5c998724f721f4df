/*
 * Builds fixed-layout, big-endian binary guide records and returns them as strings made with
 * Encoding.Default. GetHeaders sets the channel and show counts and returns a 32-byte snapshot
 * header followed by a 776-byte group block, so the first channel record starts at byte 808.
 * GetReplayChannel and GetReplayShows first load their inputs into the class's static fields, then
 * call the private builders, which read those fields rather than parameters. ReplayChannel wraps a
 * ReplayShow record, and ReplayShow embeds a Channel record and a FixedProgramRecord. All state is
 * static and shared, so each public call overwrites what the last one left, and any field a call
 * does not set keeps its previous value.
 */
using System;
using System.Text;

namespace IxteTix.Replay
{
    /// <summary>
    /// Recreates the 4.3 Guide for Replay
    /// </summary>
    public class Create4_3ReplayGuide

    {
        /// <summary>
        /// Channel count, written twice into the header and multiplied by 624 (the size of one
        /// ReplayChannel record) to find where show records begin; only GetHeaders sets it.
        /// </summary>
        static int numChannels = 0;
        /// <summary>
        /// Show count set by GetHeaders; the header multiplies it by 444, the size of one
        /// ReplayShow record, when it works out its group offset.
        /// </summary>
        static int numShows = 1;
        /// <summary>
        /// Start time written into the program record; GetReplayChannel also reuses it as ShowID.
        /// </summary>
        static int EventTime = 0;
        /// <summary>
        /// Written as 2 bytes in the program record, so only its low 16 bits survive;
        /// GetReplayChannel derives it in minutes from a seconds count.
        /// </summary>
        static int Duration = 0;
        static int ChannelID = 0;
        static int ShowID = 0;
        /// <summary>
        /// The eight strings from Title to Director are packed null-separated into the program
        /// record's text area. FixedProgramRecord trims them in place, so after a build these
        /// fields hold the trimmed text.
        /// </summary>
        static string Title = "";
        static string Episode = "";
        static string Description = "";
        static string Actors = "";
        static string Guests = "";
        static string Suzuki = "";
        static string Producer = "";
        static string Director = "";
        /// <summary>
        /// Mapped to 2, 1 or 0 by GetQuality; GetReplayChannel always sets it to Standard.
        /// </summary>
        static string Quality = "";
        /// <summary>
        /// Recording statistics for the show record: Seconds goes in as its length and GOPCount as
        /// its GOP count, while IndexSize and MpegSize go in as 8-byte values. GetReplayChannel
        /// sets all four to zero.
        /// </summary>
        static int Seconds = 0;
        static int GOPCount = 0;
        static int IndexSize = 0;
        static long MpegSize = 0;
        static int SortHint = 0;
        /// <summary>
        /// Text placed at byte 68 of a ReplayChannel record, which leaves 48 bytes before the
        /// embedded show record starts at 116.
        /// </summary>
        static string ReplayChannelTitle = "";
        /// <summary>
        /// Stored and Keep are written only into the ReplayChannel head; the embedded show record
        /// always writes zero for keep and stored.
        /// </summary>
        static int Stored = 0;
        static int Keep = 0;
        /// <summary>
        /// A value of 65535 together with a station ID that begins with Line marks a line input.
        /// Tuning is written as 4 bytes in the program record, and as 2 bytes plus a 4-byte tsid in
        /// the channel record.
        /// </summary>
        static int Tuning = 0;
        /// <summary>
        /// Written as the program record's show id and as the channel record's internal id.
        /// </summary>
        static int TmsID = 0;
        static string StationID = "";
        static string StationName = "";
        /// <summary>
        /// Defaults for a tuner source. Both public builders reset these three to 3, 1 and 4 before
        /// checking for a line input, which switches them to the input digit, 0 and 13.
        /// </summary>
        static int InputSource = 3;
        static int UseTuner = 1;
        /// <summary>
        /// Never reassigned here, so every show record carries 1 at byte 376.
        /// </summary>
        static int IVSStatus = 1;
        static int ChannelFlag = 4;
        /// <summary>
        /// Only GetReplayShows sets this, so a GetReplayChannel call writes whatever rating the
        /// last GetReplayShows call left, or zero before any such call.
        /// </summary>
        static int TvRating = 0;
        
        /// <summary>
        /// The counts are set first because GuideSnapshotHeader reads them to compute offsets.
        /// Example with 2 channels: the 32-byte header plus the 776-byte group block give 808
        /// bytes, so channel records start at 808 and shows at 808 + 2 × 624 = 2056.
        /// </summary>
        public static string GetHeaders(int channels, int numshows)
        { 
            numChannels = channels;
            numShows = numshows;

            string GuideSnapshot = GuideSnapshotHeader();
            
            string groupData = GroupData();

            return GuideSnapshot + groupData;
        }

        /// <summary>
        /// Builds one 624-byte channel record from channelID and replayChannelInfo. The array needs
        /// at least eight entries: [0] title, [1] stored count, [2] event time, [3] tuning, [4]
        /// station ID, [5] station name, [6] length in seconds and [7] TmsID. Conversion errors
        /// here happen outside any try block, so they reach the caller.
        /// </summary>
        public static string GetReplayChannel(int eventTime, int duration, int channelID, int showID, string title, string episode,
                        string description, string actors, string guests, string suzuki, string producer, string director, string quality, int seconds,
                        int gopCount, int indexSize, long mpegSize, string[] replayChannelInfo)
        {
            //Initialize fields:
            ReplayChannelTitle = replayChannelInfo[0];
            ChannelID = channelID;
            EventTime = Convert.ToInt32(replayChannelInfo[2]);

            Seconds = Convert.ToInt32(replayChannelInfo[6]);
            // Whole minutes, truncated, so 3599 seconds gives 59. Seconds is zeroed further down,
            // so the record's length field ends up 0.
            Duration = Seconds / 60;

           

            // The event time doubles as the show id. The text fields are blanked so that nothing
            // from an earlier GetReplayShows call leaks into this record.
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
            Seconds = 0;
            GOPCount = 0;
            IndexSize = 0;
            MpegSize = 0;
            // Convert.ToInt16 throws OverflowException for stored counts outside -32768 to 32767;
            // Keep is always set equal to Stored.
            Stored = Convert.ToInt16(replayChannelInfo[1]);
            Keep = Stored;
            Tuning = Convert.ToInt32(replayChannelInfo[3]); 
            StationID = replayChannelInfo[4];
            StationName = replayChannelInfo[5];
            TmsID = Convert.ToInt32(replayChannelInfo[7]);
            InputSource =3;
            UseTuner = 1;
            ChannelFlag = 4;
            // The input number is taken from the last character, so Line2 gives InputSource 2. A
            // non-digit last character throws FormatException.
            if (Tuning == 65535 && StationID.StartsWith("Line"))      // Line in
            {
                InputSource = Convert.ToInt32(StationID.Substring(StationID.Length - 1, 1));
                UseTuner = 0;
                ChannelFlag = 13;
            }

            // ReplayChannel returns "0" instead of a record if any step inside it throws.
            return ReplayChannel();
        }

        
        /// <summary>
        /// Copies every argument into the shared fields and returns one 444-byte show record. Keep
        /// and Stored are left as they are, but the show record writes zero for both anyway.
        /// </summary>
        public static string GetReplayShows(int eventTime, int duration, int channelID, int showID, string title, string episode,
                        string description, string actors, string guests, string suzuki, string producer, string director, string quality, int seconds,
                        int gopCount, int indexSize, long mpegSize, int sortHint, string replayChannelTitle, int tuning, int tmsID, string stationName, string stationID, int tvRating)
        {
            
            
            //Initialize private fields:
            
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
            // Resetting these three matters: otherwise a previous line-input call would leave its
            // input digit, 0 and 13 in place.
            InputSource = 3;
            UseTuner = 1;
            ChannelFlag = 4;
            TvRating = tvRating;
            if (Tuning == 65535 && StationID.StartsWith("Line"))      // Line in
            {
                InputSource = Convert.ToInt32(StationID.Substring(StationID.Length - 1, 1));
                UseTuner = 0;
                ChannelFlag = 13;
            }

            // If ReplayShow fails it yields the single byte "0", so callers get a one-character
            // string rather than a full record.
            return Encoding.Default.GetString(ReplayShow());
        }



        /// <summary>
        /// Produces the 32-byte file header. headerlen, 808, equals this header plus the 776-byte
        /// group block, so channel records follow straight after GroupData.
        /// </summary>
        private static string GuideSnapshotHeader()
        {
            byte[] _currentversion = new byte[2] ;
            byte[] _minversion = new byte[2];
            byte[] _recordingtype = new byte[4];
            byte[] _numchannels = new byte[4] ;
            byte[] _numchannels2 = new byte[4];
            byte[] _numshowsize = new byte[4] ;
            byte[] _channeloffset = new byte[4] ;
            byte[] _programoffset = new byte[4] ;
            byte[] _groupoffset = new byte[4] ;
            byte[] _haschannelsizeinfo = new byte[4]; 

            // lenth of the header
	        int headerlen = 800 + 4 + 4;

            _currentversion = ReplayIntToByte(3, 2) ;
            _minversion = ReplayIntToByte(1, 2);
            _recordingtype = ReplayIntToByte(32, 4);
            _numchannels = ReplayIntToByte(numChannels, 4) ;
            _numchannels2 = ReplayIntToByte(numChannels, 4) ;
            _numshowsize = ReplayIntToByte(32, 4) ;
            // Example: 3 channels and 5 shows give a channel offset of 808, a program offset of
            // 808 + 3 × 624 = 2680 and a group offset of 2680 + 5 × 444 = 4900.
            _channeloffset = ReplayIntToByte(headerlen, 4) ;
            _programoffset = ReplayIntToByte(headerlen + 624 * numChannels, 4) ;
            _groupoffset = ReplayIntToByte(headerlen + 624 * numChannels + (numShows * 444), 4) ;
            _haschannelsizeinfo = ReplayIntToByte(1, 4);

            
            // Layout: two 2-byte versions at bytes 0 and 2, then 4-byte fields from 4 to 24 for
            // recording type, the channel count twice, show size, channel offset and program
            // offset, and the channel-size flag at 28.
            byte[] returnArray = new byte[32];
            Array.Copy(_currentversion, 0, returnArray, 0, 2);
            Array.Copy(_minversion, 0, returnArray, 2, 2);
            Array.Copy(_recordingtype, 0, returnArray, 4, 4);
            Array.Copy(_numchannels, 0, returnArray, 8, 4);
            Array.Copy(_numchannels2, 0, returnArray, 12, 4);
            Array.Copy(_numshowsize, 0, returnArray, 16, 4);
            Array.Copy(_channeloffset, 0, returnArray, 20, 4);
            Array.Copy(_programoffset, 0, returnArray, 24, 4);
            Array.Copy(_haschannelsizeinfo, 0, returnArray, 28, 4);

            return Encoding.Default.GetString(returnArray);
        }

        /// <summary>
        /// Returns a 776-byte group block that is zero apart from its length, 776, at byte 0. The
        /// record count is 0, and the 128-byte name and owner areas are all zero bytes.
        /// </summary>
        private static string GroupData()
        {

            byte[] _grouplen = new byte[4];
            byte[] _recordCount = new byte[4];

            byte[] _groupname = new byte[128];
            byte[] _owner = new byte[128];

            int recordCount = 0;
            int groupLen = 776;

            string groupname = "";
            


            _grouplen = ReplayIntToByte(groupLen, 4);
            _recordCount = ReplayIntToByte(recordCount, 4);
            
            // ReplayIntToByte with a zero value fills all 128 bytes with zero.
            _groupname = ReplayIntToByte(recordCount, 128);
            _owner = ReplayIntToByte(0, 128);
            

            byte[] returnArray = new byte[groupLen];         

            Array.Copy(_grouplen, 0, returnArray, 0, 4);
            Array.Copy(_recordCount, 0, returnArray, 4, 4);
            Array.Copy(_groupname, 0, returnArray, 8, 128);
            Array.Copy(_owner, 0, returnArray, 8 + 128, 128);
            Array.Copy(Encoding.Default.GetBytes(groupname), 0, returnArray, 8 + 128 + 128, groupname.Length);

            return Encoding.Default.GetString(returnArray);
        }

        /// <summary>
        /// Builds the 272-byte program record: a 44-byte fixed part followed by a 228-byte text
        /// area holding eight null-terminated strings. The strings are trimmed against a 220-byte
        /// budget in field order, so earlier fields take precedence and later ones shrink or become
        /// empty. Any exception is swallowed, and the record is still returned, filled as far as it
        /// got.
        /// </summary>
        private static byte[] FixedProgramRecord()
        {

            byte[] exceptionrecord = new byte[272];

            try
            {
                byte[] _recordlen = new byte[4];
                byte[] _recordtype = new byte[4];
                byte[] _version = new byte[4];
                byte[] _tunerline = new byte[4];
                byte[] _rating = new byte[4];
                byte[] _startdatetime = new byte[4];
                byte[] _showid = new byte[4];
                byte[] _duration = new byte[2];
                byte[] _dedupsystemtype = new byte[1];
                byte[] _deleteoption = new byte[1];
                byte[] _updatemode = new byte[1];
                byte[] _recordquality = new byte[1];
                byte[] _recordingID = new byte[2];
                byte[] _titlelen = new byte[1];
                byte[] _episodelen = new byte[1];
                byte[] _descrlen = new byte[1];
                byte[] _actorslen = new byte[1];
                byte[] _guestslen = new byte[1];
                byte[] _suzukilen = new byte[1];
                byte[] _producerlen = new byte[1];
                byte[] _directorlen = new byte[1];
                byte[] _stringblob = new byte[228];

                // maxRowLength is the running byte count of the text area, counting each string
                // plus its null terminator.
                int maxFieldLength = 272;
                int maxRowLength = 0;
                int blobLen = 220;

                // trim to max 
                if (Title.Length > 40)
                {
                    // Titles over 40 characters become their first 37 characters plus "...",
                    // exactly 40.
                    Title = Title.Substring(0, 37) + "...";
                }
                // account for null to occur after string and increment
                maxRowLength += Title.Length + 1;

                if (Episode.Length > 100)
                {
                    // Episodes are capped the same way at 100 characters.
                    Episode = Episode.Substring(0, 97) + "...";
                }
                // account for null to occur after string and increment
                maxRowLength += Episode.Length + 1;

                // Description gets whatever space is left, minus room for "...". Example: a
                // 40-character title and a 100-character episode use 142 bytes, so an overlong
                // description is cut to 220 − 142 − 3 = 75 characters plus "...", which brings the
                // count to 221.
                if ((maxRowLength + Description.Length) > blobLen)
                {
                    if (Description.Length > 3)
                    {
                        Description = Description.Substring(0, (blobLen - maxRowLength) - 3) + "...";
                    }
                }
                // account for null to occur after string and increment
                maxRowLength += Description.Length + 1;

                // This list, and each list after it, is cut to the remaining space and then back
                // to its last comma so that no name is split. With 10 bytes left, "Ann, Bob, Carl"
                // becomes "Ann, Bob, " and then "Ann, Bob". With no space left the field becomes
                // empty, and a cut containing no comma is kept as it is.
                if ((maxRowLength + Actors.Length) > blobLen)
                {
                    if (blobLen - maxRowLength >= 1)
                    {
                        Actors = Actors.Substring(0, (blobLen - maxRowLength));
                    }
                    else
                    {
                        Actors = "";
                    }
                    if (Actors.LastIndexOf(",") >= 0)
                    {
                        Actors = Actors.Substring(0, Actors.LastIndexOf(","));
                    }

                }
                // account for null to occur after string and increment
                maxRowLength += Actors.Length + 1;

                if ((maxRowLength + Guests.Length) > blobLen)
                {
                    if (blobLen - maxRowLength >= 1)
                    {
                        Guests = Guests.Substring(0, (blobLen - maxRowLength));
                    }
                    else
                    {
                        Guests = "";
                    }
                    if ((Guests.LastIndexOf(",")) >= 0)
                    {
                        Guests = Guests.Substring(0, Guests.LastIndexOf(","));
                    }
                }
                // account for null to occur after string and increment
                maxRowLength += Guests.Length + 1;

                if ((maxRowLength + Suzuki.Length) > blobLen)
                {
                    if (blobLen - maxRowLength >= 1)
                    {
                        Suzuki = Suzuki.Substring(0, (blobLen - maxRowLength));
                    }
                    else
                    {
                        Suzuki = "";
                    }
                    if (Suzuki.LastIndexOf(",") >= 0)
                    {
                        Suzuki = Suzuki.Substring(0, Suzuki.LastIndexOf(","));
                    }
                }
                // account for null to occur after string and increment
                maxRowLength += Suzuki.Length + 1;

                if ((maxRowLength + Producer.Length) > blobLen)
                {
                    if (blobLen - maxRowLength >= 1)
                    {
                        Producer = Producer.Substring(0, (blobLen - maxRowLength));
                    }
                    else
                    {
                        Producer = "";
                    }
                    if (Producer.LastIndexOf(",") >= 0)
                    {
                        Producer = Producer.Substring(0, Producer.LastIndexOf(","));
                    }

                }

                // account for null to occur after string and increment
                maxRowLength += Producer.Length + 1;

                // Director is the last field, so its length is never added to the running count.
                if ((maxRowLength + Director.Length) > blobLen)
                {
                    if ((blobLen - maxRowLength) >= 1)
                    {
                        Director = Director.Substring(0, (blobLen - maxRowLength));
                    }
                    else
                    {
                        Director = "";
                    }
                    if ((Director.LastIndexOf(",")) >= 0)
                    {
                        Director = Director.Substring(0, Director.LastIndexOf(","));
                    }
                }
                // Each length includes the null terminator and is stored as one byte at offsets 36
                // to 43. Lengths are counted in characters.
                int titleLen = Title.Length + 1;
                int episodeLen = Episode.Length + 1;
                int descrLen = Description.Length + 1;
                int actorsLen = Actors.Length + 1;
                int guestsLen = Guests.Length + 1;
                int suzukiLen = Suzuki.Length + 1;
                int producerLen = Producer.Length + 1;
                int directorlen = Director.Length + 1;

                _recordlen = ReplayIntToByte(maxFieldLength, 4);
                _recordtype = ReplayIntToByte(1,4);                
                _version = ReplayIntToByte(1, 4);
                _tunerline = ReplayIntToByte(Tuning, 4);
                _rating = ReplayIntToByte(TvRating, 4);
                _startdatetime = ReplayIntToByte(EventTime, 4);
                // The show-id slot at byte 24 takes TmsID; ShowID is written by ReplayShow as the
                // program id.
                _showid = ReplayIntToByte(TmsID, 4);
                _duration = ReplayIntToByte(Duration, 2);
                _dedupsystemtype = ReplayIntToByte(0, 1);
                _deleteoption = ReplayIntToByte(0, 1);
                _updatemode = ReplayIntToByte(0, 1);
                _recordquality = ReplayIntToByte(0, 1);
                _recordingID = ReplayIntToByte(0, 2);
                _titlelen = ReplayIntToByte(titleLen, 1);
                _episodelen= ReplayIntToByte(episodeLen, 1);
                _descrlen = ReplayIntToByte(descrLen, 1);
                _actorslen = ReplayIntToByte(actorsLen, 1);
                _guestslen = ReplayIntToByte(guestsLen, 1);
                _suzukilen = ReplayIntToByte(suzukiLen, 1);
                _producerlen = ReplayIntToByte(producerLen, 1);
                _directorlen = ReplayIntToByte(directorlen, 1);

                Array.Copy(_recordlen, 0, exceptionrecord, 0, 4);
                Array.Copy(_recordtype, 0, exceptionrecord, 4, 4);
                Array.Copy(_version, 0, exceptionrecord, 8, 4);              
                Array.Copy(_tunerline, 0, exceptionrecord, 12, 4);
                Array.Copy(_rating, 0, exceptionrecord, 16, 4);
                Array.Copy(_startdatetime, 0, exceptionrecord, 20, 4);
                Array.Copy(_showid, 0, exceptionrecord, 24, 4);
                Array.Copy(_duration, 0, exceptionrecord, 28, 2);
                Array.Copy(_dedupsystemtype, 0, exceptionrecord, 30, 1);
                Array.Copy(_deleteoption, 0, exceptionrecord, 31, 1);
                Array.Copy(_updatemode, 0, exceptionrecord, 32, 1);
                Array.Copy(_recordquality, 0, exceptionrecord, 33, 1);
                Array.Copy(_recordingID, 0, exceptionrecord, 34, 2);
                Array.Copy(_titlelen, 0, exceptionrecord, 36, 1);
                Array.Copy(_episodelen, 0, exceptionrecord, 37, 1);
                Array.Copy(_descrlen, 0, exceptionrecord, 38, 1);
                Array.Copy(_actorslen, 0, exceptionrecord, 39, 1);
                Array.Copy(_guestslen, 0, exceptionrecord, 40, 1);
                Array.Copy(_suzukilen, 0, exceptionrecord, 41, 1);
                Array.Copy(_producerlen, 0, exceptionrecord, 42, 1);
                Array.Copy(_directorlen, 0, exceptionrecord, 43, 1);

                // Each string lands at the running offset, and the offset then moves past its
                // terminator. The terminator byte stays zero because the blob starts zeroed.
                int descriptionOffset = 0;

                Array.Copy(Encoding.Default.GetBytes(Title), 0, _stringblob, descriptionOffset, Title.Length);
                descriptionOffset += titleLen;
                Array.Copy(Encoding.Default.GetBytes(Episode), 0, _stringblob, descriptionOffset, Episode.Length);
                descriptionOffset += episodeLen;
                Array.Copy(Encoding.Default.GetBytes(Description), 0, _stringblob, descriptionOffset, Description.Length);
                descriptionOffset += descrLen;
                Array.Copy(Encoding.Default.GetBytes(Actors), 0, _stringblob, descriptionOffset, Actors.Length);
                descriptionOffset += actorsLen;
                Array.Copy(Encoding.Default.GetBytes(Guests), 0, _stringblob, descriptionOffset, Guests.Length);
                descriptionOffset += guestsLen;
                Array.Copy(Encoding.Default.GetBytes(Suzuki), 0, _stringblob, descriptionOffset, Suzuki.Length);
                descriptionOffset += suzukiLen;
                Array.Copy(Encoding.Default.GetBytes(Producer), 0, _stringblob, descriptionOffset, Producer.Length);
                descriptionOffset += producerLen;
                Array.Copy(Encoding.Default.GetBytes(Director), 0, _stringblob, descriptionOffset, Director.Length);
                
                // The text area starts at byte 44, right after the eight length bytes, and fills
                // the record to 272.
                Array.Copy(_stringblob, 0, exceptionrecord, 44, 228);                
            }
            catch (Exception)
            {
            }

            return exceptionrecord;
        }

        /// <summary>
        /// Builds the 80-byte channel record embedded at byte 24 of each show record. The station
        /// ID gets 16 bytes at 20 and the name 32 bytes at 36; neither is trimmed here. On an
        /// exception it returns the single byte "0", which makes ReplayShow's 80-byte copy throw,
        /// so the failure surfaces as ReplayShow's own "0".
        /// </summary>
        private static byte[] Channel()
        {
            try
            {
                byte[] _recordlen = new byte[4];
                byte[] _isActiveLineup = new byte[4];
                byte[] _version = new byte[4];
                byte[] _internalid = new byte[4];
                byte[] _tuning = new byte[2];
                byte[] _tunertype = new byte[1];
                byte[] _mfttype = new byte[1];
                byte[] _stationid = new byte[16];
                byte[] _stationname = new byte[32];
                byte[] _tsid = new byte[4];
                
                int recordLen = 80;
                string stationID = StationID;
                string stationName = StationName;
                string headEnd = "HEADEND";

                _recordlen = ReplayIntToByte(recordLen, 4);
                // The active flag follows UseTuner, so line inputs write 0 here.
                _isActiveLineup = ReplayIntToByte(UseTuner, 4);
                _version = ReplayIntToByte(1, 4);
                _internalid = ReplayIntToByte(TmsID, 4);
                // Tuning is written twice: its low 16 bits here and all 32 bits as the tsid at
                // byte 76. So 65535 gives FF FF here and 00 00 FF FF at 76.
                _tuning = ReplayIntToByte(Tuning, 2);
                _tunertype = ReplayIntToByte(0, 1);
                _mfttype = ReplayIntToByte(1, 1);
                _tsid = ReplayIntToByte(Tuning, 4);

                byte[] returnArray = new byte[recordLen];
                Array.Copy(_recordlen, 0, returnArray, 0, 4);
                Array.Copy(_isActiveLineup, 0, returnArray, 4, 4);
                Array.Copy(_version, 0, returnArray, 8, 4);               
                Array.Copy(_internalid, 0, returnArray, 12, 4);
                Array.Copy(_tuning, 0, returnArray, 16, 2);
                Array.Copy(_tunertype, 0, returnArray, 18, 1);
                Array.Copy(_mfttype, 0, returnArray, 19, 1);
                Array.Copy(Encoding.Default.GetBytes(stationID), 0, returnArray, 20, stationID.Length);
                Array.Copy(Encoding.Default.GetBytes(stationName), 0, returnArray, 36, stationName.Length);
                // HEADEND fills 7 of the 8 bytes from 68 to 75.
                Array.Copy(Encoding.Default.GetBytes(headEnd), 0, returnArray, 68, headEnd.Length);
                Array.Copy(_tsid, 0, returnArray, 76, 4);

                return returnArray;
            }
            catch(Exception ex)
            {
                Console.WriteLine("Channel: " + ex);
            }
            return Encoding.Default.GetBytes("0");
        }

        /// <summary>
        /// Builds the 444-byte show record: ids, input and quality in the first 24 bytes, the
        /// 80-byte channel record at 24 and the 272-byte program record at 104. Then come 4-byte
        /// fields from 376 to 424 and two 8-byte values at 428 and 436. Channel and
        /// FixedProgramRecord both read the shared fields, and FixedProgramRecord also trims the
        /// text fields in place.
        /// </summary>
        private static byte[] ReplayShow()
        {
            try
            {
                byte[] _channelid = new byte[4];
                byte[] _programid = new byte[4];
                byte[] _input = new byte[4];
                byte[] _quality = new byte[4];
                byte[] _keep = new byte[4];
                byte[] _stored = new byte[4];
                byte[] _channel = new byte[80];
                byte[] _exceptionrecord = new byte[272];                
                byte[] _ivsstatus = new byte[4];
                byte[] _unknown1 = new byte[4];
                byte[] _tvguide = new byte[4];
                byte[] _mpgsizekb = new byte[4];
                byte[] _length = new byte[4];
                byte[] _gopcnt = new byte[4];
                byte[] _fullres = new byte[4];
                byte[] _firsthalfq = new byte[4];
                byte[] _secondhalfq = new byte[4];
                byte[] _flags = new byte[4];
                byte[] _firstgoppos = new byte[4];
                byte[] _gopsz = new byte[4];
                byte[] _uknown2 = new byte[2];
                byte[] _encryption = new byte[1];
                byte[] _unknown3 = new byte[1];
                byte[] _mpeglength = new byte[8];
                byte[] _offset = new byte[8];                
                byte[] _extrabytes = new byte[68];

                int recordLen = 444;

               _channelid = ReplayIntToByte(ChannelID, 4);
               _programid = ReplayIntToByte(ShowID, 4);
               _input = ReplayIntToByte(InputSource, 4);
                // Unknown quality strings map to 0; a null Quality throws inside the try, and the
                // method then yields "0".
                _quality = ReplayIntToByte(GetQuality(Quality), 4);
               _keep = ReplayIntToByte(0, 4);
               _stored = ReplayIntToByte(0, 4);
               _channel = Channel(); 
               _exceptionrecord = FixedProgramRecord();
               _ivsstatus = ReplayIntToByte(IVSStatus, 4);
               _unknown1 = ReplayIntToByte(0, 4);
               _tvguide = ReplayIntToByte(0, 4);
               _mpgsizekb = ReplayIntToByte(0, 4);
               _length = ReplayIntToByte(Seconds, 4);
               _gopcnt = ReplayIntToByte(GOPCount, 4);
               _fullres = ReplayIntToByte(0, 4);
               _firsthalfq = ReplayIntToByte(0, 4);
               // Writing -1 in 4 bytes gives FF FF FF FF, so these two fields hold that value in
               // every record.
               _secondhalfq = ReplayIntToByte(-1, 4);
                _flags = ReplayLongToByte( -1, 4);
               _firstgoppos = ReplayIntToByte(0, 4);
               _gopsz = ReplayIntToByte(0, 4);
               _uknown2 = ReplayIntToByte(0, 2);
               _encryption =  ReplayIntToByte(0, 1);
               _unknown3 = ReplayIntToByte(0, 1);
               // IndexSize goes into the 8-byte field at 428 and MpegSize into the one at 436,
               // big-endian like every other field.
               _offset = ReplayLongToByte(IndexSize, 8);
               _mpeglength = ReplayLongToByte(MpegSize, 8);


                

                byte[] returnArray = new byte[recordLen];
                Array.Copy(_channelid, 0, returnArray, 0, 4);
                Array.Copy(_programid, 0, returnArray, 4, 4);
                Array.Copy(_input, 0, returnArray, 8, 4);
                Array.Copy(_quality, 0, returnArray, 12, 4);
                Array.Copy(_keep, 0, returnArray, 16, 4);
                Array.Copy(_stored, 0, returnArray, 20, 4);                
                Array.Copy(_channel, 0, returnArray, 24, 80);           //Subarray 104-24 =80
                Array.Copy(_exceptionrecord, 0, returnArray, 104, 272);
                Array.Copy(_ivsstatus, 0, returnArray, 376, 4);
                Array.Copy(_unknown1, 0, returnArray, 380, 4);
                Array.Copy(_tvguide, 0, returnArray, 384, 4);
                Array.Copy(_mpgsizekb, 0, returnArray, 388, 4);
                Array.Copy(_length, 0, returnArray, 392, 4);
                Array.Copy(_gopcnt, 0, returnArray, 396, 4);
                Array.Copy(_fullres, 0, returnArray, 400, 4);
                Array.Copy(_firsthalfq, 0, returnArray, 404, 4);
                Array.Copy(_secondhalfq, 0, returnArray, 408, 4);
                Array.Copy(_flags, 0, returnArray, 412, 4);
                Array.Copy(_firstgoppos, 0, returnArray, 416, 4);
                Array.Copy(_gopsz, 0, returnArray, 420, 4);
                Array.Copy(_uknown2, 0, returnArray, 424, 2);
                Array.Copy(_encryption, 0, returnArray, 426, 1);
                Array.Copy(_unknown3, 0, returnArray, 427, 1);
                Array.Copy(_offset, 0, returnArray, 428, 8);
                Array.Copy(_mpeglength, 0, returnArray, 436, 8);

                return returnArray;
            }
            catch(Exception ex)
            {
                Console.WriteLine("ReplayShow: " + ex);
            }

            return Encoding.Default.GetBytes("0");
        }


        /// <summary>
        /// Builds the 624-byte channel record: a 116-byte head, the full 444-byte show record at
        /// 116, and 64 zero bytes at 560. 116 + 444 + 64 = 624, the per-channel size
        /// GuideSnapshotHeader assumes. Keep, Stored and ChannelFlag appear only in this head.
        /// </summary>
        private static string ReplayChannel()
        {
            try
            {
                byte[] _channel = new byte[444];
                byte[] _name = new byte[64];

                byte[] _currentver = new byte[4];
                byte[] _qualityvalue = new byte[4];
                byte[] _id = new byte[4];
                byte[] _keep = new byte[4];
                byte[] _stored = new byte[4];
                byte[] _notUsed_1 = new byte[1];
                byte[] _notUsed_2 = new byte[1];
                byte[] _notUsed_3 = new byte[1];
                byte[] _chanflag = new byte[1];
                byte[] _drmsenabled = new byte[4];                
                byte[] _notUsed_4 = new byte[48];
                byte[] _reservd = new byte[28];
                byte[] _firstgopoffset = new byte[8];
                                
                byte[] stuff = new byte[4];
           
                int recordLen = 624;

                _currentver = ReplayIntToByte(3, 4);
                _qualityvalue = ReplayIntToByte(GetQuality(Quality), 4);
                
                    _firstgopoffset=ReplayIntToByte(0, 8);
                _keep = ReplayIntToByte(Keep, 4);
                _stored = ReplayIntToByte(Stored, 4);
                _notUsed_1 = ReplayIntToByte(0, 1);
                 _notUsed_2 = ReplayIntToByte(0, 1);
                 _notUsed_3 = ReplayIntToByte(0, 1);
                _chanflag = ReplayIntToByte(ChannelFlag, 1);
                _drmsenabled = ReplayIntToByte(0, 4);
                _id = ReplayIntToByte(ChannelID, 4);
                _reservd = ReplayIntToByte(0, 28);
                // stuff becomes 8 zero bytes, of which only the first 4 are copied, at byte 64.
                stuff=ReplayIntToByte(0, 8);
                _channel = ReplayShow();
                _name = ReplayIntToByte(0,64);
                
                byte[] returnArray = new byte[recordLen];
                
                Array.Copy(_currentver, 0, returnArray, 0, 4);
                Array.Copy(_qualityvalue, 0, returnArray, 4, 4);
                Array.Copy(_firstgopoffset, 0, returnArray, 8, 8);
                Array.Copy(_keep, 0, returnArray, 16, 4);
                Array.Copy(_stored, 0, returnArray, 20, 4);                
                Array.Copy(_notUsed_1, 0, returnArray, 24, 1);
                Array.Copy(_notUsed_2, 0, returnArray, 25, 1);
                Array.Copy(_notUsed_3, 0, returnArray, 26, 1);
                Array.Copy(_chanflag, 0, returnArray, 27, 1);
                Array.Copy(_drmsenabled, 0, returnArray, 28, 4);
                Array.Copy(_id, 0, returnArray, 32, 4);
                Array.Copy(_reservd, 0, returnArray, 36, 28);
                Array.Copy(stuff, 0, returnArray, 64, 4);
                // The title has 48 bytes, from 68 up to the show record at 116, and is not trimmed
                // here.
                Array.Copy(Encoding.Default.GetBytes(ReplayChannelTitle), 0, returnArray, 68, ReplayChannelTitle.Length);

                // If ReplayShow failed it returned one byte, so this copy throws and the method
                // returns "0".
                Array.Copy(_channel, 0, returnArray, 116, 444);
                Array.Copy(_name, 0, returnArray, 560, 64);

                 
                return Encoding.Default.GetString(returnArray);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ReplayChannel: " + ex);
            }
            return "0";
        }

        /// <summary>
        /// Maps quality names case-insensitively: standard gives 2, medium 1 and high 0, and any
        /// other name also gives 0.
        /// </summary>
        private static int GetQuality(string quality)
        {
            int qualityValue = 0;
            switch (quality.ToLower())
            {
                case "standard":
                    qualityValue = 2;
                    break;
                case "medium":
                    qualityValue = 1;
                    break;
                case "high":
                    qualityValue = 0;
                    break;
            }
            return qualityValue;
        }

        /// <summary>
        /// Writes val big-endian into size bytes, least significant byte last, keeping only the low
        /// size bytes: 808 in 4 bytes is 00 00 03 28, and 300 in 1 byte is 2C. Callers ask for more
        /// than 4 bytes only with the value 0, which yields all zeros.
        /// </summary>
        private static byte[] ReplayIntToByte(int val, int size)
        {
            byte[] returnArray = new byte[size];
            for (int i = size - 1, j = 0; i >= 0; i--, ++j)
            {
                returnArray[i] = (byte)(val >> (j * 8) & 0xFF);
            }
            return returnArray;
        }

        /// <summary>
        /// Same big-endian packing for a long, valid for up to 8 bytes; -1 in 4 bytes gives FF FF
        /// FF FF.
        /// </summary>
        private static byte[] ReplayLongToByte(long val, int size)
        {
            byte[] returnArray = new byte[size];
            for (int i = size - 1, j = 0; i >= 0; i--, ++j)
            {
                returnArray[i] = (byte)(val >> (j * 8) & 0xFF);
            }
            return returnArray;
        }

        /// <summary>
        /// Formats as lowercase hex padded with zeros to at least len digits, so (255, 4) gives
        /// 00ff. Unlike the rest of the class, this is an instance method.
        /// </summary>
        internal string convertToHex(int toConvert, int len)
        {
            return string.Format("{0:x" + len + "}", toConvert);
        }

        /// <summary>
        /// Encodes the text with Encoding.Default into a zero-padded buffer of len bytes and
        /// returns its lowercase hex, so ("AB", 4) gives 41420000. Text needing more than len bytes
        /// makes Array.Copy throw.
        /// </summary>
        internal string convertToHex(string toConvert, int len)
        {
            byte[] b = new byte[len];

            Array.Copy(Encoding.Default.GetBytes(toConvert), 0, b, 0, Encoding.Default.GetBytes(toConvert).Length);
            
            return BitConverter.ToString(b).Replace("-", "").ToLower();
        }

    }


}
