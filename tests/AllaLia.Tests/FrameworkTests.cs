/*
 * Tests the framework pieces the agent relies on directly, without running the agent: RSA keys,
 * the database schema manager and its settings, the Executable process wrapper, DelayedTrigger,
 * and the serialization and parsing helpers. Each test builds its own objects; the schema test
 * writes a database in the temp folder and removes it at its end.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Serialization;
using QuabeNix.Threading;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
	/// <summary>
	/// The framework's rules that the agent's jobs rest on.
	/// </summary>
	public class FrameworkTests
	{
		/// <summary>
		/// Counts Initialize calls; the application version 1.1 sits above the minimum 1.0.
		/// </summary>
		sealed class TestSchema : IDatabaseSchema
		{
			public int Initialized;
			public Version ApplicationVersion => new Version(1, 1);
			public Version MinimumVersion => new Version(1, 0);
			public void Initialize(Version oldVersion) => this.Initialized++;
			public void PostInitialize(Version oldVersion) { }
		}

		[Fact]
		public void KeysEncryptAnyLengthAndOnlyTheirOwnKeyReadsOrSigns()
		{
			var key = new RsaPrivateKey();
			var other = new RsaPrivateKey();
			// 100000 bytes is far more than one RSA block holds, so Encrypt must split the data;
			// seed 1 gives the same bytes on each run.
			var data = new byte[100000];
			new Random(1).NextBytes(data);

			Assert.Equal(data, key.Decrypt(key.PublicKey.Encrypt(data)));
			Assert.ThrowsAny<Exception>(() => other.Decrypt(key.PublicKey.Encrypt(data)));
			Assert.True(key.PublicKey.VerifySignature(data, key.Sign(data)));
			Assert.False(other.PublicKey.VerifySignature(data, key.Sign(data)));
			Assert.Equal(key.ToXml().ToString(), new RsaPrivateKey(key.ToXml()).ToXml().ToString());
		}

		[Fact]
		public void SchemaIsInitializedOnceAndEmptySettingsAreRemoved()
		{
			var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
			var schema = new TestSchema();
			var config = new DatabaseConfig(schema, fileName);
			DatabaseManager.Initialize(schema, config);
			DatabaseManager.Current.UpdateSchema();
			// The second call finds the database current and must not call Initialize again.
			DatabaseManager.Current.UpdateSchema();
			Assert.Equal(1, schema.Initialized);

			DatabaseManager.Current.WriteSetting("Name", "value");
			Assert.Equal("value", DatabaseManager.Current.ReadSetting("Name"));
			// Writing an empty string removes the row rather than storing it.
			DatabaseManager.Current.WriteSetting("Name", "");
			using(var connection = SqliteConnection.OpenFile(fileName))
			{
				Assert.False(connection.QueryBoolean("select 1 from Settings where Name = @0", "Name"));
				Assert.False(config.ApplicationRequiresUpgrade);
				// RequiredVersion 2.0 is above the application's 1.1, so the config must now
				// refuse to go on.
				connection.Execute("update DatabaseInfo set RequiredVersion = '2.0'");
			}
			Assert.Throws<InvalidOperationException>(() => config.ThrowIfApplicationRequiresUpgrade());
			File.Delete(fileName);
		}

		[Fact]
		public void ExecutableKeepsExitCodeAndOutputAndStopsAtTimeoutOrCancel()
		{
			var exe = new Executable("sh", "-c \"echo out; echo err >&2; exit 3\"");
			exe.Run();
			Assert.Equal(3, exe.ExitCode);
			Assert.Contains("out", exe.AllData);
			Assert.Contains("err", exe.AllData);

			// sleep 30 outlasts the timeout of 1, so Run throws instead of waiting.
			Assert.Throws<TimeoutException>(() => new Executable("sleep", "30") { Timeout = 1 }.Run());

			var sleep = new Executable("sleep", "30");
			// The token cancels after 500 ms and its registration kills the process, so Run must
			// throw OperationCanceledException.
			using(var cancel = new CancellationTokenSource(500))
			using(cancel.Token.Register(sleep.Kill))
				Assert.Throws<OperationCanceledException>(() => sleep.Run(cancel.Token));
		}

		[Fact]
		public void DelayedTriggerJoinsStartsAndRunsOnceMoreAfterAStartDuringItsRun()
		{
			var runs = 0;
			var release = new ManualResetEventSlim();
			// Each run counts itself and then blocks on release for up to 5 seconds, so later
			// Starts fall during a run.
			var trigger = new DelayedTrigger(() =>
			{
				Interlocked.Increment(ref runs);
				release.Wait(5000);
			}, TimeSpan.FromMilliseconds(100));
			trigger.Start();
			// Two Starts within the 100 ms delay join into a single run.
			trigger.Start();
			AgentHome.WaitUntil(() => runs == 1, 5);
			trigger.Start();
			// Two Starts during the run must give just one more run after release; the 500 ms
			// sleep lets a third run show up if one were queued.
			trigger.Start();
			release.Set();
			AgentHome.WaitUntil(() => runs == 2, 5);
			Thread.Sleep(500);
			Assert.Equal(2, runs);
		}

		[Fact]
		public void ValuesRoundTripAndWrongTypesAreCaught()
		{
			var streamer = new Streamer();
			var data = streamer.Serialize(new AllaLia.AgentStartStopDetails(true));
			Assert.True(streamer.Deserialize<AllaLia.AgentStartStopDetails>(data).IsStopping);
			Assert.Throws<SerializationException>(() => streamer.Deserialize<AllaLia.AgentHeartbeat>(data));
			// With false, a wrong type gives null instead of throwing.
			Assert.Null(streamer.Deserialize<AllaLia.AgentHeartbeat>(data, false));

			// An error encoded to a string and read back keeps its message.
			var error = Error.Create(Error.Create(new TimeoutException("late")).EncodeAsString());
			Assert.Equal("late", error.Message);
			Assert.True(Error.Create((string)null).IsEmpty);
			// A zero span reads as null, not as TimeSpan.Zero.
			Assert.Null("00:00:00".AsTimeSpan0());
			Assert.Equal(TimeSpan.FromMinutes(20), "00:20:00".AsTimeSpan0());
			// Numbers come back as strings, and null stays null.
			Assert.Equal("{\"a\":[\"1\",null]}", TransferFormat.Json.Parse("{\"a\":[1,null]}").AsJson);
		}
	}
}
