/*
 * Serializes guide data into fixed-layout byte records, with every integer written most
 * significant byte first, and hands each record back as a string decoded through Encoding.Default.
 * Each public builder copies its arguments into the shared static fields and then calls private
 * builders that read those fields. GetHeaders gives the 32-byte header plus the 776-byte group
 * block. GetReplayChannel gives a 712-byte channel entry through ReplayChannel, which embeds
 * ReplayShow. GetReplayShows gives a 512-byte show record through ReplayShow, which embeds Channel
 * and FixedProgramRecord. The header offsets assume the channel entries follow at byte 808 and the
 * show records follow the channel entries, so GetHeaders needs the final channel and show counts.
 */
#region Namespaces

using System;
using System.Data;

#endregion

namespace IxteTix.Replay
{
    /// <summary>
    /// Builds guide bytes in static fields, so calls are not thread safe and each call depends on
    /// the values the previous setter stored.
    /// </summary>
    public class Create4_5ReplayGuide
    {
        /// <summary>
        /// Set by GetHeaders and used only to compute header offsets; GetHeaders must run before
        /// the header values are meaningful.
        /// </summary>
        private static int numChannels = 0;
        /// <summary>
        /// Show count, read only where GuideSnapshotHeader computes the extension offset. It starts
        /// at 1 until GetHeaders replaces it.
        /// </summary>
        private static int numShows    = 1;

        /// <summary>
        /// These fields describe the record being built. Each public builder overwrites the ones it
        /// uses, and any field a builder does not assign keeps the value from the previous call.
        /// </summary>
        private static int EventTime   = 0;
        private static int Duration    = 0;
        private static int ChannelID   = 0;
        private static int ShowID      = 0;

        /// <summary>
        /// FixedProgramRecord shortens these string fields in place, so after a build they hold the
        /// truncated text rather than what the caller passed.
        /// </summary>
        private static string Title  = "";
        private static string Episode  = "";
        private static string Description  = "";
        private static string Actors  = "";
        private static string Guests  = "";
        private static string Suzuki  = "";
        private static string Producer  = "";
        private static string Director  = "";
        /// <summary>
        /// Turned into a number by GetQuality and written in both the show record and the channel
        /// entry. GetReplayChannel always sets it to "Standard", which maps to 2.
        /// </summary>
        private static string Quality  = "";
        /// <summary>
        /// Written as the four-byte field at offset 392 of the show record. Duration is separate
        /// and goes into the two-byte field of the program record.
        /// </summary>
        private static int Seconds  = 0;
        private static int GOPCount  = 0;
        private static int IndexSize  = 0;
        /// <summary>
        /// Written through ReplayLongToByte as eight bytes at offset 436 of the show record, so
        /// values past the int range are kept.
        /// </summary>
        private static long MpegSize = 0;
        private static int SortHint  = 0;
        /// <summary>
        /// Taken from replayChannelInfo[0] in channel builds and from the argument in show builds.
        /// Only ReplayChannel serializes it, at offset 608 of the channel entry.
        /// </summary>
        private static string ReplayChannelTitle = "";
        /// <summary>
        /// Stored and Keep are assigned only by GetReplayChannel and serialized only by
        /// ReplayChannel, at offsets 588 and 592 of the channel entry.
        /// </summary>
        private static int Stored  = 0;
        private static int Keep  = 0;
        /// <summary>
        /// Written four bytes wide in the program record and the converter field, but two bytes
        /// wide in the channel record. The line-input marker 65535 therefore fits the short field
        /// as ff ff.
        /// </summary>
        private static int Tuning  = 0;
        private static int TmsID  = 0;
        private static string StationID = "";
        private static string StationName = "";
        /// <summary>
        /// Tuner-input defaults, written at offset 8 of the show record and at offset 4 of the
        /// channel record. Both public builders reset them on every call before testing for a line
        /// input.
        /// </summary>
        private static int InputSource  = 3;
        private static int UseTuner  = 1;
        /// <summary>
        /// Never reassigned after this initializer. It is written as the four-byte error code at
        /// offset 376 of each show record.
        /// </summary>
        private static int IVSStatus  = 1;
        /// <summary>
        /// Written as the single template byte at offset 599 of the channel entry. Only a line
        /// input changes it, to 13.
        /// </summary>
        private static int ChannelFlag  = 4;
        /// <summary>
        /// Assigned only in GetReplayShows. FixedProgramRecord writes it into the four bytes at
        /// offset 16 of the program record.
        /// </summary>
        private static int TvRating  = 0;

