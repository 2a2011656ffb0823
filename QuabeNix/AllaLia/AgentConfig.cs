using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using QuabeNix.Data;

namespace QuabeNix.AllaLia
{
	/// <summary>
	/// Where the agent's server is and the key that it proves itself with, read from a config file:
	/// &lt;AgentConfig&gt; with AgentId (optional), ServerHostName, ServerPort and ServerPublicKey (an RSAKeyValue).
	/// </summary>
	public class AgentConfig
	{
		public static readonly TimeSpan DefaultInternalHeartbeatInterval = TimeSpan.FromMinutes(5);
		public static readonly TimeSpan DefaultExternalHeartbeatInterval = TimeSpan.FromMinutes(15);

		protected AgentConfig()
		{
		}

		public AgentConfig(string fileName)
		{
			var root = XDocument.Load(fileName).Root;
			this.AgentId = root.Element(nameof(this.AgentId))?.Value.AsGuid() ?? Guid.Empty;
			this.ServerHostName = root.Element(nameof(this.ServerHostName))?.Value.Trim();
			this.ServerPort = root.Element(nameof(this.ServerPort))?.Value.AsInt() ?? 0;
			var key = root.Element(nameof(this.ServerPublicKey))?.Elements().FirstOrDefault();
			if(key != null)
				this.ServerPublicKey = new RsaPublicKey(key);
		}

		public Guid AgentId { get; set; }
		public string ServerHostName { get; set; }
		public int ServerPort { get; set; }
		public RsaPublicKey ServerPublicKey { get; set; }

		public bool IsValid => this.ServerHostName.IsNotEmpty() && this.ServerPort > 0 && this.ServerPort < 65536 && this.ServerPublicKey != null;
	}

	/// <summary>
	/// Publishes an event to its subscribers.
	/// </summary>
	public sealed class Publisher
	{
		public event Action Published;

		public void Publish() => this.Published?.Invoke();
	}

	/// <summary>
	/// Raises Triggered when a *.Config.xml file appears in the agent's data folder.
	/// </summary>
	public static class AgentFileWatchTrigger
	{
		static readonly FileSystemWatcher Watcher;

		static AgentFileWatchTrigger()
		{
			Watcher = new FileSystemWatcher(AppInfo.Entry.ProductCommonAppDataFolder, "*.Config.xml");
			Watcher.Created += (sender, e) => Triggered.Publish();
			Watcher.Renamed += (sender, e) => Triggered.Publish();
			Watcher.EnableRaisingEvents = true;
		}

		public static Publisher Triggered { get; } = new Publisher();
	}
}
