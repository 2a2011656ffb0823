/*
 * Runs AllaLia.exe through AgentHome, each test in a fresh temp root, and checks what it leaves in
 * its SQLite database, its log and its console output. A test first writes a config with
 * WriteConfig and applies it with /config, which creates the database, before Start runs the agent
 * on its own terminal; Setting and Query can't create the database, so they only work after that.
 * The host inventory.invalid can never resolve, so the agent reaches no server.
 */
using System;
using System.IO;
using System.Linq;
using QuabeNix.Data.SQLite;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
	/// <summary>
	/// The agent's own jobs, each run as the README runs it.
	/// </summary>
	public class AgentJobTests
	{
		[Fact]
		public void ConfigFileIsStoredOnceAndAnInvalidOneIsRefused()
		{
			using(var home = new AgentHome())
			{
				var agentId = Guid.NewGuid();
				var config = home.WriteConfig("agent.xml", "inventory.example", 9400, agentId);

				Assert.Contains("Configuration complete", home.Run($"/config {config}"));
				Assert.Equal(agentId.ToString(), home.Setting("AgentId"));
				Assert.Equal("inventory.example", home.Setting("ServerHostName"));
				Assert.Equal("9400", home.Setting("ServerPort"));
				Assert.Contains("<RSAKeyValue>", home.Setting("ServerPublicKey"));

				// The rowids are kept so that a second /config with the same file can be shown not
				// to have deleted and rewritten these rows.
				var rows = home.Query("select group_concat(rowid) from Settings where Name like 'Server%' or Name = 'AgentId'");
				Assert.DoesNotContain("Configuration complete", home.Run($"/config {config}"));
				Assert.Equal(rows, home.Query("select group_concat(rowid) from Settings where Name like 'Server%' or Name = 'AgentId'"));

				var noHost = home.WriteConfig("nohost.xml", null, 9401, agentId);
				// A file without ServerHostName is refused, but the agent still starts up; Run
				// kills it once that text appears.
				home.Run($"/config {noHost}", stopAt: "Starting up...");
				Assert.Contains("Config file is not valid", home.LogText);
				Assert.Equal("9400", home.Setting("ServerPort"));
			}
		}

		[Fact]
		public void StartsKeepsTheStartMessageOfflineAndStopsOnCtrlC()
		{
			using(var home = new AgentHome())
			{
				home.Run($"/config {home.WriteConfig("agent.xml", "inventory.invalid", 9400, Guid.NewGuid())}");
				var key = home.Setting("AgentPrivateKey");
				Assert.NotEmpty(key);

				using(var agent = home.Start())
				{
					agent.WaitFor("Starting up...");
					// The start message can't be sent, so the wait ends once it is stored as the
					// one offline message.
					AgentHome.WaitUntil(() => home.Query("select count(*) from OfflineMessages") == "1");
					// CtrlC first answers the terminal's cursor-position query, then sends Ctrl+C,
					// which must lead to a clean shutdown.
					agent.CtrlC();
					agent.WaitFor("Shutting down...");
					agent.WaitForExit();
				}

				using(var connection = SqliteConnection.OpenFile(home.DatabaseFile, canCreate: false))
				{
					Assert.True(new[] { "Settings", "PendingScans", "OfflineMessages" }.All(connection.Schema.TableExists));
					// The stored Data blob is deserialized as an agent message and must be the
					// start notice, with IsStopping false.
					var message = new Serialization.Streamer().Deserialize<AllaLia.IAgentMessage>((byte[])connection.QueryOne("select Data from OfflineMessages")[0]);
					Assert.False(Assert.IsType<AllaLia.AgentStartStopDetails>(message).IsStopping);
				}
				Assert.Equal(key, home.Setting("AgentPrivateKey"));
			}
		}

		[Fact]
		public void AnOldEventsTableIsMovedIntoOfflineMessages()
		{
			using(var home = new AgentHome())
			{
				// The data folder must exist before OpenFile creates Agent.db in it, laid out as a
				// version 1.0 database.
				Directory.CreateDirectory(home.DataFolder);
				using(var connection = SqliteConnection.OpenFile(home.DatabaseFile))
				{
					connection.Execute("create table DatabaseInfo (Version, RequiredVersion)");
					connection.Execute("insert into DatabaseInfo values ('1.0', '1.0')");
					connection.Execute("create table Settings (Name text primary key, Value)");
					connection.Execute("create table Events (EventId integer primary key, Created, Data)");
					connection.Insert("Events", "Created, Data", DateTime.UtcNow, new byte[] { 1, 2, 3 });
				}

				home.Run($"/config {home.WriteConfig("agent.xml", "inventory.invalid", 9400, Guid.NewGuid())}");

				// The bytes 1, 2, 3 inserted above match the blob x'010203', so the row was
				// carried over unchanged.
				Assert.Equal("1", home.Query("select count(*) from OfflineMessages where Data = x'010203'"));
				Assert.Equal("0", home.Query("select count(*) from sqlite_master where name = 'Events'"));
				Assert.Equal("1.1", home.Query("select Version from DatabaseInfo"));
			}
		}

		[Fact]
		public void AConfigFileDroppedIntoTheDataFolderIsApplied()
		{
			using(var home = new AgentHome())
			{
				var agentId = Guid.NewGuid();
				home.Run($"/config {home.WriteConfig("agent.xml", "inventory.invalid", 9400, agentId)}");
				using(var agent = home.Start())
				{
					agent.WaitFor("Starting up...");
					// The agent counts as up once it has touched its database, by a journal file
					// or the stored start message.
					AgentHome.WaitUntil(() => File.Exists(home.DatabaseFile + "-journal") || home.Query("select count(*) from OfflineMessages") == "1");
					// The new config, with port 9500, is written in the root and then moved in, so
					// it appears in the data folder in one step.
					File.Move(home.WriteConfig("new.xml", "inventory.invalid", 9500, agentId), Path.Combine(home.DataFolder, "New.Config.xml"));

					AgentHome.WaitUntil(() => home.Setting("ServerPort") == "9500");
					Assert.True(File.Exists(Path.Combine(home.DataFolder, "New.Config.xml.bak")));
					Assert.False(File.Exists(Path.Combine(home.DataFolder, "New.Config.xml")));
				}
			}
		}

		[Fact]
		public void TheServiceIsHandedToTheServiceHost()
		{
			using(var home = new AgentHome())
			{
				// The lock file lies in this home's root, and WaitForExit throws if the host
				// hasn't exited within 60 seconds.
				var host = new AgentProcess(home.StartInfo("mono-service", $"-l:{Path.Combine(home.Root, "service.lock")} --debug {AgentHome.AgentFile.SurroundWithQuotes()} service"));
				using(host)
					host.WaitForExit();

				var log = home.LogText;
				Assert.Contains("AgentService.OnStart", log);
				Assert.Contains("System.ServiceProcess.ServiceBase.Run", log);
			}
		}
	}
}
