// Stand-ins' shared HTTP loop (see Program.cs): serves every request on address:port with one handler.
using System;
using System.Net;

namespace StandIns
{
	public static class Http
	{
		// address is ADDRESS or ADDRESS:PORT (port 80 by default).
		public static void Serve(string address, Func<HttpListenerContext, byte[]> handler)
		{
			string[] at = address.Split(':');
			Serve(at[0], at.Length > 1 ? int.Parse(at[1]) : 80, handler);
		}

		public static void Serve(string address, int port, Func<HttpListenerContext, byte[]> handler)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://" + address + ":" + port + "/");
			listener.Start();
			Console.WriteLine("listening on " + address + ":" + port);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					byte[] body = handler(context);
					Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url + " -> " + context.Response.StatusCode);
					context.Response.ContentLength64 = body.Length;
					context.Response.OutputStream.Write(body, 0, body.Length);
				}
				catch (Exception e)
				{
					Console.WriteLine(context.Request.Url + ": " + e.Message);
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}
	}
}
