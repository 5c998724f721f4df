// Stand-in for the outside Poopli Updater library: the client that has a unit send a show to
// another unit (IVS), and its hex helper. The stand-in recorders answer the request below.
using System;
using System.IO;
using System.Net;
using System.Text;
using IxteTix;

namespace Poopli_DLL
{
	public class ReplayClient
	{
		private ReplayDevice source;

		public ReplayClient(ReplayDevice source)
		{
			this.source = source;
		}

		/// <summary>
		/// Asks the source unit to send show showID to the unit registered under recipientISN, looked
		/// up at the options' rddnsip when set. Returns 0 when the unit accepts (a body starting with
		/// "0000"), 1 otherwise.
		/// </summary>
		public int IVSSend(string recipientISN, string showID)
		{
			string url = string.Format("http://{0}/http_replay_guide-ivs_send?isn={1}&show_id={2}&rddns={3}",
				source.ip, Uri.EscapeDataString(recipientISN), Uri.EscapeDataString(showID), Uri.EscapeDataString(PoopliOptions.shared.rddnsip ?? ""));
			try
			{
				WebRequest request = WebRequest.Create(url);
				request.Timeout = 30000;
				using (WebResponse response = request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.ASCII))
				{
					return reader.ReadToEnd().StartsWith("0000") ? 0 : 1;
				}
			}
			catch (Exception)
			{
				return 1;
			}
		}
	}

	public class ReplayHelper
	{
		public static string ByteArrayToHexString(byte[] byteArray)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < byteArray.Length; i++)
			{
				sb.Append(byteArray[i].ToString("X2"));
			}
			return sb.ToString();
		}
	}
}
