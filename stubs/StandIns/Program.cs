// Stand-ins for the outside servers IxteTix talks to (README, "Stand-ins"): one program, one role a run,
// each on its own loopback address. Usage: mono StandIns.exe ROLE ADDRESS [data files...]
using System;
using System.Collections.Generic;

namespace StandIns
{
	public static class Program
	{
		// Each role's file adds itself here: name -> (address, arguments) that serves until the process ends.
		public static readonly Dictionary<string, Action<string, string[]>> Roles = new Dictionary<string, Action<string, string[]>>();

		public static int Main(string[] args)
		{
			Register();
			Action<string, string[]> role;
			if (args.Length < 2 || !Roles.TryGetValue(args[0], out role))
			{
				Console.Error.WriteLine("usage: StandIns.exe ROLE ADDRESS [files...]; roles: " + string.Join(", ", Roles.Keys));
				return 2;
			}
			string[] rest = new string[args.Length - 2];
			Array.Copy(args, 2, rest, 0, rest.Length);
			role(args[1], rest);
			return 0;
		}

		static void Register()
		{
			Upstream.Register();
			Rddns.Register();
			Recorder.Register();
			Poopli.Register();
			NtpServer.Register();
			DnsServer.Register();
			DataDirect.Register();
			Dish.Register();
			DirecTVFeeds.Register();
			UpdateServer.Register();
		}
	}
}
