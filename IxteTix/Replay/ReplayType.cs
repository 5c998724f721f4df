/*
 * Represents one networked recorder and its recording guide. The constructor stores the connection
 * and input settings, probes newer units for screenshot support, then loads the guide at once.
 * LoadGuide downloads a binary guide through GetGuide, caches it in a per-serial file, and can
 * seed that cache for the configured wirnsip address. It then picks a parser from the file's
 * leading four-byte version value. Both parsers walk fixed-size records, decode big-endian
 * integers with ReplayByteToInt and zero-terminated text, and append ReplayGuideEntry objects to
 * guideEntries. Each parser returns scanned and parsed counts for logging.
 */
namespace IxteTix.Replay {
    using System;
    using System.IO.Ports;
    using System.Collections;
    using System.Net.Sockets;
    using System.Text;

    public class ReplayType {
        /// <summary>
        /// Stores the settings, then does network work: for type 5000 and above it probes the photo
        /// listing, and it ends by calling LoadGuide, so constructing an instance can block on the
        /// recorder.
        /// </summary>
        public ReplayType(string name, string ip, int type, string color, string input1,
            string input2, string input3, string serial, string isn, string port,
            string ivsNickname) {
            this.name = name;
            this.ip = ip;
            this.rtvtype = type;
            this.color = color;
            this.input3 = input3;
            this.input1 = input1;
            this.input2 = input2;
            this.serial = serial;
            this.isn = isn;
            this.port = port;
            this.ivsNickname = ivsNickname;

            // result keeps this marker value unless the probe returns text; any exception from the
            // probe is swallowed and leaves the marker in place.
            string result = "80820005";
            if (type >= 5000) {
                try {
                    if (IxteTixService.IsReplayAlive(ip))
                        result = HTTPClient
                            .GetAsString("http://" + ip + "/httpfs-ls?name=\"/Photo\"");
                } catch (Exception) { }
            }
            // screenShot ends up true only when type is 5000 or more and the probe returned
            // something other than the marker. The else-if condition is always true whenever that
            // branch is reached.
            if (result == "80820005" || type < 5000)
                this.screenShot = false;
            else if (type >= 5000 || result != "80820005")
                this.screenShot = true;

            // There is one cache file per serial in the service folder; LoadGuide writes it and
            // both parsers read it.
            this.guideFile = IxteTixService.aPath + "\\" + serial + ".guide";
            this.guideEntries = new ArrayList();

            LoadGuide();
        }

        /// <summary>
        /// Refreshes the cached guide file from the recorder when it is reachable, then parses
        /// whatever cache exists. Parsed entries are appended to guideEntries, which only the
        /// constructor creates, so calling this again adds to earlier entries rather than replacing
        /// them.
        /// </summary>
        public void LoadGuide() {
            //  actually go and grab the guide from the tv box itself 
            try {
                IxteTixService.IxteTixLogger.Log("Refreshing RecordingGuide for: " + name
                    + "(" + ip + ")");

                if (IxteTixService.IsReplayAlive(ip)) {
                    byte[] binguide = GetGuide(ip);

                    // Save It
                    if (binguide.Length > 0) {
                        System.IO.FileStream fs = System.IO.File.Create(guideFile);
                        fs.Write(binguide, 0, binguide.Length);
                        fs.Close();
                    }
                }
                else {
                    IxteTixService.IxteTixLogger
                        .Log("There was an error refreshing the recording guide.");
                    IxteTixService.IxteTixLogger
                        .Log("Attempting to use a cached version if one is available.");
                }

            }
            catch (System.Exception) {
                // Any exception lands here, including a failed connection or a missing end marker
                // in GetGuide. Only the address equal to config.wirnsip gets a seeded cache, and
                // only when no cache file exists yet.
                if (ip != IxteTixService.config.wirnsip) {
                    IxteTixService.IxteTixLogger
                        .Log("There was an error refreshing the recording guide.");
                    IxteTixService.IxteTixLogger
                        .Log("Attempting to use a cached version if one is available.");
                }
                // check for local guide if the box locked up or was reloading (on service start)
                else if (ip == IxteTixService.config.wirnsip)
                    if (!System.IO.File.Exists(guideFile))
                        if (System.IO.File.Exists(IxteTixService.aPath + "\\guide.dat")) {
                            // Seeds the cache from guide.dat if it exists; otherwise it writes the
                            // ReplayGuide text encoded with the default code page.
                            System.IO.File.Copy(IxteTixService.aPath + "\\guide.dat", guideFile);
                        }
                        else {
                            System.IO.FileStream fs = System.IO.File.Create(guideFile);
                            fs.Write(System.Text.Encoding.Default.GetBytes(IxteTixService.ReplayGuide),
                                0, IxteTixService.ReplayGuide.Length);
                            fs.Close();
                        }
            }
            // Probably shouldn't bother loading the guide if the file doesn't exist
            // (i.e. - we didn't download an updated one, but the cache is unavailable)
            if (System.IO.File.Exists(guideFile)) {
                // Load guide from byte stream
                int version = CheckVersion(guideFile);
                int[] counts;
                switch (version) {
                    case 1:             // h.264
                        counts = Load4000FileGuide(guideFile);
                        // counts[0] is the number of records scanned and counts[1] the number
                        // added, so "Parsed 40/42" means two records were skipped or failed.
                        IxteTixService.IxteTixLogger.Log("Parsed " + counts[1] + "/" + counts[0]
                            + " entries.");
                        break;
                    case 2:             // 4.5: the 4000 header with 5000 records
                    case 3:             // 5000 series
                        counts = Load5000FileGuide(guideFile);
                        IxteTixService.IxteTixLogger.Log("Parsed " + counts[1] + "/" + counts[0]
                            + " entries.");
                        break;
                    default:
                        IxteTixService.IxteTixLogger
                            .Log("Unsupported RecordingGuide version.");
                        break;
                }
            }
        }

