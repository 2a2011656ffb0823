using System;
using System.Diagnostics;
using System.IO;
using QuabeNix.AllaLia;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
	/// <summary>
	/// The deploy runner stand-in's program files, and the requests that the agent runs through it.
	/// </summary>
	public class DeployTests
	{
		internal static string RunnerFolder(AgentHome home, string text)
		{
			var folder = Directory.CreateDirectory(Path.Combine(home.Root, "runner")).FullName;
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZALVOTODeployService.exe"), Path.Combine(folder, "ZALVOTODeployService.exe"));
			File.WriteAllText(Path.Combine(folder, "readme.txt"), text);
			return folder;
		}

		[Fact]
		public void ProgramFilesAreWrittenInsideTheDeployFolderAndRunRequests()
		{
			using(var home = new AgentHome())
			{
				var runner = RunnerFolder(home, "runner");
				// Besides the runner files, the server sends a file whose name climbs out of the
				// Deploy folder and a deploy request for notepad.
				using(var server = home.ConfiguredServer($"deployfiles {runner}", "deployfile ../outside.txt text", "deploy notepad"))
				using(var agent = home.Start())
				{
					// The trailing newline makes the match require an empty Scan field.
					server.WaitFor($"Message AgentHeartbeat Hash: {new DeployRunnerProgramFiles(new DirectoryInfo(runner)).Hash} Scan: \n");
					server.WaitFor("Deployed notepad: {\"Answer\":\"approved notepad\"}");
					Assert.Contains("Integration {\"Request\":\"notepad\"}", server.Output);
				}
				Assert.Equal("runner", File.ReadAllText(Path.Combine(home.DataFolder, "Deploy", "readme.txt")));
				// ../outside.txt taken from the Deploy folder would land here, so its absence
				// shows the climbing name was not written.
				Assert.False(File.Exists(Path.Combine(home.DataFolder, "outside.txt")));
			}
		}

		[Fact]
		public void ARequestLeftInTheDataFolderRunsAtTheNextStart()
		{
			using(var home = new AgentHome())
			using(var server = home.ConfiguredServer())
			{
				var deploy = Directory.CreateDirectory(Path.Combine(home.DataFolder, "Deploy")).FullName;
				// The runner files are put in Deploy before start, beside the request left in
				// DeployWithAgentRequest.db, which must be run and deleted.
				foreach(var file in Directory.GetFiles(RunnerFolder(home, "runner")))
					File.Copy(file, Path.Combine(deploy, Path.GetFileName(file)));
				var pending = Path.Combine(home.DataFolder, "DeployWithAgentRequest.db");
				File.WriteAllText(pending, "pending");
				using(var agent = home.Start())
					server.WaitFor("Deployed pending");
				Assert.False(File.Exists(pending));
			}
		}
	}

	/// <summary>
	/// In the Relay collection, so it never runs beside the relay tests.
	/// </summary>
	[Collection("Relay")]
	public class DeployCabTests
	{
		[Fact]
		public void ProgramFilesWithoutFilesAreDownloadedAsACab()
		{
			using(var home = new AgentHome())
			{
				home.Variables["QUABENIX_QA_MODE"] = "1";
				home.Variables["QUABENIX_DEBUG_SITES"] = "Agent";
				var runner = DeployTests.RunnerFolder(home, "from the cab");
				var cab = Path.Combine(home.Root, "runner.cab");
				// gcab packs the two runner files into runner.cab, which the server then offers
				// with deploycab.
				Process.Start(new ProcessStartInfo("gcab", $"-c -n {cab} ZALVOTODeployService.exe readme.txt") { WorkingDirectory = runner, UseShellExecute = false }).WaitForExit();
				using(var server = home.ConfiguredServer($"deploycab {cab}"))
				{
					using(var agent = home.Start())
						server.WaitFor($"Message AgentHeartbeat Hash: {new DeployRunnerProgramFiles(new DirectoryInfo(runner)).Hash} Scan: \n");
					// The files were fetched with a GET through the relay.
					Assert.Contains("Relay GET /deployfiles?version=2", server.Output);
				}
				Assert.Equal("from the cab", File.ReadAllText(Path.Combine(home.DataFolder, "Deploy", "readme.txt")));
			}
		}
	}
}
