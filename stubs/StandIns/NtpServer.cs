// Stands in for the NTP server in registry ntpip (ntp-production...): answers SNTP requests (RFC 4330) on
// ADDRESS:123 with this machine's clock, echoing the client's transmit time as the originate time.
using System;
using System.Net;
using System.Net.Sockets;

namespace StandIns
{
	public static class NtpServer
	{
		public static void Register()
		{
			Program.Roles["ntp"] = Serve;
		}

		static void Serve(string address, string[] files)
		{
			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 123));
			Console.WriteLine("listening on " + address + ":123");
			while (true)
			{
				IPEndPoint from = null;
				byte[] request = udp.Receive(ref from);
				if (request.Length < 48) continue;
				byte[] reply = new byte[48];
				reply[0] = (byte)((request[0] & 0x38) | 4);   // no leap warning, the client's version, mode server
				reply[1] = 2;                                   // stratum: secondary reference
				reply[2] = request[2];
				reply[3] = 0xEC;                                // precision about 2^-20 s
				Array.Copy(IPAddress.Parse(address).GetAddressBytes(), 0, reply, 12, 4);
				Array.Copy(request, 40, reply, 24, 8);
				byte[] now = Timestamp(DateTime.UtcNow);
				Array.Copy(now, 0, reply, 16, 8);
				Array.Copy(now, 0, reply, 32, 8);
				Array.Copy(now, 0, reply, 40, 8);
				udp.Send(reply, reply.Length, from);
				Console.WriteLine("NTP " + from);
			}
		}

		// Seconds since 1900 and the fraction in 1/2^32 s, big-endian.
		static byte[] Timestamp(DateTime utc)
		{
			double seconds = (utc - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
			ulong value = ((ulong)seconds << 32) | (ulong)((seconds - Math.Floor(seconds)) * 4294967296.0);
			byte[] bytes = new byte[8];
			for (int i = 0; i < 8; i++) bytes[i] = (byte)(value >> (56 - 8 * i));
			return bytes;
		}
	}
}
