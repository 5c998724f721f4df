/*
 * Sets the machine clock from an NTP server named in the registry, either on the calling thread or
 * on a background thread. Update reads configuration ntpip, falling back to a built-in host, and
 * has an NTPClient send one SNTP request, check the reply and set the clock from it. Any failure,
 * from the registry through the network to the clock call, is caught and only written to the debug
 * log.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace IxteTix
{
	/// <summary>
	/// Sets this computer's clock from the NTP server in registry ntpip.
	/// </summary>
	public class Synchronizer
	{
		public static void NTPUpdater()
		{
			NTPUpdater(false);
		}

		public static void NTPUpdater(bool synchronous)
		{
			if (synchronous)
			{
				Update();
			}
			else
			{
				Thread thread = new Thread(new ThreadStart(Update));
				// A background thread does not keep the process alive if the program exits before
				// the reply arrives.
				thread.IsBackground = true;
				thread.Start();
			}
		}

		private static void Update()
		{
			try
			{
				// OpenSubKey gives null when the key is missing; the GetValue call then throws,
				// and the catch below logs it.
				RegistryKey r = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration");
				string ntpip = (string)r.GetValue("ntpip", "ntp-production.replaytv.net");
				r.Close();
				NTPClient client = new NTPClient(ntpip);
				client.Connect(true);
				IxteTixService.IxteTixLogger.Log("Clock set from " + ntpip + ": " + client.TransmitTimestamp.ToLocalTime());
			}
			catch (Exception e)
			{
				IxteTixService.DebugLogger.Log("Synchronizer.NTPUpdater(): " + e.Message);
			}
		}
	}

	/// <summary>
	/// An SNTP client (RFC 2030): one request, the server's transmit time read from the reply.
	/// </summary>
	public class NTPClient
	{
		private string host;
		private byte[] data = new byte[48];
		public DateTime TransmitTimestamp;

		public NTPClient(string host)
		{
			this.host = host;
		}

		/// <summary>
		/// Leap indicator is the top two bits of byte 0; for example 0xDC &gt;&gt; 6 gives 3, which
		/// RFC 2030 uses for an unsynchronized clock.
		/// </summary>
		public _LeapIndicator LeapIndicator { get { return (_LeapIndicator)(data[0] >> 6); } }
		/// <summary>
		/// Mode is the low three bits minus one, so a server reply, mode 4, maps to 3.
		/// </summary>
		public _Mode Mode { get { return (_Mode)((data[0] & 0x7) - 1); } }
		/// <summary>
		/// Stratum 0 is unspecified, 1 is a primary reference, 2 to 15 are secondary, and 16 to 255
		/// are reserved.
		/// </summary>
		public _Stratum Stratum { get { return data[1] == 0 ? _Stratum.Unspecified : data[1] == 1 ? _Stratum.PrimaryReference : data[1] <= 15 ? _Stratum.SecondaryReference : _Stratum.Reserved; } }

		public void Connect(bool updateSystemTime)
		{
			UdpClient udp = new UdpClient();
			udp.Client.ReceiveTimeout = 5000;
			data = new byte[48];
			data[0] = 0x1B; // version 3, client mode
			udp.Send(data, data.Length, host, 123);
			IPEndPoint from = null;
			// The reply replaces data, so the properties above read the server's packet; after 5
			// seconds without a reply, Receive throws.
			data = udp.Receive(ref from);
			udp.Close();
			if (data.Length < 48 || Mode != _Mode.Server || Stratum == _Stratum.Unspecified || LeapIndicator == _LeapIndicator.Alarm)
			{
				throw new Exception("Invalid NTP reply from " + host);
			}
			// Bytes 40 to 47 are the transmit timestamp, big-endian: whole seconds since 1900,
			// then a 32-bit fraction; a fraction of 0x80000000 gives 2147483648 × 1000 / 2^32 =
			// 500 ms.
			ulong seconds = ((ulong)data[40] << 24) | ((ulong)data[41] << 16) | ((ulong)data[42] << 8) | data[43];
			ulong fraction = ((ulong)data[44] << 24) | ((ulong)data[45] << 16) | ((ulong)data[46] << 8) | data[47];
			TransmitTimestamp = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).AddMilliseconds(fraction * 1000.0 / 4294967296.0);
			if (updateSystemTime)
			{
				SetTime(TransmitTimestamp);
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SYSTEMTIME
		{
			/// <summary>
			/// Sequential layout and this field order match the Win32 SYSTEMTIME WORD fields;
			/// SetSystemTime ignores dayOfWeek, so it is left zero.
			/// </summary>
			public short year, month, dayOfWeek, day, hour, minute, second, milliseconds;
		}

		[DllImport("kernel32.dll")]
		private static extern bool SetSystemTime(ref SYSTEMTIME time);

		[DllImport("libc")]
		private static extern int settimeofday(long[] timeval, IntPtr timezone);

		private static void SetTime(DateTime utc)
		{
			if (IxteTixService.isWin32NT)
			{
				SYSTEMTIME st = new SYSTEMTIME();
				st.year = (short)utc.Year; st.month = (short)utc.Month; st.day = (short)utc.Day;
				st.hour = (short)utc.Hour; st.minute = (short)utc.Minute; st.second = (short)utc.Second; st.milliseconds = (short)utc.Millisecond;
				// SetSystemTime takes UTC, which is why the UTC time goes in unconverted.
				SetSystemTime(ref st);
			}
			else
			{
				// The two longs form a struct timeval of seconds and microseconds; for example,
				// 250 ms gives 250000.
				settimeofday(new long[] { IxteTixService.UnixTime(utc), utc.Millisecond * 1000 }, IntPtr.Zero);
			}
		}
	}
}