        /// <summary>
        /// Reads length bytes at offset as an unsigned big-endian number, weighting each byte by
        /// 256 to the power of its distance from the last byte. Example: 00 00 01 2A gives 256 + 42
        /// = 298. Both branches add the same amount, since 256^0 is 1. Sums of 2^31 or more do not
        /// fit an int, so eight-byte reads only make sense when their upper bytes are zero. A range
        /// past the end of the array throws from Array.Copy.
        /// </summary>
        int ReplayByteToInt(Byte[] array, int offset, int length) {
            try {
                Byte[] tmp = new Byte[length];
                Array.Copy(array, offset, tmp, 0, length);
                int sum = 0;
                for (int i = 0; i < length; i++) {
                    if (i > 0 && tmp[length - i - 1] > 0)
                        sum += (int)(Math.Pow(256, i) * tmp[length - i - 1]);
                    else
                        sum += tmp[length - i - 1];
                }
                return sum;
            }
            catch (Exception e) {
                throw e;
            }
        }

        /// <summary>
        /// Returns a copy of array with size extra zero bytes at the end; the original array is
        /// unchanged.
        /// </summary>
        protected Byte[] GrowArray(Byte[] array, int size) {
            Byte[] newBytes = new Byte[array.Length + size];
            Array.Copy(array, newBytes, array.Length);
            return newBytes;
        }

