/*
 * Two handlers each take a query string of name=value pairs joined by '&' and return a string.
 * DoGuideImage uses the pairs to choose a GIF embedded in the calling assembly and returns its
 * bytes as a string. DoSlotRecord builds a 144-character record request from the slot data and the
 * quality. It sends that request to the IP of the replay chosen by replayid and turns the reply
 * into an HTML message. Neither handler keeps state between calls.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Reflection;
using System.Net;

namespace IxteTix
{
    public partial class GuideServerPlugin
    {
        /// <summary>
        /// Any failure to find or read the resource leaves imageData empty, so the method returns
        /// an empty string.
        /// </summary>
        private string DoGuideImage(string requestValues)
        {
            string requestImageColor = "red";
            string requestImageType = "single";
            string requestImageOpen = "";
            
            byte [] imageData = new byte[0];

            if (requestValues != null)
            {
                // Names other than color, type and open are ignored, and if a name appears more
                // than once, its last value wins.
                foreach (string currentValue in requestValues.Split('&'))
                {
                    string[] currentName = currentValue.Split('=');

                    switch (currentName[0])
                    {
                        case "color":
                            requestImageColor = currentName[1];
                            break;
                        case "type":
                            requestImageType = currentName[1];
                            break;
                        case "open":
                            requestImageOpen = currentName[1];
                            break;
                    }
                }
            }

            try
            {
                #region Get the image file from the assembly
                Assembly thisExe = System.Reflection.Assembly.GetCallingAssembly();

                // The open part is used only when it has more than one character: color blue and
                // type single give "blue.single.gif", while open "left" with the default color and
                // type gives "red.single.left.gif".
                string imgFilename =
                    requestImageColor + "." +
                    requestImageType + (requestImageOpen.Length>1 ? "." + requestImageOpen : null) + ".gif";

                BinaryReader imageReader = new BinaryReader(thisExe.GetManifestResourceStream(imgFilename));
                #endregion

                // At most 8192 bytes are read, so a larger image is cut short.
                imageData = imageReader.ReadBytes(8192);
                imageReader.Close();
            }
            catch (Exception)
            {
            }

            // convert to string, return
            return Encoding.Default.GetString(imageData);
        }

        /// <summary>
        /// A null query string and slot data shorter than 144 characters both return the same
        /// plain-text error.
        /// </summary>
        private string DoSlotRecord(string requestValues)
        {
            string programId = "";
            string replayId = "";
            int quality = 0;

            // collect slotdata
            if (requestValues != null)
            {
                foreach (string currentValue in requestValues.Split('&'))
                {
                    string[] currentName = currentValue.Split('=');

                    switch (currentName[0])
                    {
                        case "slotdata":
                            programId = currentName[1];
                            break;
                        case "quality":
                            // A quality that is not a whole number throws here, before the try
                            // block, so the caller receives the exception.
                            quality = int.Parse(currentName[1]);
                            break;
                        case "replayid":
                            replayId = HttpUtility.UrlDecode(currentName[1]);
                            break;
                    }
                }
            }
            else
            {           // no slotdata
                return "ERROR: No slotdata passed to DoSlotRecord()";
            }

            // truncate slotdata to 144 chars
            if (programId.Length < 144)
            {
                return "ERROR: No slotdata passed to DoSlotRecord()";
            }
            // Characters past the first 144 are dropped before the quality is written in.
            programId = programId.Substring(0, 144);

            // Characters 48 to 55 are replaced by the quality as eight lowercase hex digits, so
            // the length stays 144: a quality of 255 becomes "000000ff".
            programId = programId.Substring(0, 48) + String.Format("{0:x" + 8 + "}", quality) + programId.Substring(56);

            // get ip of the replay
            string replayIP = ((Replay.ReplayType)IxteTixService.replays[replayId]).ip;

            // make request for slot data
            byte[] data = new byte[0];

            StringBuilder query = new StringBuilder();
            // The record request is put into the URL as it stands, without URL encoding.
            query.AppendFormat("http://{0}/http_replay_guide-record_show?record_request={1}", replayIP, programId);
            
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(query.ToString());
                request.Method = "GET";

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // With a known positive length the body is read as raw bytes, and otherwise it is
                // read as text.
                if (response.ContentLength > 0)
                {
                    Stream responseStream = response.GetResponseStream();

                    Byte[] readBuffer = new Byte[4096];

                    long totalBytesRead = 0;

                    // Each read asks for at most 4096 bytes and no more than is still missing, so
                    // the loop stops at ContentLength or when the stream ends early.
                    while (totalBytesRead < response.ContentLength)
                    {
                        // Because of network streaming, we try and download the entirity of the file
                        // and ensure we get it all via the loop; this amount is what was actually downloaded
                        int bytesRead = responseStream.Read(readBuffer, 0, (int)Math.Min(readBuffer.Length, response.ContentLength - totalBytesRead));

                        if (bytesRead <= 0)
                        {
                            break;
                        }

                        // Increment total
                        totalBytesRead += bytesRead;

                        // Expand the passed in array type, and add the buffer bytes to the end
                        data = GrowArray(data, bytesRead);
                        // The new bytes go into the last bytesRead slots of data, which matches
                        // the existing comment that GrowArray lengthens data by that count.
                        Array.Copy(readBuffer, 0, data, data.Length - bytesRead, bytesRead);
                    }
                }
                else
                {
                    // if there were problems, the ReplayTV says what the problem was in the webpage
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    string responseString = reader.ReadToEnd();
                    data = GrowArray(data, responseString.Length);
                    // The text is stored as ASCII bytes so the success check below can search it
                    // the same way as a raw body.
                    Array.Copy(Encoding.ASCII.GetBytes(responseString), 0, data, data.Length - responseString.Length, responseString.Length);
                }
                response.Close();

                // The show counts as scheduled only if the reply contains "record_result=0x0", and
                // any other reply gives the error page.
                if (Encoding.Default.GetString(data).IndexOf("record_result=0x0") > -1)
                {
                    return "<HTML><FONT FACE=\"Verdana\">Show successfully added to the replay.</FONT></HTML>";
                }
                else
                {
                    return "<HTML><FONT FACE=\"Verdana\">There was an error scheduling the show.</FONT></HTML>";
                }
            }
            catch (Exception)
            {
                // Any exception while sending the request or reading the reply ends here, and the
                // URL is HTML-encoded so it shows in the page as plain text.
                return "<HTML><FONT FACE=\"Verdana\">ERROR: Error while contacting the ReplayTV Unit: " +
                    HttpUtility.HtmlEncode(query.ToString()) + ".</HTML>";
            }
        }
    }
}
