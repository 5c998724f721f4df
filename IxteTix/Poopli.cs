using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml.XPath;

namespace IxteTix
{
    public class Poopli
    {
        public Poopli(){}

        /// <summary>
        /// Returns 1 on success and 0 on a failed upload or an unreadable XML file (a recorder
        /// with no guide yet), so BuildToDo goes on with the other recorders and the ToDo.
        /// </summary>
        public static int UploadToPoopli(string serialNumber, string replay){
            IxteTixService.IxteTixLogger.Log("Uploading ReplayGuide data to Poopli for: "+replay);
			//-------------------------------------------------
			// assumes that an XML file that contains information about your package exists.
            string filename = IxteTixService.aPath+"\\"+serialNumber+".xml";

            byte[] req;
            try {
                req = ReadFile(filename);
            }
            catch (Exception e) {
                IxteTixService.IxteTixLogger.Log(e.Message + "  Will try again later...");
                return 0;
            }
			//-------------------------------------------------
			return UploadData(
				"http://www.poopli.com/e1525/servlet/commServer?sn="+serialNumber, 
				req, replay);
        }

		private static int UploadData(string uri, byte[] data, string replay){
			// form post headers --
			string mimeType = "application/octet-stream";
			// The multipart boundary is taken from the current ticks so it is unlikely to appear
			// inside the XML.
			string boundary = "------------" + DateTime.Now.Ticks.ToString("x");
			
			HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uri);
			// important -- type should be multipart/form-data
			webrequest.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);

			webrequest.Method="POST";
			Stream postStream = null;
			try{				
				postStream = webrequest.GetRequestStream();
				//queue up boundary text...
				byte[] bytesToWrite = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
				postStream.Write(bytesToWrite, 0, bytesToWrite.Length);
				//queue up file mime type and fieldname...
				string dataString = string.Format("Content-Disposition: form-data; name=\"file\"; filename=\"{0}\"\r\nContent-Type: {1}\r\n\r\n", "PoopliUpload.XML", mimeType);
				byte[] bytes = Encoding.Default.GetBytes(dataString);
				postStream.Write(bytes, 0, bytes.Length);
				//queue up file...
				postStream.Write(data, 0, data.Length);
				//queue up closing boundary lines
				postStream.WriteByte(13);
				postStream.WriteByte(10);
				bytesToWrite = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
				postStream.Write(bytesToWrite, 0, bytesToWrite.Length);
				postStream.Close();
				postStream = null;
				// The response is fetched so the request is actually sent, and then closed to free
				// the connection.
				webrequest.GetResponse().Close();
			}
            catch (WebException)
            {
                IxteTixService.IxteTixLogger.Log("There were problems Pooping "+replay+"...  Will try again later...");
                return 0;
            }
            catch (Exception)
            {
                IxteTixService.IxteTixLogger.Log("There were problems Pooping "+replay+"...  Will try again later...");				
                return 0;
            }
			finally{
				if(postStream != null) postStream.Close();
			}
            
			IxteTixService.IxteTixLogger.Log("ReplayGuide data for "+replay+" successfully uploaded to Poopli.");
			return 1;
		}

		/// <summary>
		/// Reads the whole file with a single Read call. Any failure is rethrown with the file
		/// name, keeping the cause as the inner exception.
		/// </summary>
		public static byte[] ReadFile(string filename){
			byte[] bytes=null;
			FileStream fs = null;
			try	{
				fs = File.OpenRead(filename);
				bytes = new byte[fs.Length];
				fs.Read(bytes, 0, (int)fs.Length);
			}
			catch(Exception e){
				throw new Exception(string.Format("Error reading {0}!", filename), e);
			}
			finally{
				if (fs != null) fs.Close();
			}
			return bytes;
		}
		
		
    }
}
