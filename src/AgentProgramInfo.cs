using System;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using QuabeNix;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.ZALVOTOInventory;
using QuabeNix.AllaLia;
using QuabeNix.Threading;
using static QuabeNix.Win32;

namespace QuabeNix.ZALVOTOInventory
{
	/// <summary>
	/// Each construction overwrites the static Root with the newest instance, so Root refers to the
	/// most recently built program info.
	/// </summary>
	public class AgentProgramInfo : InventoryProgramInfo
	{
		public static IInventoryProgramInfo Root { get; private set; }
		protected AgentProgramInfo()
		{
			Root = this;
		}
		protected override bool _licenseRequired => false;
	}

	public class CurrentAgentConfig : AgentConfig
	{
		public CurrentAgentConfig(string fileName) : base(fileName) {}

		private CurrentAgentConfig() : base() {}

		/// <summary>
		/// Reads the settings that Save writes, under the same names. The public key is parsed from
		/// XML only when stored and non-empty. The method returns null instead of a config whenever
		/// IsValid is false.
		/// </summary>
		public static CurrentAgentConfig Open()
		{
			var config = new CurrentAgentConfig();

			config.AgentId = DatabaseManager.Current.ReadSetting("AgentId").AsGuid();
			config.ServerHostName = DatabaseManager.Current.ReadSetting("ServerHostName");
			config.ServerPort = DatabaseManager.Current.ReadSetting("ServerPort").AsInt();

			var serverPublicKey = DatabaseManager.Current.ReadSetting("ServerPublicKey");

			if (serverPublicKey.IsNotEmpty())
			{
				config.ServerPublicKey = new RsaPublicKey(serverPublicKey.AsXElement().NotNull());
			}
			return config.IsValid ? config : null;
		}

		/// <summary>
		/// An empty AgentId is replaced by a new Guid before writing, so the first save fixes an id
		/// that later Open calls read back.
		/// </summary>
		public void Save()
		{
			if (AgentId == Guid.Empty)
			{
				AgentId = Guid.NewGuid();
			}
			DatabaseManager.Current.WriteSetting("AgentId", AgentId.ToString());
			DatabaseManager.Current.WriteSetting("ServerHostName", ServerHostName);
			DatabaseManager.Current.WriteSetting("ServerPort", ServerPort.ToString());
			DatabaseManager.Current.WriteSetting("ServerPublicKey", ServerPublicKey.ToString());
		}
	}

	public sealed class AgentService : ServiceBase
	{
		public static AgentService Current { get; private set; }


		/// <summary>
		/// The session snapshot is filled here so that lookups made by the first session-change
		/// event already have data.
		/// </summary>
		private AgentService()
		{
			CanHandleSessionChangeEvent = true;
			CanShutdown = true;
			RefreshSessions();
		}

		protected override void OnShutdown()
		{
			base.OnShutdown();
			Program.OutboundQueue.SendMessage(new SystemBootDetails(true));
		}

		/// <summary>
		/// A session id of 0 returns null without a query. The buffer is freed right after the
		/// converter runs, so the converter must copy the data into a managed object, as
		/// PtrToStringUni does.
		/// </summary>
		public static object GetSessionData(uint sessionId, WTS_INFO_CLASS wtsField, Func<IntPtr, object> converter)
		{
			if (sessionId <= 0) return null;
			if (!WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, wtsField, out IntPtr buffer, out uint bufferSize))
			{
				return null;
			}

			var result = converter(buffer);
			WTSFreeMemory(buffer);
			return result;
		}

		private System.Collections.Generic.Dictionary<int, string> GetWTSSessions()
		{
			var result = new System.Collections.Generic.Dictionary<int, string>();
			// The API returns a contiguous array of structs, so the pointer is advanced by this
			// size for each entry.
			int structSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
			if (WTSEnumerateSessions(out IntPtr sessionInfoPtr, out uint count))
			{
				IntPtr current = sessionInfoPtr;

				for (ulong i = 0; i < count; i++)
				{
					WTS_SESSION_INFO session = (WTS_SESSION_INFO)Marshal.PtrToStructure(current, typeof(WTS_SESSION_INFO));
					current += structSize;

					string username = GetSessionData(session.SessionId, WTS_INFO_CLASS.WTSUserName, x => Marshal.PtrToStringUni(x)) as string;
					string domain = GetSessionData(session.SessionId, WTS_INFO_CLASS.WTSDomainName, x => Marshal.PtrToStringUni(x)) as string;

					if (username.IsNotEmpty() || domain.IsNotEmpty())
					{
						result[(session.SessionId).AsInt()] = domain.IsEmpty() ? username : $"{domain}\\{username}";
					}
				}

				// Prevents memory leak
				WTSFreeMemory(sessionInfoPtr);
			}

			return result;
		}

