/*
 * Holds one guide listing as public fields: schedule times, channel tuning, text descriptions,
 * credits, ratings and broadcast flags, with a parameterless constructor and no behaviour of its
 * own.
 */
namespace IxteTix.Replay {
	public class GuideEntry {
		/// <summary>
		/// Every field starts at zero, false or an empty string, so a new entry has no null strings
		/// and callers need to set only what their source provides.
		/// </summary>
		public int      Time         =        0;              // 64
		public int      Duration     =        0;              // 64
		public int      ChannelTuning=        0;              // 32
		public string   Title        =       "";
		public string   EpTitle      =       "";
		public string   Description  =       "";
		public string   Actors       =       "";
		public string   Guests       =       "";
		public string   Categories   =       "";
		public string   Producer     =       "";
		public string   Director     =       "";
		/// <summary>
		/// Several pairs differ only in letter case (year/Year, starRating/StarRating,
		/// tvRating/TVRating), with one holding a string and the other an integer, so check which
		/// one a caller reads before changing either.
		/// </summary>
		public string   year         =       "";             // 5000 only
		public string   mpaaRating   =       "";             // 5000 only
		public int      Year         =        0;              // 32
		public int      Part         =        0;              // 16 (needed for taping multipart episodes)
		public int      TotalParts   =        0;              // 16 (needed for taping multipart episodes)
		public string   starRating   =       "";
		public bool     CC           =    false;
		public bool     Stereo       =    false;
		public bool     HDTV         =    false;
		public int      Repeat       =        0;
		public bool     Live         =    false;
		public bool     Taped        =    false;
		public string   tvRating     =       "";             // string conversion (up to Y14)
		public int      TVRating     =        0;              // 32
		public int      MovieRating  =        0;              // 32 (5000 only)
		public int      StarRating   =        0;              // 16 (5000 only)
		public string   review       =       "";             // Up to **** (5000 only)
		public string   ProgramID    =       "";             // 5000 only
		public int      tmsID        =        0;              // lets keep track of this
		public string   originalAirDate = "";                 // 5000 only
		public string   syndicatedEpisodeNumber = "";         // 5000 only
		public GuideEntry() {}
	}
}
