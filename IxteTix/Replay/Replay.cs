/*
 * Builds byte records for a headend, for a show and for one channel's guide block, with multi-byte
 * integers in big-endian order. Each integer property's setter writes the value's bytes into a
 * private array at once. It also keeps the int in a shadow field for the getter, so ToBytes only
 * copies arrays into place. ChannelGuideEntry collects ShowEntry objects through AddShow, and its
 * ToBytes appends each show's record after a 12-byte header whose last four bytes hold the total
 * show size. HeadendEntry is a separate fixed 56-byte record.
 */
using System;
using System.Collections;

namespace IxteTix.Replay {
	/// <summary>
	/// Fixed 56-byte record: UID at bytes 0-3, Number at 4-5, Lineup at 6, a type byte at 7, Name
	/// at 8-23 and Desc at 24-55.
	/// </summary>
	public class HeadendEntry {
		private byte[] uid = new byte[4];
		public int UID { 
			get {
				return l_uid;
			}
			set {
				// Big-endian: 0x01020304 gives uid = {01, 02, 03, 04}. The getter returns l_uid,
				// so the bytes never need to be reassembled.
				this.uid[3] = (byte)(value & 0x000000ff);
				this.uid[2] = (byte)((value & 0x0000ff00) >> 8);
				this.uid[1] = (byte)((value & 0x00ff0000) >> 16);
				this.uid[0] = (byte)((value & 0xff000000) >> 24);
				l_uid = value;
			}
		}
		private byte[] number = new byte[2];
		public int Number { 
			get {
				return l_number;
			}
			set {
				// Only the low 16 bits reach the bytes, so 0x12345 stores {0x23, 0x45}, while the
				// getter still returns the full int from l_number.
				this.number[1] = (byte)(value & 0x00ff);
				this.number[0] = (byte)((value & 0xff00) >> 8);
				l_number = value;
			}
		}
		private byte[] lineup = new byte[1];
		public byte Lineup { 
			get {
				return lineup[0];
			}
			set {
				this.lineup[0] = value;
			}
		}
		private byte[] type = new byte[1];
		private byte[] name = new byte[16];
		public string Name { 
			get {
				// Decodes all 16 bytes, so a shorter name comes back followed by '\0' characters.
				return System.Text.Encoding.Default.GetString(name);
			}
			set {
				// Longer values are cut to 16. The copy count is the character count, which
				// matches the byte count only for single-byte text. Bytes past the new value keep
				// whatever was there before.
				if (value.Length > 16) {
					Array.Copy(System.Text.Encoding.Default.GetBytes(value), 0, name, 0, 16);
				} else {
					Array.Copy(System.Text.Encoding.Default.GetBytes(value), 0, name, 0, value.Length);
				}
			}
		}
		private byte[] desc = new byte[32];
		public string Desc { 
			get {
				return System.Text.Encoding.Default.GetString( desc );
			}
			set {
				// Same rule as Name, with a 32-byte limit.
				if (value.Length > 32) {
					Array.Copy(System.Text.Encoding.Default.GetBytes( value ), 0, desc, 0, 32);
				} else {
					Array.Copy(System.Text.Encoding.Default.GetBytes(value), 0, desc, 0, value.Length);
				}
			}
		}
		
		int l_uid = 0;
		int l_number = 0;
		
		public HeadendEntry() {
			// The type byte is fixed to 1 and has no setter.
			type[0] = 0x01;
		}
		
		public Byte[] ToBytes() {
			Byte[] b = new Byte[56];
			Array.Copy(uid, 0, b, 0, 4);
			Array.Copy(number, 0, b, 4, 2);
			Array.Copy(lineup, 0, b, 6, 1);
			Array.Copy(type, 0, b, 7, 1);
			Array.Copy(name, 0, b, 8, 16);
			Array.Copy(desc, 0, b, 24, 32);
			return b;
		}
	}

