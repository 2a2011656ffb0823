/*
 * Queries, starts, stops, configures, installs and removes Windows services by running sc.exe and
 * reading its exit code and output. State turns the query output into a state name, which
 * IsInstalled and the polling in TryChange both rely on. Check turns a nonzero exit code into an
 * exception for the commands that must succeed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using QuabeNix.Diagnostics;

namespace QuabeNix.Service
{
	/// <summary>
	/// Controls Windows services through sc.exe.
	/// </summary>
	public static class ServiceManager
	{
		static Executable Sc(string arguments)
		{
			var sc = new Executable("sc.exe", arguments) { Timeout = 60 };
			sc.Run();
			return sc;
		}

		static string State(string name)
		{
			var query = Sc($"query {name.SurroundWithQuotes()}");
			// A failed query, such as one for a service that doesn't exist, reads as no state,
			// which IsInstalled takes as not installed.
			if(query.ExitCode != 0)
				return null;
			foreach(var line in query.AllData.Split('\n'))
			{
				// A line such as STATE : 4 RUNNING splits on spaces and colons into STATE, 4 and
				// RUNNING, so the third part is the state name.
				var parts = line.Trim().Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
				if(parts.Length >= 3 && parts[0] == "STATE")
					return parts[2];
			}
			return null;
		}

		public static bool IsInstalled(string name) => State(name) != null;

		public static bool TryStart(string name, TimeSpan timeout) => TryChange(name, "start", "RUNNING", timeout);

		public static bool TryStop(string name, TimeSpan timeout) => TryChange(name, "stop", "STOPPED", timeout);

		/// <summary>
		/// Asks for the change unless the service is already in that state, then waits up to the timeout for it.
		/// </summary>
		static bool TryChange(string name, string command, string state, TimeSpan timeout)
		{
			try
			{
				if(State(name) == state)
					return true;
				// The exit code of this command is ignored; only the polled state decides the
				// result.
				Sc($"{command} {name.SurroundWithQuotes()}");
				var watch = Stopwatch.StartNew();
				while(true)
				{
					var current = State(name);
					if(current == state)
						return true;
					// A service that disappears ends the wait at once; the timeout is checked only
					// after a query, so at least one poll always runs.
					if(current == null || watch.Elapsed > timeout)
						return false;
					Thread.Sleep(250);
				}
			}
			catch(Exception error)
			{
				Log.Current.Debug(error);
				return false;
			}
		}

		public static void SetServiceAutoStart(string name) => Check(Sc($"config {name.SurroundWithQuotes()} start= auto"));

		public static void Install(string name, string displayName, string commandLine)
		{
			// Quotes inside the command line are escaped with backslashes so that it stays a
			// single quoted binPath argument.
			Check(Sc($"create {name.SurroundWithQuotes()} binPath= {commandLine.Replace("\"", "\\\"").SurroundWithQuotes()} DisplayName= {displayName.SurroundWithQuotes()} start= auto"));
		}

		public static void Uninstall(string name)
		{
			if(IsInstalled(name))
				Check(Sc($"delete {name.SurroundWithQuotes()}"));
		}

		static void Check(Executable sc)
		{
			if(sc.ExitCode != 0)
				throw new InvalidOperationException($"sc.exe {sc.Arguments} failed ({sc.ExitCode}): {sc.AllData}");
		}
	}

	public static class InstallerUtility
	{
		/// <summary>
		/// Deletes the agent installers that earlier downloads left in the temp folders, once a day old.
		/// </summary>
		public static void CleanupDownloadsFolder()
		{
			foreach(var file in new DirectoryInfo(TempFolder.User.App.Name).GetFiles("AgentInstaller_*.exe", SearchOption.AllDirectories))
			{
				if(file.LastWriteTime.Elapsed() > TimeSpan.FromDays(1))
					file.TryDelete();
			}
		}
	}
}
