/*
 * Dispatches messages received from the server on background tasks, and keeps scan requests in a
 * SQLite table until they are run. Each scan request is serialized into PendingScans together with
 * its trace activity, and then the delayed trigger runs ProcessPendingScans. That loop takes rows
 * one at a time in id order, deletes each row before running it, and runs the scan over a new
 * AgentClientConnection. Deploy and program-file messages go to a DeployRunner created on first
 * use, and uninstall requests produce a reply that is sent through the outbound queue.
 * PendingScanCount is refreshed from the table after each insert or delete.
 */
using System;
using System.Threading.Tasks;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Data.SQLiteMigration;
using QuabeNix.Diagnostics;
using QuabeNix.AllaLia;
using QuabeNix.ZALVOTOInventory.Deploy;
using QuabeNix.Serialization;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTOInventory
{
internal sealed class InboundMessageQueue
{
private readonly OnDemand<DeployRunner> _runner;
private readonly DelayedTrigger PendingScanTrigger;
private int PendingScanCount;

public InboundMessageQueue()
{
PendingScanTrigger = new DelayedTrigger(ProcessPendingScans);
_runner = new OnDemand<DeployRunner>();
}

public override string ToString() => $"{GetType().Name} PendingScans: {PendingScanCount}";

private DeployRunner DeployRunner => _runner;
private static IActivityTracer Tracer => Program.Info.Tracer;

private void DeleteOldScans(SqliteConnection db)
{
// Rows older than 30 days are dropped; this runs at startup and again before each pending row is
// read, so scans older than that are skipped.
db.Execute("delete from PendingScans where Created < datetime('now', '-30 days')");
UpdateCount(db);
}

public void Initialize()
{
using (var db = DatabaseManager.Current.Connect())
{
DeleteOldScans(db);
PendingScanTrigger.Start();
}
}

private void ProcessMessage(AgentScanRequest request)
{
using (var db = DatabaseManager.Current.Connect())
{
var streamer = new Streamer();
var requestBytes = streamer.Serialize(request);
db.Insert(nameof(PendingScans),
nameof(PendingScans.Created).Comma(nameof(PendingScans.Data), nameof(PendingScans.Activity)),
DateTime.UtcNow, requestBytes, Tracer.CurrentActivity?.ToTransfer().AsJson);
UpdateCount(db);
}
PendingScanTrigger.Start();
}

private void UpdateCount(SqliteConnection db)
{
PendingScanCount = db.QueryInt("select count(*) from PendingScans");
}

public void ProcessMessage(IAgentMessage message)
{
if (message == null)
return;

// The caller's activity is captured here so that the background task continues the same trace.
var activity = Tracer.CurrentActivity;
var task = Task.Run(() =>
{
using (Tracer.Continue(this, activity, nameof(ProcessMessage)))
{
Tracer.Info("Inbound Message", message);
switch (message)
{
case AgentScanRequest request:
ProcessMessage(request);
break;
case DeployWithAgentRequest deployRequest:
DeployRunner.Run(deployRequest);
break;
case DeployRunnerProgramFiles updateProgramFiles:
DeployRunner.UpdateRunnerProgramFiles(updateProgramFiles);
break;
case AgentUninstallRequest request:
Program.OutboundQueue.SendMessage(Program.UninstallAgent(request));
break;
}
}
});
task.FireAndForget();
}

private void ProcessPendingScans()
{
using (Tracer.Start(this))
{
while (true)
{
using (var db = DatabaseManager.Current.Connect())
{
DeleteOldScans(db);
var row = db.QueryOne("select * from PendingScans order by PendingScanId limit 1");
if (row == null)
return;
var activity = row[nameof(PendingScans.Activity)].AsString().AsTransfer();
using (Tracer.Continue(this, activity, nameof(ProcessPendingScans)))
{
// The row is removed before the scan runs, so a scan that throws is logged and not retried.
db.Execute("delete from PendingScans where PendingScanId = @0", row[0]);
UpdateCount(db);
var requestBytes = (byte[]) row[nameof(PendingScans.Data)];
var streamer = new Streamer();
var request = streamer.Deserialize<AgentScanRequest>(requestBytes, false);
// A request without Data is dropped without scanning.
if (request.Data == null)
continue;
using (var client = new AgentClientConnection())
{
try
{
Scanner.RunScan(request, client);
}
catch (Exception e)
{
Log.Current.Debug(e);
}
}
}
}
}
}
}
}
}