	/// <summary>
	/// Variable-length show record: a 28-byte head, then an optional 8 bytes of MPAA, star and
	/// year, then eight strings each followed by a zero byte. The whole record is padded to a
	/// multiple of four.
	/// </summary>
	public class ShowEntry {
		private byte[] flags = new byte[4];
		private int l_flags = 0;
		public int Flags { 
			get {
				return l_flags;
			}
			set {
				this.flags[3] = (byte)(value & 0x000000ff);
				this.flags[2] = (byte)((value & 0x0000ff00) >> 8);
				this.flags[1] = (byte)((value & 0x00ff0000) >> 16);
				this.flags[0] = (byte)((value & 0xff000000) >> 24);
				l_flags = value;
			}
		}
		
		short l_mpaa = 0;
		public short MPAA { 
			get {
				return l_mpaa;
			}
			set {
				// MPAA, Star and Year share extradata as three big-endian shorts at offsets 0, 2
				// and 4, and bytes 6 and 7 stay zero. They reach the output only when Flags has
				// bit 0x20 set.
				this.extradata[1] = (byte)(value & 0x00ff);
				this.extradata[0] = (byte)((value & 0xff00) >> 8);
				l_mpaa = value;
			}
		}

		short l_star = 0;
		public short Star { 
			get {
				return l_star;
			}
			set {
				this.extradata[3] = (byte)(value & 0x00ff);
				this.extradata[2] = (byte)((value & 0xff00) >> 8);
				l_star = value;
			}
		}

		short l_year = 0;
		public short Year { 
			get {
				return l_year;
			}
			set {
				this.extradata[5] = (byte)(value & 0x00ff);
				this.extradata[4] = (byte)((value & 0xff00) >> 8);
				l_year = value;
			}
		}


		private byte[] time = new byte[4];
		private int l_time = 0;
		public int Time { 
			get {
				return l_time;
			}
			set {
				this.time[3] = (byte)(value & 0x000000ff);
				this.time[2] = (byte)((value & 0x0000ff00) >> 8);
				this.time[1] = (byte)((value & 0x00ff0000) >> 16);
				this.time[0] = (byte)((value & 0xff000000) >> 24);
				l_time = value;
			}
		}
		
		private byte[] uid = new byte[4];
		int l_uid = 0;
		public int UID { 
			get {
				return l_uid;
			}
			set {
				this.uid[3] = (byte)(value & 0x000000ff);
				this.uid[2] = (byte)((value & 0x0000ff00) >> 8);
				this.uid[1] = (byte)((value & 0x00ff0000) >> 16);
				this.uid[0] = (byte)((value & 0xff000000) >> 24);
				l_uid = value;
			}
		}
		
		private byte[] duration = new byte[2];
		int l_duration = 0;
		public int Duration { 
			get {
				return l_duration;
			}
			set {
				// Only the low 16 bits of Duration go into the record.
				this.duration[1] = (byte)(value & 0x00ff);
				this.duration[0] = (byte)((value & 0xff00) >> 8);
				l_duration = value;
			}
		}
		
		private byte[] unknown = new byte[4];
		private byte[] len = new byte[2];
		private byte[] strlen = new byte[8];
		private byte[] extradata = new byte[8];
		
		string showtitle = "";
		public string Showtitle { 
			get {
				return showtitle;
			}
			set {
				showtitle = value;
			}
		}
		string eptitle = "";
		public string Eptitle { 
			get {
				return eptitle;
			}
			set {
				eptitle = value;
			}
		}
		string showdesc = "";
		public string Showdesc { 
			get {
				return showdesc;
			}
			set {
				showdesc = value;
			}
		}
		string actors = "";
		public string Actors { 
			get {
				return actors;
			}
			set {
				actors = value;
			}
		}
		string guests = "";
		public string Guests { 
			get {
				return guests;
			}
			set {
				guests = value;
			}
		}
		string suzukis = "";
		public string Suzukis { 
			get {
				return suzukis;
			}
			set {
				suzukis = value;
			}
		}
		string producer = "";
		public string Producer { 
			get {
				return producer;
			}
			set {
				producer = value;
			}
		}
		string director = "";
		public string Director { 
			get {
				return director;
			}
			set {
				director = value;
			}
		}

		
		public ShowEntry() {
			this.l_flags = 0;
			this.l_time = 0;
			this.l_uid = 0;
			this.l_duration = 0;
			this.showtitle = "";
			this.eptitle = "";
			this.showdesc = "";
			this.actors = "";
			this.guests = "";
			this.suzukis = "";
			this.producer = "";
			this.director = "";
		}
		
