/*
 * Builds a recording request as an uppercase hex string of fixed-width fields. The constructor
 * turns the schedule, quality, input, channel and keep options into hex text, and ToString joins
 * the fields in record order. The record type sets the recurring and first-run flags. The start
 * delay and end trim adjust the time and length before encoding.
 */
namespace IxteTix.Replay {
    using System;
    using System.Text;

    public class RecordRequest {

        public string unknown1;
        public string year;
        public string month;
        public string day;
        public string hour;
        public string minute;
        public string second;
        public string novalue;
        public string minutes;
        public string quality;
        public string input;
        public string channel;
        public string manual;
        public string guaranteed;
        public string recurring;
        public string keep;
        public string daysofweek;
        public string postpad;
        public string prepad;
        public string flags;
        public string unused1;
        public string category;
        public string unused2;
        public string firstrun;

        static int DWORD = 8;
        static int WORD = 4;
        static int BYTE = 2;

        /// <summary>
        /// Zero-pads to len hex digits, so a duration of 90 as a DWORD gives 0000005a. A negative
        /// value, or one too large for the width, yields more digits and shifts every field after
        /// it.
        /// </summary>
        internal string convertToHex(int toConvert, int len) {
            return String.Format("{0:x" + len + "}", toConvert);
        }

        /// <summary>
        /// Produces the same byte layout as the ProgramRequest version, but through BitConverter
        /// with lowercasing. The encoded text must fit in len bytes or Array.Copy throws.
        /// </summary>
        internal string convertToHex(string toConvert, int len) {
            byte[] bytes = new byte[len];
            Array.Copy(System.Text.Encoding.Default.GetBytes(toConvert), 0, bytes, 0,
                System.Text.Encoding.Default.GetBytes(toConvert).Length);
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }
        
        public RecordRequest(DateTime recordTime, int duration, int quality, int tuning, int recordtype, int keep, int guranteed, int prepad, int postpad, int daysofweek, int input, int startDelay, int endPre) {
            // Both flags default to zero, so a recordtype outside 1–3 encodes the same as 3.
            int firstrun = 0;
            int recurring = 0;

            // Day of week isn't calculated with this expression, just sets flag
            if (recordtype == 1) { // Record Next
                firstrun = 0;
                recurring = 1;
            }
            else if (recordtype == 2) { // Record N/O
                firstrun = 1;
                recurring = 1;
            }
            else if (recordtype == 3) { // Record Once
                firstrun = 0;
                recurring = 0;
            }

            // startDelay shifts the start and endPre shortens the length, both in minutes.
            // Example: 20:00 for 60 minutes with startDelay 5 and endPre 2 encodes as 20:05 for 58
            // minutes, so the end moves by startDelay − endPre.
            recordTime = recordTime.AddMinutes(startDelay);
            duration -= endPre;

            unknown1 = convertToHex(3, DWORD);
            // Each date part is its own two-byte field taken after the delay is applied, so a
            // delay that crosses midnight also changes the day, month or year.
            year = convertToHex(recordTime.Year, WORD);
            month = convertToHex(recordTime.Month, WORD);
            day = convertToHex(recordTime.Day, WORD);
            hour = convertToHex(recordTime.Hour, WORD);
            minute = convertToHex(recordTime.Minute, WORD);
            // Seconds are always sent as zero, which drops any seconds in recordTime.
            second = convertToHex(0, WORD);
            novalue = convertToHex(0, DWORD);
            minutes = convertToHex(duration, DWORD);
            this.quality = convertToHex(quality, DWORD);
            this.input = convertToHex(input, DWORD);
            channel = convertToHex(tuning, DWORD);
            manual = convertToHex(0, DWORD);
            this.guaranteed = convertToHex(guranteed, DWORD);
            this.recurring = convertToHex(recurring, DWORD);
            this.keep = convertToHex(keep, DWORD);
            // daysofweek, postpad and prepad are single bytes, so values above 255 widen the field
            // and misalign everything after it.
            this.daysofweek = convertToHex(daysofweek, BYTE);
            this.postpad = convertToHex(postpad, BYTE);
            this.prepad = convertToHex(prepad, BYTE);
            flags = convertToHex(0, BYTE);
            unused1 = convertToHex(0, DWORD);
            category = convertToHex(255, DWORD); // This keeps category at 'any'
            unused2 = convertToHex(0, DWORD);
            this.firstrun = convertToHex(firstrun, DWORD);
        }

        /// <summary>
        /// The append order is the record layout; the joined text is uppercased before it is
        /// returned.
        /// </summary>
        public override string ToString() {
            StringBuilder result = new StringBuilder();
            result.Append(unknown1);
            result.Append(year);
            result.Append(month);
            result.Append(day);
            result.Append(hour);
            result.Append(minute);
            result.Append(second);
            result.Append(novalue);
            result.Append(minutes);
            result.Append(quality);
            result.Append(input);
            result.Append(channel);
            result.Append(manual);
            result.Append(guaranteed);
            result.Append(recurring);
            result.Append(keep);
            result.Append(daysofweek);
            result.Append(postpad);
            result.Append(prepad);
            result.Append(flags);
            result.Append(unused1);
            result.Append(category);
            result.Append(unused2);
            result.Append(firstrun);
            return result.ToString().ToUpper();
        }
    }
}
