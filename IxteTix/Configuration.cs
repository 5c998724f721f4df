/*
 * Loads every setting from one registry key into public fields in the constructor, and Save writes
 * all of them back in one pass; in between, the rest of the service reads and changes the fields
 * directly. Every value is stored as text: booleans in lowercase, the day count in decimal and the
 * account lists joined by '|'. The constructor's conversions therefore read back exactly what Save
 * writes.
 */
using System;
using System.Net;
using Microsoft.Win32;

namespace IxteTix
{
	/// <summary>
	/// A typed view of HKLM\Software\IxteTix\configuration. An absent value takes the default the tray
	/// program writes. The DataDirect accounts are kept in one value each, separated by '|'.
	/// </summary>
	public class Configuration
	{
		public string wirnsip;
		public string ispport;
		public bool upnpServer;
		public string uuid;
		public string StreamPort;
		public bool backupDB;
		public string[] datadirectlogin;
		public string[] datadirectpassword;
		public int datadirectdays;
		public bool configured;
		public bool dopoopli;
		public string serialNumber;
		public string dnsserver;
		public bool awayMode;
		public bool showPriorities;
		public bool DoServeGuideData;
		public bool ServeMaxAvailDescription;
		public bool ServeMaxDescription;

		public Configuration()
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\configuration");
			wirnsip = Get(key, "wirnsip", null);
			// When the value is absent, the address used is the first one the resolver lists for
			// this machine's own host name. It stays in memory only until Save stores it.
			if (wirnsip == null)
			{
				wirnsip = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
			}
			ispport = Get(key, "ispport", "0");
			// Convert.ToBoolean accepts "true" or "false" in any letter case and throws on other
			// text, so a hand-edited "1" stops construction.
			upnpServer = Convert.ToBoolean(Get(key, "upnpServer", "false"));
			// The uuid and serial defaults are generated anew on each construction, so they only
			// stay the same across restarts once Save has stored them.
			uuid = Get(key, "uuid", Guid.NewGuid().ToString());
			StreamPort = Get(key, "StreamPort", "");
			backupDB = Convert.ToBoolean(Get(key, "backupDB", "false"));
			// Split always yields at least one element: an absent value gives one "" entry, and
			// "a|b" gives two. Join in Save restores the same text.
			datadirectlogin = Get(key, "datadirectlogin", "").Split('|');
			datadirectpassword = Get(key, "datadirectpassword", "").Split('|');
			datadirectdays = Convert.ToInt32(Get(key, "datadirectdays", "12"));
			configured = Convert.ToBoolean(Get(key, "configured", "false"));
			dopoopli = Convert.ToBoolean(Get(key, "dopoopli", "false"));
			// Next(0, 9999999) gives 0 to 9999998, padded to seven digits: 42 becomes "0000042".
			serialNumber = Get(key, "serialNumber", "RTV5516A5AA" + new Random().Next(0, 9999999).ToString("0000000"));
			dnsserver = Get(key, "dnsserver", "");
			awayMode = Convert.ToBoolean(Get(key, "awayMode", "false"));
			showPriorities = Convert.ToBoolean(Get(key, "showPriorities", "false"));
			DoServeGuideData = Convert.ToBoolean(Get(key, "DoServeGuideData", "true"));
			ServeMaxAvailDescription = Convert.ToBoolean(Get(key, "ServeMaxAvailDescription", "false"));
			ServeMaxDescription = Convert.ToBoolean(Get(key, "ServeMaxDescription", "false"));
			key.Close();
		}

		private static string Get(RegistryKey key, string name, string defaultValue)
		{
			// The default is used only for a missing value. A value of a non-string registry type
			// makes the cast throw.
			return (string)key.GetValue(name, defaultValue);
		}

		public void Save()
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\configuration");
			key.SetValue("wirnsip", wirnsip);
			key.SetValue("ispport", ispport);
			key.SetValue("upnpServer", upnpServer.ToString().ToLower());
			key.SetValue("uuid", uuid);
			key.SetValue("StreamPort", StreamPort);
			key.SetValue("backupDB", backupDB.ToString().ToLower());
			key.SetValue("datadirectlogin", string.Join("|", datadirectlogin));
			key.SetValue("datadirectpassword", string.Join("|", datadirectpassword));
			key.SetValue("datadirectdays", datadirectdays.ToString());
			key.SetValue("configured", configured.ToString().ToLower());
			key.SetValue("dopoopli", dopoopli.ToString().ToLower());
			key.SetValue("serialNumber", serialNumber);
			key.SetValue("dnsserver", dnsserver);
			key.SetValue("awayMode", awayMode.ToString().ToLower());
			key.SetValue("showPriorities", showPriorities.ToString().ToLower());
			key.SetValue("DoServeGuideData", DoServeGuideData.ToString().ToLower());
			key.SetValue("ServeMaxAvailDescription", ServeMaxAvailDescription.ToString().ToLower());
			key.SetValue("ServeMaxDescription", ServeMaxDescription.ToString().ToLower());
			key.Close();
		}
	}
}
