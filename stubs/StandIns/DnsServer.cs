// Stands in for the upstream DNS server in setting dnsserver: answers A queries on ADDRESS:53 from hosts
// files given on the command line ("address name..." lines, as /etc/hosts), NXDOMAIN for other names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using IxteTix;

namespace StandIns
{
	public static class DnsServer
	{
		public static void Register()
		{
			Program.Roles["dns"] = Serve;
		}

		static void Serve(string address, string[] files)
		{
			Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string file in files)
			{
				foreach (string line in File.ReadAllLines(file))
				{
					string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 1; i < words.Length && !words[0].StartsWith("#"); i++)
					{
						IPAddress ip;
						if (IPAddress.TryParse(words[0], out ip) && ip.AddressFamily == AddressFamily.InterNetwork && !hosts.ContainsKey(words[i])) hosts[words[i]] = words[0];
					}
				}
			}
			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 53));
			Console.WriteLine("listening on " + address + ":53");
			while (true)
			{
				IPEndPoint from = null;
				byte[] request = udp.Receive(ref from);
				DNSPacket packet = new DNSPacket(request, request.Length);
				string ip;
				byte[] reply;
				if (hosts.TryGetValue(packet.GetRequestInfo(), out ip))
				{
					reply = packet.BuildResponse(ip);
				}
				else
				{
					reply = request;
					reply[2] |= 0x80;   // response
					reply[3] |= 0x03;   // NXDOMAIN
				}
				udp.Send(reply, reply.Length, from);
				Console.WriteLine("DNS " + packet.GetRequestInfo() + " -> " + (ip ?? "NXDOMAIN"));
			}
		}
	}
}
