/*
 * Plain data holders for pay-per-view listings with public fields and no methods: a PPVEpisode
 * ties a channel, date, start time, duration and program id to PPVPrograms details and to a
 * PPVStations number and call sign.
 */
using System.Timers;
using System.ServiceProcess;
using System.Web.Services;
using Finisar.SQLite;

namespace IxteTix.PPV.DirecTV
{
    public class PPVEpisode
	{
		public string sChannel;
		public string sDate;
		public string sStartTime;
		public string sDuration;
		public string sProgramID;
		public PPVPrograms	Program;
		public PPVPrograms sEPGID;
		public PPVStations	Station;
    }

    public class PPVPrograms
	{
		public string sProgramID;
		public string sEPGID;
		public string sTitle;
        public string sCategories;
        public string sProgramYear;
        public string sActors;
        public string sDescription;
		public string sStars;
    }

	public class PPVStations
	{
		public string sStationNum;
		public string sStationCallSign;
	}
}
