// Stand-in for the outside Poopli Updater library: its options, kept in <WorkingDir>/config.xml
// (the <poopli_updater> file IxteTixService.WriteConfigXMLFile writes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using IxteTix;

namespace Poopli_DLL
{
	[XmlRoot("poopli_updater")]
	public class Options
	{
		[XmlElement("devices")] public DeviceList rtvList = new DeviceList();
		public int updateFrequency = 14400000;
		public bool startHidden = false;
		public string rddnsip = "";
	}

	public class DeviceList
	{
		[XmlElement("unit")] public List<ReplayDevice> ReplayDevices = new List<ReplayDevice>();

		public void AddDevice(ReplayDevice device)
		{
			foreach (ReplayDevice known in ReplayDevices)
			{
				if (known.ip == device.ip)
				{
					throw new DuplicateIPException(device.friendlyName + " has the IP of " + known.friendlyName + ": " + device.ip);
				}
			}
			ReplayDevices.Add(device);
		}
	}

	public class DuplicateIPException : Exception
	{
		public DuplicateIPException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// One Options object for the whole process: ReplayClient reads rddnsip from it.
	/// </summary>
	public class PoopliOptions
	{
		internal static Options shared = new Options();
		private static XmlSerializer serializer = new XmlSerializer(typeof(Options));

		public Options Options
		{
			get { return shared; }
		}

		private static string FileName()
		{
			return Path.Combine(PoopliHelper.workingDir, "config.xml");
		}

		/// <summary>
		/// Keeps the current options when there is no config.xml yet.
		/// </summary>
		public void LoadConfiguration()
		{
			if (File.Exists(FileName()))
			{
				using (FileStream file = File.OpenRead(FileName()))
				{
					shared = (Options) serializer.Deserialize(file);
				}
			}
		}

		public void SaveConfiguration()
		{
			using (FileStream file = File.Create(FileName()))
			{
				serializer.Serialize(file, shared);
			}
		}
	}
}
