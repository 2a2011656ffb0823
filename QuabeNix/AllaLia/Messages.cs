/*
 * Serializable messages passed between the agent and its server, each carrying its payload in
 * properties set by the constructor. The routing key is the type's short name unless a subclass
 * overrides it, and the debug text is the message's ToString. DeployRunnerProgramFiles can also be
 * built from a folder: it gzips each file into Files and folds every name and content into one
 * SHA-256 hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using QuabeNix.Diagnostics;
using QuabeNix.Serialization;

namespace QuabeNix.AllaLia
{
	/// <summary>
	/// A message between the agent and its server; the keys route it at the external relay.
	/// </summary>
	public interface IAgentMessage
	{
		string MessageKey { get; }
		string PrivateMessageKey { get; }
		Transfer DebugMessage { get; }
	}

	[Serializable]
	public abstract class AgentMessage : IAgentMessage
	{
		/// <summary>
		/// For example, a heartbeat's key is "AgentHeartbeat"; a subclass may override it to get a
		/// different key.
		/// </summary>
		public virtual string MessageKey => this.GetType().Name;
		/// <summary>
		/// Null unless overridden; ExternalClientConnection.Submit sends a null key as an empty
		/// header.
		/// </summary>
		public virtual string PrivateMessageKey => null;
		/// <summary>
		/// A new TransferValue is built on each read from ToString, so a subclass's ToString
		/// override shapes its debug text.
		/// </summary>
		public Transfer DebugMessage => new TransferValue(this.ToString());
		public override string ToString() => this.GetType().Name;
	}

	public enum AgentStatus
	{
		Internal,
		External,
	}

	[Serializable]
	public sealed class ComputerScanId
	{
		public ComputerScanId(Guid value)
		{
			this.Value = value;
		}

		public Guid Value { get; }

		/// <summary>
		/// Gives the bare Guid text, which the messages' ToString overrides print.
		/// </summary>
		public override string ToString() => this.Value.ToString();
	}

	[Serializable]
	public sealed class AgentScanRequest : AgentMessage
	{
		public AgentScanRequest(ComputerScanId id, byte[] data, ITraceActivity activity)
		{
			this.Id = id;
			this.Data = data;
			this.Activity = activity;
		}

		public ComputerScanId Id { get; }
		/// <summary>The gzipped scan file.</summary>
		public byte[] Data { get; }
		public ITraceActivity Activity { get; }

		public override string ToString() => $"{base.ToString()} {this.Id} {this.Data?.Length} bytes";
	}

	[Serializable]
	public sealed class AgentScanResponse : AgentMessage
	{
		/// <summary>
		/// For a reply where only an error is known; Id and Data are then null.
		/// </summary>
		public AgentScanResponse(Exception error)
			: this(null, null, error)
		{
		}

		public AgentScanResponse(AgentScanRequest request, byte[] data, Exception error)
		{
			// A null request gives a null Id.
			this.Id = request?.Id;
			this.Data = data;
			this.ScanError = error;
		}

		public ComputerScanId Id { get; }
		/// <summary>The scan file, gzipped by the scanner.</summary>
		public byte[] Data { get; }
		public Exception ScanError { get; }

		public override string ToString() => $"{base.ToString()} {this.Id} {this.Data?.Length} bytes {this.ScanError?.Message}";
	}

	[Serializable]
	public sealed class AgentHeartbeat : AgentMessage
	{
		public AgentHeartbeat(AgentScanResponse scan, string programFilesHash)
		{
			this.Scan = scan;
			this.ProgramFilesHash = programFilesHash;
		}

		public AgentScanResponse Scan { get; }
		public string ProgramFilesHash { get; }

		public override string ToString() => $"{base.ToString()} Hash: {this.ProgramFilesHash} Scan: {this.Scan}";
	}

	[Serializable]
	public sealed class AgentStartStopDetails : AgentMessage
	{
		public AgentStartStopDetails(bool isStopping)
		{
			this.IsStopping = isStopping;
		}

		public bool IsStopping { get; }

		public override string ToString() => $"{base.ToString()} {(this.IsStopping ? "Stopping" : "Starting")}";
	}

	[Serializable]
	public sealed class SystemBootDetails : AgentMessage
	{
		public SystemBootDetails(bool isShutdown, DateTime? lastBootUpTime = null)
		{
			this.IsShutdown = isShutdown;
			this.LastBootUpTime = lastBootUpTime;
		}

		public bool IsShutdown { get; }
		public DateTime? LastBootUpTime { get; }

		/// <summary>
		/// The boot time is printed in the round-trip "o" format; a null time prints as empty.
		/// </summary>
		public override string ToString() => $"{base.ToString()} {(this.IsShutdown ? "Shutdown" : "Boot")} {this.LastBootUpTime:o}";
	}

	[Serializable]
	public sealed class SessionChangeDetails : AgentMessage
	{
		public SessionChangeDetails(SessionChangeReason reason, string userName)
		{
			this.Reason = reason;
			this.UserName = userName;
		}

		public SessionChangeReason Reason { get; }
		public string UserName { get; }

		public override string ToString() => $"{base.ToString()} {this.Reason} {this.UserName}";
	}

	/// <summary>
	/// Carries no data: its type, and so its MessageKey, is the whole request.
	/// </summary>
	[Serializable]
	public sealed class AgentUninstallRequest : AgentMessage
	{
	}

	[Serializable]
	public sealed class AgentUninstallResponse : AgentMessage
	{
		public AgentUninstallResponse(Exception error = null)
		{
			this.Error = error;
		}

		public Exception Error { get; }

		/// <summary>
		/// Prints "OK" when there is no error.
		/// </summary>
		public override string ToString() => $"{base.ToString()} {this.Error?.Message ?? "OK"}";
	}

	[Serializable]
	public sealed class DeployWithAgentRequest : AgentMessage
	{
		public DeployWithAgentRequest(byte[] data)
		{
			this.Data = data;
		}

		public byte[] Data { get; }
		/// <summary>
		/// Unlike the other payloads this one can be set after construction, and ToString is not
		/// overridden, so it prints only the type name.
		/// </summary>
		public ITraceActivity Activity { get; set; }
	}

	[Serializable]
	public sealed class DeployWithAgentResponse : AgentMessage
	{
		public DeployWithAgentResponse(byte[] data)
		{
			this.Data = data;
		}

		public byte[] Data { get; }

		public override string ToString() => $"{base.ToString()} {this.Data?.Length} bytes";
	}

	/// <summary>
	/// The deploy runner's program files, each gzipped, by name; none asks the agent to download the version's files.
	/// </summary>
	[Serializable]
	public sealed class DeployRunnerProgramFiles : AgentMessage
	{
		public DeployRunnerProgramFiles(int deployVersion, Dictionary<string, byte[]> files)
		{
			this.DeployVersion = deployVersion;
			// A null dictionary becomes an empty one, so Files is never null and ToString can join
			// its keys.
			this.Files = files ?? new Dictionary<string, byte[]>();
		}

		/// <summary>
		/// Builds the set from a folder with DeployVersion 0. Only this constructor sets Hash; the
		/// other leaves it null.
		/// </summary>
		public DeployRunnerProgramFiles(DirectoryInfo folder)
			: this(0, null)
		{
			using(var sha = SHA256.Create())
			{
				// Files are taken in case-insensitive name order, so the hash does not depend on
				// the order in which the file system lists them.
				foreach(var file in folder.GetFiles().OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
				{
					var content = file.ReadAllBytes();
					// Files stores the gzipped bytes, while the hash below covers the uncompressed
					// content.
					this.Files[file.Name] = Compression.CompressToGzip(content);
					// Each file feeds its lower-cased UTF-8 name and then its raw bytes into one
					// running SHA-256. Renaming a file only by case therefore leaves the hash
					// unchanged.
					var name = file.Name.ToLowerInvariant().Utf8Encode();
					sha.TransformBlock(name, 0, name.Length, null, 0);
					sha.TransformBlock(content, 0, content.Length, null, 0);
				}
				// The empty final block completes the hash over everything fed above; an empty
				// folder gives the SHA-256 of no input.
				sha.TransformFinalBlock(new byte[0], 0, 0);
				// Upper-case hex without dashes: 64 characters for SHA-256's 32 bytes.
				this.Hash = BitConverter.ToString(sha.Hash).Replace("-", "");
			}
		}

		public int DeployVersion { get; }
		public Dictionary<string, byte[]> Files { get; }
		public string Hash { get; }

		public override string ToString() => $"{base.ToString()} Version {this.DeployVersion} {string.Join(", ", this.Files.Keys)}";
	}
}
