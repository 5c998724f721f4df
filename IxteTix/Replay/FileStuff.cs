/*
 * Downloads files from a Replay unit over its HTTP file-system interface, and also asks the unit
 * for a file's size and its volume figures and deletes shows. The constructors store file, unit
 * address and name in static fields, and StartThread then runs DownLoadFile on a new thread that
 * streams the body to disk, throttled by enforceRate, while publishing progress through bytesRead,
 * PercentDone and IxteTixService.ixtetixStatus. CancelThread aborts that thread on another thread
 * and deletes the show's sibling files. The file-system requests encrypt a "name=..." query with
 * ReplayCrypt.HTTPFSEncrypt and send it as lowercase hex in the __Q_ parameter.
 */
#pragma warning disable 618
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Diagnostics;

namespace IxteTix.Replay
{
	public class FileStuff{
		/// <summary>
		/// Static, so every constructor call overwrites the values that the download and cancel
		/// threads read.
		/// </summary>
		public static string file, dlFileName, replayIP, name;
		/// <summary>
		/// Progress counters are reset at the start of each download; PercentDone stays 0 when
		/// fileSize is not positive.
		/// </summary>
		public static long fileSize = 0, bytesRead = 0, PercentDone=0;
		/// <summary>
		/// The throttle state below belongs to each instance and is only touched by enforceRate on
		/// the downloading thread.
		/// </summary>
		private double currentRate=0;
		private long desiredRate=0x0e1000;
		private long byteWindow=0x010000;
		private long byteWindowTime=DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		private long byteCount=0;
		/// <summary>
		/// Status saved in StartThread and written back when DownLoadFile finishes, so the
		/// per-percent progress text does not stay behind.
		/// </summary>
		private static string prevStatus=IxteTixService.ixtetixStatus;

		static FileStuff fileStuff;
		public static System.Threading.Thread DownloadThread;
		public static System.Threading.Thread CancelDownloadThread;
		public static System.Threading.Thread StreamShowThread;
		/// <summary>
		/// Shared so that CancelDownload can flush and close the file the download thread is
		/// writing.
		/// </summary>
		public static FileStream fstr;

		/// <summary>
		/// Sent with every request to the unit; DownLoadFile sorts them into request properties or
		/// raw headers.
		/// </summary>
		private static string[] httpfsHeaders = new string[]{"Authorization: Basic <BASIC_AUTH_CREDENTIALS>",
                    "User-Agent: Replay-HTTPFS/1", "Accept-Encoding: text/plain"};
		
		public FileStuff(string replayIP1){
			replayIP = replayIP1;
			
			// The configuration key must exist, since a null key here would throw on GetValue; a
			// missing ThrottleRate value falls back to 921600 bytes per second.
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
			desiredRate = Convert.ToInt64((string)regKey.GetValue("ThrottleRate","921600"));
			regKey.Close();
		}
		

		public FileStuff(string file1, string replayIP1){
			file = file1;
			replayIP = replayIP1;

			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
			desiredRate = Convert.ToInt64((string)regKey.GetValue("ThrottleRate","921600"));
			regKey.Close();
		}

		public FileStuff(string file1, string replayIP1, string name1){
			file = file1;
			replayIP = replayIP1;
			name = name1;

			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
			desiredRate = Convert.ToInt64((string)regKey.GetValue("ThrottleRate","921600"));
			regKey.Close();
		}

		public FileStuff(string file1, string replayIP1, string name1, long fileSize1){
			file = file1;
			replayIP = replayIP1;
			name = name1;
			fileSize = fileSize1;

			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
			desiredRate = Convert.ToInt64((string)regKey.GetValue("ThrottleRate","921600"));
			regKey.Close();
		}

		/// <summary>
		/// True only while a download thread exists and is still running.
		/// </summary>
		public static bool IsFileDownloading(){
			try{
				if(DownloadThread == null || DownloadThread.IsAlive == false)
					return false;
				return true;
			}
			catch(Exception e){
				throw e;
			}
		}