        /// <summary>
        /// Note: channels is the # of channels to be listed, not necessarily the 
        ///       max channelID stored in the ReplayDB 
        /// </summary>
        public static string GetHeaders(int channels, int numshows)
        {
            // These counts feed the offsets in GuideSnapshotHeader, so they must be assigned
            // before it is called.
            numChannels = channels;
            numShows = numshows;

            // The 32-byte header is followed by the 776-byte group block, giving the 808 bytes
            // that the channel offset assumes.
            string tmp = GuideSnapshotHeader();
            tmp += GroupData();

            return tmp;
        }
        /// <summary>
        /// Builds one channel entry from replayChannelInfo. The start time, seconds, title, stored
        /// count, tuning, station and tms id all come from that array, while the show text fields
        /// are cleared and the quality is fixed. The call has no try block, so conversion errors
        /// reach the caller.
        /// </summary>
        public static string GetReplayChannel(
            int eventTime,
            int duration,
            int channelID,
            int showID,
            string title,
            string episode,
            string description,
            string actors,
            string guests,
            string suzuki,
            string producer,
            string director,
            string quality,
            int seconds,
            int gopCount,
            int indexSize,
            long mpegSize,
            string[] replayChannelInfo)
        {
            // FixedProgramRecord data (ReplaySchedule)
            ReplayChannelTitle  = replayChannelInfo[0];  // title
            // ChannelID lands at offset 0 of the embedded show record and again at offset 572 of
            // the channel entry.
            ChannelID           = channelID;
            // Indexes into replayChannelInfo are fixed: 0 title, 1 stored, 2 start, 3 tuning, 4
            // station id, 5 station name, 6 seconds, 7 tms id. A shorter array or non-numeric
            // entry throws here.
            EventTime           = Convert.ToInt32(replayChannelInfo[2]); // start time
            Seconds             = Convert.ToInt32(replayChannelInfo[6]);
            // Seconds is divided by 60, so 7200 seconds gives a Duration of 120.
            Duration            = Seconds/60; // duration secs, really, ~2hour shows appear to be 7200 sec
            // The start time doubles as the show id, so two channel records with the same start
            // get the same id.
            ShowID              = EventTime;
            // Title gets its own reference, so the 40-character cut that FixedProgramRecord
            // applies to Title leaves ReplayChannelTitle unchanged for offset 608.
            Title               = ReplayChannelTitle;
            // Each cleared string becomes a zero terminator alone, with a stored length of 1 in
            // the program record.
            Episode             = "";
            Description         = "";
            Actors              = "";
            Guests              = "";
            Suzuki              = "";
            Producer            = "";
            Director            = "";
            Quality             = "Standard";
            // Seconds is cleared after Duration is derived, so the record's duration field at 392
            // is written as zero.
            Seconds             = 0;
            GOPCount            = 0;
            IndexSize           = 0;
            MpegSize            = 0;
            // Convert.ToInt16 limits the stored count to -32768 through 32767. A larger number
            // throws OverflowException before any bytes are built.
            Stored              = Convert.ToInt16(replayChannelInfo[1]);
            // Keep always mirrors Stored in channel entries.
            Keep                = Stored;
            Tuning              = Convert.ToInt32(replayChannelInfo[3]);
            StationID           = replayChannelInfo[4];
            StationName         = replayChannelInfo[5];
            TmsID               = Convert.ToInt32(replayChannelInfo[7]); // tmsid

            // show data
            InputSource         = 3;
            UseTuner            = 1;
            ChannelFlag         = 4;
            // A tuning of 65535 with a station id starting with "Line" marks a line input; its
            // last character must be a digit, e.g. "Line2" gives input source 2.
            if ((Tuning == 65535) && (StationID.StartsWith("Line")))
            {
                // Only the final character is parsed, so "Line12" gives input source 2. A bare
                // "Line" ends in 'e', and Convert.ToInt32 throws FormatException, which
                // GetReplayChannel does not catch.
                InputSource     = Convert.ToInt32(StationID.Substring(StationID.Length-1, 1));
                // UseTuner 0 reaches offset 4 of the channel record, and ChannelFlag 13 becomes
                // the template byte of the channel entry.
                UseTuner        = 0;
                ChannelFlag     = 13;
            }

            // ReplayChannel reads every static field set above, so all assignments must come
            // before this call.
            return ReplayChannel();
        }

        /// <summary>
        /// Copies every argument into the static fields and returns one 512-byte show record. If
        /// ReplayShow hits an exception, the result is instead the one-character string "0". Stored
        /// and Keep are left untouched, since only channel entries write them.
        /// </summary>
        public static string GetReplayShows(
            int eventTime,
            int duration,
            int channelID,
            int showID,
            string title,
            string episode,
            string description,
            string actors,
            string guests,
            string suzuki,
            string producer,
            string director,
            string quality,
            int seconds,
            int gopCount,
            int indexSize,
            long mpegSize,
            int sortHint,
            string replayChannelTitle,
            int tuning,
            int tmsID,
            string stationName,
            string stationID,
            int tvRating)
        {
            EventTime   = eventTime;
            Duration    = duration;
            ChannelID   = channelID;
            ShowID      = showID;
            // The title and the other text fields may be shortened by FixedProgramRecord, and the
            // shortened values stay in these fields after the call.
            Title       = title;
            Episode     = episode;
            Description = description;
            Actors      = actors;
            Guests      = guests;
            Suzuki      = suzuki;
            Producer    = producer;
            Director    = director;
            Quality     = quality;
            // Seconds goes to the show record's duration field at offset 392, and duration goes to
            // the two-byte program field at offset 28.
            Seconds     = seconds;
            GOPCount    = gopCount;
            // IndexSize fills the eight bytes at offset 428, and MpegSize fills the eight bytes at
            // offset 436.
            IndexSize   = indexSize;
            MpegSize    = mpegSize;
            SortHint    = sortHint;
            ReplayChannelTitle  = replayChannelTitle;
            Tuning      = tuning;
            TmsID       = tmsID;
            StationID   = stationID;
            StationName = stationName;

            // show data
            InputSource  = 3;
            UseTuner     = 1;
            ChannelFlag  = 4;
            TvRating     = tvRating;
            // Same line-input rule as GetReplayChannel; the defaults above are restored first so a
            // previous line-input call does not carry over.
            if ((Tuning == 65535) && (StationID.StartsWith("Line")))
            {
                // Same last-character parse as in GetReplayChannel. A station id whose last
                // character is not a digit throws out of GetReplayShows.
                InputSource     = Convert.ToInt32(StationID.Substring(StationID.Length-1, 1));
                UseTuner        = 0;
                ChannelFlag     = 13;
            }

            // A byte record is returned as a string through the default code page; callers must
            // convert back with the same encoding to keep the bytes.
            return System.Text.Encoding.Default.GetString(ReplayShow());
        }