		public byte[] ToBytes() {
			// The 28-byte head, plus the strings' character lengths, plus 8 for the zero byte
			// after each of the eight strings.
			int len=28 + showtitle.Length + eptitle.Length + showdesc.Length + actors.Length + guests.Length + suzukis.Length + producer.Length + director.Length + 8;
			// Room for the extradata block when bit 0x20 is set.
			if ((l_flags & 0x20) == 0x20) len+= 8;			
			// Rounds up to a multiple of 4. A title "Movie" with all else empty gives 28+5+8 = 41,
			// padded to 44. With bit 0x20 set it gives 49, padded to 52.
			if (len%4>0) len += 4-(len%4);

			byte[] b = new byte[len];
			// Record length goes in big-endian at bytes 18-19; bytes 14 to 17 stay zero.
			byte[] tLen = new byte[2];
			tLen[1] = (byte)(len & 0x00ff);
			tLen[0] = (byte)((len & 0xff00) >> 8);
			
			Array.Copy(flags, 0, b, 0, 4);
			Array.Copy(time, 0, b, 4, 4);
			Array.Copy(uid, 0, b, 8, 4);
			Array.Copy(duration, 0, b, 12, 2);
			Array.Copy(tLen, 0, b, 18, 2);
			// Each count byte is the string length plus one for its zero terminator.
			b[20] = (byte)(showtitle.Length+1);
			b[21] = (byte)(eptitle.Length+1);
			b[22] = (byte)(showdesc.Length+1);
			b[23] = (byte)(actors.Length+1);
			b[24] = (byte)(guests.Length+1);
			b[25] = (byte)(suzukis.Length+1);
			b[26] = (byte)(producer.Length+1);
			b[27] = (byte)(director.Length+1);
			
			// o is the offset past the head. The new array is zero-filled, so skipping one byte
			// after each string leaves that string's terminator in place.
			int o=0;
			if ((l_flags & 0x20) == 0x20) {
				b[28] = extradata[0];
				b[29] = extradata[1];
				b[30] = extradata[2];
				b[31] = extradata[3];
				b[32] = extradata[4];
				b[33] = extradata[5];
				b[34] = extradata[6];
				b[35] = extradata[7];
				o=8;
			}
			
			Array.Copy(System.Text.Encoding.Default.GetBytes(showtitle), 0, b, 28+o, showtitle.Length);
			o += showtitle.Length+1;
			Array.Copy(System.Text.Encoding.Default.GetBytes(eptitle), 0, b, 28+o, eptitle.Length);
			o += eptitle.Length+1;
			Array.Copy(System.Text.Encoding.Default.GetBytes(showdesc), 0, b, 28+o, showdesc.Length);
			o += showdesc.Length+1;
			Array.Copy(System.Text.Encoding.Default.GetBytes(actors), 0, b, 28+o, actors.Length);
			o += actors.Length+1;
			Array.Copy(System.Text.Encoding.Default.GetBytes(guests), 0, b, 28+o, guests.Length);
			o += guests.Length+1;
			Array.Copy(System.Text.Encoding.Default.GetBytes(suzukis), 0, b, 28+o, suzukis.Length);
			o += suzukis.Length+1;
			Array.Copy(System.Text.Encoding.Default.GetBytes(producer), 0, b, 28+o, producer.Length);
			o += producer.Length+1;
			Array.Copy(System.Text.Encoding.Default.GetBytes(director), 0, b, 28+o, director.Length);
			o += director.Length+1;
			
			return b;
		}
	}
	
	
	/// <summary>
	/// Guide block for one channel: the modified value and the UID, then the serialized shows in
	/// the order AddShow received them.
	/// </summary>
	public class ChannelGuideEntry {
		private byte[] modified = new byte[4];
		private byte[] uid = new byte[4];
		private byte[] len = new byte[4];
		
