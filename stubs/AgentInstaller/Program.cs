// Stand-in for the agent's installer (AgentInstaller.exe): records that it ran, and with which arguments, in
// %temp%\AllaLiaInstaller.log (where the agent looks for the installer's log), prints the same, and installs nothing.
using System;
using System.IO;

namespace QuabeNix.ZALVOTOInventory.Installer
{
	static class Program
	{
		static int Main(string[] args)
		{
			var line = $"{DateTime.Now:s} AgentInstaller ran with: {string.Join(" ", args)}";
			Console.WriteLine(line);
			File.AppendAllText(Path.Combine(Environment.ExpandEnvironmentVariables("%temp%"), "AllaLiaInstaller.log"), line + Environment.NewLine);
			return 0;
		}
	}
}
