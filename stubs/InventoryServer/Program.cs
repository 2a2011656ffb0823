// Stand-in for the inventory server and its external relay, for trying the agent on this machine: the net.tcp
// IAgentProtocolInterface endpoint on 127.0.0.1, and the relay at http://localhost:5555/. It writes the agent's config file, prints every
// message that it receives, and takes typed commands that queue messages for the agent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;
using QuabeNix.AllaLia;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Protocol;
using QuabeNix.Serialization;

namespace QuabeNix.ZALVOTOInventory.Server
{
	static class Program
	{
		public static RsaPrivateKey Key;
		public static readonly ConcurrentQueue<IAgentMessage> Outbox = new ConcurrentQueue<IAgentMessage>();
		public static string StatusOverride;
		public static bool ScanStepAnswer = true;
		public static string Version;
		public static int FailMessage;
		static string HeartbeatInterval;
		static bool RelayPageNotFound;
		static string DeployCab;

		/// <summary>
		/// InventoryServer.exe port [config file]: keeps its key in InventoryServer.key.xml in the current folder.
		/// </summary>
		static int Main(string[] args)
		{
			var port = int.Parse(args[0]);
			var configFile = args.Length > 1 ? args[1] : "agent.Config.xml";
			const string keyFile = "InventoryServer.key.xml";
			Key = File.Exists(keyFile) ? new RsaPrivateKey(XElement.Load(keyFile)) : new RsaPrivateKey();
			Key.ToXml().Save(keyFile);
			WriteConfig(configFile, port);

			var binding = ProtocolDefaults.CreateTcpBinding();
			binding.Security.Mode = SecurityMode.None;
			using(var host = new ServiceHost(new AgentProtocolService()))
			{
				// One connection at a time: Mono's binary encoding loses its dictionary strings across connections open at once.
				host.Description.Behaviors.Add(new System.ServiceModel.Description.ServiceThrottlingBehavior { MaxConcurrentSessions = 1 });
				host.AddServiceEndpoint(typeof(IAgentProtocolInterface), binding, $"net.tcp://127.0.0.1:{port}/{nameof(IAgentProtocolInterface)}");
				host.Open();
				MendListener(host.ChannelDispatchers[0].Listener);
				// One call first, on a thread of its own (Mono's client leaves a transaction scope on its thread): Mono's
				// service host fails calls that open its instance at the same time.
				var warmUp = new Thread(() =>
				{
					var channel = new ChannelFactory<IAgentProtocolInterface>(binding, host.Description.Endpoints[0].Address).CreateChannel();
					channel.SendMessage(null);
					((IClientChannel)channel).Close();
				});
				warmUp.Start();
				warmUp.Join();
				StartRelay();
				Console.WriteLine($"Listening on 127.0.0.1:{port}; config written to {Path.GetFullPath(configFile)}");
				string line;
				while((line = Console.ReadLine()) != null && line != "quit")
					Command(line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries));
			}
			return 0;
		}

		static void WriteConfig(string fileName, int port)
		{
			var agentId = File.Exists(fileName) ? XElement.Load(fileName).Element("AgentId")?.Value : null;
			new XElement("AgentConfig",
				new XElement("AgentId", agentId ?? Guid.NewGuid().ToString()),
				new XElement("ServerHostName", "localhost"),
				new XElement("ServerPort", port),
				new XElement("ServerPublicKey", Key.PublicKey.ToXml())).Save(fileName);
		}

		static void Command(string[] words)
		{
			switch(words.Length == 0 ? "" : words[0])
			{
				case "status":
					StatusOverride = words[1];
					break;
				case "uninstall":
					Queue(new AgentUninstallRequest());
					break;
				case "scan":
					Queue(new AgentScanRequest(new ComputerScanId(Guid.NewGuid()), ScanFile(words[1].Split(' ')), null));
					break;
				case "version":
					Version = words[1];
					break;
				case "deployfiles":
					Queue(new DeployRunnerProgramFiles(new DirectoryInfo(words[1])));
					break;
				case "deployfile":
					var file = words[1].Split(new[] { ' ' }, 2);
					Queue(new DeployRunnerProgramFiles(1, new Dictionary<string, byte[]> { [file[0]] = Compression.CompressToGzip(file[1].Utf8Encode()) }));
					break;
				case "deploycab":
					DeployCab = Path.GetFullPath(words[1]);
					Queue(new DeployRunnerProgramFiles(2, null));
					break;
				case "deploy":
					Queue(new DeployWithAgentRequest(words[1].Utf8Encode()));
					break;
				case "interval":
					HeartbeatInterval = words[1];
					break;
				case "notfound":
					RelayPageNotFound = bool.Parse(words[1]);
					break;
				case "fail":
					FailMessage = int.Parse(words[1]);
					break;
				case "steps":
					ScanStepAnswer = bool.Parse(words[1]);
					break;
				default:
					Console.WriteLine("commands: status Internal|External, uninstall, deployfiles <folder>, deployfile <name> <text>, deploycab <cab>, deploy <request>, scan <scanner or Setting=Value ...>, steps true|false, fail <n>, version <agent version>, interval <relay heartbeat interval>, notfound true|false, quit");
					return;
			}
			Console.WriteLine("OK " + string.Join(" ", words));
		}

