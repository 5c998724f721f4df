/*
 * Defines a record of guide fields with empty or zero defaults, and a comparer that orders these
 * records by their Time field compared as text rather than as numbers.
 */
using System;
using System.Data.SqlClient;

namespace IxteTix
{
	public class myGuideSort : System.Collections.IComparer 
	{
		public myGuideSort()
		{
		}
	
		int System.Collections.IComparer.Compare(object x, object y)
		{
			// Both arguments must be GuideEntry objects; any other type throws
			// InvalidCastException.
			GuideEntry e = (GuideEntry)x;
			GuideEntry f = (GuideEntry)y;

  	        // Each Time becomes a doubled string, so 1000 gives "10001000" and 900 gives "900900";
  	        // '1' sorts before '9', putting 1000 first.
  	        return 	(((e.Time).ToString() + (e.Time).ToString()).CompareTo((f.Time).ToString()+((f.Time).ToString())));
		}
	}

	class GuideEntry 
	{
		public int Time=0;
		public int Duration=0;
		public string Title="";
		public string EpTitle="";
		public string Description="";
		public string Actors="";
		public string Guests="";
		public string Categories="";
		public string Producer="";
		public string Director="";
		public short Year=0;
		public int Part=0;
		public int TotalParts=0;
		public bool CC=false;
		public bool Stereo=false;
		public bool HDTV=false;
		public int Repeat=0;
		public bool Live=false;
		public bool Taped=false;
		public int TVRating=0;
		public short MovieRating=0;
		public short StarRating=0;
		public string review="";
		public string originalAirDate="";
		public string syndicatedEpisodeNumber="";
	}
}