		int l_modified = 0;
		int l_uid = 0;
		int l_len = 0;
		
		public int UID {
			get {
				return l_uid;
			}
			set {
				this.uid[3] = (byte)(value & 0x000000ff);
				this.uid[2] = (byte)((value & 0x0000ff00) >> 8);
				this.uid[1] = (byte)((value & 0x00ff0000) >> 16);
				this.uid[0] = (byte)((value & 0xff000000) >> 24);
				l_uid = value;
			}
		}
		public int Modified {
			get {
				return l_modified;
			}
			set {
				this.modified[3] = (byte)(value & 0x000000ff);
				this.modified[2] = (byte)((value & 0x0000ff00) >> 8);
				this.modified[1] = (byte)((value & 0x00ff0000) >> 16);
				this.modified[0] = (byte)((value & 0xff000000) >> 24);
				l_modified = value;
			}
		}
		
		public int Len {
			get {
				return l_len;
			}
			set {
				this.len[3] = (byte)(value & 0x000000ff);
				this.len[2] = (byte)((value & 0x0000ff00) >> 8);
				this.len[1] = (byte)((value & 0x00ff0000) >> 16);
				this.len[0] = (byte)((value & 0xff000000) >> 24);
				l_len = value;
			}
		}
		
		ArrayList shows;
		
		/// <summary>
		/// Builds one ShowEntry. Each setter packs its value at once, so the order of these
		/// assignments does not matter. MPAA, star and year appear in the output only if m_flags
		/// has bit 0x20.
		/// </summary>
		public void AddShow(int m_flags, short m_mpaa, short m_star, short m_year, int m_time, int m_uid, int m_duration, string m_showtitle, string m_eptitle, string m_showdesc, string m_actors, string m_guests, string m_suzukis, string m_producer, string m_director) {
			ShowEntry a = new ShowEntry();
			a.Flags = m_flags;
			a.UID = m_uid;
			a.Time = m_time;
			a.Duration = m_duration;
			a.Showtitle = m_showtitle;
			a.Eptitle = m_eptitle;
			a.Showdesc = m_showdesc;
			a.Actors = m_actors;
			a.Guests = m_guests;
			a.Suzukis = m_suzukis;
			a.Producer = m_producer;
			a.Director = m_director;
			a.MPAA = m_mpaa;
			a.Star = m_star;
			a.Year = m_year;
			shows.Add(a);
		}

		public ChannelGuideEntry() {
			shows = new ArrayList();
		}

		/// <summary>
		/// Returns a new array size bytes longer, with the old contents at the start; the caller
		/// then writes into the tail.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size) {
			byte[] newarray = new byte[array.Length + size];
			array.CopyTo(newarray, 0);
			return newarray;
		}

		public byte[] ToBytes() {
			// 12-byte header: modified at bytes 0-3, UID at 4-7, total show bytes at 8-11.
			byte[] arr = new byte[12];
			int len = 0;
			Array.Copy(modified, 0, arr, 0, 4);
			Array.Copy(uid, 0, arr, 4, 4);
			// Each pass reallocates arr to fit the next record. For example, shows of 40 and 44
			// bytes give a 96-byte result.
			for (int x=0; x<shows.Count; x++) {
				ShowEntry show = (ShowEntry)shows[x];
				byte[] a = show.ToBytes();
				len += a.Length;
				int oldlen = arr.Length;
				arr = GrowArray(arr, a.Length);
				Array.Copy(a, 0, arr, oldlen, a.Length);
			}
			// Writes the summed show size in big-endian order; with those two shows it is 84. With
			// no shows the result is just the 12-byte header with zero length.
			arr[11] = (byte)(len & 0x000000ff);
			arr[10] = (byte)((len & 0x0000ff00) >> 8);
			arr[9]  = (byte)((len & 0x00ff0000) >> 16);
			arr[8]  = (byte)((len & 0xff000000) >> 24);
			return arr;
		}
	}
}
