/*
 * Holds one show's values in public fields, filled once by the constructor and read by whatever
 * builds the guide. Most arguments are copied unchanged; only the station ID and name may be
 * replaced.
 */
namespace IxteTix.Replay {
    /// <summary>
    /// Plain holder for one show's fields as passed toward GetReplayShows.
    /// </summary>
    public class ReplayShowEntry {
        public int ReplayChannelID;
        public string ReplayChannelName;
        public int EventTime;
        public int Seconds;
        public int Duration;
        public int ShowID;
        public string Title;
        public string Episode;
        public string Description;
        public string Actors;
        public string Guests;
        public string Suzuki;
        public string Producer;
        public string Director;
        public string Quality;
        public int GOPCount;
        public int IndexSize;
        public long MpegSize;
        public int Tuning;
        public int TmsID;
        public string StationID;
        public string StationName;
        /// <summary>
        /// The constructor never sets this field, so it stays 0 unless a caller assigns it.
        /// </summary>
        public int MpaaRating;
        public int TvRating;

        /// <summary>
        /// stationName comes before stationID here, the same order GetReplayShows uses, so swapping
        /// the two arguments would pass compile checks silently.
        /// </summary>
        public ReplayShowEntry(int ReplayChannelID, string ReplayChannelName, int EventTime, int Seconds, int Duration, int ShowID, string Title, 
            string Episode, string Description, string Actors, string Guests, string Suzuki, string Producer, string Director, string Quality, 
            int GOPCount, int IndexSize, long MpegSize, int tuning, int tmsID, string stationName, string stationID, int tvRating) {
        
            // These parameters share their fields' names, so this. is needed; without it each line
            // would assign the parameter to itself and leave the field at its default.
            this.ReplayChannelID = ReplayChannelID;
            this.ReplayChannelName = ReplayChannelName;
            this.EventTime = EventTime;
            this.Seconds = Seconds;
            this.Duration = Duration;
            this.ShowID = ShowID;
            this.Title = Title;
            this.Episode = Episode;
            this.Description = Description;
            this.Actors = Actors;
            this.Guests = Guests;
            this.Suzuki = Suzuki;
            this.Producer = Producer;
            this.Director = Director;
            this.Quality = Quality;
            this.GOPCount = GOPCount;
            this.IndexSize = IndexSize;
            this.MpegSize = MpegSize;
            // From here on the parameters are lowercase, so the bare names refer to fields.
            Tuning = tuning;
            TmsID = tmsID;
            // A null or empty station ID or name falls back to "IxteTix", so the string copies in
            // Channel always have a value. That value fits both the 16-byte and 32-byte slots.
            if ((stationID != null) && (stationID.Length > 0))
            {
                StationID = stationID;
            }
            else
            {
                // If this is passed on as the station ID, it does not start with "Line", so
                // GetReplayShows treats the show as tuned even when tuning is 65535.
                StationID = "IxteTix";
            }
            if ((stationName != null) && (stationName.Length > 0))
            {
                StationName = stationName;
            }
            else
            {
                StationName = "IxteTix";
            }
            TvRating = tvRating;
                    
        }
    }
}
