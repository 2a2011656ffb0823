/*
 * Runs the external scanner executable against a SQLite file prepared for each scan and returns
 * that file's bytes, plus any error, as an AgentScanResponse. Heartbeat scans build their own
 * settings and scanner list. The ActiveDirectory scanner runs at most every six hours, and the
 * user and AD names read back after each scan are carried into later scans. Requested scans unpack
 * the request data into a file, run the same RunScan and queue the result on
 * Program.OutboundQueue. For internal clients, StepWatcher forwards progress from step files the
 * scanner creates. The AD timestamp and cached names are static and shared by all calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.ZALVOTOInventory;
using QuabeNix.AllaLia;
using QuabeNix.Protocol;
using QuabeNix.Runner;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTOInventory
{
	internal static class Scanner
	{
		private static readonly string ScannerFileName = Path.Combine(AppInfo.Entry.AssemblyDirectory, "ZALVOTOInventoryScanner.exe");
		/// <summary>
		/// The group captures the text between "step." and ".txt". For example,
		/// "step.Reading%20disks.txt" gives "Reading%20disks", which is later URL-decoded to
		/// "Reading disks".
		/// </summary>
		private static readonly Regex StepNamePattern = new Regex(@"step\.(.+)\.txt", RegexOptions.Compiled);

		private static DateTime _lastADScan = DateTime.MinValue;
		[CanBeNull] private static string _cachedCurrentUser;
		[CanBeNull] private static string _cachedADFirstName;
		[CanBeNull] private static string _cachedADLastName;
		[CanBeNull] private static string _cachedADDisplayName;

		/// <summary>
		/// Doubles single quotes so the value can sit inside a quoted SQL literal, and turns null
		/// into an empty string. For example, "it's" becomes "it''s".
		/// </summary>
		private static string SqlLiteral(string value) => (value ?? "").Replace("'", "''");

		public static AgentScanResponse RunHeartbeatScan(CancellationToken cancellationToken)
		{
			// Reads the first Computer row into the four static caches. A missing row or any
			// exception clears all four. The method returns false only when an exception occurred.
			bool GetCachedCurrentUser(string dbFile)
			{
				try
				{
					using (var bakConn = SqliteConnection.OpenFile(dbFile))
					{
						var userRow = bakConn.Query("Select CurrentUser, ADFirstName, ADLastName, ADDisplayName from Computer").FirstOrDefault();
						if (userRow != null)
						{
							_cachedCurrentUser = userRow["CurrentUser"].AsString();
							_cachedADFirstName = userRow["ADFirstName"].AsString();
							_cachedADLastName = userRow["ADLastName"].AsString();
							_cachedADDisplayName = userRow["ADDisplayName"].AsString();
						}
						else
						{
							_cachedADDisplayName = null;
							_cachedADLastName = null;
							_cachedADFirstName = null;
							_cachedCurrentUser = null;
						}
					}
				}
				catch (Exception)
				{
					_cachedADDisplayName = null;
					_cachedADLastName = null;
					_cachedADFirstName = null;
					_cachedCurrentUser = null;
					return false;
				}
				return true;
			}

			// True on the first call because _lastADScan starts at MinValue. After that it is true
			// only when six hours have passed since the last AD scan without errors.
			var scanAD = _lastADScan.Elapsed() >= TimeSpan.FromHours(6);

			var scanFile = GetScanFileName("HeartbeatScan");
			FileSystem.TryDeleteFile(scanFile);
			using (var conn = SqliteConnection.OpenFile(scanFile))
			{
				using (var tran = conn.BeginTransaction())
				{
					conn.Schema.CreateTable("Settings", null, "Name", "Value");
					// Hack to suppress licensing messages
					conn.Execute("insert into settings values ('ProductLicense.Mode', 'Enterprise')");
					conn.Execute("insert into settings values ('DisableStepFiles', 'True')");

					// The Scanners table lists which scanners run: Computer, then ActiveDirectory
					// when due, then NetworkAdapters. When AD is skipped, the cached names are
					// written as settings so the scan file still carries the last known user and
					// AD names.
					conn.Schema.CreateTable("Scanners", "ScannerId", "Name", "Error");
					conn.Insert("Scanners", "Name", "Computer");
					if (scanAD)
						conn.Insert("Scanners", "Name", "ActiveDirectory");
					else if (_cachedCurrentUser != null)
					{
						conn.Execute($"insert into settings values ('CurrentUser', '{SqlLiteral(_cachedCurrentUser)}')");
						conn.Execute($"insert into settings values ('ADFirstName', '{SqlLiteral(_cachedADFirstName)}')");
						conn.Execute($"insert into settings values ('ADLastName', '{SqlLiteral(_cachedADLastName)}')");
						conn.Execute($"insert into settings values ('ADDisplayName', '{SqlLiteral(_cachedADDisplayName)}')");
					}
					conn.Insert("Scanners", "Name", "NetworkAdapters");
					tran.Commit();
				}
			}
			var result = RunScan(new AgentScanRequest(null, null, null), scanFile, cancellationToken);

			var tempScanFile = QuabeNix.TempFolder.User.Process.GetTempFileName(".db");
			try
			{
				// Tries the .bak copy first. If reading it throws, the scan file is decompressed
				// from gzip into a temp file and read from there. The temp file is deleted either
				// way.
				if (!GetCachedCurrentUser(scanFile + ".bak"))
				{
					Compression.DecompressFileFromGzip(scanFile, tempScanFile, true);
					GetCachedCurrentUser(tempScanFile);
				}
			}
			catch (Exception) {}
			finally
			{
				FileSystem.TryDeleteFile(tempScanFile);
			}

			// The timestamp moves only after an AD scan without errors, so a failed AD scan is
			// retried on the next heartbeat.
			if (scanAD && result.ScanError == null)
			{
				_lastADScan = DateTime.Now;
			}

			return result;
		}

		/// <summary>
		/// Tries "base.db", then "base-1.db", "base-2.db" and so on, returning the first name that
		/// either does not exist or could be deleted. For example, a locked HeartbeatScan.db leads
		/// to HeartbeatScan-1.db.
		/// </summary>
		private static string GetScanFileName(string baseName)
		{
			string dbFile;
			int index = 0;

			while (true)
			{
				dbFile = Path.Combine(DatabaseManager.Current.DirectoryName, $"{baseName}{(index == 0 ? "" : $"-{index}")}.db");
				if (!File.Exists(dbFile) || FileSystem.TryDeleteFile(dbFile))
					break;
				++index;
			}
			return dbFile;

		}

		[NotNull]
		private static AgentScanResponse RunScan(AgentScanRequest request, string fileName, CancellationToken cancellationToken)
		{
			try
			{
				// The log file is created empty before the run, and both paths are quoted as the
				// scanner's two arguments.
				string logFileName = fileName + ".log";
				File.WriteAllText(logFileName, "");
				var exe = new Executable(ScannerFileName, $"{fileName.SurroundWithQuotes()} {logFileName.SurroundWithQuotes()}");

				exe.WorkingDirectory = DatabaseManager.Current.DirectoryName;

				using (var conn = SqliteConnection.OpenFile(fileName))
				{
					// The ScanTimeoutMinutes setting is multiplied by 60. It defaults to 10, which
					// gives 600.
					exe.Timeout = conn.QueryString("select Value from Settings where Name = 'ScanTimeoutMinutes'").AsInt(10) * 60;
				}

				// Cancelling the token kills the scanner process, and the registration is removed
				// once Run returns.
				using (cancellationToken.Register(() => exe.Kill()))
				{
					exe.Run(cancellationToken);
				}

				Exception scanError;
				var retries = 0;
				// Reading the result file is retried after an IOException with one-second delays.
				// retries++ < 15 allows 15 retries, and the sixteenth IOException falls through to
				// the outer catch.
				while (true)
				{
					try
					{
						if (exe.ExitCode == 0)
						{
							return new AgentScanResponse(request, File.ReadAllBytes(fileName), null);
						}

						// A nonzero exit still returns the file bytes, with an error carrying the
						// process output and exit code.
						scanError = new Exception("Scanner.exe failed with exit code: " + exe.ExitCode);
						scanError.Data["AllData"] = exe.AllData;
						scanError.Data["ExitCode"] = exe.ExitCode;

						return new AgentScanResponse(request, File.ReadAllBytes(fileName), scanError);
					}
					catch (IOException) when (retries++ < 15)
					{
						Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).Wait(cancellationToken);
					}
				}
			}
			catch (Exception ex)
			{
				// Cancellation becomes an AbortedException and a timeout gets a clearer message.
				// Every failure returns a response with null data instead of throwing.
				if (ex is OperationCanceledException) ex = new AbortedException();
				if (ex is TimeoutException) ex = new TimeoutException("Scanner exceeded the time to complete");
				return new AgentScanResponse(request, null, ex);
			}
		}

		private static IActivityTracer Tracer => Program.Info.Tracer;

		/// <summary>
		/// The request data is gunzipped into a file named after the request Id. StepWatcher.Create
		/// returns null for non-internal clients, which the using statement accepts. The result is
		/// queued only after the scan ends, whether it succeeded or failed.
		/// </summary>
		public static void RunScan([NotNull] AgentScanRequest request, [NotNull] AgentClientConnection client)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (client == null) throw new ArgumentNullException(nameof(client));

			using (Tracer.Start(typeof(Scanner), request))
			{
				Tracer.Info("Request", request);

				var scanFile = GetScanFileName(request.Id.AsString());

				FileSystem.TryDeleteFile(scanFile);
				Compression.DecompressFileFromGzipBytes(request.Data, scanFile);

				using (var cts = new CancellationTokenSource())
				using (StepWatcher.Create(request.Id, cts, client, Path.GetDirectoryName(scanFile)))
				{
					var result = RunScan(request, scanFile, cts.Token);

					// Send the result	
					Program.OutboundQueue.SendMessage(result);
				}
			}
		}

		/// <summary>
		/// Keeps only the newest step name in LastStep and sends it through a DelayedTrigger of
		/// half a second. SendStep swaps LastStep to null, so each recorded step is sent at most
		/// once.
		/// </summary>
		private sealed class StepWatcher : IDisposable
		{
			public static IDisposable Create(ComputerScanId scanId, CancellationTokenSource cts, AgentClientConnection client, string folder)
			{
				if (!client.IsInternal) return null; // Don't keep sending Scan Detail Updates to Servers or Clients
				return new StepWatcher(scanId, cts, client, folder);
			}

			private readonly FileSystemWatcher Watcher = new FileSystemWatcher();
			private readonly CancellationTokenSource CancelSource;
			private readonly AgentClientConnection Client;
			private readonly ComputerScanId ScanId;
			private CancellationTokenRegistration CancelOperation;
			private string LastStep;
			private readonly DelayedTrigger SendTrigger;

			private StepWatcher(ComputerScanId scanId, CancellationTokenSource cts, AgentClientConnection client, string folder)
			{
				ScanId = scanId;
				CancelSource = cts;
				Client = client;

				Watcher.NotifyFilter = NotifyFilters.FileName;
				Watcher.Filter = "step.*.txt";
				Watcher.Path = folder;
				Watcher.Created += Watcher_Created;

				SendTrigger = new DelayedTrigger(SendStep, TimeSpan.FromSeconds(0.5));

				// Cancellation, whether from the caller or from a failed send, stops the watcher
				// raising further events.
				CancelOperation = CancelSource.Token.Register(Disable);

				Watcher.EnableRaisingEvents = true;
			}

			private void SendStep()
			{
				var step = Interlocked.Exchange(ref LastStep, null);
				if (step != null)
				{
					// For internal clients only, these are sent to the server
					try
					{
						if (!Client.SendScanStep(ScanId, step))
						{
							// A refused step send cancels the token, which kills the scanner
							// through the registration in RunScan.
							CancelSource.Cancel();
						}
					}
					catch (ObjectDisposedException)
					{
						// On Shutdown this client already gone.
					}
				}
			}

			private void Disable()
			{
				Watcher.Created -= Watcher_Created;
				Watcher.EnableRaisingEvents = false;
			}

			/// <summary>
			/// The handler is detached and events disabled before the cancel registration and the
			/// watcher are disposed.
			/// </summary>
			public void Dispose()
			{
				Disable();
				CancelOperation.Dispose();
				Watcher.Dispose();
			}

			private void Watcher_Created(object sender, FileSystemEventArgs e)
			{
				try
				{
					if (CancelSource.Token.IsCancellationRequested) return; // The most recent scan step, "Cancelling" is the most important, and no point in going further
					// Errors while parsing a step file name are logged at debug level and
					// otherwise ignored.
					if (StepNamePattern.TryMatch(e.Name.AsString(), out Match match))
					{
						Interlocked.Exchange(ref LastStep, match.Groups[1].Value.UrlDecode());
						SendTrigger.Start();
					}
				}
				catch (Exception ex)
				{
					Log.Current.Debug(ex);
				}
			}
		}
	}
}
