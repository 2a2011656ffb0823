/*
 * Starts an agent against a configured test server and checks the server's captured output for
 * heartbeat scans, queued scan requests, scanner failure, cancellation and timeout. RunUntil holds
 * the shared sequence. It queues the commands on a fresh server, starts the agent, waits for the
 * text, then returns the server output once the agent is disposed.
 */
using System.IO;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
	/// <summary>
	/// Heartbeat scans and scan requests, run by the scanner stand-in and sent to the server stand-in.
	/// </summary>
	public class ScanTests
	{
		/// <summary>
		/// Runs the agent with the server until the server's output holds the text; the commands are typed first.
		/// </summary>
		static string RunUntil(string text, params string[] commands)
		{
			using(var home = new AgentHome())
			using(var server = home.ConfiguredServer(commands))
			{
				using(var agent = home.Start())
				{
					server.WaitFor(text, 120);
					// For scan responses, the wait continues until the agent's PendingScans table
					// is empty, so the agent is not disposed while a scan is still recorded as
					// pending.
					if(text.StartsWith("Message AgentScanResponse"))
						AgentHome.WaitUntil(() => home.Query("select count(*) from PendingScans") == "0");
				}
				// The output is read after the agent's using block, so it holds everything logged
				// up to the agent's disposal.
				return server.Output;
			}
		}

		[Fact]
		public void EachHeartbeatCarriesAScanAndTheNamesFoundLastAreReused()
		{
			using(var home = new AgentHome())
			using(var server = home.ConfiguredServer())
			{
				using(var agent = home.Start())
				{
					server.WaitFor("Message AgentHeartbeat");
					server.WaitFor("NetworkAdapters: lo");
					// The file is copied between the first heartbeat's adapter list and the next
					// heartbeat's settings. The assertions below expect that later heartbeat to
					// omit ActiveDirectory and still carry Computer.
					File.Copy(Path.Combine(home.Root, "agent.Config.xml"), Path.Combine(home.DataFolder, "Again.Config.xml"));
					server.WaitFor("Settings: CurrentUser");
				}
				// Cutting from the last heartbeat marker leaves only the final heartbeat, so the
				// DoesNotContain check ignores the first one.
				var second = server.Output.Substring(server.Output.LastIndexOf("Message AgentHeartbeat"));
				Assert.Contains("Scanners: 2 | ActiveDirectory", server.Output);
				Assert.DoesNotContain("ActiveDirectory", second);
				Assert.Contains("Computer: ", second);
			}
		}

		[Fact]
		public void AScanRequestIsRunAndItsStepsAndResultReachTheServer()
		{
			// Bogus is not a known scanner, so it is reported as "Unknown scanner: Bogus" next to
			// Computer, which gives the count of 2.
			var output = RunUntil("Message AgentScanResponse", "scan Computer Bogus ScanDelaySeconds=10");
			Assert.Contains(": Scanning Computer", output);
			Assert.Contains("Scanners: 2 | Bogus | Unknown scanner: Bogus", output);
		}

		[Fact]
		public void AFailedScannerGivesItsExitCodeAndACancelledOneIsAborted()
		{
			// These are two separate runs. A scan with no names and no delay fails with exit code
			// 1, while "steps false" typed before a 30-second scan leads to an aborted result.
			Assert.Contains("bytes Scanner.exe failed with exit code: 1", RunUntil("Message AgentScanResponse", "scan ScanDelaySeconds=0"));
			Assert.Contains("bytes The operation was aborted", RunUntil("Message AgentScanResponse", "steps false", "scan Computer ScanDelaySeconds=30"));
		}
	}

	public class ScanTimeoutTests
	{
		/// <summary>
		/// The scanner is told to take 600 seconds against a one-minute limit, so only the timeout
		/// can end it.
		/// </summary>
		[Fact]
		public void AScannerPastItsTimeIsStopped()
		{
			using(var home = new AgentHome())
			using(var server = home.ConfiguredServer("scan Computer ScanTimeoutMinutes=1 ScanDelaySeconds=600"))
			using(var agent = home.Start())
				server.WaitFor("Scanner exceeded the time to complete", 150);
		}
	}
}