		static void Queue(IAgentMessage message) => Outbox.Enqueue(message);

		/// <summary>
		/// Mono's net.tcp listener drops a new client when a channel that it accepted before can no longer give its remote
		/// address, and misses one that connects while it starts to wait; either client then waits for ever for the answer
		/// to its preamble. Here it keeps no accepted channels, and it is woken every 100 ms while a client waits in its queue.
		/// </summary>
		static void MendListener(object listener)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
			for(FieldInfo inner; (inner = listener.GetType().GetField("inner_listener", flags)) != null;)
				listener = inner.GetValue(listener);
			listener.GetType().GetField("accepted_channels", flags)?.SetValue(listener, new NoChannels());
			var clients = listener.GetType().GetField("accepted_clients", flags)?.GetValue(listener) as System.Collections.ICollection;
			var waiting = listener.GetType().GetField("accept_handles", flags)?.GetValue(listener) as IList<ManualResetEvent>;
			if(clients == null || waiting == null)
				return;
			new Thread(() =>
			{
				while(true)
				{
					Thread.Sleep(100);
					try
					{
						if(clients.Count > 0 && waiting.Count > 0)
							waiting[0].Set();
					}
					catch(ArgumentOutOfRangeException)
					{
					}
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// The relay: a posted message is decrypted and printed, and answered with the next queued message, encrypted
		/// to the agent's key, and the heartbeat interval set, or, once a version is set, with the installer; anything else, or any page while notfound is set, is not found.
		/// </summary>
		static void StartRelay()
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:5555/");
			try
			{
				listener.Start();
			}
			catch(Exception error)
			{
				Console.WriteLine($"Relay not started: {error.Message}");
				return;
			}
			Console.WriteLine("Relay on http://localhost:5555/");
			new Thread(() =>
			{
				while(true)
				{
					var context = listener.GetContext();
					try
					{
						Relay(context.Request, context.Response);
					}
					catch(Exception error)
					{
						Console.WriteLine($"Relay error: {error.Message}");
						context.Response.StatusCode = 500;
					}
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		static void Relay(HttpListenerRequest request, HttpListenerResponse response)
		{
			Console.WriteLine($"Relay {request.HttpMethod} {request.Url.PathAndQuery}");
			var answer = request.Url.AbsolutePath == "/deployfiles" ? "http://localhost:5555/deploy.cab".Utf8Encode()
				: request.Url.AbsolutePath == "/deploy.cab" && DeployCab != null ? File.ReadAllBytes(DeployCab) : null;
			if(answer != null && !RelayPageNotFound)
			{
				response.OutputStream.Write(answer, 0, answer.Length);
				return;
			}
			if(RelayPageNotFound || request.HttpMethod != "POST")
			{
				Console.WriteLine($"Relay page not found: {request.Url}");
				response.StatusCode = 404;
				return;
			}
			var streamer = new Streamer();
			Print(streamer.Deserialize<IAgentMessage>(Key.Decrypt(request.InputStream.ReadToEnd())), "Relay ");
			if(Version != null)
			{
				response.ContentType = "AgentInstaller.exe";
				answer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentInstaller.exe"));
				response.OutputStream.Write(answer, 0, answer.Length);
				return;
			}
			if(HeartbeatInterval != null)
				response.Headers[Headers.HeartbeatInterval] = HeartbeatInterval;
			if(Outbox.TryDequeue(out var next))
			{
				var data = new RsaPublicKey(request.Headers[Headers.PublicKey].AsXElement()).Encrypt(streamer.Serialize(next));
				response.OutputStream.Write(data, 0, data.Length);
			}
		}

		/// <summary>
		/// A new scan file, gzipped, that names the scanners to run and holds the settings given as Name=Value;
		/// with no scanner named, it has no Scanners table.
		/// </summary>
		static byte[] ScanFile(string[] words)
		{
			var fileName = Path.GetTempFileName();
			using(var connection = SqliteConnection.OpenFile(fileName))
			{
				connection.Schema.CreateTable("Settings", null, "Name", "Value");
				foreach(var word in words)
				{
					if(word.Contains("="))
						connection.Insert("Settings", "Name, Value", word.SubstringBefore("="), word.SubstringAfter("="));
					else
					{
						connection.Schema.CreateTable("Scanners", "ScannerId", "Name", "Error");
						connection.Insert("Scanners", "Name", word);
					}
				}
			}
			var data = Compression.CompressToGzip(File.ReadAllBytes(fileName));
			File.Delete(fileName);
			return data;
		}

		/// <summary>
		/// The message, and for a scan response each row of its scan file's tables.
		/// </summary>
		public static void Print(IAgentMessage message, string source = "")
		{
			Console.WriteLine($"{source}Message {message}");
			if(message is DeployWithAgentResponse deployed)
				Console.WriteLine("  " + Encoding.UTF8.GetString(deployed.Data));
			var scan = message as AgentScanResponse ?? (message as AgentHeartbeat)?.Scan;
			if(scan?.Data == null)
				return;
			var fileName = Path.GetTempFileName();
			try
			{
				Compression.DecompressFileFromGzipBytes(scan.Data, fileName);
				using(var connection = SqliteConnection.OpenFile(fileName, canCreate: false))
				{
					foreach(var table in connection.Query("select name from sqlite_master where type = 'table' and name not like 'sqlite%'"))
					{
						foreach(var row in connection.Query($"select * from {table[0]}"))
							Console.WriteLine($"  {table[0]}: {string.Join(" | ", row.Values)}");
					}
				}
			}
			catch(Exception error)
			{
				Console.WriteLine($"  scan file unreadable: {error.Message}");
			}
			File.Delete(fileName);
		}
	}

	sealed class NoChannels : SynchronizedCollection<IDuplexSessionChannel>
	{
		protected override void InsertItem(int index, IDuplexSessionChannel item)
		{
		}
	}

	/// <summary>
	/// One agent's connection: Connect proves both keys, then each message is decrypted, printed and answered.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	sealed class AgentProtocolService : IAgentProtocolInterface
	{
		// Each connection's agent key, by session; Mono's per-session instances break when sessions open at once.
		readonly ConcurrentDictionary<string, RsaPublicKey> AgentKeys = new ConcurrentDictionary<string, RsaPublicKey>();

		RsaPublicKey AgentKey
		{
			get { return this.AgentKeys.TryGetValue(OperationContext.Current.SessionId, out var key) ? key : null; }
			set { this.AgentKeys[OperationContext.Current.SessionId] = value; }
		}

		static string Header(string name)
		{
			var headers = OperationContext.Current.IncomingMessageHeaders;
			var index = headers.FindHeader(name, AgentProtocolInterface.NamespaceUri);
			return index < 0 ? null : headers.GetHeader<string>(index);
		}

		static void Reply(string name, string value)
		{
			OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(name, AgentProtocolInterface.NamespaceUri, value));
		}

		public int Connect(int clientProtocolVersion)
		{
			this.AgentKey = new RsaPublicKey(Header(Headers.PublicKey).AsXElement());
			Reply(Headers.Version, Program.Version ?? Header(Headers.Version));
			// The agent's request id comes back, encrypted to its key and signed with this server's.
			var requestId = Guid.NewGuid().ToByteArray();
			bool proven;
			try
			{
				requestId = Program.Key.DecryptKey(Header(Headers.RequestId).Base64Decode());
				proven = this.AgentKey.VerifySignature(requestId, Header(Headers.Signature).Base64Decode());
			}
			catch(Exception)
			{
				proven = false;
			}
			Reply(Headers.RequestId, this.AgentKey.EncryptKey(requestId).Base64Encode());
			Reply(Headers.Signature, Program.Key.Sign(requestId).Base64Encode());
			Console.WriteLine($"Connect {Header(Headers.ClientId)} version {Header(Headers.Version)} protocol {clientProtocolVersion}: {(proven ? "proven" : "refused")}");
			if(!proven)
			{
				this.AgentKey = null;
				Reply(Headers.Error, new Streamer().Serialize(new ProtocolError(new UnauthorizedAccessException("The agent's request is not signed for this server"))).Base64Encode());
			}
			return clientProtocolVersion;
		}

		public Stream GetInstaller()
		{
			Console.WriteLine("GetInstaller");
			return File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentInstaller.exe"));
		}

		public bool SendScanStep(ComputerScanId scanId, string step)
		{
			Console.WriteLine($"Scan step {scanId}: {step}");
			return Program.ScanStepAnswer;
		}

		public string ExecuteIntegration(string input)
		{
			Console.WriteLine($"Integration {input}");
			var question = (TransferMap)TransferFormat.Json.Parse(input);
			return new TransferMap { ["Answer"] = new TransferValue("approved " + question["Request"].AsString()) }.AsJson;
		}

		public byte[] SendMessage(byte[] data)
		{
			if(data == null)
			{
				var status = Program.StatusOverride ?? Header("StatusOverride");
				if(status != null)
					Reply("StatusOverride", status);
				return null;
			}
			if(this.AgentKey == null)
				return null;
			if(Interlocked.Decrement(ref Program.FailMessage) == 0)
				throw new InvalidOperationException("fail: this message is refused");
			var streamer = new Streamer();
			var message = streamer.Deserialize<IAgentMessage>(Program.Key.Decrypt(data));
			Program.Print(message);
			return Program.Outbox.TryDequeue(out var next) ? this.AgentKey.Encrypt(streamer.Serialize(next)) : null;
		}
	}
}