		/// <summary>
		/// The new thread runs DownLoadFile on this instance, so the throttle rate read by this
		/// instance's constructor applies.
		/// </summary>
		public void StartThread(){
            
			prevStatus=IxteTixService.ixtetixStatus;
			fileStuff = new FileStuff(file, replayIP, name);
			DownloadThread = new Thread(new ThreadStart(DownLoadFile));
			DownloadThread.Start();
		}

		public static void CancelThread(){
		
			fileStuff = new FileStuff(file, replayIP, name);
			CancelDownloadThread = new Thread(new ThreadStart(CancelDownload));
			CancelDownloadThread.Start();
		}

		private static void CancelDownload(){
			// Strips a four-character extension, e.g. "...\show.ndx" becomes "...\show" plus each
			// extension, so dlFileName must already be set by a download.
			string xmlName = dlFileName.Remove(dlFileName.Length - 4, 4) + ".xml";
			string ndxName = dlFileName.Remove(dlFileName.Length - 4, 4) + ".ndx";
			string evtName = dlFileName.Remove(dlFileName.Length - 4, 4) + ".evt";
			string mpgName = dlFileName.Remove(dlFileName.Length - 4, 4) + ".mpg";
			try{
				DownloadThread.Abort();
				fstr.Flush();
				fstr.Close();
			}
			catch(Exception){}
			//pause before deleting
			Thread.Sleep(2000);
			// Each delete runs only if the file exists, and any failure is swallowed so that the
			// status below is still reset.
			try{
				if(File.Exists(xmlName))
					File.Delete(xmlName);
				if(File.Exists(ndxName))
					File.Delete(ndxName);
				if(File.Exists(evtName))
					File.Delete(evtName);
				if(File.Exists(mpgName))
					File.Delete(mpgName);

			}
			catch(Exception){}
			
			//Show we screwed it up
			IxteTixService.ixtetixStatus="IDLE";
			IxteTixService.isDownloading = false;
			DownloadThread=null;
		}

		public static long GetFileSize(string file, string replayIP){
			long result = -1;
			int tries=0;
			bool retry=true;
			// Up to three attempts with a 500 ms pause after each failure; -1 comes back if all
			// fail or the reply has no size= line.
			while(retry && tries<3){
				try{
					string outHex = ByteArrayToHexString (ReplayCrypt.HTTPFSEncrypt("name="+file)).ToLower();				
					string url = string.Format("http://{0}/httpfs-fstat?__Q_={1}", replayIP, outHex);

					byte[] response = HTTPClient.Get(url, httpfsHeaders);
					string tempText = System.Text.Encoding.Default.GetString(response);
					string[] allText = tempText.Split('\n');
					for(int i=0; i<allText.Length; i++){
						// With several size= lines the last one wins; e.g. "size=1048576" gives
						// 1048576.
						if(allText[i].StartsWith("size="))
							result = Convert.ToInt64(allText[i].Substring(5).Trim());
					}
					retry=false;
				}
				catch(System.Exception){
					tries++;
					result = -1;
					retry=true;
					Thread.Sleep(500);
				}
			}
			Thread.Sleep(100);
			return result;
		}

		public string GetVolInfo(){
			string outHex = ByteArrayToHexString (ReplayCrypt.HTTPFSEncrypt("name=/Video")).ToLower();				
			string url = string.Format("http://{0}/httpfs-volinfo?__Q_={1}", replayIP, outHex);

			byte[] response = HTTPClient.Get(url, httpfsHeaders);
			string tempText = System.Text.Encoding.Default.GetString(response);
			string[] allText = tempText.Split('\n');
			string capacity="";
			string free="";
			for(int i=0; i<allText.Length; i++){
				if(allText[i].StartsWith("cap=")){
					capacity = allText[i].Substring(4).Trim();
				}
				if(allText[i].StartsWith("inuse=")){
					free = allText[i].Substring(6).Trim();
				}
			}	
			// The second part is the inuse= value, not a free count; either part is empty when its
			// line is missing.
			return capacity + "," + free;
		}	