		/// <summary>
		/// Every session change schedules a delayed heartbeat. The name lookup runs before the
		/// refresh, so a logoff can still resolve its user from the earlier snapshot.
		/// </summary>
		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			AgentHeartbeatThread.StartTriggerDelayed();
			if (changeDescription.Reason.IsOneOf(SessionChangeReason.SessionLogon, SessionChangeReason.SessionLogoff))
			{
				var userName = GetUserNameForSession(changeDescription.SessionId);
				if (userName.IsNotEmpty())
				{
					var details = new SessionChangeDetails(changeDescription.Reason, userName);
					Program.OutboundQueue.SendMessage(details);
				}
			}
			RefreshSessions();
		}

		/// <summary>
		/// A missing id triggers one refresh and one retry. If the id is still absent it returns an
		/// empty string, and OnSessionChange then sends no message.
		/// </summary>
		private string GetUserNameForSession(int sessionId)
		{
			if (!AllSessions.TryGetValue(sessionId, out string userName))
			{
				RefreshSessions();
				if (!AllSessions.TryGetValue(sessionId, out userName))
				{
					userName = "";
				}
			}
			return userName;
		}

		protected override void OnStart(string[] args)
		{
			// The service refuses to start unless it runs as the well-known LocalSystem SID.
			// Otherwise it sets a custom exit code, logs the error and throws.
			if (WindowsIdentity.GetCurrent().User.AsString() != "S-1-5-18")
			{
				ExitCode = 0x20001838;
				var exception = new AgentServiceUserException();
				Log.Current.Error(exception);
				throw exception;
			}

			// Current is set only after the identity check, so ShutdownWithError treats a rejected
			// start as not started.
			Current = this;
			try
			{
				Program.Server.Start(false);
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex, $"Error starting {AppInfo.Entry.ProductName} Service");
				throw;
			}
		}

		protected override void OnStop()
		{
			Program.Server.Stop("OnStop");

			// Waits up to QA.OnStopTimeout, or 15 seconds when that is null, for the server to
			// finish stopping.
			if (!Tasks.AwaitCompletion(Program.Server.WaitForStopAsync(), Program.QA.OnStopTimeout ?? TimeSpan.FromSeconds(15)).Result)
			{
				// Something hung, so we're going to kill ourselves to make sure the service stops
				Environment.Exit(0);
			}
		}

		/// <summary>
		/// On failure the error is logged and AllSessions keeps its previous value.
		/// </summary>
		private void RefreshSessions()
		{
			try
			{
				AllSessions = GetWTSSessions();
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex);
			}
		}

		private System.Collections.Generic.Dictionary<int, string> AllSessions;

		/// <summary>
		/// Saves the stripped error to the log manager's error-info file. When the service is
		/// running, it uses the first Win32Exception's native code as the exit code and then stops
		/// the service. Any failure inside is logged, never rethrown.
		/// </summary>
		private static void ShutdownWithError(Exception ex)
		{
			try
			{
				if (ex != null)
				{
					File.WriteAllText(Program.Info.Resolve<ILogManager>().ErrorInfoFileName, Error.Create(ex.StripWrapperExceptions()).EncodeAsString());
				}
				if (Current == null)
				{
					// We haven't even started
					Log.Current.Error(ex);
				}
				else
				{
					var w32Ex = ex?.GetInnerExceptions().OfType<Win32Exception>().FirstOrDefault();
					if (w32Ex != null) Current.ExitCode = w32Ex.NativeErrorCode;
					Current.Stop();
				}
			}
			catch (Exception eex)
			{
				Log.Current.Error(eex);
			}
		}

		public static Task ShutdownWithErrorAsync(Exception ex)
		{
			return Tasks.Run(ShutdownWithError, ex);
		}

		/// <summary>
		/// In debug builds with no arguments it returns false so the caller can start manually. No
		/// arguments or a first argument of "service" runs the service. Any other arguments return
		/// false.
		/// </summary>
		public static bool Start(string[] args)
		{
			if (AppInfo.IsDebug && args.Length == 0)
			{
				return false; // Indicate that we should start manually
			}

			// Start as service
			if (args.Length == 0 || args[0] == "service")
			{
				Run(new AgentService());
				return true;
			}
			return false;
		}
	}

}
