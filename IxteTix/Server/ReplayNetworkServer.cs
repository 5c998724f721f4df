/*
 * Runs a TCP listener that reads raw HTTP requests, assembles each request's headers and body, and
 * answers it through a loaded plugin assembly, by forwarding it upstream with HttpWebRequest, or
 * with a fixed redirect page. Start puts StartListening on a background thread; that loop hands
 * each accepted socket to AcceptCallBack, and ReadCallBack collects bytes in a StateObject until
 * the request is complete, then calls HandleMessage. The constructors load plugins from a Plugins
 * folder beside the assembly, enabled through registry values and bound by reflection.
 * connectedSockets, locked with Monitor, and socketCount track open connections. A timer runs
 * CheckSockets once a minute, and every handled request ends with its socket closed.
 */
using System.Net;
using System.Net.Sockets;
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using IxteTix;
using IxteTix.Logger;
using Finisar.SQLite;
using Microsoft.Win32;
using System.Threading;

namespace IxteTix.Server
{
	/// <summary>
	/// Each instance listens on one address and port and keeps its own plugin list, while the
	/// static plugin lists are shared by every instance.
	/// </summary>
	public class ReplayNetworkServer
	{
		/// <summary>
		/// The CheckSockets timer uses this as both its first delay and its period in milliseconds,
		/// so 60000 gives one sweep per minute.
		/// </summary>
		private const int timerTimeout=60000;

		/// <summary>
		/// Holds StateObject entries, not sockets, so lookups compare each entry's workSocket. Lock
		/// it with Monitor before changing it; Stop sets it to null.
		/// </summary>
		protected ArrayList connectedSockets;
		/// <summary>
		/// Serves as the list's starting capacity and as the connection cap: AcceptCallBack closes
		/// any connection that pushes socketCount above it.
		/// </summary>
		protected int maxClients=100;
		/// <summary>
		/// AcceptCallBack sets this event so that StartListening posts the next BeginAccept only
		/// after the previous one has completed.
		/// </summary>
		private ManualResetEvent l_allDone = new ManualResetEvent(false);
		/// <summary>
		/// LoadPlugins compares this with the configured ispport to pick which plugins to load, and
		/// each plugin receives it through SetRNSPort.
		/// </summary>
		protected int listenPort = 80;
		/// <summary>
		/// StartListening parses this with IPAddress.Parse for an InterNetwork socket, so it must
		/// be a literal IPv4 address; plugins receive it through SetRNSIP.
		/// </summary>
		private string ipaddress = "127.0.0.1";
		/// <summary>
		/// LoadPlugins uses this separator to cut the directory from the assembly path, and it is
		/// passed to plugins; the verbatim string holds one backslash.
		/// </summary>
		private string delimeter = @"\";
		private Thread m_serverThread;
		private System.Threading.Timer m_LostTimer;
		/// <summary>
		/// When false, only plugins whose names start with ServerManagement load, and requests no
		/// plugin claims get the redirect page instead of being forwarded.
		/// </summary>
		private bool proxyServer = true;
		/// <summary>
		/// These values are compared with Plugin.pluginCapabilities, which comes from the plugin's
		/// GetHTTPCapabilities method.
		/// </summary>
		private static int CAP_HANDLES_BOTH=0;
		private static int CAP_HANDLES_POST=1;
		private static int CAP_HANDLES_GET=2;
		/// <summary>
		/// These values are compared with Plugin.pluginVersions, which comes from the plugin's
		/// GetHTTPVersion method.
		/// </summary>
		private static int VERSION_HANDLES_HTTP10=10;
		private static int VERSION_HANDLES_HTTP11=11;
		private static int VERSION_HANDLES_BOTH=12;
		/// <summary>
		/// Changed only through Interlocked: it rises on each accept and falls only when an entry
		/// is actually removed from connectedSockets.
		/// </summary>
		protected int socketCount=0;

		/// <summary>
		/// The accept loop reads this flag only before posting each BeginAccept.
		/// </summary>
		private bool ShuttingDown = false;
		/// <summary>
		/// Static, so the four-argument constructor that runs last decides its value for every
		/// instance.
		/// </summary>
		public static int pluginport=80;
		/// <summary>
		/// Static: it gathers plugin file names without ".dll" from every instance, and nothing in
		/// this class removes entries.
		/// </summary>
		public static ArrayList PluginsLoaded = new ArrayList();
		/// <summary>
		/// Receives file name and assembly version only from the instance listening on port 80.
		/// </summary>
		public static ArrayList CurrentPluginsLoaded = new ArrayList();

		/// <summary>
		/// Plugin entries in load order; CheckPlugins and DoPlugin scan this list from the start,
		/// so an earlier plugin wins a shared URL prefix.
		/// </summary>
		protected ArrayList pluginList;
		public ReplayNetworkServer()
		{
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			LoadPlugins();
		}
		/// <summary>
		/// Every field must be set before LoadPlugins runs, because it reads proxyServer,
		/// listenPort and delimeter and hands the address, port and delimiter to each plugin.
		/// </summary>
		public ReplayNetworkServer(string m_ipaddress, int port, bool proxyserver, string m_delimeter)
		{
			proxyServer = proxyserver;
			ipaddress	= m_ipaddress;
			delimeter	= m_delimeter;
			listenPort  = port;
			pluginport  = port;
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			IxteTixService.IxteTixLogger.Log("Loading server plugins.");
			LoadPlugins();
		}
		/// <summary>
		/// Keeps the default port 80 and proxy mode and sets only the address and the path
		/// delimiter.
		/// </summary>
		public ReplayNetworkServer(string m_ipaddress, string m_delimeter)
		{
			ipaddress	= m_ipaddress;
			delimeter	= m_delimeter;
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			IxteTixService.IxteTixLogger.Log("Loading server plugins.");
			LoadPlugins();
		}


