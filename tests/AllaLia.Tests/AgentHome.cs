using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;

namespace QuabeNix.ZALVOTOInventory.Tests
{
	/// <summary>
	/// A data folder, temp folder and service state of their own, and AllaLia.exe run in them as the README runs it.
	/// </summary>
	sealed class AgentHome : IDisposable
	{
		public static readonly string RepositoryFolder = FindRepository();
		public readonly string Root = Path.Combine(Path.GetTempPath(), "AllaLiaTest-" + Guid.NewGuid().ToString("N"));

		// Mono makes its machine key pair on first use: made here once, agents started side by side don't each make one and overwrite another's.
		static AgentHome()
		{
			Encryption.ProtectForMachine(new byte[1], out _);
		}

		public AgentHome()
		{
			Directory.CreateDirectory(Path.Combine(this.Root, "temp"));
		}

		/// <summary>
		/// More environment variables for the programs that this home runs.
		/// </summary>
		public readonly System.Collections.Generic.Dictionary<string, string> Variables = new System.Collections.Generic.Dictionary<string, string>();

		public string DataFolder => Path.Combine(this.Root, "QuabeNix", "ZALVOTO Inventory Agent");
		public string DatabaseFile => Path.Combine(this.DataFolder, "Agent.db");
		public string LogText => File.Exists(this.LogFile) ? File.ReadAllText(this.LogFile) : "";
		string LogFile => Path.Combine(this.DataFolder, "AllaLia.log");
		public static string AgentFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AllaLia.exe");

		static string FindRepository()
		{
			var folder = AppDomain.CurrentDomain.BaseDirectory;
			while(!File.Exists(Path.Combine(folder, "AllaLia.slnx")))
				folder = Path.GetDirectoryName(folder);
			return folder;
		}

		public ProcessStartInfo StartInfo(string fileName, string arguments)
		{
			var info = new ProcessStartInfo(fileName, arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = this.Root,
			};
			info.EnvironmentVariables["ProgramData"] = this.Root;
			info.EnvironmentVariables["temp"] = Path.Combine(this.Root, "temp");
			info.EnvironmentVariables["TMPDIR"] = Path.Combine(this.Root, "temp");
			info.EnvironmentVariables["SC_STATE_DIR"] = Path.Combine(this.Root, "services");
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			info.EnvironmentVariables["TERM"] = "xterm";
			info.EnvironmentVariables["PATH"] = Path.Combine(RepositoryFolder, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
			foreach(var variable in this.Variables)
				info.EnvironmentVariables[variable.Key] = variable.Value;
			return info;
		}

		/// <summary>
		/// Runs the agent with the arguments to its end, or kills it once its output holds the text to stop at.
		/// </summary>
		public string Run(string arguments, string stopAt = null)
		{
			using(var process = new AgentProcess(this.StartInfo("mono", $"--debug {AgentFile.SurroundWithQuotes()} {arguments}")))
			{
				if(stopAt != null)
					process.WaitFor(stopAt);
				else
					process.WaitForExit();
				return process.Output;
			}
		}

		/// <summary>
		/// The agent with no arguments on a terminal of its own, where Ctrl+C reaches it.
		/// </summary>
		public AgentProcess Start() => new AgentProcess(this.StartInfo("script", $"-qfec \"mono --debug '{AgentFile}'\" /dev/null"));

		/// <summary>
		/// The server stand-in on a free port, in this home's folder, where it writes agent.Config.xml.
		/// </summary>
		public AgentProcess StartServer(out string configFile)
		{
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			configFile = Path.Combine(this.Root, "agent.Config.xml");
			var server = new AgentProcess(this.StartInfo("mono", $"--debug {Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InventoryServer.exe").SurroundWithQuotes()} {port}"));
			server.WaitFor("Listening");
			return server;
		}

		/// <summary>
		/// The server stand-in, with the agent configured from its file and the commands typed, each answered.
		/// </summary>
		public AgentProcess ConfiguredServer(params string[] commands)
		{
			var server = this.StartServer(out var config);
			this.Run($"/config {config}");
			foreach(var command in commands)
				server.Command(command);
			return server;
		}

		public string WriteConfig(string fileName, string hostName, int port, Guid agentId, RsaPublicKey key = null)
		{
			key = key ?? new RsaPrivateKey().PublicKey;
			var path = Path.Combine(this.Root, fileName);
			new XElement("AgentConfig",
				new XElement("AgentId", agentId),
				hostName == null ? null : new XElement("ServerHostName", hostName),
				new XElement("ServerPort", port),
				new XElement("ServerPublicKey", key.ToXml())).Save(path);
			return path;
		}

		public string Setting(string name) => this.Query("select Value from Settings where Name = @0", name);

		public string Query(string sql, params object[] values)
		{
			using(var connection = SqliteConnection.OpenFile(this.DatabaseFile, canCreate: false))
				return connection.QueryString(sql, values);
		}

		public static void WaitUntil(Func<bool> condition, int seconds = 60, Func<string> output = null)
		{
			var watch = Stopwatch.StartNew();
			while(!condition())
			{
				if(watch.Elapsed.TotalSeconds > seconds)
					throw new TimeoutException("The condition was not met in time\n" + output?.Invoke());
				Thread.Sleep(200);
			}
		}

		public void Dispose()
		{
			try
			{
				Directory.Delete(this.Root, true);
			}
			catch(IOException)
			{
			}
		}
	}

	sealed class AgentProcess : IDisposable
	{
		readonly Process Process;
		readonly StringBuilder Text = new StringBuilder();

		public AgentProcess(ProcessStartInfo info)
		{
			this.Process = new Process { StartInfo = info };
			DataReceivedEventHandler append = (sender, e) =>
			{
				lock(this.Text)
					this.Text.AppendLine(e.Data);
			};
			this.Process.OutputDataReceived += append;
			this.Process.ErrorDataReceived += append;
			this.Process.Start();
			this.Process.BeginOutputReadLine();
			this.Process.BeginErrorReadLine();
		}

		public string Output
		{
			get
			{
				lock(this.Text)
					return this.Text.ToString();
			}
		}

		public void WaitFor(string text, int seconds = 60) => AgentHome.WaitUntil(() => this.Output.Contains(text), seconds, () => this.Output);

		public int WaitForExit(int seconds = 60)
		{
			if(!this.Process.WaitForExit(seconds * 1000))
				throw new TimeoutException("The agent did not exit:\n" + this.Output);
			this.Process.WaitForExit();
			return this.Process.ExitCode;
		}

		/// <summary>
		/// Answers Mono's console, which asks the terminal for its cursor position, then presses Ctrl+C.
		/// </summary>
		public void Type(string line)
		{
			this.Process.StandardInput.WriteLine(line);
			this.Process.StandardInput.Flush();
		}

		public void Command(string line)
		{
			this.Type(line);
			this.WaitFor("OK " + line);
		}

		public void CtrlC()
		{
			this.Process.StandardInput.Write("\x1b[1;1R");
			this.Process.StandardInput.Flush();
			Thread.Sleep(500);
			this.Process.StandardInput.Write("\x03");
			this.Process.StandardInput.Flush();
		}

		public void Dispose()
		{
			if(!this.Process.HasExited)
			{
				Process.Start("pkill", $"-KILL -P {this.Process.Id}")?.WaitForExit();
				this.Process.Kill();
			}
			this.Process.Dispose();
		}
	}
}
