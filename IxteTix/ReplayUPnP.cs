using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace IxteTix
{
    /// <summary>
    /// Finds ReplayTVs, DVArchive and IxteTix servers by SSDP at the group UDPMulticastListener uses.
    /// </summary>
    public class ReplayUPnP
    {
        private const string ReplayDeviceType = "urn:replaytv-com:device:ReplayDevice:1";

        /// <summary>
        /// Sends one M-SEARCH and, for 5 seconds, takes the unicast replies and the NOTIFY messages
        /// (servers answer a search with NOTIFYs) of ReplayDevices. Then each LOCATION's description
        /// becomes a ReplayDevice, keyed by IP. Returns null when nothing answers.
        /// </summary>
        public static SortedList DiscoverRTVs()
        {
            SortedList rtvs = new SortedList();
            SortedList locations = new SortedList();
            IPEndPoint groupEP = new IPEndPoint(UDPMulticastListener.ip, UDPMulticastListener.GroupPort);
            ArrayList sockets = new ArrayList();

            Socket search = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            search.Bind(new IPEndPoint(IPAddress.Any, 0));
            sockets.Add(search);
            // NOTIFYs go to the group's port, so a second socket joins the group there.
            if ((groupEP.Address.GetAddressBytes()[0] & 0xF0) == 0xE0)
            {
                Socket notify = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                notify.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                notify.Bind(new IPEndPoint(IPAddress.Any, groupEP.Port));
                notify.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(groupEP.Address, IPAddress.Any));
                sockets.Add(notify);
            }
            try
            {
                byte[] searchMessage = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: " + groupEP + "\r\nMAN: \"ssdp:discover\"\r\nMX: 3\r\nST: " + ReplayDeviceType + "\r\n\r\n");
                search.SendTo(searchMessage, groupEP);

                byte[] message = new byte[2048];
                DateTime end = DateTime.Now.AddSeconds(5);
                while (DateTime.Now < end)
                {
                    ArrayList ready = new ArrayList(sockets);
                    Socket.Select(ready, null, null, 200000);
                    foreach (Socket socket in ready)
                    {
                        string text = Encoding.ASCII.GetString(message, 0, socket.Receive(message));
                        string location = Header(text, "LOCATION");
                        if (text.IndexOf(ReplayDeviceType) < 0 || location == null || text.StartsWith("M-SEARCH"))
                        {
                            continue;
                        }
                        locations[new Uri(location).Host] = location;
                    }
                }
            }
            finally
            {
                foreach (Socket socket in sockets)
                {
                    socket.Close();
                }
            }
            // The descriptions are read after the search, so a slow one costs no answer.
            foreach (DictionaryEntry unit in locations)
            {
                // A unit whose description cannot be read is left out, not the search.
                try
                {
                    rtvs.Add(unit.Key, ReadDevice((string)unit.Value, (string)unit.Key));
                }
                catch (Exception)
                {
                }
            }
            return rtvs.Count > 0 ? rtvs : null;
        }

        private static string Header(string message, string name)
        {
            foreach (string line in message.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().ToUpper() == name)
                {
                    return line.Substring(colon + 1).Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Reads Device_Descr.xml: the UPnP elements friendlyName, modelNumber and serialNumber, and
        /// isn, ivsPort and ivsNickname for the IVS identity.
        /// </summary>
        private static ReplayDevice ReadDevice(string location, string ip)
        {
            XmlDocument description = new XmlDocument();
            description.Load(location);
            ReplayDevice rtv = new ReplayDevice();
            rtv.ip = ip;
            rtv.friendlyName = Element(description, "friendlyName");
            rtv.modelNumber = Element(description, "modelNumber");
            rtv.serialNumber = Element(description, "serialNumber");
            rtv.isn = Element(description, "isn");
            rtv.port = Element(description, "ivsPort");
            rtv.ivsNickname = Element(description, "ivsNickname");
            return rtv;
        }

        private static string Element(XmlDocument description, string name)
        {
            XmlNodeList nodes = description.GetElementsByTagName(name);
            return nodes.Count > 0 ? nodes[0].InnerText.Trim() : "";
        }
    }
}
