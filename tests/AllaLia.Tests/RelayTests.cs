using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
	[CollectionDefinition("Relay", DisableParallelization = true)]
	public class RelayCollection
	{
	}

	/// <summary>
	/// The agent in QA mode with the inventory server out of reach and the relay stand-in on localhost:5555, alone.
	/// </summary>
	[Collection("Relay")]
	public class RelayTests
	{
		static AgentHome ExternalHome(out AgentProcess server, out string config, params string[] commands)
		{
			var home = new AgentHome();
			home.Variables["QUABENIX_QA_MODE"] = "1";
			home.Variables["QUABENIX_DEBUG_SITES"] = "Agent";
			server = home.StartServer(out config);
			server.WaitFor("Relay on");
			home.Run($"/config {home.WriteConfig("external.xml", "inventory.invalid", 9400, Guid.NewGuid(), new Data.RsaPublicKey(System.Xml.Linq.XElement.Load(config).Element("ServerPublicKey").Elements().Single()))}");
			foreach(var command in commands)
			{
				server.Type(command);
				server.WaitFor("OK " + command);
			}
			return home;
		}

		[Fact]
		public void HeartbeatsGoToTheRelayUntilTheServerIsBack()
		{
			using(var home = ExternalHome(out var server, out var config, "interval 00:20:00"))
			using(server)
			{
				using(var agent = home.Start())
				{
					server.WaitFor("Relay Message AgentStartStopDetails Starting");
					server.WaitFor("Relay Message AgentHeartbeat");
					// The interval typed at setup is stored, and the failed lookup of
					// inventory.invalid marks the agent external.
					Assert.Equal("00:20:00", home.Setting("DefaultExternalHeartbeatInterval"));
					Assert.Equal("True", home.Setting("IsExternal"));
					Assert.Contains("inventory.invalid not found", home.Setting("IsExternalError"));

					server.Type("interval 00:01:00");
					File.Copy(Path.Combine(home.Root, "external.xml"), Path.Combine(home.DataFolder, "Again.Config.xml"));
					// The copied config is applied again, after which the stored interval must be
					// cleared.
					AgentHome.WaitUntil(() => home.Setting("DefaultExternalHeartbeatInterval") == null);
					agent.CtrlC();
					agent.WaitForExit();
				}

				home.Run($"/config {config}");
				using(var agent = home.Start())
					server.WaitFor("\nMessage AgentStartStopDetails Starting");
				Assert.Null(home.Setting("IsExternal"));
				Assert.Null(home.Setting("IsExternalError"));
			}
		}

		[Fact]
		public void AMessageQueuedOnTheRelayReachesTheAgent()
		{
			// The queued uninstall command must be answered by the agent over the relay.
			using(var home = ExternalHome(out var server, out _, "uninstall"))
			using(server)
			using(var agent = home.Start())
				server.WaitFor("Relay Message AgentUninstallResponse");
		}

		[Fact]
		public void InQAModeTheServersExternalStatusTurnsTheAgentExternal()
		{
			using(var home = new AgentHome())
			{
				home.Variables["QUABENIX_QA_MODE"] = "1";
				home.Variables["QUABENIX_DEBUG_SITES"] = "Agent";
				using(var server = home.ConfiguredServer("status External", "uninstall"))
				using(var agent = home.Start())
					server.WaitFor("Relay Message AgentUninstallResponse");
				// Here the server is reachable, and only its External status sends the agent to
				// the relay, as the QAMode note shows.
				Assert.Contains("QAMode", home.Setting("IsExternalError"));
			}
		}

		[Fact]
		public void APageNotFoundGivesNoResponse()
		{
			using(var home = ExternalHome(out var server, out _, "notfound true"))
			using(server)
			{
				using(var agent = home.Start())
				{
					// Two page-not-found answers from the relay must leave nothing in
					// OfflineMessages and no ERROR in the log.
					AgentHome.WaitUntil(() => Regex.Matches(server.Output, "Relay page not found").Count == 2);
					Assert.Equal("0", home.Query("select count(*) from OfflineMessages"));
				}
				Assert.DoesNotContain("ERROR", home.LogText);
			}
		}

		[Fact]
		public void AnInstallerFromTheRelayIsRun()
		{
			using(var home = ExternalHome(out var server, out _, "version 99.0.0.0"))
			using(server)
			using(var agent = home.Start())
			{
				var log = Path.Combine(home.Root, "temp", "AllaLiaInstaller.log");
				AgentHome.WaitUntil(() => File.Exists(log));
				Assert.Contains("AgentInstaller ran with: /s", File.ReadAllText(log));
			}
		}
	}
}
