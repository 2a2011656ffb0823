/*
 * Runs the inventory agent process and decides, from the command-line arguments, which single job
 * it does. That job is one of: host the service, start it, load a config file, do a debug
 * reinstall, uninstall through msiexec, or run the server in the console. The static constructor
 * builds the shared Server and message queues before Main runs, and it ends the process if any of
 * that fails. Upgrades download or write an installer to a temp file and run it silently.
 * AgentClientConnection chooses between an internal and an external client and stores the reason
 * for falling back in the Settings table, which OpenConfig later reads.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuabeNix;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Library.Diagnostics;
using QuabeNix.Net;
using QuabeNix.AllaLia;
using QuabeNix.ZALVOTOInventory.Deploy;
using QuabeNix.Protocol.Http;
using QuabeNix.Service;
using Microsoft.Win32;

namespace QuabeNix.ZALVOTOInventory
{
    internal static class Program
    {
        /// <summary>
        /// Runs once, before any member of Program is first used. If building the shared objects
        /// fails, the process is logged and terminated here, so Main never runs with a null Server
        /// or null queues.
        /// </summary>
        static Program()
        {
            // Writes the full stack trace to crash.log under ProgramData and then to the
            // Application event log. Each write has its own empty catch, so a failure in the first
            // still lets the second run, and the process exits in every case.
            void LogAndExit(Exception ex, string message)
            {
                try
                {
                    var dirName = Environment.ExpandEnvironmentVariables(@"%ProgramData%\QuabeNix\ZALVOTO Inventory Agent");
                    Directory.CreateDirectory(dirName);
                    File.WriteAllText(Path.Combine(dirName, "crash.log"), ex.GetFullStackTrace());
                }
                catch (Exception)
                {
                }

                try
                {
                    new EventLog("Application")
                    {
                        Source = "ZALVOTO Inventory Agent",
                    }.WriteEntry(message + "\r\n" + ex.GetFullStackTrace(), EventLogEntryType.Error);
                }
                catch (Exception)
                {
                }

                // ReSharper disable once InconsistentNaming
                const int SUCCESS_REBOOT_INITIATED = 0;
                Environment.Exit(SUCCESS_REBOOT_INITIATED);
            }

            QA = new QAInfo();
            try
            {
                // Info reads AgentProgramInfo.Root, so this initialization comes before Info is
                // first used on the next line.
                ProgramInfo.Initialize<AgentProgramInfo>();
                Info.Register<ServiceThread, AgentHeartbeatThread>();
                Server = new Server();
                OutboundQueue = new OutboundMessageQueue();
                InboundQueue = new InboundMessageQueue();
            }
            catch (FileNotFoundException ex)
            {
                // The fusion log is copied into Data so that it travels with the exception handed
                // to LogAndExit.
                ex.Data["FusionLog"] = ex.FusionLog;
                // this probably means a non-us .Net service pack is required
                // message contains the filename being loaded
                var message = $"File not found: {ex.FileName} - {ex.Message}";
                LogAndExit(ex, message);
            }
            catch (Exception ex)
            {
                LogAndExit(ex, ex.Message);
            }
        }

        /// <summary>
        /// Stays null until OpenConfig runs; UseConfigFileNameParameter treats null as "nothing
        /// loaded yet" when it compares against a new file.
        /// </summary>
        public static CurrentAgentConfig Config { get; private set; }
        public static InboundMessageQueue InboundQueue { get; }
        public static IInventoryProgramInfo Info => AgentProgramInfo.Root;
        public static OutboundMessageQueue OutboundQueue { get; }
        public static AgentPrivateKey PrivateKey { get; set; }
        public static QAInfo QA { get; }
        public static Server Server { get; }

        /// <summary>
        /// App Paths entry for the agent executable in the native registry view; UninstallAgent
        /// uses it only to test whether the agent is installed.
        /// </summary>
        private const string AgentExecutablePath64 =
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe";

        /// <summary>
        /// Same entry in the 32-bit (Wow6432Node) registry view; UninstallAgent checks this one
        /// first.
        /// </summary>
        private const string AgentExecutablePath32 =
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe";

        /// <summary>
        /// Anchored at both ends, so only "/config" or "-config" in any letter case matches. For
        /// example "-CONFIG" matches, while "-configure" does not.
        /// </summary>
        private static readonly Regex ConfigParameterPattern = new Regex(@"^[/-]config$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Anchored only at the start, so any argument beginning with "/uninstall" or "-uninstall"
        /// matches, for example "/uninstallNow".
        /// </summary>
        private static readonly Regex UninstallParameterPattern = new Regex(@"^[/-]uninstall",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Starts running the ZALVOTO Inventory agent.
        /// Commands include `start`, `/config`, `/debuginstall` and `/uninstall`.
        /// </summary>
        private static int Main(string[] args)
        {
            // The branches are tried in order and the first one that handles the arguments wins.
            // Service hosting is tried first, the literal lowercase "start" second, and the
            // console server only when nothing else matched. Every exit path returns 0 except the
            // console server, whose own result is returned.
            try
            {
                if (AgentService.Start(args))
                {
                    return 0;
                }
                else if (args.Length == 1 && args[0] == "start")
                {
                    ServiceManager.TryStart(
                        Info.AgentServiceName,
                        TimeSpan.FromSeconds(60));
                    return 0;
                }
                else if (UseConfigFileNameParameter(args))
                {
                    return 0;
                }
                else if (UseDebugInstallParameter(args))
                {
                    return 0;
                }
                else if (UseUninstallParameter(args))
                {
                    return 0;
                }
                else
                {
                    return Server.StartOnCommandLine();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // An ArgumentException thrown by the logger itself is swallowed, so Main still
                    // returns 0 instead of crashing.
                    Log.Current.Error(ex);
                }
                catch (ArgumentException)
                {
                }
            }
            return 0;
        }

        /// <summary>
        /// Loads the current config and then tidies the Settings table. The queries test only
        /// whether a row with that name exists, not what value it holds. If both rows exist,
        /// IsExternal is kept. If only IsExternal exists, it is deleted.
        /// </summary>
        public static void OpenConfig()
        {
            Config = CurrentAgentConfig.Open();
            using (SqliteConnection conn = DatabaseManager.Current.Connect())
            {
                const string SQL_CHECK_SET_ERROR = @"select 1 from Settings where name = 'IsExternalError'";
                const string SQL_CHECK_SET_EXTERNAL = @"select 1 from Settings where name = 'IsExternal'";
                //remove 'IsExternal' settings if it was not set because of an error
                const string SQL_REMOVE_SETTING = @"delete from Settings where name = 'IsExternal'";

                var isExternalDueToError = conn.QueryBoolean(SQL_CHECK_SET_ERROR);
                var isExternalSet = conn.QueryBoolean(SQL_CHECK_SET_EXTERNAL);
                if (!isExternalDueToError && isExternalSet)
                    conn.Execute(SQL_REMOVE_SETTING);
            }
        }

        public static async Task DownloadAndInstallAsync(string downloadUrl, byte[] bytes, Version newVersion)
        {
            // No upgrade is started while the server is shutting down.
            if (Server.IsStopping)
                return;

            Log.Current.Info($"Upgrading agent from {AppInfo.Entry.Version} to {newVersion}", CommonEventLogIds.InfoAgentServiceUpgrading);

            // "/s" is the argument passed to the installer.
            await DownloadAndRunInstallerAsync(downloadUrl, bytes, "/s");
        }

        /// <summary>
        /// Gets the installer file, runs it, and reports the outcome as an AgentInstallException
        /// that wraps whatever was raised.
        /// </summary>
        private static async Task DownloadAndRunInstallerAsync(string downloadUrl, byte[] bytes, string parameters)
        {
            try
            {
                var fileName = await DownloadInstallerAsync(downloadUrl, bytes);

                var process = new Executable(fileName, parameters)
                {
                    Timeout = (int)TimeSpan.FromMinutes(2).TotalSeconds
                };
                await Task.Run(() => process.Run());
                throw new TimeoutException
                {
                    Data = { ["ExitCode"] = process.ExitCode, ["AllData"] = process.AllData }
                };
            }
            catch (Exception ex)
            {
                // The wrapper carries the path and the tail of the newest installer log from
                // %temp%, when such a log exists.
                var installException = new AgentInstallException(
                    "Agent installer failed to finish, check for AllaLiaInstall.log in %temp%",
                    ex);
                // Sorting by last write time and taking the last item picks the most recently
                // written matching file, or null when none exists.
                var logFile = new DirectoryInfo(Environment.ExpandEnvironmentVariables("%temp%"))
                    .GetFiles("AllaLiaInstaller*.*")
                    .OrderBy(item => item.LastWriteTimeUtc)
                    .LastOrDefault();
                if (logFile != null)
                {
                    installException.Data["LogFileName"] = logFile.FullName;
                    // Reversing, taking 10 and reversing again keeps the last 10 lines in their
                    // original order; a 4-line log is kept whole.
                    installException.Data["LogFileFooter"] = FileSystem.ReadLines(logFile).Reverse().Take(10).Reverse().JoinLines();
                }
                throw installException;
            }
        }

        /// <summary>
        /// Returns the path of a new installer file. A Guid in the name makes each call write to a
        /// fresh path in the per-process temp folder. A non-empty URL is preferred over the
        /// supplied bytes, and having neither raises FileNotFoundException.
        /// </summary>
        private static async Task<string> DownloadInstallerAsync(string downloadUrl, byte[] bytes)
        {
            var fileName =
                Path.Combine(TempFolder.User.Process.Name, $"AgentInstaller_{Guid.NewGuid()}.exe");

            if (downloadUrl.IsNotEmpty())
            {
                // Disposing the client after the download finishes releases its connection.
                using (var client = new WebClient())
                {
                    WebConnection.PrepareClient(client);
                    await client.DownloadFileTaskAsync(new Uri(downloadUrl), fileName);
                }
                return fileName;
            }

            if (bytes == null)
                throw new FileNotFoundException("AgentInstaller.exe not found to download from server");

            // OpenWrite does not truncate, but the Guid-based name means the file does not already
            // exist here, so no old content remains after the bytes.
            using (var file = File.OpenWrite(fileName))
            {
                await file.WriteFullBufferAsync(bytes);
            }

            return fileName;
        }

        /// <summary>
        /// Tries the 32-bit uninstall view and then the native view, and returns the first
        /// non-empty Guid. If both fail, it repeats the same two lookups after the redirection
        /// call. Guid.Empty means no match.
        /// </summary>
        private static Guid FindAgentUninstallGuid()
        {
            var guid = FindAgentUninstallGuid(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            if (guid != Guid.Empty)
                return guid;
            guid = FindAgentUninstallGuid(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (guid != Guid.Empty)
                return guid;

            var oldValue = IntPtr.Zero;
            Win32.Wow64DisableWow64FsRedirection(ref oldValue);

            guid = FindAgentUninstallGuid(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            if (guid != Guid.Empty)
                return guid;

            guid = FindAgentUninstallGuid(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

            return guid;
        }

        /// <summary>
        /// Scans subkeys whose names parse as Guids and whose DisplayName equals the product name.
        /// When several match, the last one enumerated is kept; a missing root key gives
        /// Guid.Empty.
        /// </summary>
        private static Guid FindAgentUninstallGuid(string rootPath)
        {
            var guid = Guid.Empty;
            using (var uninstallKey = Registry.LocalMachine.OpenSubKey(rootPath))
            {
                if (uninstallKey == null)
                    return guid;
                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    if (!Guid.TryParse(subKeyName, out var subKeyGuid))
                        continue;

                    using (var subKey = uninstallKey.OpenSubKey(subKeyName))
                    {
                        if (subKey == null)
                            return guid;
                        // A missing DisplayName falls back to the "" default, and a non-string
                        // value becomes null through "as", so neither matches a product name that
                        // holds text.
                        if ((subKey.GetValue("DisplayName", "") as string) != AppInfo.Entry.ProductName)
                            continue;

                        guid = subKeyGuid;
                    }
                }
            }
            return guid;
        }

        /// <summary>
        /// Errors are reported inside the response instead of thrown.
        /// </summary>
        public static AgentUninstallResponse UninstallAgent([NotNull]AgentUninstallRequest uninstall)
        {
            // Returns false when the App Paths key has no default value or no uninstall Guid is
            // found. Otherwise it runs the MSI uninstall, waits for it, and returns true.
            bool Run(string path)
            {
                if (Registry.GetValue(path, null, null) == null)
                    return false;
                var guid = FindAgentUninstallGuid();
                if (guid == Guid.Empty)
                    return false;
                // The :B format wraps the Guid in braces, as msiexec /x expects. /qn and
                // /norestart remove without UI or reboot, and ?. handles Process.Start returning
                // null.
                Process.Start(@"msiexec.exe", $"/norestart /qn /x{guid:B}")?.WaitForExit();

                return true;
            }

            try
            {
                //Check that agent is installed
                if (!(Run(AgentExecutablePath32) || Run(AgentExecutablePath64)))
                {
                    return new AgentUninstallResponse(new AgentInstallException($"{AppInfo.Entry.ProductName} is not installed"));
                }

                return new AgentUninstallResponse();
            }
            catch (Exception ex)
            {
                return new AgentUninstallResponse(ex);
            }
        }

        /// <summary>
        /// Calls to this method are compiled out of non-DEBUG builds. On a 64-bit OS it searches
        /// only the Wow6432Node view and uninstalls just the first subkey whose DisplayName
        /// matches, with /passive showing progress.
        /// </summary>
        [Conditional("DEBUG")]
        static void UninstallApplication(string applicationName)
        {
            var rootPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            if (Environment.Is64BitOperatingSystem)
                rootPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

            using (var uninstallKey = Registry.LocalMachine.OpenSubKey(rootPath)
                .NotNull())
            {
                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    if (!Guid.TryParse(subKeyName, out var subKeyGuid))
                        continue;

                    using (var subKey = uninstallKey.OpenSubKey(subKeyName))
                    {
                        var displayName = subKey.GetStringValue("DisplayName");
                        if (displayName != applicationName)
                            continue;

                        var process = Process.Start(@"msiexec.exe", $"/norestart /passive /x{subKeyGuid:B}")
                            .NotNull();
                        process.WaitForExit();
                        break;
                    }
                }
            }
        }

        private static IActivityTracer Tracer => Program.Info.Tracer;

        /// <summary>
        /// Load a new configuration of hostname, port, and key to the agent.
        /// </summary>
        private static bool UseConfigFileNameParameter(string[] args)
        {
            try
            {
                if (args.Length == 2
                        && ConfigParameterPattern.IsMatch(args[0])
                        && FileSystem.SafeFileExists(args[1]))
                {
                    var config = new CurrentAgentConfig(args[1]);
                    if (config.IsValid)
                    {
                        // The database is initialized before the comparison and the Save that
                        // follow.
                        Server.InitializeDatabase();
                        // Public keys are compared by their string form. An identical config only
                        // makes sure the service is running, with no save and no restart.
                        if (Config != null
                                && Config.AgentId == config.AgentId
                                && Config.ServerHostName == config.ServerHostName
                                && Config.ServerPort == config.ServerPort
                                && Config.ServerPublicKey.ToString() == config.ServerPublicKey.ToString())
                        {
                            //If config is already loaded as desired, don't waste time restarting
                            //the agent service. If the service is already running, doing it again would be a waste.
                            ServiceManager.TryStart(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                            return true;
                        }
                        config.Save();
                        Console.WriteLine("Configuration complete");
                        if (ServiceManager.IsInstalled(Info.AgentServiceName))
                        {
                            Console.WriteLine("Restarting agent service");
                            // Auto-start is set before the stop and start, so the restarted
                            // service also comes back at boot.
                            ServiceManager.SetServiceAutoStart(Info.AgentServiceName);
                            ServiceManager.TryStop(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                            ServiceManager.TryStart(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                        }

                        return true;
                    }

                    throw new FormatException("Config file is not valid");
                }
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Only in debug builds, and only when the first argument is "/debuginstall". It always
        /// stops and removes the service. With a second argument, it also copies the build output
        /// (skipping .tmp files) into a Debug folder under Program Files (x86), installs the
        /// service to run the copied AllaLia.exe with "service", applies that argument as a config
        /// file, and starts the service.
        /// </summary>
        private static bool UseDebugInstallParameter(string[] args)
        {
            try
            {
                if (AppInfo.IsDebug
                        && args.Length > 0
                        && args[0] == "/debuginstall")
                {
                    ServiceManager.TryStop(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                    ServiceManager.Uninstall(Info.AgentServiceName);

                    var programPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                        AppInfo.Entry.CompanyName, $"{AppInfo.Entry.ProductName} Debug");
                    if (args.Length > 1)
                    {
                        Directory.CreateDirectory(programPath);
                        foreach (var fileName in Directory.GetFiles(AppInfo.Entry.AssemblyDirectory))
                        {
                            if (Path.GetExtension(fileName) == ".tmp")
                                continue;
                            // Overwrite is true, so repeated debug installs replace earlier
                            // copies.
                            File.Copy(fileName, Path.Combine(programPath, Path.GetFileName(fileName)), true);
                        }
                        ServiceManager.Install(
                            Info.AgentServiceName,
                            Info.AgentProductName,
                            $"{Path.Combine(programPath, "AllaLia.exe").SurroundWithQuotes()} service");

                        // Reuses the config path with a synthesized "-config" argument. Its
                        // failures are logged inside, and the service is still started afterwards.
                        UseConfigFileNameParameter(new string[] { "-config", args[1] });

                        ServiceManager.TryStart(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Exactly one matching argument is needed. The uninstall response is discarded, so true
        /// means "handled", not "uninstalled".
        /// </summary>
        private static bool UseUninstallParameter(string[] args)
        {
            try
            {
                if (args.Length == 1
                        && UninstallParameterPattern.IsMatch(args[0]))
                {
                    UninstallAgent(new AgentUninstallRequest());
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }
            return false;
        }
    }

    /// <summary>
    /// Wraps either an InternalClient or an ExternalClient, chosen at construction. The static
    /// IsExternalError is shared by every instance and mirrors the IsExternalError row in Settings.
    /// </summary>
    sealed class AgentClientConnection : IDisposable
    {
        public static Error IsExternalError { get; private set; }
        static AgentClientConnection()
        {
            // The stored error is read from the database once, the first time the type is used.
            IsExternalError = Error.Create(DatabaseManager.Current.ReadSetting("IsExternalError"));
        }
        private readonly IAgentClient Client;

        private static IActivityTracer Tracer => Program.Info.Tracer;

        public override string ToString() => $"{this.GetType().Name} {(IsInternal ? "Internal" : "External")}";
        /// <summary>
        /// When the configured host name resolves to no addresses, it goes external at once.
        /// Otherwise it retries the internal client every 5 seconds until 10 seconds have passed.
        /// For example, attempts at about 0 s and 5 s sleep and retry, and a failure at about 10 s
        /// switches to external. An exception whose message is "QAMode" skips both the retries and
        /// the verbose log.
        /// </summary>
        public AgentClientConnection()
        {
            using (Tracer.Start(this))
            {
                Tracer.EnableDebug();
                if (Runner.TargetNames.Lookup(Program.Config.ServerHostName).AddressList.IsEmpty())
                {
                    SetIsExternalError(new Exception($"Internal host {Program.Config.ServerHostName} not found"));
                    Client = new ExternalClient();
                    return;
                }
                var startTime = Stopwatch.StartNew();
                while (true)
                {
                    try
                    {
                        var client = new InternalClient();
                        Program.QA.UpdateQAModeOverride(client);
                        SetIsExternalError(null);
                        Client = client;
                        return;
                    }
                    catch (Exception ex)
                    {
                        // If we're in QAMode we want the real error
                        if (ex.Message != "QAMode")
                        {
                            //if we timeout beyond our timeout (10 seconds), then panic
                            if (startTime.Elapsed.TotalSeconds < 10.0D)
                            {
                                System.Threading.Thread.Sleep(5000);
                                continue; // retry
                            }
                            // Reached only once the retry window has passed, so each failed retry
                            // is not logged.
                            Tracer.Verbose(ex.Message);
                        }

                        SetIsExternalError(ex);
                        Client = new ExternalClient();
                        return;
                    }
                }
            }
        }

        public bool IsExternal => Client is ExternalClient;
        /// <summary>
        /// A null client also counts as internal, which keeps ToString and callers from treating an
        /// unset client as external.
        /// </summary>
        public bool IsInternal => Client is InternalClient || Client == null;
        public IAgentMessage SendMessage(IAgentMessage message)
        {
            using (Tracer.Start(this, message))
            {
                return Client.SendMessage(message);
            }
        }

        public bool SendScanStep(ComputerScanId scanId, string step)
        {
            // Scan steps go only through the internal client; an external connection reports
            // false.
            if (this.Client is InternalClient ic)
                return ic.SendScanStep(scanId, step);
            return false;
        }

        public void Dispose()
        {
            Client.Dispose();
        }

        /// <summary>
        /// Writes only on a change of state. Null clears a stored error, and a new error is
        /// recorded only when none is stored, so the first failure is kept until an internal
        /// connection succeeds. Both settings are written together for OpenConfig to read.
        /// </summary>
        void SetIsExternalError(Exception ex)
        {
            if (ex == null)
            {
                if (IsExternalError.IsNotEmpty)
                {
                    IsExternalError = Error.Empty;
                    // The values are set to empty strings; the rows stay in Settings.
                    DatabaseManager.Current.WriteSetting("IsExternalError", "");
                    DatabaseManager.Current.WriteSetting("IsExternal", "");
                }
            }
            else
            {
                if (IsExternalError.IsEmpty)
                {
                    Log.Current.Info(ex, "Failed to connect to internal server, switching to External");
                    IsExternalError = Error.Create(ex);
                    DatabaseManager.Current.WriteSetting("IsExternalError", IsExternalError.EncodeAsString());
                    DatabaseManager.Current.WriteSetting("IsExternal", true.ToString());
                    Tracer.InfoOrQAModeWarning(ex);
                }
            }
        }
    }
}