		/// <summary>
		/// Changes only the address and keeps the default port, delimiter and proxy mode.
		/// </summary>
		public ReplayNetworkServer(string m_ipaddress)
		{
			ipaddress	= m_ipaddress;
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			LoadPlugins();
		}
		/// <summary>
		/// Changes only the port; unlike the four-argument constructor, it leaves the static
		/// pluginport unchanged.
		/// </summary>
		public ReplayNetworkServer(int port)
		{
			listenPort	= port;
			connectedSockets = new ArrayList(maxClients);
			pluginList = new ArrayList();
			LoadPlugins();
		}
	#region SendMessage
		/// <summary>
		/// Completion callback for an asynchronous send whose AsyncState is the Socket; any failure
		/// is swallowed, so nothing reports it.
		/// </summary>
		protected void SendData(IAsyncResult l_AsyncResult)
		{
			Socket l_CurrentSocket = (Socket)l_AsyncResult.AsyncState;
			// Attempt to send the data to the client.
			try
			{
				l_CurrentSocket.EndSend(l_AsyncResult);
			}
			catch (Exception)
			{
			}
		}


		/// <summary>
		/// Encodes with Encoding.Default, the machine's ANSI code page, and sends with a blocking
		/// Send. An empty string sends nothing; socket and disposal errors are ignored and other
		/// errors are logged.
		/// </summary>
		public void SendMessage(string xmlData, Socket handler)
		{
			try
			{
				byte[] dat = Encoding.Default.GetBytes(xmlData);
				if(dat.Length>0)	
					handler.Send(dat, 0, dat.Length, 0);
			}
			catch(SocketException)
			{
			}
			catch(ObjectDisposedException)
			{
				return;
			}
			catch(Exception ex)
			{
				IxteTixService.DebugLogger.Log("RNS SendMessage: "+ex);
			}
			
		}

		/// <summary>
		/// Only SocketException and ObjectDisposedException are caught here; any other exception
		/// goes back to the caller, which in HandleMessage is its own catch.
		/// </summary>
		public void SendMessage(byte[] messageData, Socket handler)
		{
			try
			{
				if(messageData.Length>0)	
					handler.Send(messageData, 0, messageData.Length, 0);
			}
			catch(SocketException)
			{
			}
			catch(ObjectDisposedException)
			{
				return;
			}
		}
	#endregion 

