/*
 * Maps a listings document rooted at "tv" to classes for XmlSerializer, which reads and writes
 * them through their public fields and properties. Listings keeps channels and programmes in two
 * ArrayLists. The serializer reaches those lists only through typed array properties: setting an
 * array refills a list, and reading returns a copy. GetChannelTuningByChannelID searches the
 * channel list by id.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;

namespace IxteTix.Xmltv {
	/// <summary>
	/// The XmlSerializer root for the listings document. Channel and programme elements repeat
	/// directly under it.
	/// </summary>
	[XmlRoot("tv")]
	public class Listings {
		/// <summary>
		/// Created in the constructor and never replaced, so the getters below never meet a null
		/// list.
		/// </summary>
		private ArrayList channelList;
		private ArrayList programmeList;
		
		/// <summary>
		/// The getter returns a copy, so changes to the array do not reach the list. A null
		/// assignment keeps the old list.
		/// </summary>
		[XmlElement("channel")]
		public Channel[] Channels {
			get {
				// An empty list gives an empty array, not null.
				Channel[] arr = new Channel[ channelList.Count ];
				channelList.CopyTo(arr);
				
				return arr;
			}
			set {
				if (value == null) return;
				Channel[] ChannelList = value;
				// Clearing first makes the assigned array replace the contents rather than append
				// to them; duplicate entries are kept as given.
				channelList.Clear();
				foreach (Channel w in ChannelList) {
					channelList.Add( w );
				}
			}
		}

		/// <summary>
		/// Follows the same copy-on-get and ignore-null-on-set rules as Channels.
		/// </summary>
		[XmlElement("programme")]
		public Programme[] Programs {
			get {
				Programme[] arr = new Programme[ programmeList.Count ];
				programmeList.CopyTo(arr);
				
				return arr;
			}
			set {
				if (value == null) return;
				Programme[] ProgList = value;
				programmeList.Clear();
				foreach (Programme w in ProgList) {
					programmeList.Add( w );
				}
			}
		}

		/// <summary>
		/// Reads the count straight from the list, without building the copy that Programs returns.
		/// </summary>
		public int ProgrammeSize {
			get {
				return programmeList.Count;
			}
		}

		public int ChannelSize {
			get {
				return channelList.Count;
			}
		}

		/// <summary>
		/// The tuning is the first space-separated word of the display name. Returns null when no
		/// channel id matches.
		/// </summary>
		public string GetChannelTuningByChannelID(string channelId) {
			// For example, a display name of "7 KABC" splits into "7" and "KABC", and "7" is
			// returned; a name with no space is returned whole.
			Channel[] arr = new Channel[ channelList.Count ];
			channelList.CopyTo(arr);
			
			// With duplicate ids, the first channel in list order wins.
			foreach (Channel w in arr) {
				// Throws if a channel was deserialized without an id attribute.
				if (w.channelId.Equals(channelId)) {
					string[] x = w.displayName.Split(' ');
					return x[0];
				}
			}
			return null;
		}

		/// <summary>
		/// The serializer needs this parameterless constructor.
		/// </summary>
		public Listings() {
			channelList = new ArrayList();
			programmeList = new ArrayList();
		}
	}

	public class Channel {
		/// <summary>
		/// When an element is absent, the serializer leaves the field at its default: 0 for the
		/// ints, null for the strings.
		/// </summary>
		[XmlElement("tmsid")]
		public int tmsid;
		[XmlElement("channel-number")]
		public int channelnumber;
		[XmlElement("channel-callletters")]
		public string callsign;
		[XmlElement("display-name")]
		public string displayName;
		[XmlAttribute("id")]
		public string channelId;
		
		public Channel() {}
		public Channel(string DisplayName, string ChannelId, int TmsId, int ChannelNumber, string CallSign) { 
			displayName = DisplayName;
			channelId = ChannelId;
			tmsid = TmsId;
			channelnumber = ChannelNumber;
			callsign = CallSign;
		}
	}

	public class Programme
	{
		/// <summary>
		/// Start and stop times are kept as the raw attribute text, with no parsing.
		/// </summary>
		[XmlAttribute("start")]
		public string startTime;
		[XmlAttribute("stop")]
		public string stopTime;
		[XmlAttribute("channel")]
		public string channelId;

		//Elements
		[XmlElement("title")]
		public string programmeTitle;
		[XmlElement("sub-title")]
		public string episodeTitle;
		/// <summary>
		/// Non-string elements must parse as int, or deserialization fails.
		/// </summary>
		[XmlElement("tivo_prog_id")]
		public int programId;
		[XmlElement("tivo_series_id")]
		public int seriesId;
		[XmlElement("tivo_db_key")]
		public string dbKey;
		[XmlElement("desc")]
		public string programmeDescription;
		[XmlElement("credits")]
		public Credits credits;
		[XmlElement("category")]
		public string programmeCategory;
		[XmlElement("video")]
		public Video video;
		[XmlElement("audio")]
		public Audio audio;
		[XmlElement("previously-shown")]
		public string previouslyShown;
		[XmlElement("subtitles")]
		public Subtitles subtitles;
		/// <summary>
		/// Because XmlElement sits on an array, each rating element repeats directly under
		/// programme, with no wrapper element.
		/// </summary>
		[XmlElement("rating")]
		public Rating[] rating;
		[XmlElement("starRating")]
		public StarRating starrating;
		[XmlElement("year")]
		public string year;
		
		public Programme() {}
		public Programme(string StartTime, string StopTime, string ChannelId, string ProgrammeTitle, string EpisodeTitle, string ProgrammeDescription, string ProgrammeCategory) {
			startTime = StartTime; 
			stopTime = StopTime; 
			channelId = ChannelId;
			programmeTitle = ProgrammeTitle;
			episodeTitle = EpisodeTitle;
			programmeDescription = ProgrammeDescription;
			programmeCategory = ProgrammeCategory;
		}
	}

	public class Credits {
		[XmlElement("director")]
		public string director;
		/// <summary>
		/// Each actor is its own repeated element inside credits.
		/// </summary>
		[XmlElement("actor")]
		public string[] actor;
		public Credits() {}
	}

	public class Audio
	{
		[XmlElement("stereo")]
		public string stereo;
		public Audio() {}
	}

	public class Video
	{
		[XmlElement("aspect")]
		public string aspect;
		public Video() {}
	}

	public class Subtitles
	{
		[XmlAttribute("type")]
		public string type;
		public Subtitles() {}
	}

	public class Rating
	{
		/// <summary>
		/// The rating system comes from an attribute, while its value is a child element.
		/// </summary>
		[XmlAttribute("system")]
		public string system;
		[XmlElement("value")]
		public string value;
		public Rating() {}
	}
	
	public class StarRating
	{
		[XmlElement("value")]
		public string value;
		public StarRating() {}
	}

}
