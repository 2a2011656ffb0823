/*
 * Holds settings and hooks that take effect only in QA or debug mode; outside those modes each one
 * returns null or does nothing. UpdateQAModeOverride exchanges the local status override with the
 * server and stores the reply.
 */
using System;
using QuabeNix.QA;
using QuabeNix.AllaLia;
using QuabeNix.Data;

namespace QuabeNix.ZALVOTOInventory
{
internal class QAInfo
{
public void UpdateQAModeOverride(InternalClient client)
{
if (AppInfo.IsNotQAMode)
return;

var newStatus = client.UpdateQAModeOverride(StatusOverride.AsString());
QAMode.Inventory.Agent.StatusOverride = newStatus;
// An External status disposes the client, and the exception stops the caller from continuing with
// it.
if (newStatus == nameof(AgentStatus.External))
{
client.Dispose();
throw new Exception("QAMode");
}
}

public TimeSpan? QAHeartbeatInterval
{
get { return AppInfo.IsQAMode ? TimeSpan.FromSeconds(30) : (TimeSpan?) null; }
}

private AgentStatus? StatusOverride
{
get { return QAMode.Inventory.Agent.StatusOverride.AsEnum<AgentStatus>(); }
}

public TimeSpan? OnStopTimeout
{
get { return AppInfo.IsQAMode ? TimeSpan.FromSeconds(60) : (TimeSpan?) null; }
}

public string GetExternalServerUrl()
{
if (QAMode.IsDebugSiteRunning("Agent"))
return "http://localhost:5555/";
return null;
}

public byte[] EncryptForUser(byte[] result, out byte[] entropy)
{
// Machine-level protection is used only in debug or QA mode; otherwise both the result and the
// entropy are null.
if (AppInfo.IsDebugOrQAMode)
return Encryption.ProtectForMachine(result, out entropy);

entropy = null;
return null;
}

public byte[] DecryptForUser(byte[] result, byte[] entropy)
{
if (AppInfo.IsDebugOrQAMode)
return Encryption.UnprotectForMachine(result, entropy);

return null;
}
}
}
