/*
 * Builds one fixed-layout record as uppercase hex text. The constructor turns each value into
 * zero-padded hex of a set width and stores it in a field, and ToString joins the fields in a
 * fixed order. Widths count hex digits, so DWORD is 4 bytes, WORD is 2 and BYTE is 1. With those
 * widths and the 228-byte block, the whole record comes to 272 bytes, the value written into
 * header.
 */
using System;
using System.Text;

namespace IxteTix.Replay
{
	public class ProgramInfo
	{
		// helper values
		private static int DWORD = 8;
		private static int WORD = 4;
		private static int BYTE = 2;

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

		internal string convertToHex(int toConvert,int len)
		{
			// Pads with leading zeros to len digits, so 272 with len 8 gives "00000110". A value
			// too wide for len is not cut; it just yields more digits.
			return String.Format("{0:x" + len + "}", toConvert);
		}
		internal string convertToHex(string toConvert, int len)
		{
			// The string's bytes in the platform default encoding go into a zeroed len-byte
			// buffer, so shorter text is zero-filled to exactly 2*len hex digits. Array.Copy
			// throws if the encoded text is longer than len.
			byte[] strArray = new byte[len];
			Array.Copy(Encoding.Default.GetBytes(toConvert),0,strArray,0,Encoding.Default.GetBytes(toConvert).Length);
			StringBuilder sb = new StringBuilder();
			for(int i=0;i<strArray.Length;i++)
			{
				sb.AppendFormat("{0:x2}",strArray[i]);

			}
			return sb.ToString();
		}

		//***********************************
		// Constructor
		//***********************************
		public ProgramInfo(int tuning, int eventtime, int runningtime, string title)			
		{
			//***********************************
			// initialized fields
			//***********************************
			this.header = this.convertToHex(272,DWORD);
			
			//***********************************
			// Defaults
			//***********************************
			this.autorecord = this.convertToHex(1,DWORD);
			this.isvalid = this.convertToHex(1,DWORD);
			this.tuning = this.convertToHex(tuning,DWORD);
			this.programflags = this.convertToHex(0,DWORD);
			this.eventtime = this.convertToHex(eventtime,DWORD);
			this.tmsid = this.convertToHex(0,DWORD);
			this.minutes = this.convertToHex(runningtime,WORD);
			this.genre1 = this.convertToHex(0,BYTE);
			this.genre2 = this.convertToHex(0,BYTE);
			this.genre3 = this.convertToHex(0,BYTE);
			this.genre4 = this.convertToHex(0,BYTE);
			// From tmsid through descriptionblock the fields add up to 248 bytes (4+2+4+2+8+228).
			this.reclen = this.convertToHex(248,WORD);
			// The +1 counts a trailing zero byte, which the padding in descriptionblock supplies.
			// For "News" this gives 5, written as "05". Length counts chars, not encoded bytes.
			this.titlelen = this.convertToHex(title.Length + 1,BYTE);
			this.eplen = this.convertToHex(1,BYTE);
			this.desclen = this.convertToHex(1,BYTE);
			this.actorlen = this.convertToHex(1,BYTE);
			this.guestlen = this.convertToHex(1,BYTE);
			this.suzukilen = this.convertToHex(1,BYTE);
			this.prodlen = this.convertToHex(1,BYTE);
			this.dirlen = this.convertToHex(1,BYTE);
			this.descriptionblock = this.convertToHex(title,228);
		}

		//***********************************
		// toString
		//***********************************
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(this.header);
			sb.Append(this.autorecord);
			sb.Append(this.isvalid);
			sb.Append(this.tuning);
			sb.Append(this.programflags);
			sb.Append(this.eventtime);
			sb.Append(this.tmsid);
			sb.Append(this.minutes);
			sb.Append(this.genre1);
			sb.Append(this.genre2);
			sb.Append(this.genre3);
			sb.Append(this.genre4);
			sb.Append(this.reclen);
			sb.Append(this.titlelen);
			sb.Append(this.eplen);
			sb.Append(this.desclen);
			sb.Append(this.actorlen);
			sb.Append(this.guestlen);
			sb.Append(this.suzukilen);
			sb.Append(this.prodlen);
			sb.Append(this.dirlen);
			sb.Append(this.descriptionblock);
			// Only the hex letters change case; the stored fields stay lowercase.
			return sb.ToString().ToUpper();
		}
	}
}
