/*
 * Deserializes a listings download into the Xtvd object graph. Convert walks the reply nodes,
 * writes the message texts to a file, hands the xtvd node to XmlSerializer, and then swaps each
 * absent array for an empty one. The classes below map element and attribute names onto fields,
 * and most values are kept as text.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace IxteTix.DataDirect {
	/// <summary>
	/// Turns what xtvdWebService.download returns into an xtvd document. Every container and array
	/// is left non-null (empty when absent), because DoGuideUpdate indexes them without checks.
	/// </summary>
	public class DataDirectListings
	{
		public XtvdDocument xtvdDocument = new XtvdDocument();

		/// <summary>
		/// The result is the XmlNode[] of the rpc/encoded reply: &lt;messages&gt; and &lt;xtvd&gt;.
		/// Anything else throws, so the caller's restore and recovery run. The message texts go
		/// to aPath\zap2it.messages, one a line.
		/// </summary>
		public void Convert(object soapResult)
		{
			foreach(XmlNode node in (XmlNode[])soapResult)
			{
				if(node.LocalName == "messages")
				{
					// The file is overwritten, not appended, each time a messages node appears, in
					// the system's default encoding.
					StreamWriter sw = new StreamWriter(IxteTixService.aPath + "\\zap2it.messages", false, Encoding.Default);
					foreach(XmlNode message in node.ChildNodes)
					{
						sw.WriteLine(message.InnerText);
					}
					sw.Close();
				}
				else if(node.LocalName == "xtvd")
				{
					// The node must be an xtvd element in the namespace declared by XmlRoot on
					// Xtvd, or Deserialize throws. A later xtvd node would replace an earlier one.
					xtvdDocument.xtvd = (Xtvd)new XmlSerializer(typeof(Xtvd)).Deserialize(new XmlNodeReader(node));
				}
			}
			// A reply without an xtvd node leaves x null, so the next line throws.
			Xtvd x = xtvdDocument.xtvd;
			if(x.stations.station == null) x.stations.station = new Station[0];
			if(x.lineups.lineup == null) x.lineups.lineup = new Lineup[0];
			// Each foreach comes after the fill of its own array, because it needs a non-null
			// array to walk.
			foreach(Lineup l in x.lineups.lineup) if(l.map == null) l.map = new Map[0];
			if(x.schedules.schedule == null) x.schedules.schedule = new Schedule[0];
			if(x.programs.program == null) x.programs.program = new Program[0];
			if(x.genres.programGenre == null) x.genres.programGenre = new ProgramGenre[0];
			foreach(ProgramGenre g in x.genres.programGenre) if(g.genre == null) g.genre = new Genre[0];
			if(x.productionCrew.crew == null) x.productionCrew.crew = new Crew[0];
			foreach(Crew c in x.productionCrew.crew) if(c.member == null) c.member = new Member[0];
		}
	}

	public class XtvdDocument
	{
		public Xtvd xtvd;
	}

	[XmlRoot("xtvd", Namespace="urn:TMSWebServices")]
	public class Xtvd
	{
		/// <summary>
		/// The initializers create these containers even when their elements are missing from the
		/// reply; only the arrays inside them can come back null.
		/// </summary>
		public Stations stations = new Stations();
		public Lineups lineups = new Lineups();
		public Schedules schedules = new Schedules();
		public Programs programs = new Programs();
		public Genres genres = new Genres();
		public ProductionCrew productionCrew = new ProductionCrew();
	}

	public class Stations
	{
		[XmlElement("station")]
		public Station[] station;
	}

	public class Station
	{
		/// <summary>
		/// id is an attribute; the other station fields are child elements named like the fields.
		/// </summary>
		[XmlAttribute("id")]
		public string id;
		public string callSign;
		public string name;
		public string affiliate;
	}

	public class Lineups
	{
		[XmlElement("lineup")]
		public Lineup[] lineup;
	}

	public class Lineup
	{
		[XmlAttribute("name")]
		public string name;
		[XmlAttribute("type")]
		public string type;
		[XmlAttribute("device")]
		public string device;
		[XmlAttribute("postalCode")]
		public string postalCode;
		[XmlElement("map")]
		public Map[] map;
	}

	public class Map
	{
		[XmlAttribute("station")]
		public string station;
		[XmlAttribute("channel")]
		public string channel;
		[XmlAttribute("from")]
		public string from;
	}

	public class Schedules
	{
		[XmlElement("schedule")]
		public Schedule[] schedule;
	}

	public class Schedule
	{
		[XmlAttribute("program")]
		public string program;
		[XmlAttribute("station")]
		public string station;
		/// <summary>
		/// time and duration stay as text here. UnixTimeFromDataDirect and
		/// UnixTimeFromDataDirectDuration read these forms.
		/// </summary>
		[XmlAttribute("time")]
		public string time;
		[XmlAttribute("duration")]
		public string duration;
		[XmlAttribute("repeat")]
		public string repeat;
		[XmlAttribute("stereo")]
		public string stereo;
		[XmlAttribute("hdtv")]
		public string hdtv;
		[XmlAttribute("closeCaptioned")]
		public string closeCaptioned;
		[XmlAttribute("tvRating")]
		public string tvRating;
		public Part part;
	}

	public class Part
	{
		[XmlAttribute("number")]
		public string number;
		[XmlAttribute("total")]
		public string total;
	}

	public class Programs
	{
		[XmlElement("program")]
		public Program[] program;
	}

	public class Program
	{
		[XmlAttribute("id")]
		public string id;
		public string series;
		public string title;
		public string subtitle;
		public string description;
		public string mpaaRating;
		public string starRating;
		/// <summary>
		/// XmlSerializer matches names case-sensitively, so the element runTime needs this mapping
		/// to reach runtime; showType below works the same way.
		/// </summary>
		[XmlElement("runTime")]
		public string runtime;
		public string year;
		[XmlElement("showType")]
		public string showtype;
		public string colorCode;
		public string originalAirDate;
		public string syndicatedEpisodeNumber;
	}

	public class ProductionCrew
	{
		[XmlElement("crew")]
		public Crew[] crew;
	}

	public class Crew
	{
		[XmlAttribute("program")]
		public string program;
		[XmlElement("member")]
		public Member[] member;
	}
}
