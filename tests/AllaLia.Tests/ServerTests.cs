/*
 * Runs the agent against a test server and checks the handshake, offline queueing and key refusal
 * through the server output, database tables and settings. The offline test first points the agent
 * at a host that cannot be reached, so messages collect in OfflineMessages. It then reconfigures
 * the agent for a live server and checks that the queued messages arrive in order.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using QuabeNix.Data;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
	/// <summary>
	/// The agent with the inventory server stand-in over net.tcp.
	/// </summary>
	public class ServerTests
	{
		[Fact]
		public void StartMessageAndHeartbeatReachTheServer()
		{
			using(var home = new AgentHome())
			using(var server = home.ConfiguredServer())
			{
				using(var agent = home.Start())
				{
					server.WaitFor("Message AgentStartStopDetails Starting");
					server.WaitFor("Message AgentHeartbeat");
				}
				Assert.Contains(": proven", server.Output);
			}
		}

		[Fact]
		public void OfflineMessagesAreSentOldestFirstOnceTheServerIsBack()
		{
			using(var home = new AgentHome())
			{
				// Names under .invalid never resolve, so every message the agent sends here is
				// kept offline.
				home.Run($"/config {home.WriteConfig("offline.xml", "inventory.invalid", 9400, Guid.NewGuid())}");
				using(var connection = Data.SQLite.SqliteConnection.OpenFile(home.DatabaseFile))
					connection.Insert("Settings", "Name, Value", "LastBootUpTime", "2001-01-01T00:00:00.0000000Z");
				using(var agent = home.Start())
					AgentHome.WaitUntil(() => home.Query("select count(*) from OfflineMessages") == "2");

				using(var server = home.StartServer(out var config))
				{
					// The server is told to fail twice before the agent connects. The queue must
					// still drain and no IsExternalError may be set, so the agent has to get past
					// those failures.
					server.Command("fail 2");
					home.Run($"/config {config}");
					using(var agent = home.Start())
					{
						AgentHome.WaitUntil(() => home.Query("select count(*) from OfflineMessages") == "0");
						server.WaitFor("Message AgentHeartbeat");
					}
					// Singleline lets .* cross lines, and the order required is: offline start,
					// offline boot, then the second run's start.
					Assert.Matches(new Regex("Message AgentStartStopDetails Starting.*Message SystemBootDetails Boot.*Message AgentStartStopDetails Starting", RegexOptions.Singleline), server.Output);
					Assert.Null(home.Setting("IsExternalError"));
				}
			}
		}

		[Fact]
		public void AServerWithAnotherKeyIsRefusedBeforeItsInstallerAndTheAgentTurnsExternal()
		{
			using(var home = new AgentHome())
			using(var server = home.StartServer(out var config))
			{
				server.Command("version 99.0.0.0");
				// The port is read from the live server's config so the new config reaches the
				// same server, but with a fresh public key.
				var port = Regex.Match(File.ReadAllText(config), "<ServerPort>(\\d+)<").Groups[1].Value;
				home.Run($"/config {home.WriteConfig("other.xml", "localhost", int.Parse(port), Guid.NewGuid(), new RsaPrivateKey().PublicKey)}");
				using(var agent = home.Start())
					AgentHome.WaitUntil(() => home.Setting("IsExternal") != null);
				// The key mismatch shows up as IsExternal True, with the exception name kept in
				// IsExternalError.
				Assert.Contains("AgentPublicKeyException", home.Setting("IsExternalError"));
				Assert.Equal("True", home.Setting("IsExternal"));
				Assert.Contains(": refused", server.Output);
				Assert.DoesNotContain("GetInstaller", server.Output);
			}
		}
	}
}