        /// <summary>
        /// Lays out the 32-byte header: versions at 0 and 2, then eight four-byte fields from
        /// offset 4 to 31. Every value is big-endian through ReplayIntToByte.
        /// </summary>
        private static string GuideSnapshotHeader()
        {
            byte[] majorVers        = new byte[2];
            byte[] minorVers        = new byte[2];
            byte[] sizeformat       = new byte[4];
            byte[] maxord           = new byte[4];
            byte[] numord           = new byte[4];
            byte[] numextord        = new byte[4];
            byte[] groupdataoffset  = new byte[4];
            byte[] showdataoffset   = new byte[4];
            byte[] extdataoffset    = new byte[4];
            byte[] recpriority      = new byte[4];

            // 32-byte header plus 776-byte group block.
            int totalGroupSpots         = 808;

            // Channel entries begin straight after the header and group block, so the group data
            // offset field holds 808.
            int chanOffset              = totalGroupSpots;
            // Channel records are 712 bytes and show records 512 bytes, so with 10 channels and 5
            // shows the show offset is 808 + 7120 = 7928 and the extension offset is 7928 + 2560 =
            // 10488.
            int showOffset              = totalGroupSpots + 712 * numChannels;
            int extDataOffset           = totalGroupSpots + 712 * numChannels + numShows * 512;
            int dtrans_recPriority      = 1;

            // set TRANSFILEHEADER values
            majorVers       = ReplayIntToByte(5,                        2);
            minorVers       = ReplayIntToByte(1,                        2);
            sizeformat      = ReplayIntToByte(32,                       4);
            // Both the maximum and the current channel counts come from numChannels. With 10
            // channels, each of these fields is 00 00 00 0a.
            maxord          = ReplayIntToByte(numChannels,              4);
            numord          = ReplayIntToByte(numChannels,              4);
            numextord       = ReplayIntToByte(32,                       4);
            // The offset fields let a reader find the channel and show regions. With zero
            // channels, the show offset equals the channel offset, 808.
            groupdataoffset = ReplayIntToByte(chanOffset,               4);
            showdataoffset  = ReplayIntToByte(showOffset,               4);
            extdataoffset   = ReplayIntToByte(extDataOffset, 4);
            recpriority     = ReplayIntToByte(dtrans_recPriority,       4);

            // 32 Byte Header data
            byte[] header = new byte[32];

            // populate Header data
            Array.Copy(majorVers,        0, header,  0, 2);
            Array.Copy(minorVers,        0, header,  2, 2);
            Array.Copy(sizeformat,       0, header,  4, 4);
            Array.Copy(maxord,           0, header,  8, 4);
            Array.Copy(numord,           0, header, 12, 4);
            Array.Copy(numextord,        0, header, 16, 4);
            Array.Copy(groupdataoffset,  0, header, 20, 4);
            Array.Copy(showdataoffset,   0, header, 24, 4);
            // Only 32 bytes fit in the header, so the extension data offset is computed but not
            // copied into it.
            Array.Copy(recpriority,      0, header, 28, 4);

            // Decodes the header bytes into a string, so the caller receives text rather than a
            // byte array.
            return System.Text.Encoding.Default.GetString(header);
        }

        /// <summary>
        /// Builds the 776-byte group block. Its length sits at offset 0, a zero sits at 4,
        /// zero-filled regions follow, and the group name area starts at 264 and runs to the end of
        /// the block.
        /// </summary>
        private static string GroupData()
        {
            byte[] resvfield1 = new byte[4];
            byte[] resvfield2 = new byte[4];
            byte[] reserved1 = new byte[128];
            byte[] reserved2 = new byte[128];
            byte[] reserved3 = new byte[512];

            int resv1 = 0;
            // The group block length; it is also written as the block's own first field.
            int reservedRegion  = 776;
            string groupname = "";

            // populate group data
            resvfield1 = ReplayIntToByte(reservedRegion, 4);
            resvfield2 = ReplayIntToByte(resv1, 4);
            // ReplayIntToByte with a zero value yields an all-zero array of the requested size, so
            // both 128-byte regions are zeros.
            reserved1 = ReplayIntToByte(resv1, 128);
            reserved2 = ReplayIntToByte(0, 128);

            // A new array is zero-filled, so every byte not copied below, including the name area
            // past its text, stays zero.
            byte[] groupdata = new byte[reservedRegion];
            Array.Copy(resvfield1,           0, groupdata,   0, 4);
            Array.Copy(resvfield2,           0, groupdata,   4, 4);
            Array.Copy(reserved1,            0, groupdata,   8, 128);
            Array.Copy(reserved2,            0, groupdata, 136, 128);

            // An empty group name copies zero bytes; a name longer than 512 would overrun the
            // block and throw.
            Array.Copy(System.Text.Encoding.Default.GetBytes(groupname),           
                0, groupdata, 264, groupname.Length);

            // The block decodes to a string in the same way as the header, so GetHeaders can
            // append it to the header.
            return System.Text.Encoding.Default.GetString(groupdata);
        }

