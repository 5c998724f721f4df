using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;

namespace IxteTix
{
	/// <summary>
	/// Accepts TCP clients on the configured StreamPort and reads their bytes; decoded data is not
	/// kept.
	/// </summary>
	public class SocketServer 
	{
		//your needs my change the MAX_CLIENTS!!!
		const int MAX_CLIENTS = 10;

		public AsyncCallback pfnWorkerCallBack ;
		private Socket m_mainSocket;
		
		/// <summary>
		/// Fixed slots, filled in accept order and indexed by m_clientCount. Clients past MAX_CLIENTS are closed.
		/// </summary>
		private Socket[] m_workerSocket = new Socket[MAX_CLIENTS];
		
		private int m_clientCount = 0;
		public Thread StreamingThread;
		/// <summary>
		/// Static, so it holds the most recently accepted socket across all instances.
		/// </summary>
		public static Socket ClientSocket;

		public SocketServer() {}

		public void StartServer()
		{
			StreamingThread = new Thread(new ThreadStart(StartListening));
			StreamingThread.Start();
		}

		public void StopServer()
		{
			CloseSockets();
		}


		public void StartListening()
		{
			try
			{
				// Only SocketException is caught, so a failed bind leaves no listener and nothing
				// is reported.
				int iPortNum = System.Convert.ToInt32(IxteTixService.config.StreamPort);
				
				// Create the listening socket...
				m_mainSocket = new Socket(AddressFamily.InterNetwork, 
					SocketType.Stream, ProtocolType.Tcp);
				IPEndPoint ipLocal = new IPEndPoint ( IPAddress.Any, iPortNum);
				// Bind to local IP Address...
				m_mainSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
				// ReuseAddress must be set before Bind to take effect on this socket.
				m_mainSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				m_mainSocket.Bind( ipLocal );
				// Start listening...
				m_mainSocket.Listen(4);
				// Create the call back for any client connections...
				m_mainSocket.BeginAccept(new AsyncCallback ( OnClientConnect), null );
			}
			catch(SocketException)
			{
			}
		}

		
		public void OnClientConnect(IAsyncResult asyn)
		{
			try
			{
				// Here we complete/end the BeginAccept() asynchronous call
				// by calling EndAccept() - which returns the reference to
				// a new Socket object
				Socket client = m_mainSocket.EndAccept (asyn);
				// Wait for the next client.
				m_mainSocket.BeginAccept(new AsyncCallback ( OnClientConnect), null );
				if (m_clientCount == MAX_CLIENTS)
				{
					client.Close();
					return;
				}
				m_workerSocket[m_clientCount] = client;
				
				ClientSocket = m_workerSocket[m_clientCount];

				// Let the worker Socket do the further processing for the 
				// just connected client
				WaitForData(m_workerSocket[m_clientCount]);
				// Now increment the client count
				m_clientCount++;
				// m_clientCount was already incremented, so the index minus one is the socket just
				// accepted and client numbers start at 1.
				string s = string.Format("Client # {0} connected on {1}", m_clientCount, m_workerSocket[m_clientCount - 1]);
				Console.WriteLine(s);
			}

			catch(ObjectDisposedException)
			{
				System.Diagnostics.Debugger.Log(0, "1", "\n OnClientConnection: Socket has been closed\n");
			}
			catch(SocketException)
			{
			}
		}

		//Start waiting for data from the client
		public void WaitForData(System.Net.Sockets.Socket soc)
		{
			try
			{
				// Created once and reused for every receive on every client.
				if  ( pfnWorkerCallBack == null )
				{
					pfnWorkerCallBack = new AsyncCallback (OnDataReceived);
				}

				// A fresh packet per receive carries the socket, so the callback knows which
				// client sent the data.
				SocketPacket theSocPkt = new SocketPacket ();
				theSocPkt.m_currentSocket = soc;
				// Start receiving any data written by the connected client
				// asynchronously
				soc.BeginReceive (theSocPkt.dataBuffer, 0, theSocPkt.dataBuffer.Length, SocketFlags.None, pfnWorkerCallBack, theSocPkt);
			}
			catch(SocketException)
			{
			}
		}


		public void OnDataReceived(IAsyncResult asyn)
		{
			try
			{
				SocketPacket theSockId = (SocketPacket)asyn.AsyncState;
				int iRx  =0 ;
				iRx =  theSockId.m_currentSocket.EndReceive (asyn);
				// Decoding gives at most one char per byte. The spare slot stays '\0' and ends up
				// in szData.
				char[] chars = new char[iRx +  1];
				System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
				int charLen = d.GetChars(theSockId.dataBuffer, 0, iRx, chars, 0);
				System.String szData = new System.String(chars);
				// Re-arms the receive. Without it each client would be read only once. A client that
				// has closed (0 bytes) is not read again, and its socket is closed.
				if (iRx > 0)
				{
					WaitForData(theSockId.m_currentSocket);
				}
				else
				{
					theSockId.m_currentSocket.Close();
				}
			}
			catch (ObjectDisposedException )
			{
				System.Diagnostics.Debugger.Log(0,"1","\nOnDataReceived: Socket has been closed\n");
			}
			catch(SocketException)
			{
			}
		}


		private string GetIP()
		{
			string strHostName = Dns.GetHostName();
			IPHostEntry ipEntry = Dns.GetHostByName ( strHostName );
			String strIPAddress = "";
			// Returns the first address, or "" when the host has none.
			foreach(IPAddress address in ipEntry.AddressList)
			{
				strIPAddress = address.ToString();
				break;
			}
			return strIPAddress;
		}

		void CloseSockets()
		{
			if (m_mainSocket != null)
			{
				m_mainSocket.Close ();
			}
			// Slots are nulled after closing, so a second call skips them.
			for (int i = 0; i < m_clientCount; i++)
			{    
				if(m_workerSocket[i] != null)
				{
					m_workerSocket[i].Close();
					m_workerSocket[i] = null;
				}
			}
		}
		// This  class represents a receiving buffer for  data on a socket. 
		// The class  stores the socket inside it along with buffer 
		// to get  data. 
		public class SocketPacket 
		{ 
			public System.Net.Sockets.Socket m_currentSocket ; 
			/// <summary>
			/// One byte, so each receive delivers at most one byte.
			/// </summary>
			public byte[] dataBuffer = new byte[1] ; 
		} 	}
}
