// Stand-in for the outside Poopli Updater library: its working folder, which holds config.xml.
using System.Reflection;

[assembly: AssemblyVersion("1.0.0.0")]

namespace Poopli_DLL
{
	public class PoopliHelper
	{
		public static string workingDir = ".";

		public static void WorkingDir(string dir)
		{
			workingDir = dir;
		}
	}
}