		/// <summary>
		/// Scans connectedSockets for entries whose workSocket is this socket and removes them; any
		/// exception, including a null list after Stop, is swallowed.
		/// </summary>
		private void RemoveSocket(Socket handler) 
		{
			try 
			{
				for(int i	= 0;i<connectedSockets.Count;++i) 
				{
					StateObject s = ((StateObject)connectedSockets[i]);
					if (s.workSocket == handler) 
					{
						RemoveSocket(s);
					}
				}
			} 
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Removes and counts down only if the entry is still listed, so repeated calls for one
		/// state decrement once. It then closes the socket and nulls workSocket, which is what
		/// CheckSockets looks for.
		/// </summary>
		private void RemoveSocket(StateObject l_State)
		{
			Socket l_CurrentSocket = l_State.workSocket;

			// Stop drops the list: a connection still open then is only closed.
			if(connectedSockets!=null)
			{
				Monitor.Enter(connectedSockets);
				// The Contains test runs inside the lock, so two threads removing the same state
				// cannot both decrement socketCount.
				if(connectedSockets.Contains(l_State))
				{
					connectedSockets.Remove(l_State);
					Interlocked.Decrement(ref socketCount);
				}
				Monitor.Exit(connectedSockets);
			}
			if(l_CurrentSocket!=null)
				l_CurrentSocket.Close();
			l_CurrentSocket=null;
			l_State.workSocket=null;
			l_State=null;
		}
		// -- PROXY SAVE BANDWIDTH STATUS RECORDING FROM IVS DVR's

		private 
		
		
		
		void GetIVSXferStatus(string message) 
		{
			// Reads the query string of the first request line and stores one row in the ivsxfer
			// table. For a request line "GET /p?start=1&filepath=X HTTP/1.1", the line is split on
			// spaces, the target on '?', and the pairs on '&'. Unknown keys are ignored. The
			// splits run before the try, so a line with no query string throws to the caller.
			string started	= "0";
			string showname = "";
			string file = "";

			foreach (string keyValue in message.Split('\n')[0].Split(' ')[1].Split('?')[1].Split('&')) 
			{
				switch (keyValue.Split('=')[0]) 
				{
					case "isn": break;
					case "start":
						started = keyValue.Split('=')[1];
						break;
					case "filepath":
						// Drops the first 11 characters of the filepath value.
						file = keyValue.Split('=')[1].Remove(0,11);
						break;
				}
			}

			// Removes 4 characters starting at index 9; for "abcdefghijklmnop" this gives
			// "abcdefghinop".
			showname = file.Remove(9,4);

			// Doubling single quotes lets each value sit inside a quoted SQL string literal.
			string fileValue = file.Replace("'", "''");
			string shownameValue = showname.Replace("'", "''");
			string startedValue = started.Replace("'", "''");
			
			SQLiteConnection dbconn = IxteTixService.OpenDatabase(); 
			SQLiteCommand dbcmd = dbconn.CreateCommand();
			try 
			{
				string sql;
				sql = "select * from ivsxfer where showName = '" + fileValue + "'";

				IxteTixService.SQLLogger.Log(sql);
				dbcmd.CommandText = sql;
				IDataReader reader = dbcmd.ExecuteReader();
				
				// An existing row with this key is deleted before the insert, so each key keeps
				// one row holding the latest values.
				if (reader.Read()) 
				{
					// The reader is closed before the same command is reused for the delete and
					// the insert.
					reader.Close();
					sql = "delete from ivsxfer where showName = '" + fileValue + "'";
					dbcmd.CommandText = sql;
					dbcmd.ExecuteNonQuery();
				}
				else 
				{
					reader.Close();					
				}
				sql = "insert into ivsxfer values ('" + fileValue + "','" + shownameValue + "','" + startedValue + "')";
				dbcmd.CommandText = sql;
				dbcmd.ExecuteNonQuery();

				dbconn.Close();
			}
			catch(Exception) 
			{
				// On any database error the connection is closed and the error is discarded.
				dbconn.Close();
			}
		}
		//-- READ CALLBACK
		private void ReadCallBack(IAsyncResult l_AsyncRes)
		{
			// Works in two phases. While contentLength is 0, it looks in the buffered text for a
			// Content-Length header and a blank line. Once a length is known, it waits until
			// headers plus body are buffered. After a request is dispatched it posts no further
			// receive, so each connection carries one request.
			StateObject l_State = (StateObject) l_AsyncRes.AsyncState;
			Socket l_CurrentSocket = l_State.workSocket;

			try
			{
				int iBytesRead = l_CurrentSocket.EndReceive(l_AsyncRes);
				// Zero bytes means the peer closed the connection.
				if(iBytesRead < 1)
				{
					RemoveSocket(l_State);
					return;
				}
				// Each chunk is appended to memStream, and Buffer is then reused for the next
				// receive.
				l_State.memStream.Write(l_State.Buffer,0,iBytesRead);

				if (l_State.contentLength>0) 
				{
					// Figure out the starting position of content
					if (l_State.contentStart == 0) 
					{
						// The body starts after "\r\n\r\n" (plus 4) or else after "\n\n" (plus 2);
						// headers whose "\r\n\r\n" sits at index 116 give a body start of 120.
						l_State.contentStart = (Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\r\n\r\n") > 0 ? Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\r\n\r\n") + 4 : Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\n\n") + 2);
					}

					// See if we have all the content
					if ((int) l_State.memStream.Length == l_State.contentStart+l_State.contentLength) 
					{
						string message=Encoding.ASCII.GetString(l_State.memStream.ToArray());
						// Past 4194304 buffered bytes, the decoded text is cut to the headers; the
						// body is taken from the raw bytes either way.
						if(l_State.memStream.Length>4194304) 
						{
							message = message.Substring(0,l_State.contentStart);
						}
						byte[] content = new byte[l_State.contentLength];
						Array.Copy(l_State.memStream.ToArray(),l_State.contentStart,content,0,l_State.contentLength);
						l_State.memStream = new MemoryStream();
						// Only the headers, through "\r\n\r\n", go up as text; the body goes
						// separately as bytes, so binary content is never passed through ASCII
						// decoding.
						HandleMessage(message.Substring(0,message.IndexOf("\r\n\r\n")+4), content, l_CurrentSocket);
						l_State.Buffer=new byte[StateObject.BUFFERSIZE];
					}
					else 
					{
						l_CurrentSocket.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new AsyncCallback(ReadCallBack),l_State);
					}
				}
				else 
				{
					string message=Encoding.ASCII.GetString(l_State.memStream.ToArray());
					// Returns 0 until a Content-Length header has arrived, and also when the
					// request has none.
					l_State.contentLength = getContentLength(message);
					if (l_State.contentLength == 0) 
					{
						// With no Content-Length and a blank line present, the request is complete
						// with an empty body, and the whole buffered text is passed on.
						if (message.IndexOf("\r\n\r\n") > 0 || message.IndexOf("\n\n") > 0)
						{
							l_State.memStream=new MemoryStream();
							HandleMessage(message,new byte[0],l_CurrentSocket);
							l_State.Buffer=new byte[StateObject.BUFFERSIZE];
							return;
						}
					}
					// gotContent counts characters; ASCII decoding yields one character per byte,
					// so that count matches the byte count.
					if (l_State.contentLength > 0 && gotContent(l_State.contentLength,message)) 
					{
						byte[] content=  new byte[l_State.contentLength];
						l_State.contentStart = (Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\r\n\r\n") > 0 ? Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\r\n\r\n") + 4 : Encoding.ASCII.GetString(l_State.memStream.ToArray()).IndexOf("\n\n") + 2);
						Array.Copy(l_State.memStream.ToArray(),l_State.contentStart,content,0,l_State.contentLength);
						l_State.memStream = new MemoryStream();
						HandleMessage(message.Substring(0,message.IndexOf("\r\n\r\n")+4),content,l_CurrentSocket);
						l_State.Buffer=new byte[StateObject.BUFFERSIZE];
					}
					else 
					{
						// The headers or the body are still incomplete. If contentLength was set
						// above, the next callback takes the first branch.
						l_CurrentSocket.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new AsyncCallback(ReadCallBack),l_State);
					}
				}
			}
			catch(Exception elc)
			{
				// Any exception here, including one thrown out of HandleMessage, drops the
				// connection.
				IxteTixService.DebugLogger.Log("[INFO] Exception caught in handler: " + elc.Message);
				RemoveSocket(l_State);
			}
		}


		//-- ACCEPT CALLBACK
		private void AcceptCallBack(IAsyncResult l_AsyncRes)
		{
			try
			{			
				// The event is set first, so the listener posts its next BeginAccept even if
				// EndAccept throws.
				l_allDone.Set();

				Socket l_ListenSocket = (Socket)l_AsyncRes.AsyncState;
				Socket l_NewSocket = l_ListenSocket.EndAccept(l_AsyncRes);
				StateObject l_State = new StateObject();
				l_State.workSocket = l_NewSocket;

				// -- START RECEIVING THE DATA ASYNCHRONOUSLY


				try 
				{
					// The count rises before the cap test. With maxClients 100, the 101st open
					// connection makes it 101, and RemoveSocket brings it back to 100. Its pending
					// receive then fails inside ReadCallBack, whose RemoveSocket finds the entry
					// gone and leaves the count unchanged.
					System.Threading.Interlocked.Increment(ref socketCount);
					Monitor.Enter(connectedSockets);
					connectedSockets.Add(l_State);
					Monitor.Exit(connectedSockets);
					l_NewSocket.BeginReceive(l_State.Buffer, 0, StateObject.BUFFERSIZE, 0, new AsyncCallback(ReadCallBack),l_State);
					if(socketCount>maxClients) 
					{
						RemoveSocket(l_State);
						l_NewSocket=null;
						l_State=null;
					}
				}
				catch (Exception) 
				{
					RemoveSocket(l_State);
				}
			} 
			catch (Exception)
			{
				// Tries to end accept when there is no connection! Only when sockets are abandoned from client... otherwise it's fine
			}


		}

		/// <summary>
		/// Change(-1,-1) pauses the timer so sweeps cannot overlap. Entries whose workSocket is
		/// null are dropped, any exception ends the sweep early, and finally re-arms the timer.
		/// </summary>
		public void CheckSockets(object EventState)
		{
			m_LostTimer.Change(-1,-1);
			try
			{
				foreach (StateObject state in connectedSockets)
				{
					if (state.workSocket==null)
					{
						Monitor.Enter(connectedSockets);
						if(connectedSockets.Contains(state))
						{
							connectedSockets.Remove(state);
							Interlocked.Decrement(ref socketCount);
						}
						Monitor.Exit(connectedSockets);
					}
				}
			}
			catch (Exception){}
			finally { m_LostTimer.Change(timerTimeout,timerTimeout); }
		}
		//-- START LISTENING FOR CONNECTIONS
		public void Start() 
		{
			// The listener runs on a background thread, so it does not keep the process alive.
			m_serverThread					= new Thread(new ThreadStart(StartListening));
			m_serverThread.IsBackground	= true;
			m_serverThread.Start();

			IxteTixService.IxteTixLogger.Log("Replay Network Server Emulation started.");

			// Start the socket checker

			TimerCallback timercallback	= new TimerCallback(CheckSockets);
			// The first sweep runs timerTimeout milliseconds after Start.
			m_LostTimer						= new System.Threading.Timer(timercallback,null,timerTimeout,timerTimeout);

		}
		public void StartListening()
		{
			// A failure to parse the address throws here, before the try, and ends the thread.
			IPEndPoint l_EndPoint_1		= new IPEndPoint(System.Net.IPAddress.Parse(ipaddress), listenPort);
			Socket l_ListenSocket		= new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			try
			{		
				l_ListenSocket.Bind(l_EndPoint_1);
				
				// Sets a backlog of 10 pending connections. Bind and Listen errors, such as a port
				// already in use, end in the catch, which closes the socket and lets the thread
				// finish.
				l_ListenSocket.Listen(10);
				
				while(!ShuttingDown)
				{
					// The event is reset before each BeginAccept, so the Set from the previous
					// accept cannot release WaitOne at once.
					l_allDone.Reset();

					l_ListenSocket.BeginAccept(new AsyncCallback(AcceptCallBack), l_ListenSocket);

					// Wait until a connection is made and processed before continuing
					l_allDone.WaitOne();
				}
			}
			catch(Exception)
			{
				l_ListenSocket.Close();
			}
		}
		/// <summary>
		/// Aborts the accept loop and drops both lists; connections already open are not closed
		/// here.
		/// </summary>
		public void Stop() 
		{
			m_serverThread.Abort();
			pluginList = null;
			connectedSockets = null;
			ShuttingDown=true;
		}

		/// <summary>
		/// Returns a copy that is size bytes longer, with the new tail zeroed, and callers copy
		/// into that tail: 10 bytes grown by 5 give 15, filled at indexes 10 to 14.
		/// </summary>
		protected byte[] GrowArray(byte[] array, int size)
		{
			byte[] newArray = new byte[array.Length+size];
			Array.Copy(array,newArray,array.Length);
			return newArray;
		}
		/// <summary>
		/// Splits the request line into method, target and version. A plugin matches when one of
		/// its handlers is a case-sensitive prefix of the target, so "/manage" matches
		/// "/manage/index", and its capability and version allow the request. A prefix match that
		/// fails the method or version test keeps the search going. Methods other than GET and POST
		/// never match, and a line with fewer than three parts throws into HandleMessage.
		/// </summary>
		public bool CheckPlugins(string request)
		{
			string[] splithandle = request.Split(' ');
			for(int pluginlistInt=0;pluginlistInt<pluginList.Count;pluginlistInt++)
			{
				Plugin plugin = (Plugin)pluginList[pluginlistInt];
				if(plugin.pluginHandlers!=null)
				{
					for(int pluginhandlerInt=0;pluginhandlerInt<plugin.pluginHandlers.Length;pluginhandlerInt++)
					{
						if(splithandle[1].Length>=plugin.pluginHandlers[pluginhandlerInt].Length&&plugin.pluginHandlers[pluginhandlerInt].Equals(splithandle[1].Substring(0,plugin.pluginHandlers[pluginhandlerInt].Length)))
						{
							bool couldhandlereq = false;
							bool couldhandlever = false;
							if(splithandle[0].Equals("GET"))
							{
								if(plugin.pluginCapabilities==CAP_HANDLES_GET || plugin.pluginCapabilities==CAP_HANDLES_BOTH)
									couldhandlereq=true;
							}
							if(splithandle[0].Equals("POST"))
							{
								if(plugin.pluginCapabilities==CAP_HANDLES_POST || plugin.pluginCapabilities==CAP_HANDLES_BOTH)
									couldhandlereq=true;
							}
							
							// StartsWith is needed because the request line keeps its trailing
							// "\r" after the split on '\n'.
							if(splithandle[2].StartsWith("HTTP/1.1"))
							{
								if(plugin.pluginVersions==VERSION_HANDLES_HTTP11 || plugin.pluginVersions==VERSION_HANDLES_BOTH)
									couldhandlever = true;
							}
							if(splithandle[2].StartsWith("HTTP/1.0"))
							{
								if(plugin.pluginVersions==VERSION_HANDLES_HTTP10 || plugin.pluginVersions==VERSION_HANDLES_BOTH)
									couldhandlever = true;
							}

							if(couldhandlereq==true)
								if(couldhandlever==true)
									return(true);
						}
					}
				}
			}
			return(false);
		}
		//-- ACTUAL PROXY PROCESSING
		protected void HandleMessage(string message, byte[] requestContent, Socket handler)
		{
			IxteTixService.checkThreads();
			
			try 
			{	
				bool wml=false;
				string[] test = message.Split('\n');
				
				// The WML test looks at the whole request, usually its Accept header, after
				// lowercasing.
				if(message.ToLower().IndexOf("vnd.wap.wml")>=0) 
				{
					wml=true;
				}
				if(test[0].IndexOf("http://")>-1) 
				{
					message=message.Replace(test[0],test[0].Substring(0,test[0].IndexOf(" ")+1)+test[0].Substring(test[0].IndexOf("/",test[0].IndexOf("http://")+8)));
					test[0]=test[0].Substring(0,test[0].IndexOf(" ")+1)+test[0].Substring(test[0].IndexOf("/",test[0].IndexOf("http://")+8));
				}
				
				if(CheckPlugins(test[0])) 
				{
					// A null body is replaced with an empty array before the plugin is called.
					byte[] response = DoPlugin(message,(requestContent==null ? new byte[0] : requestContent),handler);
					// If the marker appears anywhere in the reply, nothing is sent; a null reply
					// throws here and is handled by the catch below.
					if (Encoding.Default.GetString(response).IndexOf("DO_NOT_SEND")>=0)
					{
						RemoveSocket(handler);
						return;
					}
					SendMessage(response,handler);
					RemoveSocket(handler);

				}
				else
				{
					// Otherwise do our normal thing...

					if (!this.proxyServer) 
					{
						// Answers with a page that refreshes to /manage/index; WML clients get a
						// 302 to the same path instead.
						string output = "HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n"+
							"Content-Type: text/html\r\nConnection: close\r\n\r\n<HTML><META HTTP-EQUIV=Refresh CONTENT=\"0; URL=/manage/index\"><FONT FACE=\"Verdana\" SIZE=\"1\">Please Wait...</FONT></HTML>";
						if (wml) 
						{
							output = "HTTP/1.1 302 Moved Temporarily\r\n"+
								"Location: /manage/index\r\n\r\n";
						}
						SendMessage(output,handler);
					} 
					else if (test[0].IndexOf(" /Device_Descr.xml")>=0)
					{
						// The device description request is answered with the XML from
						// UDPMulticastListener.DeviceDescription.
						SendMessage("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nConnection: close\r\n\r\n" + UDPMulticastListener.DeviceDescription(), handler);
					}
					else if (message.IndexOf("/cgi-bin/2.0/")>=0 || message.IndexOf("/mirror/")>=0 || message.IndexOf("/swupdate/")>=0)
					{
						// These paths are forwarded upstream, and the reply includes the upstream
						// status line and headers.
						SendMessage(ProxyRequest(message, requestContent, true),handler);
					} 
					else 
					{
						string output = "HTTP/1.1 200 OK\r\nServer: Apache/1.3.19 (Unix) mod_perl/1.26\r\n"+
							"Content-Type: text/html\r\nConnection: close\r\n\r\n<HTML><META HTTP-EQUIV=Refresh CONTENT=\"0; URL=/manage/index\"><FONT FACE=\"Verdana\" SIZE=\"1\">Please Wait...</FONT></HTML>";
						if (wml) 
						{
							output = "HTTP/1.1 302 Moved Temporarily\r\n"+
								"Location: /manage/index\r\n\r\n";
						}
						SendMessage(output,handler);
					}

					// Every reply is followed by closing the connection, matching the "Connection:
					// close" header sent.
					RemoveSocket(handler);
				}			
			} 
			catch (Exception e1) 
			{
				IxteTixService.DebugLogger.Log("RNS HandleMessage: "+e1+"\n"+e1.StackTrace);
				RemoveSocket(handler);
			}
		}

		// Helper in reading content
		public bool gotContent(int contentLength, string message) 
		{
			if (message.IndexOf("\r\n\r\n")>0 || message.IndexOf("\n\n")>0) 
			{
				int contentStart = message.IndexOf("\r\n\r\n")>0 ? message.IndexOf("\r\n\r\n")+4 : message.IndexOf("\n\n")+2;
				if(message.Length-contentLength>=contentStart) 
				{
					return(true);
				}
				else 
				{
					return(false);
				}
			}

			return(false);
		}
		/// <summary>
		/// The quick check is case-sensitive and rejects a label at index 0. The scan then looks
		/// for a line starting with "Content-Length:", skips those 15 characters and parses the
		/// rest, so "Content-Length: 30" gives 30. A value that is not a number makes int.Parse
		/// throw.
		/// </summary>
		public int getContentLength(string message) 
		{
			if (message.IndexOf("Content-Length:")<=0) 
			{
				return 0;
			}
				
			StringReader rdr = new StringReader(message);
			String strLen = rdr.ReadLine();
			while (strLen != null && !strLen.StartsWith("Content-Length:")) strLen = rdr.ReadLine();
			// Reached when the label appears only inside a line rather than at its start.
			if (strLen == null) { System.Console.WriteLine("Missing Content Length!"); return 0; }
			return int.Parse(strLen.Substring(15,strLen.Length-15).Trim());
		}
		// Return plugin info
		public class Plugin
		{
			/// <summary>
			/// URL prefixes taken from GetHTTPRequests; a null array makes the scans skip the
			/// plugin.
			/// </summary>
			public string[] pluginHandlers;
			public int pluginCapabilities;
			public int pluginVersions;
			public object pluginObject;
			public Type pluginType;
		}
		/// <summary>
		/// Per-connection receive state, passed as AsyncState to every BeginReceive.
		/// </summary>
		public class StateObject 
		{
			/// <summary>
			/// A 1 MiB receive buffer is allocated per connection and again after each dispatched
			/// request.
			/// </summary>
			public const int BUFFERSIZE		= 1048576;
			public bool connected			= false;
			/// <summary>
			/// Both of these stay 0 until ReadCallBack has found the length and the body start.
			/// </summary>
			public int contentLength		= 0;
			public int contentStart			= 0;
			public byte[] Buffer			= new byte[BUFFERSIZE];
			public MemoryStream memStream	= new MemoryStream();
			public Socket workSocket		= null;
			public Socket partnerSocket		= null;
		}

		/// <summary>
		/// Makes two passes over each file. Any .dll may load when proxying (otherwise only
		/// ServerManagement ones), provided this server is not on the configured ispport. On the
		/// ispport server, only the four listed name prefixes load. A non-numeric ispport makes
		/// Convert.ToInt32 throw out of the constructor.
		/// </summary>
		public void LoadPlugins()
		{
			Type t = GetType();
			System.Reflection.Assembly a = t.Assembly;

			// Cuts the assembly path at its last delimiter and adds "Plugins": "C:\App\Server.exe"
			// gives "C:\App\Plugins". If the folder is missing, the listing below throws.
			DirectoryInfo pluginDirectory = new DirectoryInfo(a.Location.Substring(0,a.Location.LastIndexOf(delimeter)) + delimeter + "Plugins");
			
			// In name order, as Windows lists them: the first plugin to claim a URL answers it.
			FileSystemInfo[] pluginFiles = pluginDirectory.GetFileSystemInfos();
			Array.Sort(pluginFiles, delegate(FileSystemInfo x, FileSystemInfo y) { return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name); });
			foreach (FileSystemInfo fsi in pluginFiles) 
			{
				// The extension test is case-sensitive, so a file ending in ".DLL" is skipped.
				if( fsi.Name.EndsWith(".dll")) 
				{
					if ((proxyServer ? true : fsi.Name.StartsWith("ServerManagement"))  && listenPort != System.Convert.ToInt32(IxteTixService.config.ispport)) 
					{
						Plugin currentPlugin = LoadAssembly(fsi.FullName);							
						if(currentPlugin!=null)
						{
							pluginList.Add(currentPlugin);
							PluginsLoaded.Add(fsi.Name.Remove(fsi.Name.Length-4,4));

							if (listenPort == 80) 
							{
								// The assembly is loaded again only to read its version for
								// display.
								CurrentPluginsLoaded.Add(fsi.Name + " (" + System.Reflection.Assembly.LoadFrom(fsi.FullName).GetName().Version + ")");
							}

							IxteTixService.IxteTixLogger.Log("Plugin: " + fsi.Name + " (" + System.Reflection.Assembly.LoadFrom(fsi.FullName).GetName().Version + ") loaded.");
						} 
						else if ((listenPort != System.Convert.ToInt32(IxteTixService.config.ispport)))
						{
							IxteTixService.IxteTixLogger.Log("Plugin: " + fsi.Name + " failed or not configured to load.");
						}
					}
				}
				
				// Load ISP plugins

				if (fsi.Name.EndsWith(".dll")) 
				{
					// Both spellings, ServerManagment and ServerManagement, are accepted.
					if (fsi.Name.StartsWith("ServerManagment") || fsi.Name.StartsWith("GuideServer") || fsi.Name.StartsWith("ServerManagement") || fsi.Name.StartsWith("ChannelRemap")) 
					{
						if (listenPort == System.Convert.ToInt32(IxteTixService.config.ispport)) 
						{
							Plugin newCurrentPlugin = LoadAssembly(fsi.FullName);							
							if(newCurrentPlugin!=null)
							{
								pluginList.Add(newCurrentPlugin);
								PluginsLoaded.Add(fsi.Name.Remove(fsi.Name.Length-4,4));
								IxteTixService.IxteTixLogger.Log("Plugin: " + fsi.Name + " (" + System.Reflection.Assembly.LoadFrom(fsi.FullName).GetName().Version + ") loaded.");
							}
						}
					} 
				} 
			}
		}

		/// <summary>
		/// Each assembly's simple name is a value under HKLM Software\IxteTix\plugins. A missing
		/// value is written as "1", so new plugins start enabled, and "0" disables the plugin. Each
		/// type is then tried in turn, and the first one whose constructor and all six calls
		/// succeed is returned; otherwise the result is null.
		/// </summary>
		public Plugin LoadAssembly(string filename)
		{

			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\IxteTix\plugins", true);
			if (key == null) { key = Registry.LocalMachine.CreateSubKey(@"Software\IxteTix\plugins"); }

			Plugin newPlugin = new Plugin();
			System.Reflection.Assembly a = System.Reflection.Assembly.LoadFrom(filename);
			// An assembly's string form is its full name, "Name, Version=..., ...", so the text
			// before the first comma is its simple name.
			string sa = Convert.ToString(a);
			string[] sp = sa.Split(',');
			if (key.GetValue(sp[0])==null) { key.SetValue(sp[0],"1"); }
			if ((string)key.GetValue(sp[0],"")=="0") { key.Close(); return null; }
			key.Close();
			foreach( Type type in a.GetTypes() ) 
			{
				try
				{
					
					// A type without a parameterless constructor or without any one of the six
					// methods throws, and the loop moves on to the next type.
					newPlugin.pluginObject = a.CreateInstance(type.FullName);
					newPlugin.pluginType = type;
					newPlugin.pluginCapabilities = (int)type.InvokeMember("GetHTTPCapabilities", System.Reflection.BindingFlags.InvokeMethod,null,newPlugin.pluginObject,null);
					newPlugin.pluginHandlers = (string[])type.InvokeMember("GetHTTPRequests", System.Reflection.BindingFlags.InvokeMethod,null,newPlugin.pluginObject,null);
					newPlugin.pluginVersions = (int)type.InvokeMember("GetHTTPVersion", System.Reflection.BindingFlags.InvokeMethod,null,newPlugin.pluginObject,null);
					type.InvokeMember("SetRNSIP", System.Reflection.BindingFlags.InvokeMethod,null,newPlugin.pluginObject,new object[] {ipaddress} );
					type.InvokeMember("SetRNSPort", System.Reflection.BindingFlags.InvokeMethod,null,newPlugin.pluginObject,new object[] {listenPort} );
					type.InvokeMember("SetDelimeter", System.Reflection.BindingFlags.InvokeMethod,null,newPlugin.pluginObject,new object[] {delimeter} );
					
					
					return(newPlugin);
				}
				catch(Exception)
				{
					continue;
				}
			}
			return(null);
		}
		/// <summary>
		/// Repeats the prefix scan without the method and version tests and calls the first plugin
		/// whose prefix matches. It tries HandleMessage(request, content) first; if that throws, it
		/// calls HandleMessage(request, content, handler). It returns null when no prefix matches.
		/// </summary>
		public byte[] DoPlugin(string request, byte[] content, Socket handler)
		{
			string[] splithandle = request.Split(' ');
			for(int pluginlistInt=0;pluginlistInt<pluginList.Count;pluginlistInt++)
			{
				Plugin plugin = (Plugin)pluginList[pluginlistInt];
				if(plugin.pluginHandlers!=null)
				{
					for(int pluginhandlerInt=0;pluginhandlerInt<plugin.pluginHandlers.Length;pluginhandlerInt++)
					{
						if(splithandle[1].Length>=plugin.pluginHandlers[pluginhandlerInt].Length&&plugin.pluginHandlers[pluginhandlerInt].Equals(splithandle[1].Substring(0,plugin.pluginHandlers[pluginhandlerInt].Length)))
						{
							byte[] response;
							try
							{
								response = (byte[])plugin.pluginType.InvokeMember("HandleMessage", System.Reflection.BindingFlags.InvokeMethod,null,plugin.pluginObject, new object[] {request, content});
							}
							catch(Exception)
							{
								response = (byte[])plugin.pluginType.InvokeMember("HandleMessage", System.Reflection.BindingFlags.InvokeMethod,null,plugin.pluginObject, new object[] {request, content, handler});
							}
							return(response);
						}
					}
				}
			}
			return(null);
		}
		/// <summary>
		/// Builds an HttpWebRequest from the raw request text and returns the reply as bytes: the
		/// status line and headers when returnHeaders is true, then the body.
		/// </summary>
		private byte[] ProxyRequest(string message, byte[] content, bool returnHeaders) 
		{

			string[] reqHeaders = message.Split('\n');
			WebHeaderCollection webreqHeaders = new WebHeaderCollection();
			for(int i=1; i<reqHeaders.Length; i++) {
				// After the split on '\n', the blank line that ends the headers is just "\r".
				if (reqHeaders[i].Equals("\r")) break;
				if (reqHeaders[i].IndexOf(":") > 0) 
				{
					string headerName = reqHeaders[i].Substring(0,reqHeaders[i].IndexOf(":"));
					// Expects one space after the colon and a trailing "\r": "Accept: text/html\r"
					// has its colon at 6, giving Substring(8, 9) = "text/html".
					string headerValue = reqHeaders[i].Substring(reqHeaders[i].IndexOf(":")+2,reqHeaders[i].Length-reqHeaders[i].IndexOf(":")-3);
					headerValue = headerValue.Replace("\0","");
					try 
					{
						// Headers the collection rejects are logged and left out.
						webreqHeaders.Add(headerName,headerValue); 
					}
					catch(Exception) 
					{
						IxteTixService.IxteTixLogger.Log("Error proxying header: "+headerName+":"+headerValue); 
					}
				}
			}

			// Takes the text between the first and second spaces: "POST /x/y HTTP/1.1" gives
			// Substring(5, 4) = "/x/y".
			string uri = message.Substring(message.IndexOf(" ")+1,message.IndexOf(" ",message.IndexOf(" ")+1)-1-message.IndexOf(" "));

			// Uses the request's Host header when it has one, and otherwise a fixed default host.
			string replayServer = webreqHeaders.Get("Host") != null ? webreqHeaders.Get("host") : "production.replaytv.net";

			uri = uri.IndexOf("http://") >= 0 ? uri : "http://"+replayServer+uri;
			HttpWebRequest httpWebRequest = (HttpWebRequest) WebRequest.Create(uri);
			httpWebRequest.Method = message.Substring(0,message.IndexOf(" "));
			
			// These are magic, so they have to be removed and done differently

			httpWebRequest.Accept = webreqHeaders.Get("Accept");
			httpWebRequest.Referer = webreqHeaders.Get("Referer");
			httpWebRequest.UserAgent = webreqHeaders.Get("User-Agent");
			httpWebRequest.ContentType = webreqHeaders.Get("Content-Type");

			// HttpWebRequest rejects these headers in its Headers collection, and the assignment
			// below would throw. Host and Content-Length come from the URI and from ContentLength
			// instead.
			webreqHeaders.Remove("Host");
			webreqHeaders.Remove("Content-Type");
			webreqHeaders.Remove("Content-Length");
			webreqHeaders.Remove("Accept");
			webreqHeaders.Remove("Accept-Encoding");
			webreqHeaders.Remove("User-Agent");
			webreqHeaders.Remove("Referer");
			webreqHeaders.Remove("Proxy-Connection");
			webreqHeaders.Remove("If-Modified-Since");
			webreqHeaders.Remove("TE");
			webreqHeaders.Remove("Connection");
			try 
			{
				httpWebRequest.Headers = webreqHeaders;
			} 
			catch (System.Exception) 
			{
				IxteTixService.IxteTixLogger.Log("DEBUG: URI:"+uri);
				IxteTixService.IxteTixLogger.Log("DEBUG: HeaderException (dump to follow):");
				for(int i=0; i<webreqHeaders.Count; i++) {
				IxteTixService.IxteTixLogger.Log("DEBUG: "+webreqHeaders.GetKey(i)+":"+webreqHeaders.Get(i));
				}
				// After the headers are logged, a plain exception is thrown, and HandleMessage's
				// catch closes the connection.
				throw new System.Exception("IxteTixProxyHeaderException");
			}
			// If there's content, write it, the content length must equal here

			if(getContentLength(message)>0 && gotContent(getContentLength(message),message))
			{
				httpWebRequest.ContentLength = getContentLength(message);
				Stream requestStream = httpWebRequest.GetRequestStream();
				requestStream.Write(Encoding.ASCII.GetBytes(message.Substring(message.IndexOf("\r\n\r\n")+4)), 0, getContentLength(message));
				requestStream.Close();
			} 
			else if(getContentLength(message)>0 && content!=null && content.Length==getContentLength(message))
			{
				httpWebRequest.ContentLength = content.Length;
				Stream requestStream = httpWebRequest.GetRequestStream();
				requestStream.Write(content,0,content.Length);
				requestStream.Close();
			}
			
			// Do web request, get response
			HttpWebResponse httpWebResponse;
			try 
			{
				httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			}
			catch (WebException e) 
			{
				// A WebException that carries a response, such as a 404, is relayed with its
				// status. One without a response leaves this null, and the next line throws to
				// HandleMessage.
				httpWebResponse = (HttpWebResponse)e.Response;
			}

			WebHeaderCollection httpWebResponseHeaders = httpWebResponse.Headers;

			byte[] headerBytes = new byte[0];
			if(returnHeaders) 
			{
				// Rebuilds the status line from the response, for example "HTTP/1.1 404 Not
				// Found\r\n".
				headerBytes = Encoding.ASCII.GetBytes(String.Format("HTTP/{0}.{1} {2} {3}\r\n", httpWebResponse.ProtocolVersion.Major,httpWebResponse.ProtocolVersion.Minor, (int) httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
				for(int i=0; i<httpWebResponseHeaders.Count; i++) 
				{
					string nextHeaderLine = String.Format("{0}: {1}\r\n", httpWebResponseHeaders.GetKey(i), httpWebResponseHeaders.Get(i));
					// The body goes out whole, as read below, so a chunked one is no longer chunked.
					if (httpWebResponseHeaders.GetKey(i).ToLower() == "transfer-encoding") nextHeaderLine = "";
					// "Connection: close" is added once, right after the first header line.
					if (i == 0) 
					{
						nextHeaderLine = nextHeaderLine + "Connection: close\r\n";
					}

					// Uses the string length as the byte count, which holds for ASCII; a dropped
					// header adds 0 bytes.
					headerBytes = GrowArray(headerBytes, nextHeaderLine.Length);
					Array.Copy(Encoding.ASCII.GetBytes(nextHeaderLine),0,headerBytes,headerBytes.Length-nextHeaderLine.Length,nextHeaderLine.Length);
				}
				// The blank line ends the header block.
				headerBytes = GrowArray(headerBytes, 2);
				Array.Copy(Encoding.ASCII.GetBytes("\r\n"), 0, headerBytes, headerBytes.Length-2, 2);
			}
			
			
			// With a known length, each read is copied onto the tail at once, so reusing the
			// buffer from offset 0 is safe; a read of 0 stops early.
			if (httpWebResponse.ContentLength > 0) 
			{
				Stream ss	= httpWebResponse.GetResponseStream();
				byte[] a	= new byte[httpWebResponse.ContentLength];
				int cc		= 0;
				int rd		= 0;
				while(cc!=httpWebResponse.ContentLength) 
				{
					rd				= ss.Read(a, 0, (int) httpWebResponse.ContentLength);
					if (rd == 0) break;
					cc				+= rd;
					headerBytes		= GrowArray(headerBytes, rd);
					Array.Copy(a,0,headerBytes,(headerBytes.Length-rd),rd);
				}


			} 
			else 
			{
				// Covers a length of zero or an unknown one (-1), as with chunked replies, by
				// copying the whole stream.
				MemoryStream body = new MemoryStream();
				httpWebResponse.GetResponseStream().CopyTo(body);
				byte[] returnBytes = body.ToArray();
				headerBytes		= GrowArray(headerBytes, returnBytes.Length);
				Array.Copy(returnBytes,0,headerBytes,(headerBytes.Length-returnBytes.Length),returnBytes.Length);
			}
			httpWebResponse.Close();
			// The response is closed before the assembled bytes go back to HandleMessage.
			return (headerBytes);
		}
	}
}
