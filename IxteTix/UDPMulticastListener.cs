/*
 * Advertises this server on the SSDP multicast group and answers searches there. StartServer
 * starts StartListener on its own thread; it joins the group and, for each datagram containing
 * "ssdp:discover" whose LOCATION host differs from the configured wirnsip address, sends three
 * NOTIFY messages. SendUPNPTimer sends one M-SEARCH and then repeats the three NOTIFYs on a static
 * timer. Send builds every message text on each call and picks one by name. The NOTIFYs point at
 * the XML built by DeviceDescription.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.Win32;

namespace IxteTix
{
    /// <summary>
    /// Group address and port are static and parsed once, so every instance and both the listener
    /// and Send use the same endpoint.
    /// </summary>
    public class UDPMulticastListener
    {
        // The SSDP group, "address:port" from the ssdpAddress setting; ReplayUPnP searches there too.
        private static readonly string[] ssdpAddress = IxteTixService.Setting("ssdpAddress", "239.255.255.250:1900").Split(':');
        /// <summary>
        /// Parsed during type initialization, so a malformed ssdpAddress setting fails the first
        /// use of this class rather than a later call.
        /// </summary>
        internal static readonly IPAddress ip = IPAddress.Parse(ssdpAddress[0]);
        /// <summary>
        /// A setting with no ':' leaves no second element, so this index throws during type
        /// initialization.
        /// </summary>
        internal static readonly int GroupPort = Convert.ToInt32(ssdpAddress[1]);
        public Thread upnpThread;
        /// <summary>
        /// Static and created only by SendUPNPTimer, so StopTimer must not run before it; each
        /// SendUPNPTimer call replaces the reference with a new timer.
        /// </summary>
        private static System.Timers.Timer upnpTimer = null;

        public UDPMulticastListener()
        {
        }

        /// <summary>
        /// The Device_Descr.xml that the announcements' LOCATION names: this server as a ReplayDevice of
        /// model 4998, named by the upnpHost setting, in the elements ReplayUPnP reads.
        /// </summary>
        public static string DeviceDescription()
        {
            // SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities, so any
            // upnpHost value stays inside the friendlyName and ivsNickname elements.
            string name = IxteTixService.Setting("upnpHost", "IxteTix");
            return "<?xml version=\"1.0\"?>\r\n<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
                "<deviceType>urn:replaytv-com:device:ReplayDevice:1</deviceType><friendlyName>" + System.Security.SecurityElement.Escape(name) +
                "</friendlyName><modelNumber>4998</modelNumber><serialNumber>" + IxteTixService.config.serialNumber +
                "</serialNumber><ivsPort>80</ivsPort><ivsNickname>" + System.Security.SecurityElement.Escape(name) +
                "</ivsNickname><UDN>uuid:" + IxteTixService.config.uuid + "</UDN></device></root>\r\n";
        }

        public void StartServer()
        {
            // A thread created this way is a foreground thread, so the blocking receive loop keeps
            // the process alive until it exits through an exception.
            upnpThread = new Thread(new ThreadStart(this.StartListener));
            upnpThread.Start();
        }

        public void StopServer()
        {
        }

        /// <summary>
        /// Sends a single search to the group at once; the periodic work is the three NOTIFYs in
        /// TriggerSendUPNP, not further searches.
        /// </summary>
        public void SendUPNPTimer()
        {
            // Triggered by timer plus active search
            Send("DiscoverMessage");

            // Every 5 minutes
            upnpTimer = new System.Timers.Timer();
            upnpTimer.Interval = 300000;
            upnpTimer.Enabled = true;
            // Elapsed runs on a thread-pool thread, and with the default AutoReset it fires every
            // interval until StopTimer.
            upnpTimer.Elapsed+=new System.Timers.ElapsedEventHandler(TriggerSendUPNP);
            upnpTimer.Start();
        }

        public void StopTimer()
        {
            upnpTimer.Stop();
        }
        
        /// <summary>
        /// Same three-message order as the reply to a search, but without the one-second wait
        /// first; each Send opens its own client.
        /// </summary>
        private void TriggerSendUPNP(object sender, System.Timers.ElapsedEventArgs eArgs)
        {
            Send("NotifyMessage1");
            Thread.Sleep(250);
            Send("NotifyMessage2");
            Thread.Sleep(250);
            Send("NotifyMessage3");
        }

        public void StartListener()
        {
            Socket listeningScoket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Outside Windows a socket bound to one address gets no datagrams sent to the group.
            IPEndPoint local = new IPEndPoint(IxteTixService.isWin32NT ? IPAddress.Parse(IxteTixService.config.wirnsip) : IPAddress.Any, GroupPort);

            try
            {
                // ReuseAddress is set before Bind so this socket can share port 1900 with other
                // SSDP listeners on the machine.
                listeningScoket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                listeningScoket.Bind(local);

                // Specify the UDP group address to join
                listeningScoket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(ip, IPAddress.Any));

                // One 1024-byte buffer is reused for every datagram; only the first received bytes
                // are decoded each time.
                byte[] message = new byte[1024];

                // The loop has no exit condition; any exception ends it, is logged below, and the
                // listener thread finishes.
                while (true)
                {
                    string foundIP = "";
                    bool isDiscoverRequest = false;
                    int received = listeningScoket.Receive(message);
                    
                    string guessAtMessageAsString = System.Text.Encoding.ASCII.GetString(message,0,received);
                    #region Decode avaliable info
                    int ipLength = 0;
                    if (guessAtMessageAsString != null)
                    {
                        // The header name is matched case-insensitively by upper-casing the whole
                        // message, but the "/Device_Descr.xml" search below is case-sensitive.
                        int IPfrom = guessAtMessageAsString.ToUpper().IndexOf("LOCATION:");
                        if (IPfrom >= 0)
                        {
                            IPfrom += 17;
                            // IndexOf accepts a start index equal to the length but throws beyond
                            // it, so this guard keeps a truncated header from raising.
                            if (IPfrom <= guessAtMessageAsString.Length)
                            {
                                // Despite its name, ipLength holds the index where
                                // "/Device_Descr.xml" starts, and the substring runs from IPfrom
                                // to there.
                                ipLength = guessAtMessageAsString.IndexOf("/Device_Descr.xml", IPfrom);
                                // IndexOf returns -1 when the path is absent, so foundIP is set
                                // only when a LOCATION header ends in this exact path.
                                if (ipLength > 0)
                                    foundIP = guessAtMessageAsString.Substring(IPfrom, ipLength - IPfrom);
                            }
                        }
                        // A match anywhere in the datagram counts, so a NOTIFY carrying this text
                        // is treated as a search too.
                        int Discover = guessAtMessageAsString.ToUpper().IndexOf("SSDP:DISCOVER");
                        if (Discover >= 0)
                        {
                            isDiscoverRequest = true;
                        }
                    }
                    #endregion

                    #region Decode why message arrived and act appropriately

                    #region Notify
                    if (isDiscoverRequest)
                    {
                        // We must ignore messages from oneself (this device will otherwise get into a loop)
                        if (foundIP != IxteTixService.config.wirnsip)
                        {
                            // The reply goes to the multicast group, not back to the sender, as
                            // three NOTIFYs 250 ms apart after a one-second wait.
                            Thread.Sleep(1000);
                            Send("NotifyMessage1");
                            Thread.Sleep(250);
                            Send("NotifyMessage2");
                            Thread.Sleep(250);
                            Send("NotifyMessage3");
                        }
                    }
                    #endregion
                }
                #endregion
            }
            catch (Exception ex)
            {
                IxteTixService.DebugLogger.Log("UPNP Listener(): " + ex.ToString());
            }
        }

        #region Send


        /// <summary>
        /// Any name other than the three checked below, including an unknown one, sends
        /// notifyMessage1.
        /// </summary>
        private void Send(string Response)
        {
            UdpClient client = new UdpClient();

            IPEndPoint groupEP = new IPEndPoint(ip,GroupPort);

            #region UDP Search messages
            string searchMessage;
            searchMessage = "M-SEARCH * HTTP/1.1\r\n";
            searchMessage += "Date: Thu, 01 Jan 1970 00:17:37 GMT\r\n";
            searchMessage += "Server: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\n";
            searchMessage += "HOST: 239.255.255.250:1900\r\n";
            searchMessage += "MAN: ssdp:discover\r\n";
            searchMessage += "MX: 10\r\n";
            searchMessage += "ST: urn:replaytv-com:device:ReplayDevice:1\r\n";
            searchMessage += "\r\n";
            #endregion

            #region UDP Notify Message 1
            string notifyMessage1;
            notifyMessage1 = "NOTIFY * HTTP/1.1\r\n";
            notifyMessage1 += "Date: Thu, 01 Jan 1970 00:17:37 GMT\r\n";
            notifyMessage1 += "Server: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\n";
            notifyMessage1 += "HOST: 239.255.255.250:1900\r\n";
            notifyMessage1 += "NTS: ssdp:alive\r\n";
            notifyMessage1 += "CACHE-CONTROL: max-age = 1830\r\n";
            notifyMessage1 += "LOCATION: http://" + IxteTixService.config.wirnsip + "/Device_Descr.xml\r\n";
            notifyMessage1 += "NT: upnp:rootdevice\r\n";
            notifyMessage1 += "USN: uuid:" + IxteTixService.config.uuid + "::" + "upnp:rootdevice\r\n";
            // Adding version to the UPNP message; other devices can use it later or does not care
            notifyMessage1 += "IXTETIX_VERSION: V" + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Major + "." +
                System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Minor + "." +
                System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Build + "." +
                System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Revision + "\r\n";
            notifyMessage1 += "\r\n";
            #endregion

            #region UDP Notify Message 2
            string notifyMessage2;
            notifyMessage2 = "NOTIFY * HTTP/1.1\r\n";
            notifyMessage2 += "Date: Thu, 01 Jan 1970 00:17:37 GMT\r\n";
            notifyMessage2 += "Server: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\n";
            notifyMessage2 += "HOST: 239.255.255.250:1900\r\n";
            notifyMessage2 += "NTS: ssdp:alive\r\n";
            notifyMessage2 += "CACHE-CONTROL: max-age = 1830\r\n";
            notifyMessage2 += "LOCATION: http://" + IxteTixService.config.wirnsip + "/Device_Descr.xml\r\n";
            // Message 2 announces the device by its uuid alone, while 1 and 3 announce the root
            // device and the ReplayDevice type.
            notifyMessage2 += "NT: " + "uuid:" + IxteTixService.config.uuid + "\r\n";
            notifyMessage2 += "USN: uuid:" + IxteTixService.config.uuid + "\r\n";
            notifyMessage2 += "\r\n";
            #endregion

            #region UDP Notify Message 3
            string notifyMessage3;
            notifyMessage3 = "NOTIFY * HTTP/1.1\r\n";
            notifyMessage3 += "Date: Thu, 01 Jan 1970 00:17:37 GMT\r\n";
            notifyMessage3 += "Server: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\n";
            notifyMessage3 += "HOST: 239.255.255.250:1900\r\n";
            notifyMessage3 += "NTS: ssdp:alive\r\n";
            notifyMessage3 += "CACHE-CONTROL: max-age = 1830\r\n";
            notifyMessage3 += "LOCATION: http://" + IxteTixService.config.wirnsip + "/Device_Descr.xml\r\n";
            notifyMessage3 += "NT: urn:replaytv-com:device:ReplayDevice:1\r\n";
            notifyMessage3 += "USN: uuid:" + IxteTixService.config.uuid + "::urn:replaytv-com:device:ReplayDevice:1\r\n";
            notifyMessage3 += "\r\n";
            #endregion

            string whatMessage = notifyMessage1;
            if (Response == "NotifyMessage2")
            {
                whatMessage = notifyMessage2;
            }
            else if (Response == "NotifyMessage3")
            {
                whatMessage = notifyMessage3;
            }
            else if (Response == "DiscoverMessage")
            {
                whatMessage = searchMessage;
            }
            try
            {
                // Encoding.Default follows the platform's default text encoding, while received
                // datagrams are decoded as ASCII.
                byte[] bytes = Encoding.Default.GetBytes(whatMessage);
                // The datagram goes to the endpoint parsed from the ssdpAddress setting; the HOST
                // header text is fixed and separate from it.
                client.Send(bytes, bytes.Length, groupEP);
                client.Close();
            }
            catch (Exception ex)
            {
                IxteTixService.DebugLogger.Log("UPNP Send(): " + ex.ToString());
            }
        }
        #endregion
    }
}