		public string DeleteShow(){
			string ch_id = name;
			string showCreateDateTime = file;
			// Here file holds the show id and name the channel id, each parsed as a decimal int
			// and sent as hex, e.g. "255" becomes 0xff.
			string url = string.Format ("http://{0}/http_replay_guide-delete_show?show_id=0x{1:x}&channel_id=0x{2:x}&serial_no={3}",replayIP, Convert.ToInt32(showCreateDateTime),  Convert.ToInt32(ch_id), IxteTixService.config.serialNumber);  
			return HTTPClient.GetAsString (url, httpfsHeaders);
		}

		public void DownLoadFile(){
			Process process = Process.GetCurrentProcess();
			ProcessPriorityClass pClass=process.PriorityClass;
			if(IxteTixService.isWin32NT==false)
				process.PriorityClass = ProcessPriorityClass.Idle;
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\configuration");
                string path = (string)regKey.GetValue("ShowPath", IxteTixService.aPath + "\\Shows");
                regKey.Close();

                // Rejects a ".." segment so the joined path cannot leave the show folder.
                if (HasParentSegment(name))
                    throw new IOException("Invalid show file name: " + name);

                // Joined without a separator, so name must begin with one or the ShowPath value
                // must end with one.
                dlFileName = path + name;

                // An .ndx file starts a show download and sets the flag that the .mpg branch at
                // the end clears.
                if (dlFileName.EndsWith(".ndx")) IxteTixService.isDownloading = true;

                PercentDone = 0;
                bytesRead = 0;

                string outHex = ByteArrayToHexString(ReplayCrypt.HTTPFSEncrypt("name=" + file)).ToLower();
                string url = string.Format("http://{0}/httpfs-readfile?__Q_={1}", replayIP, outHex);

                HttpWebRequest request	= (HttpWebRequest)WebRequest.Create(url);
		        // Restricted headers must go through request properties because Headers.Add
		        // refuses them; Host and Range are dropped, and others are added raw.
		        foreach(string myheader in httpfsHeaders){
			        int i = myheader.IndexOf(":");
			        if(i>0){
				        string header = myheader.Substring(0,i).Trim();
				        string value = myheader.Substring(i+1).Trim();
						
				        if(header=="Accept"){
					        request.Accept=value;
				        }
				        else if(header=="Connection"){
					        request.Connection = value;
				        }
				        else if(header=="Content-Length"){
					        request.ContentLength = long.Parse(value);
				        }
				        else if(header=="Content-Type"){
					        request.ContentType = value;
				        }
				        else if(header=="Expect"){
					        request.Expect = value;
				        }
				        else if(header=="If-Modified-Since"){
					        request.IfModifiedSince = Convert.ToDateTime(value);
				        }
				        else if(header=="Referer"){
					        request.Referer=value;
				        }
				        else if(header=="Transfer-Encoding"){
					        request.TransferEncoding=value;
				        }
				        else if(header=="User-Agent"){
					        request.UserAgent=value;
				        }
						else if(header=="Host" || header=="Range"){}
				        else{
					        request.Headers.Add(myheader);
				        }
			        }
		        }
				
                //Actual download it
                HttpWebResponse respone = (HttpWebResponse)request.GetResponse();

                Stream input = respone.GetResponseStream();
                byte[] buffer = new byte[32467];
                bool first = true;
                dlFileName = path + name;
                fstr = new FileStream(dlFileName, FileMode.Create, FileAccess.ReadWrite);
                int bytesReceived;
                while ((bytesReceived = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byteCount += bytesReceived;
                    bytesRead += bytesReceived;

                    if (bytesReceived <= 0) break;
                    //Very first time make sure the first 9 bytes are 00000000\n
                    if (first && Encoding.Default.GetString(buffer).StartsWith("00000000\n"))
                    {
                        fstr.Write(buffer, 9, bytesReceived - 9);
                        bytesRead -= 9;
                    }
                    else
                    {
                        fstr.Write(buffer, 0, bytesReceived);
                    }
                    if (fileSize > 0)
                    {
                        // Integer percent, e.g. 5,000,000 of 20,000,000 bytes gives 25.
                        PercentDone = bytesRead * 100 / fileSize;
                        IxteTixService.ixtetixStatus = "Download is " + PercentDone + "% complete.";
                    }
                    first = false;
                    enforceRate();
                }
                // A unit that drops the connection ends the body early without an error here.
                if (respone.ContentLength > 0 && bytesRead < respone.ContentLength - 9)
                    throw new IOException("Connection closed after " + bytesRead + " bytes.");
                input.Close();
            } //End of try for download
            catch (System.Exception e)
            {
                // A broken download is logged and its partial file removed, so a rerun fetches it again.
                IxteTixService.IxteTixLogger.Log("Download of " + name + " failed: " + e.Message);
                if (fstr != null)
                {
                    fstr.Close();
                    File.Delete(dlFileName);
                }
            }
            // After a failure fstr is already closed, and closing it again does nothing; clearing
            // it tells CancelDownload there is no open file.
            if (fstr != null)
                fstr.Close();
            fstr = null;
			
            if(IxteTixService.isWin32NT==false)
				process.PriorityClass = pClass;
 			
			IxteTixService.ixtetixStatus=prevStatus;
			// Only a finished .mpg, the last file of a show, syncs the clock (non-NT only),
			// refreshes the guide and clears isDownloading.
			if(dlFileName != null && dlFileName.EndsWith(".mpg")){
				//Sync Clock after download synchronou
				if(IxteTixService.isWin32NT==false){
					Thread.Sleep(1000);
					IxteTix.Synchronizer.NTPUpdater(true);
				}
                IxteTixService.GetGuideInfo();
				IxteTixService.isDownloading = false;
			}
		}

