/*
 * Wraps device operations for a command-line front end, using a PoopliOptions configuration loaded
 * at construction. Send and SendRDDNSOverride find a source device by friendly name and have a
 * ReplayClient send a show to a recipient ISN; both return 0 on success and 1 otherwise. The
 * override variant first points rddnsip at the service's server when an IVSProvider plugin is
 * loaded. AutoAdd merges UPnP-discovered devices into the saved device list. The RDDNS methods
 * encrypt an ISN query, fetch it over HTTP, decrypt and parse the reply, and use two static error
 * fields to decide a single retry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Security.AccessControl;
using Poopli_DLL;
using IxteTix;
using IxteTix.Replay;
using IxteTix.Server;

namespace Poopli_CLI
{
    public class Poopli_CLI
    {
        /// <summary>
        /// Holds the loaded configuration, including the device list searched by both send methods
        /// and the rddnsip value; AutoAdd writes it back with SaveConfiguration.
        /// </summary>
        public PoopliOptions options;

        #region Public methods
        public Poopli_CLI()
        {
            options = new PoopliOptions();
            options.LoadConfiguration();
            
        }

        /// <summary>
        /// Differs from Send only in the plugin check that runs first; the rddnsip change is made
        /// in memory and is not saved here. An exception while checking plugins is written to the
        /// console, and the send still goes ahead.
        /// </summary>
        public Int32 SendRDDNSOverride(string fromDevice, string showID, string recipientISN)
        {
            IxteTixService.IxteTixLogger.Log(string.Format("Sending showID {0} from {1} to {2}...", showID, fromDevice, recipientISN));
            Int32 result = 0;
            try
            {
                for(int k = 0; k < ReplayNetworkServer.PluginsLoaded.Count ; k++ )
                {
                    if (ReplayNetworkServer.PluginsLoaded[k].ToString() == "IVSProvider")
                    {
                        options.Options.rddnsip = IxteTixService.config.wirnsip;
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("Send(): " + ex);
            }
            try
            {
                // The first device whose friendlyName equals fromDevice exactly, case included, is
                // used; no later device is tried even if the send fails.
                foreach (ReplayDevice replay in options.Options.rtvList.ReplayDevices)
                {
                    if (replay.friendlyName == fromDevice)
                    {
                        ReplayClient orv = new ReplayClient(replay);
                        IxteTixService.IxteTixLogger.Log(string.Format("Found {0}...", replay.friendlyName));
                        result = orv.IVSSend(recipientISN, showID);
                        // Only a result of 1 counts as failure; any other value from IVSSend, such
                        // as 0 or 2, is reported as success and returns 0.
                        if (result == 1)
                        {
                            IxteTixService.IxteTixLogger.Log("Error: Failed to send the show!");
                            return 1;
                        }
                        else
                        {
                            IxteTixService.IxteTixLogger.Log("Show successfully sent.");
                            return 0;
                        }
                   }
                }

                // if we ended up getting here, we didn't find the specified source ReplayTV

            }

            catch (Exception ex)
            { IxteTixService.IxteTixLogger.Log(ex.Message); }
            // Reached when no device matched or an exception was caught; the caller gets 1, the
            // same code as a failed send.
            return 1; 
        }


        public Int32 Send(string fromDevice, string showID, string recipientISN)
        {
            IxteTixService.IxteTixLogger.Log( string.Format("Sending showID {0} from {1} to {2}...", showID, fromDevice, recipientISN) );
            Int32 result = 0;
            try
            {
                foreach (ReplayDevice replay in options.Options.rtvList.ReplayDevices)
                {
                    if (replay.friendlyName == fromDevice)
                    {
                        ReplayClient orv = new ReplayClient(replay);
                        IxteTixService.IxteTixLogger.Log(string.Format("Found {0}...", replay.friendlyName));
                        result = orv.IVSSend(recipientISN, showID);
                        if (result == 1)
                        {
                            IxteTixService.IxteTixLogger.Log("Error: Failed to send the show!");
                            return 1;
                        }
                        else
                        {
                            IxteTixService.IxteTixLogger.Log("Show successfully sent.");
                            return 0;
                        }
                    }
                }

                // if we ended up getting here, we didn't find the specified source ReplayTV

            }
            catch (Exception ex)
            { IxteTixService.IxteTixLogger.Log(ex.Message); }
            return 1;
        }

        /// <summary>
        /// A discovery exception is logged and handled like finding nothing; the configuration is
        /// saved on both paths.
        /// </summary>
        public void AutoAdd()
        {
            IxteTixService.IxteTixLogger.Log("Sender Checking ReplayTVs...");
            SortedList RTVs = null;
            try
            {
               RTVs = ReplayUPnP.DiscoverRTVs();
            }
            catch (Exception ex)
            {
                IxteTixService.IxteTixLogger.Log("Exception: " + ex.Message);
            }

            if (RTVs == null)
            {
                options.SaveConfiguration();
                IxteTixService.IxteTixLogger.Log("Found 0 ReplayTVs on the local area network.");
                return;
            }

            // here's where we update our internal list with newly discovered ReplayDevice objects
            int count = 0;
            // The do-while runs once even if RTVs is empty: GetByIndex(0) then throws
            // ArgumentOutOfRangeException, which the general catch logs before the loop ends.
            do
            {
                try
                {
                    // A DuplicateIPException or any other failure for one device is logged, and
                    // the loop goes on to the next index.
                    options.Options.rtvList.AddDevice((ReplayDevice) RTVs.GetByIndex(count));
                }
                catch (DuplicateIPException ex)
                {
                    IxteTixService.IxteTixLogger.Log("DupIP Exception: " + ex.Message);
                }
                catch (Exception ex)
                {
                    IxteTixService.IxteTixLogger.Log("Exception: " + ex.Message);
                }
                count++;
            } while (count < RTVs.Count);

            options.SaveConfiguration();
            // The plural suffix is added only above one: 1 gives "ReplayTV", 3 gives "ReplayTVs",
            // and 0 gives "ReplayTV".
            IxteTixService.IxteTixLogger.Log(string.Format("Found {0} ReplayTV{1} on the local area network.", RTVs.Count, (RTVs.Count > 1 ? "s" : "")));
        }

        #endregion

        #region RDDNS

        /// <summary>
        /// Static fields written by every parse call and read by the lookup straight after, so
        /// concurrent lookups share them; a reply without ReplayError sets both to empty strings.
        /// </summary>
        private static string erRespType;
        private static string erRespId;
        /// <summary>
        /// Host used by both lookups; RDDNSLookup2 uses a non-empty server for that call only.
        /// </summary>
        private static string rddnsServer = "rddns-production.replaytv.net"; 
        /// <summary>
        /// A static initializer fills this array when the type is initialized, so the last entry
        /// holds config.wirnsip as it was at that moment.
        /// </summary>
        private static string[] RDDNSservers = new string[5] {"rddns-production.replaytv.net", 
                                                      "rddns-production-1.replaytv.net", 
                                                      "rddns-production-2.replaytv.net", 
                                                      "rddns-production-backup.replaytv.net",
                                                      IxteTixService.config.wirnsip};
        /// <summary>
        /// Returns true when the server answers with a ticket or with "ISN not found". Returns
        /// false on an error reply, an unrecognized reply or any exception. With final false, an
        /// error of type SERVER and id -1 causes one more lookup with final true, and that lookup's
        /// result replaces this one.
        /// </summary>
        public static Boolean RDDNSLookup(string isn, Boolean final)
        {
            Boolean retVal = false;
            try
            {
                // build the submitted content
                String content = "isn=" + isn;

                // perform encryption
                Byte[] cipherbits = ReplayCrypt.RDDNSEncrypt(content);

                // prep the content for the query string
                String q = ReplayHelper.ByteArrayToHexString(cipherbits).ToLower();

                // build the target uri
                String uri = string.Format("http://{0}/rd/servlet/gu?q={1}", rddnsServer, q);
                
                // get the response
                byte[] responseContent = HTTPClient.Get(uri);

                // parse the response contents
                retVal = ParseRDDNSResponse(responseContent);

                if (!final && erRespType.Equals("SERVER") && erRespId.Equals("-1"))
                {
                    // the server reported an error; retry the lookup once
                    retVal = RDDNSLookup(isn, true); 
                }
            }
            catch (Exception ex)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Splits the decrypted text on single spaces and reads fields by position. A reply with
        /// fewer than four tokens, or a token shorter than its skipped prefix, throws, and the
        /// lookup turns that exception into false.
        /// </summary>
        private static Boolean ParseRDDNSResponse(byte[] responseContent)
        {
            // decrypt the response
            Byte[] plainbits = ReplayCrypt.RDDNSDecrypt(responseContent);

            // convert response to string
            string output = Encoding.Default.GetString(plainbits);
                
            // check for presence of error condition
            if (output.IndexOf("ReplayError") >= 0)
            {
                string[] outputarray = output.Split(' ');
                string errorCode = outputarray[1].Substring(0).Trim('"');
                // Drops the first five characters of the third token and trims double quotes; for
                // example, five characters followed by "SERVER" in quotes yield SERVER.
                erRespType = outputarray[2].Substring(5).Trim('"');
                erRespId = outputarray[3].Substring(3).Trim('"');
            }
            else
            {
                erRespType = "";
                erRespId = "";
            }

            // find ticket
            if (output.IndexOf("UnitTicket") >= 0)
            {
                // The error fields are set before this check, so a reply holding both ReplayError
                // and UnitTicket returns true and can still trigger the retry in RDDNSLookup.
                string[] outputarray = output.Split(' ');
                string ticket = outputarray[1].Substring(4).Trim('"');
                string signature = outputarray[2].Substring(3).Trim('"');
                string timeout = outputarray[3].Substring(5).Trim('"');
                return true;
            }

            if (output.IndexOf("ISN not found") >= 0)
            {
                // server is up but there is no record of inputted isn
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty server uses rddnsServer; a null server throws NullReferenceException here,
        /// before the try, so the exception reaches the caller. Returns the parsed text, or null on
        /// an unrecognized reply or any exception.
        /// </summary>
        public static string RDDNSLookup2(string isn, Boolean final, string server)
        {
            string retVal = "";
            string host = rddnsServer;
            if (server.Length > 0)
            {
                host = server;
            }

            try
            {
                // build the submitted content
                String content = "isn=" + isn;

                // perform encryption
                Byte[] cipherbits = ReplayCrypt.RDDNSEncrypt(content);

                // prep the content for the query string
                String q = ReplayHelper.ByteArrayToHexString(cipherbits).ToLower();

                // build the target uri
                String uri = string.Format("http://{0}/rd/servlet/gu?q={1}", host, q);

                // get the response
                byte[] responseContent = HTTPClient.Get(uri);

                // parse the response contents
                retVal = ParseRDDNSResponse2(responseContent);

                // The retry goes to the same host.
                if (!final && erRespType.Equals("SERVER") && erRespId.Equals("-1"))
                {
                    // the server reported an error; retry the lookup once
                    retVal = RDDNSLookup2(isn, true, host);
                }
            }
            catch (Exception ex)
            {
                // Null, unlike the text results, marks a failed lookup or an unreadable reply.
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Reads the same token positions as ParseRDDNSResponse but returns text. Tokens two, three
        /// and four, with their first 4, 3 and 5 characters removed and quotes trimmed, become the
        /// ISN, IP and port in "ISN: … IP: … Port: …".
        /// </summary>
        private static string ParseRDDNSResponse2(byte[] responseContent)
        {
            // decrypt the response
            Byte[] plainbits = ReplayCrypt.RDDNSDecrypt(responseContent);

            // convert response to string
            string output = Encoding.Default.GetString(plainbits);

            // check for presence of error condition
            if (output.IndexOf("ReplayError") >= 0)
            {
                string[] outputarray = output.Split(' ');
                string errorCode = outputarray[1].Substring(0).Trim('"');
                erRespType = outputarray[2].Substring(5).Trim('"');
                erRespId = outputarray[3].Substring(3).Trim('"');
            }
            else
            {
                erRespType = "";
                erRespId = "";
            }

            // find ticket
            if (output.IndexOf("UnitTicket") >= 0)
            {
                string[] outputarray = output.Split(' ');
                string isnreturned = outputarray[1].Substring(4).Trim('"');
                string ip = outputarray[2].Substring(3).Trim('"');
                string port = outputarray[3].Substring(5).Trim('"');
                return string.Concat("ISN: ", isnreturned, " IP: ", ip, " Port: ", port);
            }

            if (output.IndexOf("ISN not found") >= 0)
            {
                // server is up but there is no record of inputted isn
                return "RDDNS Server up; ISN not found";
            }
            return null;
        }
        #endregion


    }
}
