/*
 * Runs deploy work through a separate session hosted from a local program-files folder, and keeps
 * that folder up to date. A static constructor picks the folder, creates it, and watches it so a
 * cached hash of its files is recomputed after any change. Deploy requests go to the session as
 * binary data. The session calls back into MessageHandler, which either forwards JSON integration
 * calls or sends deploy responses through the outbound queue. UpdateRunnerProgramFiles replaces
 * the folder's contents and reports the new hash in a heartbeat.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.AllaLia;
using QuabeNix.Serialization;
using QuabeNix.Threading;

using static QuabeNix.Integration.AppDomainIntegration;

namespace QuabeNix.ZALVOTOInventory.Deploy
{
	class DeployRunner
	{
		/// <summary>
		/// Defaults to a Deploy subfolder of the product data folder; in debug runs with a debugger
		/// attached it can point at a sibling debug build.
		/// </summary>
		static readonly DirectoryInfo LocalProgramFilesFolder;
		static readonly FileInfo AssemblyFile;
		/// <summary>
		/// Cached hash of the folder's files; Reset makes the next read recompute it.
		/// </summary>
		static readonly OnDemand<string> _localProgramFilesHash;
		static readonly FileInfo PendingDeployWithAgentRequestFile = new FileInfo(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "DeployWithAgentRequest.db"));

		readonly OnDemand<ISession> _session;

		ISession Session
		{
			get
			{
				// A closed session is discarded so the next read builds a fresh one through
				// CreateSession.
				if(this._session.Value.Closed.IsSet)
					this._session.Reset();
				return this._session.Value;
			}
		}

		static DeployRunner()
		{
			LocalProgramFilesFolder = new DirectoryInfo(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "Deploy"));

			if(AppInfo.IsDebug && Debugger.IsAttached)
			{
				var zalvoto = new ZALVOTOSiblingDebugConfiguration(Program.Info.Sibling);
				// The debug build directory is used only when the debug branch is enabled and its
				// service executable exists.
				if(zalvoto.UseDebugBranch && zalvoto.ServiceExecutable != null && zalvoto.ServiceExecutable.Exists)
					LocalProgramFilesFolder = Assertion.NotNull(Assertion.NotNull(zalvoto.ServiceExecutable).Directory);
			}

			AssemblyFile = LocalProgramFilesFolder.GetFile(Program.Info.Sibling.ServiceExecutableFileName);

			_localProgramFilesHash = new OnDemand<string>(() => new DeployRunnerProgramFiles(LocalProgramFilesFolder).Hash);

			// The folder is created before the watcher is constructed, because FileSystemWatcher
			// throws for a missing directory.
			LocalProgramFilesFolder.Create();
			var fileWatcher = new FileSystemWatcher(LocalProgramFilesFolder.FullName);
			// Any change, deletion or creation in the folder invalidates the cached hash.
			fileWatcher.Changed += (sender, e) => _localProgramFilesHash.Reset();
			fileWatcher.Deleted += (sender, e) => _localProgramFilesHash.Reset();
			fileWatcher.Created += (sender, e) => _localProgramFilesHash.Reset();
			fileWatcher.EnableRaisingEvents = true;
		}

		public DeployRunner()
		{
			_session = new OnDemand<ISession>(this.CreateSession);
		}

		public override string ToString() => GetType().Name;

		ISession CreateSession()
		{
			using(Tracer.Start(this))
			{
				var initializationData = new Dictionary<string, object>();
				// Passes the path of the pending request file to the session in its initialization
				// data.
				initializationData.Add("PendingDeployWithAgentRequestFile", PendingDeployWithAgentRequestFile.FullName);

				var session = AppDomainIntegration.CreateRequestSession(AssemblyFile, this.MessageHandler, initializationData);
				session.Open();
				return session;
			}
		}

		public static string LocalProgramFilesHash => _localProgramFilesHash;

		static IActivityTracer Tracer => Program.Info.Tracer;

		public static void EnqueuePendingDeployWithAgentRequest()
		{
			try
			{
				if(PendingDeployWithAgentRequestFile.Exists)
				{
					var data = PendingDeployWithAgentRequestFile.ReadAllBytes();
					// The file is deleted before the request is processed, so a later start does
					// not replay it.
					PendingDeployWithAgentRequestFile.TryDelete();
					Program.InboundQueue.ProcessMessage(new DeployWithAgentRequest(data));
				}
			}
			catch(Exception error)
			{
				Log.Current.Error(error);
			}
		}

		Transfer MessageHandler(Transfer data)
		{
			using(Tracer.Start(this))
			{
				Tracer.Verbose("data", () => data.AsXml);

				// Map transfers are integration calls forwarded as JSON, and the JSON reply is
				// returned to the session.
				if(data is TransferMap)
				{
					using(var internalClient = new InternalClient())
						return TransferFormat.Json.Parse(internalClient.ExecuteIntegration(data.AsJson));
				}
				else
				{
					// Any other transfer carries a binary deploy response.
					var message = new DeployWithAgentResponse(data.BinaryValue);

					var activity = Tracer.CurrentActivity;
					// The response is queued on a background task that continues the current
					// trace, and TransferNull returns at once, so the session callback does not
					// wait on the outbound queue.
					Task.Run(() =>
					{
						using(Tracer.Continue(this, activity))
							Program.OutboundQueue.SendMessage(message);
					});

					return new TransferNull();
				}
			}
		}

		public void Run(DeployWithAgentRequest request)
		{
			using(Tracer.Continue(this, request.Activity))
			{
				// Fire-and-forget: this returns without waiting for the session to handle the
				// request.
				this.Session.SendMessageAsync(new TransferBinary(request.Data)).FireAndForget(false);
			}
		}

		public static void UpdateRunnerProgramFiles(DeployRunnerProgramFiles files)
		{
			using(Tracer.Start(typeof(DeployRunner), files))
			{
				LocalProgramFilesFolder.Create();
				// An empty file set means download: the server is asked for a cabinet URL for the
				// deploy version, and a non-empty reply is downloaded.
				if(files.Files.IsEmpty())
				{
					var url = Program.QA.GetExternalServerUrl() ?? "https://agentapi.example/";
					url += "deployfiles?version={0}".FormatWith(files.DeployVersion);

					using(var client = new WebClient())
					{
						url = client.DownloadString(url);
						if(url.IsNotEmpty())
						{
							var cabFile = TempFolder.User.Process.GetTempFileName();
							client.DownloadFile(url, cabFile);

							// Existing files are deleted only after the cabinet has downloaded,
							// then it is extracted into the folder.
							foreach(var file in LocalProgramFilesFolder.GetFiles())
								file.TryDelete();
							Compression.DecompressAllFilesFromCab(cabFile, LocalProgramFilesFolder.FullName);
						}
					}
				}
				else
				{
					// The trailing separator stops a sibling such as a Deploy2 folder from
					// matching the Deploy prefix.
					var folderPrefix = LocalProgramFilesFolder.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
					foreach(var kvp in files.Files)
					{
						var content = Compression.DecompressFromGzip(kvp.Value);

						try
						{
							var targetFile = Path.GetFullPath(Path.Combine(LocalProgramFilesFolder.FullName, kvp.Key));
							// Entries whose resolved path falls outside the folder are skipped,
							// for example a key of ..\x.dll.
							if(!targetFile.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
								continue;

							File.WriteAllBytes(targetFile, content);
						}
						catch(Exception error)
						{
							// One file failing to write is logged and the rest are still written.
							Log.Current.Error(error);
						}
					}
				}

				// The hash is reset explicitly, without waiting for watcher events, so the
				// heartbeat reports the new contents.
				_localProgramFilesHash.Reset();
				Program.OutboundQueue.SendMessage(new AgentHeartbeat(null, LocalProgramFilesHash));
			}
		}
	}
}
