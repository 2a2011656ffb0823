/*
 * Sends agent messages to the server over the external connection inherited from
 * ExternalClientConnection, and can fetch and launch an installer that the server returns.
 * SendMessage serializes the message with Streamer, encrypts it with the server's public key and
 * passes it to Submit. Submit adds the agent id, server key and download-acceptance headers before
 * calling the base submit, then applies the heartbeat interval from the reply. When the reply's
 * content type names the installer, Submit writes it to a temp file through DownloadInstaller and
 * starts it with "/s". The reply data is decrypted with the agent's own private key and
 * deserialized back into a message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Net;
using QuabeNix.AllaLia;
using QuabeNix.Serialization;

namespace QuabeNix.ZALVOTOInventory
{
internal class ExternalClient : ExternalClientConnection, IAgentClient
{
/// <summary>
/// The base connection uses this key; it is read from Program.PrivateKey on each access rather than
/// stored.
/// </summary>
protected override RsaPrivateKey SourcePrivateKey
{
get { return Program.PrivateKey.Key; }
}

public ExternalClientResponse Submit(byte[] data, string messageKey, string privateMessageKey, Transfer debugMessage)
{
try
{
AddHeader(Headers.AgentGuid, Program.Config.AgentId);
AddHeader(Headers.ServerPublicKey, Program.Config.ServerPublicKey);
AddHeader(Headers.AcceptDownloadUrl, true.ToString());
var result = Submit(data, messageKey, privateMessageKey, "*", debugMessage);
// The heartbeat interval header is applied on every successful reply, before the installer check.
AgentHeartbeatThread.SetExternalHeartbeatInterval(result.GetHeader(Headers.HeartbeatInterval).AsTimeSpan());
if (result.ContentType == "AgentInstaller.exe")
{
var filePath = DownloadInstaller(result.GetHeader(Headers.DownloadUrl), result.Data);
Process.Start(filePath, "/s");
}
return new ExternalClientResponse(result);
}
catch (Exception ex)
{
// A page-not-found from the server yields null instead of an error, even when it arrives wrapped
// in other exceptions; every other exception is rethrown.
ex = ex.StripWrapperExceptions();
if (ex is ExternalServerPageNotFoundException)
return null;
ex.Rethrow();
throw;
}
}

public static string DownloadInstaller(string downloadUrl, byte[] data)
{
// The fresh GUID in the name gives each call its own file in the temp folder.
var filePath = Path.Combine(TempFolder.User.App.Name, $"AgentInstaller_{Guid.NewGuid()}.exe");
// A non-empty URL takes priority over the inline bytes, which are used only when no URL was sent;
// if both are missing, FileNotFoundException is thrown.
if (downloadUrl.IsNotEmpty())
using (var client = new WebClient())
{
client.PrepareClient();
client.DownloadFile(new Uri(downloadUrl), filePath);
return filePath;
}
if (data == null)
throw new FileNotFoundException("AgentInstaller.exe not found to download from server");
File.WriteAllBytes(filePath, data);
return filePath;
}

private static IActivityTracer Tracer => Program.Info.Tracer;

#region IAgentClient Members

public IAgentMessage SendMessage(IAgentMessage message)
{
try
{
var s = new Stopwatch();
s.Start();
var streamer = new Streamer();
var data = streamer.Serialize(message);
s.Stop();
Tracer.Info("Serialized {0:#,##0} bytes: {1}", data?.Length, s.Elapsed);
s.Restart();
byte[] encrypted = Program.Config.ServerPublicKey.Encrypt(data);
s.Stop();
Tracer.Info("Encrypted {0:#,##0} bytes: {1}", encrypted?.Length, s.Elapsed);
s.Restart();
var result = Submit(encrypted, message.MessageKey, message.PrivateMessageKey, message.DebugMessage);
s.Stop();
Tracer.Info("Submitted message: {0}", s.Elapsed);
// A null reply, such as the null Submit returns on page-not-found, or a failed decrypt ends in a
// null return.
var output = result?.Data;
if (output != null)
{
Tracer.Info("Received {0:#,##0} bytes from server", output.Length);
var decrypted = Program.PrivateKey.Key.Decrypt(output);
if (decrypted != null)
return streamer.Deserialize<IAgentMessage>(decrypted, false);
}
return null;
}
catch (Exception ex) when (ex.StripWrapperExceptions() is SerializationException)
{
// Serialization failures are traced as warnings and treated as no reply; any other exception is
// traced as an error and rethrown.
Tracer.Warning(ex);
Log.Current.Debug(ex);
return null;
}
catch (Exception ex)
{
Tracer.Error(ex);
throw;
}
}

#endregion
}
}
