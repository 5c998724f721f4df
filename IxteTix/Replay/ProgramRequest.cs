/*
 * Builds a fixed-layout program record as an uppercase hexadecimal string. The constructor renders
 * each field as hex text of a set width, and ToString joins the fields in a set order. Integers go
 * out most significant digit first, and the title goes out once as zero-padded bytes.
 */
namespace IxteTix.Replay {
    using System;
    using System.Text;

    public class ProgramRequest {
        public string header;
        public string autorecord;
        public string isvalid;
        public string tuning;
        public string programflags;
        public string eventtime;
        public string tmsid;
        public string minutes;
        public string genre1;
        public string genre2;
        public string genre3;
        public string genre4;
        public string reclen;
        public string titlelen;
        public string eplen;
        public string desclen;
        public string actorlen;
        public string guestlen;
        public string suzukilen;
        public string prodlen;
        public string dirlen;
        public string descriptionblock;

        /// <summary>
        /// Widths are counted in hex digits, two per byte, so DWORD is four bytes, WORD is two and
        /// BYTE is one.
        /// </summary>
        static int DWORD = 8;
        static int WORD = 4;
        static int BYTE = 2;

        /// <summary>
        /// Pads with leading zeros to len digits but never truncates. A value too large for the
        /// width, or any negative value (which formats as eight digits), makes the field longer and
        /// shifts every later field. Example: convertToHex(90, WORD) gives 005a.
        /// </summary>
        internal string convertToHex(int toConvert, int len) {
            return String.Format("{0:x" + len + "}", toConvert);
        }

        /// <summary>
        /// Encodes the text with the system default code page into a len-byte buffer and leaves the
        /// remaining bytes zero. It then writes two hex digits per byte, so the result has 2 × len
        /// characters. Array.Copy throws if the encoded text is longer than len.
        /// </summary>
        internal string convertToHex(string toConvert, int len) {
            byte[] bytes = new byte[len];
            Array.Copy(System.Text.Encoding.Default.GetBytes(toConvert), 0, bytes, 0,
                System.Text.Encoding.Default.GetBytes(toConvert).Length);
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
                result.AppendFormat("{0:x2}", bytes[i]);
            return result.ToString();
        }

        public ProgramRequest(int tuning, int eventtime, int runningtime, string title) {
            header = convertToHex(272, DWORD);
            autorecord = convertToHex(1, DWORD);
            isvalid = convertToHex(1, DWORD);
            this.tuning = convertToHex(tuning, DWORD);
            programflags = convertToHex(0, DWORD);
            this.eventtime = convertToHex(eventtime, DWORD);
            tmsid = convertToHex(0, DWORD);
            minutes = convertToHex(runningtime, WORD);
            genre1 = convertToHex(0, BYTE);
            genre2 = convertToHex(0, BYTE);
            genre3 = convertToHex(0, BYTE);
            genre4 = convertToHex(0, BYTE);
            reclen = convertToHex(248, WORD);
            // This is the title's character count plus one, so a 10-character title gives 0b;
            // descriptionblock leaves zero bytes after the title text.
            titlelen = convertToHex(title.Length + 1, BYTE);
            eplen = convertToHex(1, BYTE);
            desclen = convertToHex(1, BYTE);
            actorlen = convertToHex(1, BYTE);
            guestlen = convertToHex(1, BYTE);
            suzukilen = convertToHex(1, BYTE);
            prodlen = convertToHex(1, BYTE);
            dirlen = convertToHex(1, BYTE);
            descriptionblock = convertToHex(title, 228);
        }

        /// <summary>
        /// The field order here defines the record layout, so reordering fields changes the output.
        /// Uppercasing turns the lowercase a–f produced by convertToHex into A–F.
        /// </summary>
        public override string ToString() {
            StringBuilder result = new StringBuilder();
            result.Append(header);
            result.Append(autorecord);
            result.Append(isvalid);
            result.Append(tuning);
            result.Append(programflags);
            result.Append(eventtime);
            result.Append(tmsid);
            result.Append(minutes);
            result.Append(genre1);
            result.Append(genre2);
            result.Append(genre3);
            result.Append(genre4);
            result.Append(reclen);
            result.Append(titlelen);
            result.Append(eplen);
            result.Append(desclen);
            result.Append(actorlen);
            result.Append(guestlen);
            result.Append(suzukilen);
            result.Append(prodlen);
            result.Append(dirlen);
            result.Append(descriptionblock);
            return result.ToString().ToUpper();
        }
    }
}
