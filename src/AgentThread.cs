/*
 * Defines the agent's local SQLite schema and the outbound message queue that uses it. Callers
 * hand messages to SendMessage, which stamps each with the current trace activity and queues it
 * for batch processing. Each queued message is sent over a new AgentClientConnection, and its
 * reply goes to the inbound queue. After a successful send, rows in OfflineMessages are drained
 * oldest first. A failed send stores the message there for a later attempt, except heartbeats,
 * which are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using QuabeNix.Containers;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Security;
using QuabeNix.Serialization;
using QuabeNix.Service;

using QuabeNix.AllaLia;

namespace QuabeNix.ZALVOTOInventory
{
	/// <summary>
	/// Supplies version numbers and table setup for the agent database; DatabaseManager calls these
	/// members.
	/// </summary>
	class Schema
		: IDatabaseSchema
	{
		public string ApplicationEncryptionKey { get; } = "<APPLICATION_ENCRYPTION_KEY>";

		public Schema()
		{
			ApplicationVersion = new Version(1, 1);
			MinimumVersion = new Version(1, 0);
		}

		void Initialize()
		{
			try
			{
				using(var connection = DatabaseManager.Current.Connect())
				{
					// PendingScans and OfflineMessages are set up on every call.
					connection.Schema.CreateTable("PendingScans", "PendingScanId", "Created", "Data", "Activity");
					connection.Schema.CreateTable("OfflineMessages", "OfflineMessageId", "Created", "Data");

					// Rows in an Events table are copied into OfflineMessages before the table is
					// dropped, so messages saved there are kept.
					if(connection.Schema.TableExists("Events"))
					{
						connection.Execute("insert into OfflineMessages (Created, Data) select Created, Data from Events");
						connection.Schema.DropTable("Events");
					}
				}
			}
			catch(Exception error)
			{
				// Schema errors are logged and swallowed, so setup never stops the caller.
				Log.Current.Error(error);
			}
		}

		public Version ApplicationVersion { get; }

		public Version MinimumVersion { get; }

		public void Initialize(Version oldVersion)
		{
			this.Initialize();
			// On upgrade from a build older than this version, every setting whose name starts
			// with AgentPrivateKey is deleted.
			if(oldVersion.IsOlderThan(16, 00, 00, 1100))
			{
				using(var connection = DatabaseManager.Current.Connect())
				{
					connection.Execute("delete from settings where name like 'AgentPrivateKey%'");
				}
			}
		}

		public void PostInitialize(Version oldVersion)
		{
			// Debug builds rerun table setup after every initialization.
			if(AppInfo.IsDebug)
				this.Initialize();
		}
	}

	sealed class OutboundMessageQueue
	{
		readonly BatchProcessingQueue<(IAgentMessage, ITraceActivity)> Queue;

		public OutboundMessageQueue()
		{
			this.Queue = new BatchProcessingQueue<(IAgentMessage, ITraceActivity)>(this.ProcessQueue);
		}

		static IActivityTracer Tracer => Program.Info.Tracer;

		/// <summary>
		/// Reads the oldest stored message by lowest OfflineMessageId and returns null when the
		/// table is empty; the id comes back through the out parameter so the row can be deleted
		/// after sending.
		/// </summary>
		IAgentMessage GetOfflineMessage(out object offlineMessageId)
		{
			using(var connection = DatabaseManager.Current.Connect())
			{
				var row = connection.QueryOne("select OfflineMessageId, Data from OfflineMessages order by OfflineMessageId limit 1");
				offlineMessageId = row?[0];
				if(row == null)
					return null;

				return new Streamer().Deserialize<IAgentMessage>((byte[])row[1]);
			}
		}

		void ProcessQueue(IEnumerable<(IAgentMessage message, ITraceActivity activity)> batch)
		{
			foreach(var batchItem in batch)
			{
				(var message, var activity) = batchItem;

				// Resumes the trace activity captured in SendMessage, so the send is logged under
				// the caller's trace.
				using(Tracer.Continue(this, activity))
				{
					Tracer.Info("Outbound Message", message);
					try
					{
						using(var internalConnection = new AgentClientConnection())
						{
							var response = internalConnection.SendMessage(message);
							Program.InboundQueue.ProcessMessage(response);
						}

						// Drains stored messages only after a live send has succeeded; a failure
						// here is logged at debug level and leaves the current row for the next
						// drain.
						try
						{
							while(true)
							{
								using(var internalConnection = new AgentClientConnection())
								{
									var otherMessage = this.GetOfflineMessage(out var offlineMessageId);
									if(otherMessage == null)
										break;

									var otherResponse = internalConnection.SendMessage(otherMessage);
									// The row is deleted only after SendMessage returns, so a
									// message that fails to send stays stored.
									using(var connection = DatabaseManager.Current.Connect())
										connection.Execute("delete from OfflineMessages where OfflineMessageId = @0", offlineMessageId);
									Program.InboundQueue.ProcessMessage(otherResponse);
								}
							}
						}
						catch(Exception error)
						{
							Log.Current.Debug(error);
						}
					}
					catch(Exception)
					{
						// Heartbeats are not stored offline; every other message that fails its
						// first send is saved.
						if(message is AgentHeartbeat)
							continue;

						this.SaveOfflineMessage(message);
					}
				}
			}
		}

		void SaveOfflineMessage(IAgentMessage message)
		{
			using(var connection = DatabaseManager.Current.Connect())
			{
				// Rows older than 30 days, by SQLite datetime, are pruned before each insert.
				connection.Execute("delete from OfflineMessages where Created < datetime('now', '-30 days')");
				connection.Insert("OfflineMessages", "Created, Data", DateTime.UtcNow, new Streamer().Serialize(message));
			}
		}

		public void SendMessage(IAgentMessage message)
		{
			if(Program.Config == null)
				return;

			if(message == null)
				return;

			// Messages are dropped silently while no config is loaded or when null.
			this.Queue.Enqueue((message, activity: Tracer.CurrentActivity));
		}
	}
}
