// Stand-in for the outside Poopli Updater library: one ReplayTV unit (or DVArchive/IxteTix server),
// as found by discovery and kept as a <unit> of config.xml. In namespace IxteTix, where both
// IxteTix.exe and Poopli_CLI see it.
using System.Xml.Serialization;

namespace IxteTix
{
	public class ReplayDevice
	{
		[XmlAttribute] public string ip;
		[XmlAttribute] public string friendlyName;
		[XmlAttribute] public string serialNumber;
		[XmlAttribute] public string modelNumber;
		[XmlAttribute] public string isn;
		[XmlAttribute] public string port;
		[XmlAttribute] public string ivsNickname;
	}
}