        /// <summary>
        /// Downloads the guide snapshot over raw HTTP on port 80 and returns only the bytes between
        /// the attached-file markers. A missing end marker makes the length negative, so the array
        /// allocation throws and LoadGuide's catch handles it.
        /// </summary>
        Byte[] GetGuide(string replayip) {
            TcpClient m_socTcpConn = new TcpClient(replayip, 80);
            NetworkStream stream = m_socTcpConn.GetStream();

            // guide_file_name is the number of whole seconds between this epoch and DateTime.Now,
            // which is local time rather than UTC. Ticks are 100 ns each, hence the division by
            // 10,000,000.
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            // Builds the GET Guide request
            String request = String
                .Format("GET /http_replay_guide-get_snapshot?guide_file_name={1}&serial_no=RTV4080K0000000000 HTTP/1.1\r\n"
                + "Host: {0}\r\n\r\n", replayip, (DateTime.Now.Ticks - dt.Ticks) / 10000000);

            //write the request down
            if (stream.CanWrite) {
                Byte[] sendBytes = Encoding.Default.GetBytes(request);
                stream.Write(sendBytes, 0, sendBytes.Length);
            }

            // Get the result
            System.IO.MemoryStream received = new System.IO.MemoryStream();
            if (stream.CanRead) {
                byte[] buffer = new byte[m_socTcpConn.ReceiveBufferSize];
                bool keepReading = true;
                //Trim HTTP crap from start
                int j = 0;
                // Skips the response headers one byte at a time until four CR or LF bytes arrive
                // in a row, which is the blank line that ends the headers. Any other byte resets
                // the count.
                while (j < 4) {
                    if (stream.Read(buffer, 0, 1) == 0) break;
                    if (buffer[0] == 10 || buffer[0] == 13)
                        j++;
                    else
                        j = 0;
                }

                // Reads a chunked body. The code expects each chunk to start with exactly eight
                // hex digits plus CRLF (10 bytes), followed by that many data bytes and a CRLF. A
                // read of fewer than 10 bytes ends the loop.
                while (keepReading) {
                    int hresult = stream.Read(buffer, 0, 10);
                    if (hresult < 10) {
                        keepReading = false;
                        break;
                    }

                    // Decodes the eight size characters in pairs into four bytes. Characters above
                    // code 96 count as a–f (minus 87); all others count as digits (minus 48).
                    // Example: 0000012a becomes 00 00 01 2A, a chunk of 298 bytes.
                    byte[] header = new byte[4] {
                        // 4 bytes make up my length
                        (byte)((buffer[0]>96?buffer[0]-87:buffer[0]-48)*16 + (buffer[1]>96?buffer[1]-87:buffer[1]-48)),
                        (byte)((buffer[2]>96?buffer[2]-87:buffer[2]-48)*16 + (buffer[3]>96?buffer[3]-87:buffer[3]-48)),
                        (byte)((buffer[4]>96?buffer[4]-87:buffer[4]-48)*16 + (buffer[5]>96?buffer[5]-87:buffer[5]-48)),
                        (byte)((buffer[6]>96?buffer[6]-87:buffer[6]-48)*16 + (buffer[7]>96?buffer[7]-87:buffer[7]-48))
                    };

                    int chunkLength = ReplayByteToInt(header, 0, 4);
                    if (chunkLength < 0) {
                        keepReading = false;
                        break;
                    }
                    int total = 0;
                    // Copies the chunk in pieces no larger than the buffer; a read that returns 0
                    // stops early and keeps only the partial chunk.
                    while (total < chunkLength) {
                        int nbytes = stream.Read(buffer, 0,
                            Math.Min(buffer.Length, chunkLength - total));
                        if (nbytes <= 0) break;
                        received.Write(buffer, 0, nbytes);
                        total += nbytes;
                    }
                    stream.Read(buffer, 0, 2); // Cut the ending '\r\n'
                }
            }
            m_socTcpConn.Close();
            Byte[] output = received.ToArray();

            // 29 is the length of the start marker, so start points at the first byte after it;
            // FindInByteArray returns -1 when a marker is absent.
            int start = FindInByteArray(output, Encoding.Default
                .GetBytes("#####ATTACHED_FILE_START#####")) + 29;
            int end = FindInByteArray(output, Encoding.Default
                .GetBytes("#####ATTACHED_FILE_END#####"));
            int len = end - start;
            byte[] guide = new byte[len];
            Array.Copy(output, start, guide, 0, len);
            return guide;
        }

        /// <summary>
        /// Scans Haystack once, advancing through Needle while bytes match and restarting at the
        /// needle's first byte on any mismatch. It returns the index of the match's first byte, or
        /// -1 if there is no match. Needle must be non-empty, since the first comparison reads
        /// Needle[0].
        /// </summary>
        public static int FindInByteArray(byte[] Haystack, byte[] Needle) {
            int retval = -1;
            int position = -1;
            int needlesoftpos = 0;
            for (int i = 0; i < Haystack.Length; i++) {
                if (Haystack[i] == Needle[needlesoftpos]) {
                    if (needlesoftpos == 0)
                        position = i;
                    if (needlesoftpos == Needle.Length - 1)
                        return position;
                    needlesoftpos++;
                }
                else {
                    position = -1;
                    needlesoftpos = 0;
                }
            }
            return retval;
        }


