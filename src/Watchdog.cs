/*
 * Runs the agent service lifecycle and its periodic heartbeat. Server starts the agent on a
 * background task in a fixed order: database, inbound queue, pending deploy request, service
 * threads, then a start notice. Stop sends a stop notice, stops all service threads and signals
 * StopEvent, which WaitForStopAsync exposes as a task. AgentHeartbeatThread runs on a recomputed
 * interval. Each run applies one config file, then scans and sends a heartbeat through the
 * outbound queue. A file-watch event makes it run early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using QuabeNix;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Library.Diagnostics;
using QuabeNix.Service;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTOInventory
{
	sealed class Server
	{
		readonly DatabaseConfig DatabaseConfig;
		bool IsRunning;
		readonly Schema Schema = new Schema();
		readonly ManualResetEvent StopEvent = new ManualResetEvent(false);

		public Server()
		{
			this.DatabaseConfig = new DatabaseConfig(this.Schema, "Agent.db");
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
			TaskScheduler.UnobservedTaskException += (sender, args) =>
			{
				// Unobserved task exceptions are marked observed and logged at debug level only.
				args.SetObserved();
				Log.Current.Debug(args.Exception);
			};
		}

		/// <summary>
		/// True only while Stop is running; the finally block in Stop clears it.
		/// </summary>
		public bool IsStopping { get; private set; }

		/// <summary>
		/// Any failure here is logged and ends the process with exit code -1.
		/// </summary>
		internal void InitializeDatabase()
		{
			try
			{
				if(!SqliteDatabaseManager.IsInitialized)
				{
					DatabaseManager.Initialize(this.Schema, this.DatabaseConfig);

					if(AppInfo.IsDebug)
						Schema.Initialize(AppInfo.Entry.Version);
				}

				this.DatabaseConfig.VerifyWriteAccessToDatabaseDirectory();

				// When an upgrade is flagged, the stored required version is set to 1.0 directly
				// in the database file before the check that throws.
				if(this.DatabaseConfig.ApplicationRequiresUpgrade)
				{
					using(var connection = SqliteConnection.OpenFile(this.DatabaseConfig.FileName, canCreate: false, useNewDates: true))
						connection.Execute("update DatabaseInfo set RequiredVersion = '1.0'");
				}

				this.DatabaseConfig.ThrowIfApplicationRequiresUpgrade();

				// The schema is updated before the private key and config are loaded, since both
				// read from the database.
				Assertion.NotNull(DatabaseManager.Current).UpdateSchema();
				Assertion.NotNull(DatabaseManager.Current).UseNewDates();

				Program.PrivateKey = new AgentPrivateKey();

				Program.OpenConfig();
				// Runs after OpenConfig because LogBootTime returns early without a config.
				LogBootTime();
			}
			catch(Exception error)
			{
				Log.Current.Error(error);
				Environment.Exit(-1);
			}
		}

		void LogBootTime()
		{
			if(Program.Config == null)
				return;

			try
			{
				var lastBootUpTime = Wmi.QueryOne("select * from Win32_OperatingSystem")["LastBootUpTime"].Reflect().AsDateTime().AsUniversalTime();
				var oldSetting = DatabaseManager.Current.ReadSetting("LastBootUpTime");
				// The first recorded boot time is stored without a message; after that, a message
				// is sent only when the time differs, for example a stored 08:00 against a new
				// 09:15.
				if(oldSetting.IsEmpty())
				{
					DatabaseManager.Current.WriteSetting("LastBootUpTime", lastBootUpTime.ToRoundTripString());
				}
				else if(oldSetting.Reflect().AsDateTime().AsUniversalTime() != lastBootUpTime)
				{
					DatabaseManager.Current.WriteSetting("LastBootUpTime", lastBootUpTime.ToRoundTripString());
					Program.OutboundQueue.SendMessage(new AllaLia.SystemBootDetails(false, lastBootUpTime));
				}
			}
			catch(Exception error)
			{
				Log.Current.Error(error);
			}
		}

		public void Start(bool wait)
		{
			Log.Current.Info("Starting {0}".FormatWith(AppInfo.Entry.Assembly.FullName), CommonEventLogIds.ProgramStart);
			// IsRunning is set before the task starts because Startup skips all work when it is
			// false.
			IsRunning = true;
			var task = QuabeNix.Threading.Tasks.Run(Startup, false);
			if(wait)
				task.Wait();
		}

		public int StartOnCommandLine()
		{
			try
			{
				// Console mode runs only in debug builds; other builds return 1.
				if(AppInfo.IsNotDebug)
					return 1;

				Console.WriteLine("Starting up...");

				this.Start(wait: false);

				Console.CancelKeyPress += (sender, e) =>
				{
					Console.WriteLine("Shutting down...");
					this.Stop("CancelKeyPress");
				};

				// Blocks until Stop sets StopEvent, for example from Ctrl+C.
				this.WaitForStopAsync().Wait();

				return 0;
			}
			catch(Exception error)
			{
				Log.Current.Error(error);
				Console.ForegroundColor = ConsoleColor.Red;
				Console.Error.WriteLine(error.Message);
				Console.ResetColor();

				// A Win32 error's native code becomes the exit code; any other failure returns 1.
				var win32Exception = error as System.ComponentModel.Win32Exception;
				if(win32Exception != null)
					return win32Exception.NativeErrorCode;

				return 1;
			}
		}

		void Startup()
		{
			try
			{
				// The error file from a previous run is removed so only this run's failure is
				// kept.
				FileSystem.TryDeleteFile(Program.Info.Resolve<QuabeNix.Diagnostics.ILogManager>().ErrorInfoFileName);

				if(this.IsRunning)
				{
					this.InitializeDatabase();
					Program.InboundQueue.Initialize();
					// Runs after the inbound queue is initialized, since a pending request is
					// handed to it.
					Deploy.DeployRunner.EnqueuePendingDeployWithAgentRequest();
					ServiceThread.Start();
					Program.OutboundQueue.SendMessage(new AllaLia.AgentStartStopDetails(false));
					InstallerUtility.CleanupDownloadsFolder();
				}
			}
			catch(Exception error)
			{
				try
				{
					var message = QuabeNix.Error.Create(error.StripWrapperExceptions()).EncodeAsString();
					// Startup failures are written to the error info file, and a Win32 error among
					// the inner exceptions sets the process exit code.
					File.WriteAllText(Program.Info.Resolve<QuabeNix.Diagnostics.ILogManager>().ErrorInfoFileName, message);

					var win32Exception = error.GetInnerExceptions().OfType<System.ComponentModel.Win32Exception>().FirstOrDefault();
					if(win32Exception != null)
						Environment.ExitCode = win32Exception.NativeErrorCode;

					this.Stop(error.GetFullStackTrace());
				}
				catch(Exception fatalError)
				{
					Log.Current.Error(fatalError);
				}
			}
		}

		public void Stop(string reason)
		{
			this.IsStopping = true;
			Log.Current.Info("Stopping {0}\r\n{1}".FormatWith(AppInfo.Entry.Assembly.FullName, reason), CommonEventLogIds.ProgramStart);

			try
			{
				// The stop notice is queued before the service threads are stopped.
				Program.OutboundQueue.SendMessage(new AllaLia.AgentStartStopDetails(true));

				this.IsRunning = false;

				ServiceThread.StopAll();
			}
			catch(Exception error)
			{
				Log.Current.Error(error);
			}
			finally
			{
				this.IsStopping = false;
				// Signalled in finally, so waiters are released even when shutdown throws.
				this.StopEvent.Set();
			}
		}

		static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
		{
			var message = "Unhandled exception in {0} agent service".FormatWith(AppInfo.Entry.ProductName);
			switch(e.ExceptionObject)
			{
				// A null object falls through with non-Exception objects to the string log; an
				// Exception is logged with its IsTerminating flag.
				case null: break;
				case Exception error:
					error.Data["IsTerminating"] = e.IsTerminating;
					Log.Current.Error(error, message);
					return;
			}

			Log.Current.Error(message + Environment.NewLine + e.ExceptionObject.AsString(), CommonEventLogIds.ProgramErrorUnhandled);
		}

		internal Task WaitForStopAsync()
		{
			return this.StopEvent.AsTask();
		}
	}

	class AgentHeartbeatThread
		: ServiceThread
	{
		Exception LastException;
		DelayedTrigger RunImmediatelyTrigger;

		public AgentHeartbeatThread()
			: base(GetInterval())
		{
			// Start delays the call to RunImmediately by 500 ms.
			this.RunImmediatelyTrigger = new DelayedTrigger(this.RunImmediately, TimeSpan.FromMilliseconds(500));
			AllaLia.AgentFileWatchTrigger.Triggered.Published += () => this.RunImmediatelyTrigger.Start();
		}

		static IActivityTracer Tracer => Program.Info.Tracer;

		void ApplyConfigFiles()
		{
			try
			{
				// The break below limits each run to the first config file found, searching the
				// data folder before the assembly folder.
				foreach(var file in this.GetConfigFiles())
				{
					var bakFile = new FileInfo(file.FullName + ".bak");
					if(bakFile.Exists)
					{
						bakFile.ClearReadonly();
						bakFile.TryDelete();
					}

					file.ClearReadonly();
					// The file is renamed to .bak, replacing any earlier .bak, and this executable
					// is started with -config and the quoted .bak path.
					file.MoveTo(bakFile.FullName);
					// FileInfo caches its state, so Refresh is needed before Exists reflects the
					// move.
					bakFile.Refresh();
					if(bakFile.Exists)
						System.Diagnostics.Process.Start(AppInfo.Entry.AssemblyFileName, "-config {0}".FormatWith(bakFile.FullName.SurroundWithQuotes()));

					break;
				}
			}
			catch(Exception error)
			{
				Log.Current.Warning(error);
			}
		}

		void CleanupDataDirectory()
		{
			var dir = new DirectoryInfo(AppInfo.Entry.ProductCommonAppDataFolder);
			// Only files directly in the data folder are checked; subfolders such as Deploy are
			// left alone.
			foreach(var file in dir.GetFiles())
			{
				if(file.LastWriteTime.Elapsed().TotalHours > 24)
					file.TryDelete();
			}
		}

		public override string ToString()
		{
			return "{0} Interval: {1}".FormatWith(this.GetType().Name, this.Interval);
		}

		protected override void Execute(CancellationToken cancellationToken)
		{
			using(Tracer.Start(this))
			{
				Tracer.EnableDebug();
				// The interval is recomputed on every run, so a changed setting or error state
				// applies from the next cycle.
				this.Interval = GetInterval();

				// Config files are applied before the config check, so they are handled even
				// before a config exists.
				this.ApplyConfigFiles();

				if(Program.Config == null)
					return;

				try
				{
					this.CleanupDataDirectory();

					AllaLia.AgentScanResponse scanResponse;

					try
					{
						scanResponse = Scanner.RunHeartbeatScan(cancellationToken);
					}
					catch(Exception error)
					{
						// A failed scan becomes an error response, so a heartbeat is still sent.
						scanResponse = new AllaLia.AgentScanResponse(error);
					}

					var heartbeat = new AllaLia.AgentHeartbeat(scanResponse, Deploy.DeployRunner.LocalProgramFilesHash);
					Program.OutboundQueue.SendMessage(heartbeat);
				}
				catch(Exception error)
				{
					error = error.StripWrapperExceptions();

					// Only a change in exception type is logged as a warning; repeats of the same
					// type are logged at debug level.
					if(error.GetType() != LastException?.GetType())
					{
						LastException = error;
						Log.Current.Warning(error);
					}
					else
					{
						Log.Current.Debug(error);
					}
				}
			}
		}

		IEnumerable<FileInfo> GetConfigFiles()
		{
			return
				new DirectoryInfo(AppInfo.Entry.ProductCommonAppDataFolder).GetFiles("*.Config.xml")
				.Concat(new DirectoryInfo(AppInfo.Entry.AssemblyDirectory).GetFiles("*.Config.xml"));
		}

		static TimeSpan? GetExternalHeartbeatInterval()
		{
			return DatabaseManager.Current.ReadSetting("DefaultExternalHeartbeatInterval").AsTimeSpan0();
		}

		static TimeSpan GetInterval()
		{
			var qaInterval = Program.QA.QAHeartbeatInterval;
			// A QA interval always wins; otherwise an empty IsExternalError uses the internal
			// default, and any other state uses the stored setting, then the external default.
			if(AgentClientConnection.IsExternalError.IsEmpty)
				return qaInterval
					?? AllaLia.AgentConfig.DefaultInternalHeartbeatInterval;
			else
				return qaInterval
					?? GetExternalHeartbeatInterval()
					?? AllaLia.AgentConfig.DefaultExternalHeartbeatInterval;
		}

		public static void SetExternalHeartbeatInterval(TimeSpan? interval)
		{
			// Intervals below the external default are stored as empty, so GetInterval falls back
			// to the default; null stays null because the comparison is false.
			if(interval < AllaLia.AgentConfig.DefaultExternalHeartbeatInterval)
				interval = null;

			DatabaseManager.Current.WriteSetting("DefaultExternalHeartbeatInterval", interval.AsString());
		}

		public static void StartTriggerDelayed()
		{
			// Does nothing when no heartbeat thread is registered.
			var trigger = ServiceThread.AllThreads.OfType<AgentHeartbeatThread>().FirstOrDefault();
			trigger?.RunImmediatelyTrigger.Start();
		}
	}
}
