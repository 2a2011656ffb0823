/*
 * Checks service control, debug install, uninstall and upgrade by reading files that the programs
 * run under the home root write. ServiceValue reads one service property as trimmed text from
 * services/<name>/<property> and returns null when the file is absent. Sc runs the sc.exe under
 * the repository's stubs/bin and waits for it to exit.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
	/// <summary>
	/// Service control through the sc.exe stand-in, uninstall through msiexec's and upgrade through the installer's.
	/// </summary>
	public class ServiceTests
	{
		const string Service = "ZALVOTOInventoryAgent";

		static string ServiceValue(AgentHome home, string name)
		{
			var file = Path.Combine(home.Root, "services", Service, name);
			return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
		}

		static void Sc(AgentHome home, string arguments)
		{
			using(var sc = new AgentProcess(home.StartInfo(Path.Combine(AgentHome.RepositoryFolder, "stubs", "bin", "sc.exe"), arguments)))
				sc.WaitForExit();
		}

		[Fact]
		public void StartAndConfigStartOrRestartTheInstalledService()
		{
			using(var home = new AgentHome())
			{
				// The service is created on demand, so the /config run below can be seen switching
				// it to auto.
				Sc(home, $"create {Service} binPath= AllaLia.exe start= demand");
				home.Run("start");
				Assert.Equal("RUNNING", ServiceValue(home, "state"));

				var config = home.WriteConfig("agent.xml", "inventory.invalid", 9400, Guid.NewGuid());
				Assert.Contains("Restarting agent service", home.Run($"/config {config}"));
				Assert.Equal("auto", ServiceValue(home, "start"));
				Assert.Equal("RUNNING", ServiceValue(home, "state"));

				Sc(home, $"stop {Service}");
				// After the stop, the same config prints no restart, yet the state is RUNNING
				// again, so a stopped service is started.
				Assert.DoesNotContain("Restarting", home.Run($"/config {config}"));
				Assert.Equal("RUNNING", ServiceValue(home, "state"));
			}
		}

		[Fact]
		public void DebugInstallCopiesInstallsConfiguresAndStarts()
		{
			using(var home = new AgentHome())
			{
				// The existing binPath of old.exe must be replaced by the copied exe, quoted and
				// followed by " service".
				Sc(home, $"create {Service} binPath= old.exe");
				home.Run($"/debuginstall {home.WriteConfig("agent.xml", "inventory.invalid", 9400, Guid.NewGuid())}");

				Assert.True(File.Exists(Path.Combine(home.Root, "QuabeNix", "ZALVOTO Inventory Agent Debug", "AllaLia.exe")));
				Assert.EndsWith("AllaLia.exe\" service", ServiceValue(home, "binPath"));
				Assert.Equal("RUNNING", ServiceValue(home, "state"));
				Assert.Equal("inventory.invalid", home.Setting("ServerHostName"));
			}
		}

		[Fact]
		public void UninstallAsksMsiexecToRemoveTheInstalledProduct()
		{
			using(var home = new AgentHome())
			{
				var registry = Path.Combine(AgentHome.RepositoryFolder, "tests", "AllaLia.Tests", "bin", "registry");
				// The variable is set both in this process and for the agent, so the keys written
				// here and the agent's lookup use the same registry files.
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
				home.Variables["MONO_REGISTRY_PATH"] = registry;
				var product = Guid.NewGuid();
				using(var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe"))
					key.SetValue("", AgentHome.AgentFile);
				using(var key = Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{product:B}"))
					key.SetValue("DisplayName", "ZALVOTO Inventory Agent");
				try
				{
					home.Run("/uninstall");
				}
				finally
				{
					// The whole CurrentVersion tree is removed even if Run throws, so these keys
					// do not carry over into other tests.
					Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion");
				}
				// The B format wraps the GUID in braces, so the expected arguments end in /x{...}
				// with the product key name.
				Assert.Equal($"/norestart /qn /x{product:B}", File.ReadAllText(Path.Combine(home.Root, "temp", "msiexec.log")).Trim());
			}
		}

		[Fact]
		public void AnUninstallRequestQueuedOnTheServerIsAnsweredNotInstalled()
		{
			using(var home = new AgentHome())
			using(var server = home.ConfiguredServer("uninstall"))
			{
				using(var agent = home.Start())
					server.WaitFor("Message AgentUninstallResponse ZALVOTO Inventory Agent is not installed");
				// No registry entries are written here, so the agent answers "not installed" and
				// msiexec never runs or leaves its log.
				Assert.False(File.Exists(Path.Combine(home.Root, "temp", "msiexec.log")));
			}
		}

		[Fact]
		public void AnotherServerVersionRunsTheServersInstaller()
		{
			using(var home = new AgentHome())
			using(var server = home.ConfiguredServer("version 99.0.0.0"))
			{
				using(var agent = home.Start())
					AgentHome.WaitUntil(() => home.LogText.Contains("AllData: "));
				Assert.Contains("AgentInstaller ran with: /s", File.ReadAllText(Path.Combine(home.Root, "temp", "AllaLiaInstaller.log")));
				Assert.Contains("ExitCode: 0", home.LogText);
			}
		}
	}
}