        /// <summary>
        /// Reads the whole file and takes its first four bytes as a big-endian number. Only the
        /// three listed values map to a loader version; anything else gives -1.
        /// </summary>
        private int CheckVersion(string guideFile) {
            System.IO.FileStream f = System.IO.File.OpenRead(guideFile);
            Byte[] Data = new Byte[f.Length];
            f.Read(Data, 0, (int)f.Length);
            f.Close();
            int version = ReplayByteToInt(Data, 0, 4);
            switch (version) {
                case 196609: return 1;      // h.264
                case 327681: return 2;      // ?
                case 2:
                    return 3;      // Ahh...pesky 5000 series have to be different.
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Parses 624-byte records. The header holds the record count at 0x8 and the first record's
        /// offset at 0x14, and record i starts at Offset + i × 624. The loop stops before a record
        /// would run past the end of the file: with Offset 1000 and a 2500-byte file, only records
        /// 0 and 1 fit, since 1000 + 3 × 624 = 2872.
        /// </summary>
        private int[] Load4000FileGuide(String guideFile) {
            int[] output = new int[2];
            output[0] = 0;
            output[1] = 0;
            System.IO.FileStream f = System.IO.File.OpenRead(guideFile);
            Byte[] Data = new Byte[f.Length];
            f.Read(Data, 0, (int)f.Length);
            f.Close();

            int Count = ReplayByteToInt(Data, 0x8, 4);
            int Offset = ReplayByteToInt(Data, 0x14, 4);
            for (int i = 0; i < Count; i++) {
                if (Offset < 0 || (long)Offset + (long)(i + 1) * 624 > Data.Length)
                    break;
                Byte[] entry = new Byte[624];
                Array.Copy(Data, Offset + i * 624, entry, 0, 624);
                output[0]++;
                try {
                    // A record whose byte at 0x100 is zero is counted as scanned but not parsed;
                    // the same byte later gives the episode title length plus one.
                    if (ReplayByteToInt(entry, 0x100, 1) > 0) {
                        // Pull all of our data together for this item
                        int unknown1 = ReplayByteToInt(entry, 0, 4);
                        int time = ReplayByteToInt(entry, 8, 8);
                        int sourceno = ReplayByteToInt(entry, 0x10, 4);
                        int sourcetype = ReplayByteToInt(entry, 0x18, 1);
                        int channelno = ReplayByteToInt(entry, 0x19, 1);
                        int firstrun = ReplayByteToInt(entry, 0x1A, 1);
                        int stereo = ReplayByteToInt(entry, 0x1B, 1);
                        int tmsid = ReplayByteToInt(entry, 0x1C, 4);
                        int timereduncy = ReplayByteToInt(entry, 0x20, 4);
                        int duration = ReplayByteToInt(entry, 0x40, 4);
                        int titlelen = 0;
                        // The title is up to 48 bytes at 0x44 and ends at the first zero byte; the
                        // fixed text fields below use the same scan with their own limits.
                        for (titlelen = 0; titlelen < 48; titlelen++) {
                            if (entry[0x44 + titlelen] == 0)
                                break;
                        }
                        String title = Encoding.Default.GetString(entry, 0x44, titlelen);
                        int channel_tuning = ReplayByteToInt(entry, 0x84, 4);
                        int starrating = ReplayByteToInt(entry, 0x9C, 2);
                        int tvrating = ReplayByteToInt(entry, 0x9C, 2);
                        // Get originalairdate
                        int start_airdate = 0;
                        for (start_airdate = 0; start_airdate < 8; start_airdate++) {
                            if (entry[0xA0 + start_airdate] == 0)
                                break;
                        }
                        String originalairdate
                            = Encoding.Default.GetString(entry, 0xA0, start_airdate);
                        // Get Year
                        start_airdate = 0;
                        for (start_airdate = 0; start_airdate < 8; start_airdate++) {
                            if (entry[0xD0 + start_airdate] == 0)
                                break;
                        }
                        String year = Encoding.Default.GetString(entry, 0xD0, start_airdate);


                        int mp_part = ReplayByteToInt(entry, 0xE0, 4); // First part of Multipart Episode
                        int mp_max   = ReplayByteToInt(entry, 0xE4, 4);  // Total of Multipart Episode
                        int mpaaRating = ReplayByteToInt(entry, 0xF0, 4);
                        int part     = ReplayByteToInt(entry, 0xF4, 4);
                        int totalparts = ReplayByteToInt(entry, 0xF8, 2);
                        // Both stored lengths include one extra byte, hence the -1. A description
                        // byte of zero gives -1, which makes GetString throw, and the catch below
                        // then logs and skips the record.
                        int ep_title_len  = ReplayByteToInt(entry, 0x100, 1) - 1;
                        int desc_len      = ReplayByteToInt(entry, 0x101, 1) - 1;
                        int flags         = ReplayByteToInt(entry, 0xEC, 4);
                        int sflags        = 0;
                        if ((flags & 0x40) > 0) sflags += 4; // Parental
                        if ((flags & 0x20) > 0) sflags += 8; // Activity Warning
                        // Variable text starts at 0x108 and moves 4 bytes for flag 0x40 and 8
                        // bytes for flag 0x20, so flags 0x60 start it at 0x114. The description
                        // follows the episode title and one separator byte.
                        int len_s        = 0x108 + sflags;

                        String ep_title  = Encoding.Default.GetString(entry, len_s, ep_title_len);
                        len_s           += ep_title_len + 1;
                        String ep_desc   = Encoding.Default.GetString(entry, len_s, desc_len);

                        if (mp_part == 0) {
                            ep_title = title;
                        }
                        // Arguments are positional and must follow the ReplayGuideEntry
                        // constructor's parameter order; timereduncy is passed twice.
                        guideEntries.Add(new ReplayGuideEntry(
                            part,
                            ep_title,
                            ep_desc,
                            timereduncy,
                            sourcetype,
                            unknown1,
                            mpaaRating,
                            totalparts,
                            tvrating,
                            mp_max,
                            channel_tuning,
                            mp_part,
                            starrating,
                            originalairdate,
                            year,
                            firstrun,
                            channelno,
                            stereo,
                            time,
                            duration,
                            timereduncy,
                            tmsid,
                            sourceno));
                        output[1]++;
                    }
                }
                catch (Exception x) {
                    // A failure in one record is logged and that record is skipped, so output[1]
                    // counts only records that reached Add.
                    IxteTixService.DebugLogger.Log("Load4kGuide: " + x);
                }
            }

            return output;
        }

        /// <summary>
        /// Parses 712-byte records and adds every record that fits in the file unless decoding
        /// throws. Version 2 files keep the count and offset at 0x8 and 0x14; other versions keep
        /// them at 0x10 and 0x20. CheckVersion reopens the file to tell the two apart.
        /// </summary>
        private int[] Load5000FileGuide(String guideFile) {
            int[] output = new int[2];
            output[0] = 0;
            output[1] = 0;
            System.IO.FileStream f = System.IO.File.OpenRead(guideFile);
            Byte[] Data = new Byte[f.Length];
            f.Read(Data, 0, (int)f.Length);
            f.Close();

            bool v45 = CheckVersion(guideFile) == 2;
            int EventCount = ReplayByteToInt(Data, v45 ? 0x8 : 0x10, 4);
            for (int i = 0; i < EventCount; i++) {
                Byte[] entry = new Byte[712];
                // The offset is the same on every pass, so the bounds check works like the 4000
                // loader's: record i must end at or before the end of the file.
                int Offset = ReplayByteToInt(Data, v45 ? 0x14 : 0x20, 4);
                if (Offset < 0 || (long)Offset + (long)(i + 1) * 712 > Data.Length)
                    break;
                Array.Copy(Data, Offset + i * 712, entry, 0, 712);
                output[0]++;
                try {
                    int type = 0;
                    int tmsid = ReplayByteToInt(entry, 0x10, 4);
                    int runningtime = ReplayByteToInt(entry, 0x28, 2);
                    int len1 = 0;
                    for (len1 = 0; len1 < 8; len1++) {
                        if (entry[0x2C + len1] == 0)
                            break;
                    }
                    String channel = Encoding.Default.GetString(entry, 0x2C, len1);
                    len1 = 0;
                    for (len1 = 0; len1 < 8; len1++) {
                        if (entry[0x5C + len1] == 0)
                            break;
                    }
                    String originalairdate = Encoding.Default.GetString(entry, 0x5C, len1);
                    int starrating = ReplayByteToInt(entry, 0x6C, 4);
                    int mpaaRating = ReplayByteToInt(entry, 0x70, 4);
                    int flags = ReplayByteToInt(entry, 0x78, 4);
                    int sflags = 0;
                    if ((flags & 0x40) > 0) sflags += 4; // Parental
                    if ((flags & 0x20) > 0) sflags += 8; // Activity Warning

                    int channel_tuning = ReplayByteToInt(entry, 0x7C, 4);
                    int tvrating = ReplayByteToInt(entry, 0x80, 4);

                    int repeat = ReplayByteToInt(entry, 0x84, 2);
                    // Bytes 0x8C and 0x8D hold text lengths plus one; they are used below as the
                    // byte counts for the episode title and description.
                    int part = ReplayByteToInt(entry, 0x8C, 1) - 1;
                    int totalparts = ReplayByteToInt(entry, 0x8D, 1) - 1;

                    String ep_title = "";
                    String ep_desc = "";
                    int timereduncy = ReplayByteToInt(entry, 0x23C, 4);
                    int recordingguaranteed = ReplayByteToInt(entry, 0x240, 4);
                    int firstrun_vs_repeat = ReplayByteToInt(entry, 0x244, 4);
                    int keepunit = ReplayByteToInt(entry, 0x250, 4);
                    int CC = ReplayByteToInt(entry, 0x254, 1);
                    int stereo = ReplayByteToInt(entry, 0x255, 1);
                    int HDTV = ReplayByteToInt(entry, 0x256, 1);
                    int taped = ReplayByteToInt(entry, 0x257, 1);
                    int gmt = ReplayByteToInt(entry, 0x258, 8);
                    int len = 0;
                    for (len = 0; len < 48; len++) {
                        if (entry[0x260 + len] == 0)
                            break;
                    }
                    String title = Encoding.Default.GetString(entry, 0x260, len);
                    int downloaddate = ReplayByteToInt(entry, 0x2B0, 8);

                    // Let's get the episodic values
                    if (firstrun_vs_repeat == 1 || firstrun_vs_repeat == 3) {
                        type = ReplayByteToInt(entry, 0x28, 2);
                        int endstream = 0x94 + sflags;
                        if (part < 0) part = 0;
                        ep_title = Encoding.Default.GetString(entry, endstream, part);
                        endstream += part + 1;
                        if (totalparts < 0) totalparts = 0;
                        ep_desc = Encoding.Default.GetString(entry, endstream, totalparts);
                    }
                    else if (firstrun_vs_repeat == 2) {
                        // Mode 2 instead reads a title field of up to 48 bytes at 0x20C, takes
                        // type from 0x200, and replaces gmt with the two bytes at 0x25A.
                        type = ReplayByteToInt(entry, 0x200, 4);
                        len = 0;
                        for (len = 0; len < 48; len++) {
                            if (entry[0x20C + len] == 0)
                                break;
                        }
                        ep_title = Encoding.Default.GetString(entry, 0x20C, len);
                        gmt = ReplayByteToInt(entry, 0x25A, 2);
                    }
                    // Outside mode 2, a zero star rating makes the show title stand in for the
                    // episode title.
                    if (starrating == 0 && firstrun_vs_repeat != 2) {
                        ep_title = title;
                    }

                    guideEntries.Add(new ReplayGuideEntry(
                        tvrating,
                        ep_title,
                        ep_desc,
                        timereduncy,
                        CC,
                        firstrun_vs_repeat,
                        channel_tuning,
                        repeat,
                        type,
                        mpaaRating,
                        tmsid,
                        gmt,
                        starrating,
                        runningtime,
                        channel,
                        originalairdate,
                        HDTV,
                        stereo,
                        taped,
                        downloaddate,
                        timereduncy,
                        recordingguaranteed,
                        keepunit));
                    output[1]++;

                }
                catch (Exception x) {
                    // Per-record failures are logged and skipped, so they count in output[0] only.
                    IxteTixService.DebugLogger.Log("Load5kGuide: " + x);
                }
            }

            return output;
        }

        /// <summary>
        /// These settings are copied from the constructor arguments; rtvtype is the type argument
        /// that decides whether the screenshot probe runs.
        /// </summary>
        public string name;
        public string ip;
        public string input1;
        public string input2;
        public string input3;
        public int rtvtype;
        public string color;
        public string serial;
        public string isn;
        public string port;
        public string ivsNickname;
        /// <summary>
        /// Holds the ReplayGuideEntry objects appended by the parsers; this class never clears it.
        /// </summary>
        public ArrayList guideEntries;
        public string guideFile;
        /// <summary>
        /// True only when the constructor's probe succeeded on a type 5000 or later unit.
        /// </summary>
        public bool screenShot;
    }
}