        /// <summary>
        /// Builds the 272-byte program record: a 44-byte fixed part followed by 228 bytes of
        /// null-terminated strings.
        /// </summary>
        private static byte[] FixedProgramRecord()
        {
            byte[] dtrans_fprlok           = new byte[4];
            byte[] dtrans_lpdversion       = new byte[4];
            byte[] dtrans_lpdcontentid     = new byte[4];
            byte[] dtrans_tuning           = new byte[4];
            byte[] dtrans_lpdseriesid      = new byte[4];
            byte[] dtrans_fprstart         = new byte[4];
            byte[] dtrans_lpdrefTmsid      = new byte[4];
            byte[] dtrans_fprduration      = new byte[2];
            byte[] dtrans_category         = new byte[1];
            byte[] dtrans_subcategory      = new byte[1];
            byte[] dtrans_reserved1        = new byte[1];
            byte[] dtrans_reserved2        = new byte[1];
            byte[] dtrans_lpdreserved2     = new byte[2];
            byte[] dtrans_titleStrLen      = new byte[1];
            byte[] dtrans_epTitleLen       = new byte[1];
            byte[] dtrans_descriptionLen   = new byte[1];
            byte[] dtrans_actorsLen        = new byte[1];
            byte[] dtrans_guestsLen        = new byte[1];
            byte[] dtrans_suzukiLen        = new byte[1];
            byte[] dtrans_producerLen      = new byte[1];
            byte[] dtrans_directorLen      = new byte[1];
            byte[] programData             = new byte[228];

            // The record's own length, written as its first field in the same way the group block
            // and the channel record begin.
            int dtrans_numprogram          = 272;

            // Zero-filled up front, so an exception during the text fitting leaves the fixed
            // fields and strings at zero, and the terminators between strings need no explicit
            // writes.
            byte[] tmpBytes = new byte[272];
            try
            {
                // Titles over 40 characters become 37 characters plus "...", e.g. 50 characters
                // gives 40.
                if (Title.Length > 40)
                {
                    Title = Title.Substring(0, 37) + "...";
                }

                // Each string's length counts one extra byte for its terminating zero.
                int sz = Title.Length + 1;
                // Episodes over 100 characters are cut to 97 characters plus "...". A
                // 120-character episode therefore becomes exactly 100.
                if (Episode.Length > 100)
                {
                    Episode = Episode.Substring(0, 97) + "...";
                }

                // After the title and episode, sz is at most 41 + 101 = 142, leaving at least 78
                // bytes of the 220-byte budget.
                sz += Episode.Length + 1;

                // Text is fitted into 220 bytes; a description of 3 characters or fewer is left at
                // full length even when it does not fit.
                if (sz + Description.Length > 220)
                {
                    // A cut description ends exactly at 220, which pushes sz to 221. For example,
                    // with a 20-character title and a 30-character episode, sz is 52, and a
                    // 200-character description is cut to 165 characters plus "...". sz then
                    // becomes 221, so every later name list is emptied.
                    if (Description.Length > 3)
                        Description = Description.Substring(0, 220 - sz - 3) + "...";
                }

                sz += Description.Length + 1;

                // Overlong name lists are cut to the remaining space and then back to the last
                // comma, so a partial name is dropped.
                if (sz + Actors.Length > 220)
                {
                    // With no room left, the list is cleared rather than cut to a negative length.
                    if ((220 - sz) >= 1)
                    {
                        Actors = Actors.Substring(0, (220 - sz));
                    }
                    else
                    {
                        Actors = "";
                    }

                    // Trimming back to the last comma drops a partial name. For example, with sz
                    // at 200 and "Ann, Bob, Carl, Dee, Eve, Fay", the 20 characters "Ann, Bob,
                    // Carl, Dee," are kept and the trailing comma is removed, giving "Ann, Bob,
                    // Carl, Dee". A cut list with no comma keeps the cut text as it is.
                    if (Actors.LastIndexOf(",") >= 0)
                    {
                        Actors = Actors.Substring(0, Actors.LastIndexOf(","));
                    }
                }

                sz += Actors.Length + 1;

                // Guests follow the same fit-then-trim-at-comma rule as actors, measured against
                // the space left after the actors.
                if (sz + Guests.Length > 220)
                {
                    if ((220 - sz) >= 1)
                    {
                        Guests = Guests.Substring(0, (220 - sz));
                    }
                    else
                    {
                        Guests = "";
                    }

                    if (Guests.LastIndexOf(",") >= 0)
                    {
                        Guests = Guests.Substring(0, Guests.LastIndexOf(","));
                    }
                }

                sz += Guests.Length + 1;

                // The same rule applies to the Suzuki list.
                if (sz + Suzuki.Length > 220)
                {
                    if ((220 - sz) >= 1)
                    {
                        Suzuki = Suzuki.Substring(0, (220 - sz));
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

                sz += Suzuki.Length + 1;

                // The same rule applies to the producer list.
                if (sz + Producer.Length > 220)
                {
                    if ((220 - sz) >= 1)
                    {
                        Producer = Producer.Substring(0, (220 - sz));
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

                sz += Producer.Length + 1;

                // The director is the last string, so no running total follows. Each fitted string
                // ends at or before 220, and each emptied one adds a single byte. The eight
                // terminated strings therefore total at most 226 characters, within the 228-byte
                // area.
                if (sz + Director.Length > 220)
                {
                    if ((220 - sz) >= 1)
                    {
                        Director = Director.Substring(0, (220 - sz));
                    }
                    else
                    {
                        Director = "";
                    }

                    if (Director.LastIndexOf(",") >= 0)
                    {
                        Director = Director.Substring(0, Director.LastIndexOf(","));
                    }
                }

                // These lengths include the terminator and are stored as single bytes, so each
                // must stay below 256.
                int t1 = Title.Length + 1;
                int t2 = Episode.Length + 1;
                int t3 = Description.Length + 1;
                int t4 = Actors.Length + 1;
                int t5 = Guests.Length + 1;
                int t6 = Suzuki.Length + 1;
                int t7 = Producer.Length + 1;
                int t8 = Director.Length + 1;

                dtrans_fprlok        = ReplayIntToByte(dtrans_numprogram, 4);
                dtrans_lpdversion    = ReplayIntToByte(1, 4);
                dtrans_lpdcontentid  = ReplayIntToByte(1, 4);
                // The full four-byte tuning value is kept here, unlike the two-byte tuning field
                // in the channel record.
                dtrans_tuning        = ReplayIntToByte(Tuning, 4);
                // The series id slot carries the TV rating.
                dtrans_lpdseriesid   = ReplayIntToByte(TvRating, 4);
                dtrans_fprstart      = ReplayIntToByte(EventTime, 4);
                dtrans_lpdrefTmsid   = ReplayIntToByte(TmsID, 4);
                // Only the low 16 bits survive, big-endian. A duration of 120 is written as 00 78.
                dtrans_fprduration   = ReplayIntToByte(Duration, 2);
                dtrans_category      = ReplayIntToByte(0, 1);
                dtrans_subcategory   = ReplayIntToByte(0, 1);
                dtrans_reserved1     = ReplayIntToByte(0, 1);
                dtrans_reserved2     = ReplayIntToByte(0, 1);
                dtrans_lpdreserved2  = ReplayIntToByte(0, 2);
                // These eight single-byte lengths, at offsets 36 to 43, let a reader walk the
                // packed strings that start at offset 44.
                dtrans_titleStrLen   = ReplayIntToByte(t1, 1);
                dtrans_epTitleLen    = ReplayIntToByte(t2, 1);
                dtrans_descriptionLen = ReplayIntToByte(t3, 1);
                dtrans_actorsLen     = ReplayIntToByte(t4, 1);
                dtrans_guestsLen     = ReplayIntToByte(t5, 1);
                dtrans_suzukiLen     = ReplayIntToByte(t6, 1);
                dtrans_producerLen   = ReplayIntToByte(t7, 1);
                dtrans_directorLen   = ReplayIntToByte(t8, 1);

                 Array.Copy(dtrans_fprlok,        0, tmpBytes,  0, 4);
                 Array.Copy(dtrans_lpdversion,    0, tmpBytes,  4, 4);
                 Array.Copy(dtrans_lpdcontentid,  0, tmpBytes, 8, 4);
                 Array.Copy(dtrans_tuning,        0, tmpBytes, 12, 4);
                 Array.Copy(dtrans_lpdseriesid,   0, tmpBytes, 16, 4);
                 Array.Copy(dtrans_fprstart,      0, tmpBytes, 20, 4);
                 Array.Copy(dtrans_lpdrefTmsid,   0, tmpBytes, 24, 4);
                 Array.Copy(dtrans_fprduration,   0, tmpBytes, 28, 2);
                 Array.Copy(dtrans_category,      0, tmpBytes, 30, 1);
                 Array.Copy(dtrans_subcategory,   0, tmpBytes, 31, 1);
                 Array.Copy(dtrans_reserved1,     0, tmpBytes, 32, 1);
                 Array.Copy(dtrans_reserved2,     0, tmpBytes, 33, 1);
                 Array.Copy(dtrans_lpdreserved2,  0, tmpBytes, 34, 2);
                 Array.Copy(dtrans_titleStrLen,   0, tmpBytes, 36, 1);
                 Array.Copy(dtrans_epTitleLen,    0, tmpBytes, 37, 1);
                 Array.Copy(dtrans_descriptionLen, 0, tmpBytes, 38, 1);
                 Array.Copy(dtrans_actorsLen,     0, tmpBytes, 39, 1);
                 Array.Copy(dtrans_guestsLen,     0, tmpBytes, 40, 1);
                 Array.Copy(dtrans_suzukiLen,     0, tmpBytes, 41, 1);
                 Array.Copy(dtrans_producerLen,   0, tmpBytes, 42, 1);
                 Array.Copy(dtrans_directorLen,   0, tmpBytes, 43, 1);
                 // Strings are packed back to back with a zero byte between them, each starting at
                 // the running sum of the previous lengths.
                 int off = 0;
                 // The copy count is the character count. The bytes match the stored lengths only
                 // when the default encoding produces one byte per character.
                 Array.Copy(System.Text.Encoding.Default.GetBytes(Title),   0, programData, off,  Title.Length);
                 // Advancing by length plus one skips the already-zero terminator byte. A title of
                 // "News" occupies bytes 0 to 3, leaves a zero at 4, and the episode starts at 5.
                 off += t1;
                 Array.Copy(System.Text.Encoding.Default.GetBytes(Episode), 0, programData, off,  Episode.Length);
                 off += t2;
                 Array.Copy(System.Text.Encoding.Default.GetBytes(Description), 0, programData, off,  Description.Length);
                 off += t3;
                 Array.Copy(System.Text.Encoding.Default.GetBytes(Actors),  0, programData, off,  Actors.Length);
                 off += t4;
                 Array.Copy(System.Text.Encoding.Default.GetBytes(Guests),  0, programData, off,  Guests.Length);
                 off += t5;
                 Array.Copy(System.Text.Encoding.Default.GetBytes(Suzuki),  0, programData, off,  Suzuki.Length);
                 off += t6;
                 Array.Copy(System.Text.Encoding.Default.GetBytes(Producer), 0, programData, off,  Producer.Length);
                 off += t7;
                 Array.Copy(System.Text.Encoding.Default.GetBytes(Director), 0, programData, off,  Director.Length);

                // On any exception the record is returned partly filled or all zero rather than
                // throwing.
                Array.Copy(programData, 0, tmpBytes,  44, programData.Length);
           }
            catch (Exception)
            {}

            // The record is always 272 bytes, even when an exception cut the filling short.
            return tmpBytes;
        }
        
        /// <summary>
        /// Builds the 80-byte channel record embedded in each show record.
        /// </summary>
        private static byte[] Channel()
        {
            // Any exception inside the try is logged to the console and replaced by the one-byte
            // fallback below.
            try
            {
                byte[] dtrans_210Lok        = new byte[4];
                byte[] dtrans_useTuner      = new byte[4];    // 0 = use input
                byte[] dtrans_cont          = new byte[4];
                byte[] dtrans_TmsId         = new byte[4];
                byte[] dtrans_TuningNum     = new byte[2];    // station line up number
                byte[] dtrans_bAntomatic    = new byte[1];
                byte[] dtrans_bAutotuning   = new byte[1];
                byte[] stationId            = new byte[16];
                byte[] stationName          = new byte[32];
                byte[] dtrans_converterinfo  = new byte[4];
                int dtrans_Lok = 80;

                string dtrans_StationId = StationID;
                string dtrans_StationName = StationName;

                // Seven characters written at offset 68, which leaves byte 75 of the eight-byte
                // gap before offset 76 as a zero terminator.
                string converter            = "HEADEND";

                // The record's own length of 80 opens it, in the same way the program record
                // starts with 272.
                dtrans_210Lok           = ReplayIntToByte(dtrans_Lok, 4);
                dtrans_useTuner         = ReplayIntToByte(UseTuner, 4);
                dtrans_cont             = ReplayIntToByte(1, 4);
                dtrans_TmsId            = ReplayIntToByte(TmsID, 4);
                // Only the low 16 bits of Tuning are kept in this field. The four-byte converter
                // field at 76 repeats the full value.
                dtrans_TuningNum        = ReplayIntToByte(Tuning, 2);
                dtrans_bAntomatic       = ReplayIntToByte(0, 1);
                dtrans_bAutotuning      = ReplayIntToByte(1, 1);
                dtrans_converterinfo    = ReplayIntToByte(Tuning, 4);

                // Zero-filled, so short station ids and names end with zero bytes inside their 16-
                // and 32-byte slots.
                byte[] tmpChannel = new byte[dtrans_Lok];

                Array.Copy(dtrans_210Lok,            0, tmpChannel,    0,  4);
                Array.Copy(dtrans_useTuner,          0, tmpChannel,   4,  4);
                Array.Copy(dtrans_cont,              0, tmpChannel,    8,  4);
                Array.Copy(dtrans_TmsId,             0, tmpChannel,   12,  4);
                Array.Copy(dtrans_TuningNum,         0, tmpChannel,   16,  2);
                Array.Copy(dtrans_bAntomatic,        0, tmpChannel,   18,  1);
                Array.Copy(dtrans_bAutotuning,       0, tmpChannel,   19,  1);
                // The station id must fit in 16 bytes and the name in 32; longer values throw and
                // the method returns the one-byte fallback.
                Array.Copy(System.Text.Encoding.Default.GetBytes(dtrans_StationId), 0, tmpChannel, 20, dtrans_StationId.Length);
                Array.Copy(System.Text.Encoding.Default.GetBytes(dtrans_StationName), 0, tmpChannel, 36, dtrans_StationName.Length);
                Array.Copy(System.Text.Encoding.Default.GetBytes(converter), 0, tmpChannel, 68, converter.Length);
                Array.Copy(dtrans_converterinfo,     0, tmpChannel,   76,  4);


                return tmpChannel;
            }
            catch (Exception e)
            {
                Console.WriteLine("Channel: " + e);
            }

            // This fallback is one byte long, and a caller copying 80 bytes from it throws.
            return System.Text.Encoding.Default.GetBytes("0");
        }
        
        /// <summary>
        /// Builds the 512-byte show record; the channel and program records fill offsets 24 to 375.
        /// </summary>
        private static byte[] ReplayShow()
        {
            // Failures in this method, including the one-byte fallback from Channel that makes the
            // 80-byte copy throw, are caught here and turn into the one-byte "0" result.
            try
            {
                byte[] dtrans_IndexListEntryChannelId       = new byte[4];
                byte[] dtrans_IndexListEntryShowID          = new byte[4];
                byte[] dtrans_IndexListEntryResvField1      = new byte[4];
                byte[] dtrans_IndexListEntryQuality         = new byte[4];
                byte[] dtrans_IndexListEntryStartGOP        = new byte[4];
                byte[] dtrans_IndexListEntryEndingGOP       = new byte[4];
                byte[] dtrans_IndexListEntryChannel         = new byte[80];
                byte[] dtrans_IndexListEntryProgram         = new byte[272];

                byte[] dtrans_IndexListErrorCode            = new byte[4];
                byte[] dtrans_IndexListUTCOffset            = new byte[4];
                byte[] dtrans_IndexListUTCTimezone          = new byte[4];
                byte[] dtrans_IndexListInputTrigger         = new byte[4];
                byte[] dtrans_IndexListDuration             = new byte[4];
                byte[] dtrans_IndexListTotalGOPCount        = new byte[4];
                byte[] dtrans_IndexListCaptureCardSource    = new byte[4];
                byte[] dtrans_IndexListUsed4BytesPads       = new byte[4];
                byte[] dtrans_IndexListLineUpFile           = new byte[4];
                byte[] dtrans_IndexListMpegFileSizeLow      = new byte[4];
                byte[] dtrans_IndexListMpegFileSizeHigh     = new byte[4];
                byte[] dtrans_IndexListResvField1           = new byte[4];
                byte[] dtrans_IndexListResvField2           = new byte[4];
                byte[] dtrans_IndexListIndexFileSizeLow     = new byte[8];
                byte[] dtrans_IndexListIndexFileSizeHigh    = new byte[8];
                byte[] dtrans_IndexListResvField3           = new byte[68];

                int recordsize = 512;

                dtrans_IndexListEntryChannelId          = ReplayIntToByte(ChannelID, 4);
                dtrans_IndexListEntryShowID             = ReplayIntToByte(ShowID, 4);
                // The line-input number or the default 3 is written at offset 8 of the show
                // record.
                dtrans_IndexListEntryResvField1         = ReplayIntToByte(InputSource, 4);
                // GetQuality is evaluated inside the try. A null quality therefore ends as the "0"
                // fallback rather than escaping the call.
                dtrans_IndexListEntryQuality            = ReplayIntToByte(GetQuality(Quality), 4);
                dtrans_IndexListEntryStartGOP           = ReplayIntToByte(0, 4);
                dtrans_IndexListEntryEndingGOP          = ReplayIntToByte(0, 4);
                dtrans_IndexListEntryChannel            = Channel();
                dtrans_IndexListEntryProgram            = FixedProgramRecord();

                dtrans_IndexListErrorCode               = ReplayIntToByte(IVSStatus, 4);
                dtrans_IndexListUTCOffset               = ReplayIntToByte(0, 4);
                dtrans_IndexListUTCTimezone             = ReplayIntToByte(0, 4);
                dtrans_IndexListInputTrigger            = ReplayIntToByte(0, 4);
                // In records built by GetReplayChannel this field is 0, because Seconds is cleared
                // there after Duration is derived.
                dtrans_IndexListDuration                = ReplayIntToByte(Seconds, 4);
                dtrans_IndexListTotalGOPCount           = ReplayIntToByte(GOPCount, 4);
                dtrans_IndexListCaptureCardSource       = ReplayIntToByte(0, 4);
                dtrans_IndexListUsed4BytesPads          = ReplayIntToByte(0, 4);
                // -1 is written as all 0xff bytes.
                dtrans_IndexListLineUpFile              = ReplayIntToByte(-1, 4);
                // ReplayLongToByte with -1 and size 4 also gives ff ff ff ff, the same as the int
                // form on the line above.
                dtrans_IndexListMpegFileSizeLow         = ReplayLongToByte(-1, 4);
                dtrans_IndexListMpegFileSizeHigh        = ReplayIntToByte(0, 4);
                dtrans_IndexListResvField1              = ReplayIntToByte(0, 4);
                // Two bytes are produced but a four-byte slot is reserved, so the last two bytes
                // stay zero.
                dtrans_IndexListResvField2              = ReplayIntToByte(0, 2);

                // Eight-byte fields, most significant byte first.
                dtrans_IndexListIndexFileSizeLow        = ReplayLongToByte(IndexSize, 8);
                // MpegSize takes the eight bytes at 436, and the reserved 68 bytes from 444 finish
                // the 512-byte record.
                dtrans_IndexListIndexFileSizeHigh       = ReplayLongToByte(MpegSize, 8);
                dtrans_IndexListResvField3              = ReplayIntToByte(0, 68);

                // Zero-filled, so the two bytes at 426 and 427, between the two-byte reserved
                // field and the index size, stay zero.
                byte[] tmpShow = new byte[recordsize];

                // Move data to actual data structure
                Array.Copy(dtrans_IndexListEntryChannelId,      0, tmpShow,    0,  4);
                Array.Copy(dtrans_IndexListEntryShowID,         0, tmpShow,    4,  4);
                Array.Copy(dtrans_IndexListEntryResvField1,     0, tmpShow,    8,  4);
                Array.Copy(dtrans_IndexListEntryQuality,        0, tmpShow,   12,  4);
                Array.Copy(dtrans_IndexListEntryStartGOP,       0, tmpShow,   16,  4);
                Array.Copy(dtrans_IndexListEntryEndingGOP,      0, tmpShow,   20,  4);
                Array.Copy(dtrans_IndexListEntryChannel,        0, tmpShow,   24, 80);
                Array.Copy(dtrans_IndexListEntryProgram,        0, tmpShow,  104, 272);

                Array.Copy(dtrans_IndexListErrorCode,           0, tmpShow,  376,  4);
                Array.Copy(dtrans_IndexListUTCOffset,           0, tmpShow,  380,  4);
                Array.Copy(dtrans_IndexListUTCTimezone,         0, tmpShow,  384,  4);
                Array.Copy(dtrans_IndexListInputTrigger,        0, tmpShow,  388,  4);
                Array.Copy(dtrans_IndexListDuration,            0, tmpShow,  392,  4);
                Array.Copy(dtrans_IndexListTotalGOPCount,       0, tmpShow,  396,  4);
                Array.Copy(dtrans_IndexListCaptureCardSource,   0, tmpShow,  400,  4);
                Array.Copy(dtrans_IndexListUsed4BytesPads,      0, tmpShow,  404,  4);
                Array.Copy(dtrans_IndexListLineUpFile,          0, tmpShow,  408,  4);
                Array.Copy(dtrans_IndexListMpegFileSizeLow,     0, tmpShow,  412,  4);
                Array.Copy(dtrans_IndexListMpegFileSizeHigh,    0, tmpShow,  416,  4);
                Array.Copy(dtrans_IndexListResvField1,          0, tmpShow,  420,  4);
                Array.Copy(dtrans_IndexListResvField2,          0, tmpShow,  424,  2);
                Array.Copy(dtrans_IndexListIndexFileSizeLow,    0, tmpShow,  428,  8);
                Array.Copy(dtrans_IndexListIndexFileSizeHigh,   0, tmpShow,  436,  8);
                Array.Copy(dtrans_IndexListResvField3,          0, tmpShow,  444, 68);

                return tmpShow;
            }
            catch (Exception e)
            {
                Console.WriteLine("ReplayShow: " + e);
            }

            // A one-byte result here makes ReplayChannel's 512-byte copy throw, so a channel build
            // falls through to its own "0" fallback.
            return System.Text.Encoding.Default.GetBytes("0");
        }

        /// <summary>
        /// Builds the 712-byte channel entry: a 512-byte show record then 200 bytes of channel
        /// settings.
        /// </summary>
        private static string ReplayChannel()
        {
            // Wraps the show record in channel settings. A failure anywhere, including a one-byte
            // show record, is logged and the method returns "0".
            try
            {
                byte[] dtrans_ListEntry         = new byte[512];
                byte[] dtrans_Name              = new byte[60];
                byte[] dtrans_nOutputChannel    = new byte[4];
                byte[] dtrans_ActuallChnl       = new byte[4];
                byte[] dtrans_nInputChannel     = new byte[4];
                byte[] dtrans_quality           = new byte[4];
                byte[] dtrans_Stored            = new byte[4];
                byte[] dtrans_Keep              = new byte[4];
                byte[] dtrans_bRecording        = new byte[1];
                byte[] dtrans_bFilled           = new byte[1];
                byte[] dtrans_VolumeInfo        = new byte[1];
                byte[] dtrans_Template          = new byte[1];
                byte[] dtrans_Reserved1         = new byte[8];
                byte[] dtrans_ImageThumbFile    = new byte[48];
                byte[] dtrans_Title             = new byte[32];
                byte[] dtrans_reserved          = new byte[8];
                byte[] dtrans_Station           = new byte[4];
                byte[] dtrans_MicroSecond       = new byte[4];
                byte[] dtrans_Reserved          = new byte[4];
                byte[] dtrans_Reserved2         = new byte[4];

                int replayChannel               = 712;

                // The embedded show record fills bytes 0 to 511, and the channel-specific fields
                // start at 512.
                dtrans_ListEntry                = ReplayShow();
                dtrans_Name                     = ReplayIntToByte(0, 60);
                // The channel id is repeated at offset 572 after appearing at offset 0 of the
                // embedded show.
                dtrans_nOutputChannel           = ReplayIntToByte(ChannelID, 4);
                dtrans_ActuallChnl              = ReplayIntToByte(0, 4);
                // Fixed at 3 here regardless of InputSource. The line-input number appears only in
                // the embedded show and channel records.
                dtrans_nInputChannel            = ReplayIntToByte(3, 4);
                dtrans_quality                  = ReplayIntToByte(GetQuality(Quality), 4);
                dtrans_Stored                   = ReplayIntToByte(Stored, 4);
                dtrans_Keep                     = ReplayIntToByte(Keep, 4);
                dtrans_bRecording               = ReplayIntToByte(0, 1);
                dtrans_bFilled                  = ReplayIntToByte(0, 1);
                dtrans_VolumeInfo               = ReplayIntToByte(0, 1);
                // ChannelFlag is 4 for tuner channels and 13 for line inputs, written as the
                // single byte at 599.
                dtrans_Template                 = ReplayIntToByte(ChannelFlag, 1);
                dtrans_Reserved1                = ReplayIntToByte(0, 8);
                dtrans_Title                    = ReplayIntToByte(0, 32);
                dtrans_reserved                 = ReplayIntToByte(0, 8);
                dtrans_Station                  = ReplayIntToByte(3, 4);
                dtrans_MicroSecond              = ReplayIntToByte(2, 4);
                dtrans_Reserved                 = ReplayIntToByte(-1, 4);
                dtrans_Reserved2                = ReplayIntToByte(0, 4);

                byte[] tmpReplayChannel = new byte[replayChannel];
                Array.Copy(dtrans_ListEntry,      0, tmpReplayChannel,    0,  512);
                Array.Copy(dtrans_Name,           0, tmpReplayChannel,    512, 60);
                Array.Copy(dtrans_nOutputChannel, 0, tmpReplayChannel,  572,  4);
                Array.Copy(dtrans_ActuallChnl,    0, tmpReplayChannel,  576,  4);
                Array.Copy(dtrans_nInputChannel,  0, tmpReplayChannel,  580,  4);
                Array.Copy(dtrans_quality,        0, tmpReplayChannel,  584,  4);
                Array.Copy(dtrans_Stored,         0, tmpReplayChannel,  588,  4);
                Array.Copy(dtrans_Keep,           0, tmpReplayChannel,  592,  4);
                Array.Copy(dtrans_bRecording,     0, tmpReplayChannel,  596,  1);
                Array.Copy(dtrans_bFilled,        0, tmpReplayChannel,  597,  1);
                Array.Copy(dtrans_VolumeInfo,     0, tmpReplayChannel,  598,  1);
                Array.Copy(dtrans_Template,       0, tmpReplayChannel,  599,  1);
                Array.Copy(dtrans_Reserved1,      0, tmpReplayChannel,  600,  8);
                // The channel title must fit in the 48 bytes before offset 656.
                Array.Copy(System.Text.Encoding.Default.GetBytes(ReplayChannelTitle), 0, tmpReplayChannel, 608, ReplayChannelTitle.Length);
                // Offsets 656 to 687 are written as zeros. The channel title text lives only in
                // the 48-byte area starting at 608.
                Array.Copy(dtrans_Title,          0, tmpReplayChannel,  656, 32);
                Array.Copy(dtrans_reserved,       0, tmpReplayChannel,  688,  8);
                Array.Copy(dtrans_Station,        0, tmpReplayChannel,  696,  4);
                Array.Copy(dtrans_MicroSecond,    0, tmpReplayChannel,  700,  4);
                Array.Copy(dtrans_Reserved,       0, tmpReplayChannel,  704,  4);
                Array.Copy(dtrans_Reserved2,      0, tmpReplayChannel,  708,  4);

                // The 712-byte entry is decoded to a string so it can be concatenated after the
                // header text.
                return System.Text.Encoding.Default.GetString(tmpReplayChannel);
            }
            catch (Exception e)
            {
                Console.WriteLine("ReplayChannel: " + e);
            }

            // A one-character fallback, so a failed entry is easy to detect by its length compared
            // with 712.
            return "0";
        }

        /// <summary>
        /// Matching ignores case; unknown names map to 0, the same as "high".
        /// </summary>
        private static int GetQuality(string quality)
        {
            // Lowercasing makes "STANDARD" and "Standard" both map to 2. A null quality throws
            // NullReferenceException from ToLower.
            int qual = 0;
            switch(quality.ToLower())
            {
                case "high":
                    qual = 0;
                    break;
                case "medium":
                    qual = 1;
                    break;
                case "standard":
                    qual = 2;
                    break;
            }
            return qual;
        }

        /// <summary>
        /// Writes big-endian, most significant byte first. Sizes beyond 4 repeat the pattern, e.g.
        /// 1 at size 8 gives 00 00 00 01 00 00 00 01.
        /// </summary>
        private static byte[] ReplayIntToByte(int val, int size)
        {
            byte[] bytes = new byte[size];
            // i walks from the last byte down while j counts bytes from the least significant end.
            // 808 at size 4 gives 00 00 03 28, and 65535 at size 2 gives ff ff.
            for (int i = size-1, j = 0; i >= 0; i--, j++)
                bytes[i] = (byte)((val >> ((j * 8) % 32)) & 0xff);

            return bytes;
        }

        /// <summary>
        /// The long version, exact up to 8 bytes.
        /// </summary>
        private static byte[] ReplayLongToByte(long val, int size)
        {
            // Sizes under 8 keep the low bytes only. 5000000000 at size 8 gives 00 00 00 01 2a 05
            // f2 00.
            byte[] bytes = new byte[size];
            for (int i = size-1, j = 0; i >= 0; i--, j++)
                bytes[i] = (byte)((val >> ((j * 8) % 64)) & 0xff);

            return bytes;
        }


#region ConversionHelpers
		/// <summary>
		/// These are instance methods, unlike the static builders, so they need an object of this
		/// class. The int form pads to at least len lowercase hex digits, for example 255 with len
		/// 4 gives "00ff".
		/// </summary>
		internal string convertToHex(int toConvert, int len)
		{
			return String.Format("{0:x" + len + "}", toConvert);
		}

		internal string convertToHex(string toConvert, int len)
		{
			// The buffer is zero-filled, so a short string is padded with zero bytes. "AB" with
			// len 4 gives "41420000".
			byte[] tmpConvert = new byte[len];

			// The encoded bytes must fit in len. A longer string makes Array.Copy throw
			// ArgumentException.
			Array.Copy(System.Text.Encoding.Default.GetBytes(toConvert), 0, 
				tmpConvert, 0, System.Text.Encoding.Default.GetBytes(toConvert).Length);

			// BitConverter separates bytes with dashes, which are removed here, and the result is
			// lowercased to match the int form.
			return BitConverter.ToString(tmpConvert).Replace("-", "").ToLower();
		}
#endregion
	}
}
