/*
 * Answers UDP DNS on port 53 of config.wirnsip from a background thread. Names ending in the
 * suffix tested below get a reply, built by DNSPacket, that points at wirnsip; any other query is
 * forwarded unchanged to config.dnsserver. StopServer closes the socket, so the blocking receive
 * throws and the outer catch ends the thread.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace IxteTix {
	/// <summary>
	/// Answers DNS queries on wirnsip:53: ReplayTV host names resolve to wirnsip, every other query is
	/// relayed to config.dnsserver and its answer sent back.
	/// </summary>
	public class DNSProxy {
		Thread dnsThread;
		Socket dnsSocket;

		public void t_StartServer() {
			try {
				dnsSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				dnsSocket.Bind(new IPEndPoint(IPAddress.Parse(IxteTixService.config.wirnsip), 53));

				while (true) {
					// 512 bytes is the classic DNS-over-UDP message size; a fresh buffer is used
					// per query.
					Byte[] dgram = new Byte[0x200];
					EndPoint epnt = new IPEndPoint(IPAddress.Any, 0);
					int rec = dnsSocket.ReceiveFrom(dgram, ref epnt);
					try {
						DNSPacket packet = new DNSPacket(dgram, rec);
						string name = packet.GetRequestInfo().ToLower();
						if (name.EndsWith("replaytv.net")) {
							IxteTixService.IxteTixLogger.Log("[DNS] Answering " + name + " with " + IxteTixService.config.wirnsip);
							dnsSocket.SendTo(packet.BuildResponse(IxteTixService.config.wirnsip), epnt);
						}
						else {
							UdpClient upstream = new UdpClient();
							// A reply that doesn't arrive within 5 seconds throws. The inner catch
							// logs it, the client gets no answer and the loop carries on.
							upstream.Client.ReceiveTimeout = 5000;
							upstream.Send(dgram, rec, IxteTixService.config.dnsserver, 53);
							IPEndPoint from = null;
							dnsSocket.SendTo(upstream.Receive(ref from), epnt);
							upstream.Close();
						}
					}
					catch (Exception e) {
						IxteTixService.DebugLogger.Log("DNSProxy: " + e.Message);
					}
				}
			}
			catch (Exception) {
				// We're probably shutting down
			}
		}

		public void StartServer() {
			dnsThread = new Thread(new ThreadStart(t_StartServer));
			dnsThread.IsBackground = true;
			dnsThread.Start();
		}

		public void StopServer() {
			if (dnsSocket != null) {
				dnsSocket.Close();
			}
		}
	}
}