		private static bool HasParentSegment(string relative){
			if(relative == null) return false;
			foreach(string part in relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)){
				if(part.Trim() == "..") return true;
			}
			return false;
		}

		/// <summary>
		/// Nothing happens until more than byteWindow bytes have arrived since the window start,
		/// and a desiredRate of zero or less turns throttling off.
		/// </summary>
		private void enforceRate(){
			if(byteCount > byteWindow && desiredRate > 0){
				long currentTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - byteWindowTime;
				// Under a millisecond has passed, so the window is doubled and its count kept
				// until measurable time has elapsed.
				if(currentTime == 0){
					byteWindow *= 2;
					return;
				}
				currentRate = (double)(byteCount * 1000) / (double)currentTime;
				// Sleeps for the time the bytes should have taken at the desired rate minus the
				// time already spent, e.g. 200,000 bytes in 100 ms at 1,000,000 B/s sleeps 100 ms.
				long sleepTime = (long)(currentRate/desiredRate * currentTime) - currentTime;
				try{
					if(sleepTime > 0)
						Thread.Sleep((int)sleepTime);
				}
				catch(Exception){}
				byteWindowTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
				byteCount = 0;
			}
		}

		internal static string convertToHex(int toConvert, int len){
			// Plain lowercase hex, e.g. 255 gives "ff".
			return String.Format("{0:x}",toConvert);
		}

		internal static string convertToHex(string toConvert, int len){
			 
			// Zero-padded to len bytes, two hex digits each, e.g. ("AB", 4) gives "41420000"; a
			// longer string makes Array.Copy throw.
			byte[] sa = new byte[len];
			Array.Copy(Encoding.Default.GetBytes(toConvert),sa,System.Text.Encoding.Default.GetBytes(toConvert).Length);
			StringBuilder sb = new StringBuilder();
			for(int i=0; i<sa.Length; i++){
				sb.AppendFormat("{0:x2}",sa[i]);
			}
			return sb.ToString();
		}

        /// <summary>
        /// Uppercase hex, e.g. {0x0A, 0xFF} gives "0AFF"; the callers lowercase it before using it
        /// in a URL.
        /// </summary>
        public static string ByteArrayToHexString(byte[] byteArray)
        {
            StringBuilder hex = new StringBuilder(byteArray.Length * 2);
            for (int i = 0; i < byteArray.Length; i++)
                hex.Append(byteArray[i].ToString("X2"));
            return hex.ToString();
        }

	}
}
