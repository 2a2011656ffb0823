/*
 * Connects the agent to the server over a net.tcp WCF channel and carries encrypted agent messages
 * and other protocol calls. The constructor performs a handshake. It sends the agent id, the
 * version, the agent's public key, and a random request id encrypted to the server and signed by
 * the agent. It then checks that the server returns the same id, decrypted with the agent key and
 * signed by the server. A version mismatch downloads and installs the server's installer before
 * the connection is used. Each ConnectionChannel call adds the current trace activity as a header
 * and raises any error the server sent back in the Error header.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Net;
using QuabeNix.AllaLia;
using QuabeNix.Protocol;
using QuabeNix.Serialization;
using QuabeNix.Threading;
using System.Runtime.CompilerServices;

namespace QuabeNix.ZALVOTOInventory
{
internal sealed class InternalClient : ProtocolConnection, IAgentClient
{
private const int ClientProtocolVersion = 4;

private bool IsDisposed;

public InternalClient()
{
var serverHostAddress = Network.GetIpAddressAndPort(Program.Config.ServerHostName, Program.Config.ServerPort);
var address = $"net.tcp://{serverHostAddress}/{nameof(IAgentProtocolInterface)}";
// When debugging with the server in an app domain, the host lookup is bypassed and localhost on
// the configured port is used.
if (DebugConfig.UseServerAppDomain && Debugger.IsAttached)
address = $"net.tcp://localhost:{Program.Config.ServerPort}/{nameof(IAgentProtocolInterface)}";

var binding = ProtocolDefaults.CreateTcpBinding();
binding.Security.Mode = SecurityMode.None;
try
{
    Channel = new ConnectionChannel(binding, new EndpointAddress(new Uri(address)), this);
// By default a call gets 2.5 minutes and a connect gets 30 seconds. Integration tests without a
// debugger cut both to 5 seconds, and debug builds with a debugger raise both to 5 minutes.
NormalTimeout = TimeSpan.FromMinutes(2.5);
ConnectTimeout = TimeSpan.FromMinutes(0.5);
if (AppInfo.IsIntegrationTesting && !Debugger.IsAttached)
ConnectTimeout = NormalTimeout = TimeSpan.FromSeconds(5);
else if (AppInfo.IsDebug && Debugger.IsAttached)
ConnectTimeout = NormalTimeout = TimeSpan.FromMinutes(5);
// The shorter connect timeout covers the handshake, and NormalTimeout replaces it only after the
// handshake succeeds.
Channel.InnerChannel.OperationTimeout = ConnectTimeout;

// AddHeader and GetHeader use OperationContext.Current, so inside this scope they act on the
// Connect request and its reply.
using (new OperationContextScope(Channel.InnerChannel))
{
var version = AppInfo.Entry.Version;
AddHeader(Headers.ClientId, Program.Config.AgentId.ToString());
AddHeader(Headers.Version, version.AsString());
AddHeader(Headers.PublicKey, Program.PrivateKey.Key.PublicKey.ToXml().AsString());
// A fresh GUID per connection ties the server's reply to this handshake.
var requestId = Guid.NewGuid().ToByteArray();
var encrypted = Program.Config.ServerPublicKey.EncryptKey(requestId);
var signature = Program.PrivateKey.Key.Sign(requestId);
AddHeader(Headers.RequestId, encrypted.Base64Encode());
AddHeader(Headers.Signature, signature.Base64Encode());

Channel.Connect(ClientProtocolVersion);
VerifySignature(requestId);
ServerVersion = GetHeader(Headers.Version).AsVersion();
// Any difference, older or newer, triggers the upgrade, which blocks the constructor until the
// install task completes.
if (ServerVersion != version)
GetNewInstallerAndUpgrade(ServerVersion);

// The error header is checked only after the signature and version steps have passed.
ThrowErrorHeader();
}
Channel.InnerChannel.OperationTimeout = NormalTimeout;
}
catch (Exception ex)
{
// On failure the channel is closed or aborted in the background, and the address is attached to
// the exception before it is rethrown.
Cleanup();
ex.Data["Address"] = address;
throw;
}
}

[NotNull]
private ConnectionChannel Channel { get; }
public TimeSpan ConnectTimeout { get; }

public static IProductProtocolSetup ProtocolSetup
{
get { return Program.Info.Resolve<IProductProtocolSetup>(); }
}

public TimeSpan NormalTimeout { get; }
public Version ServerVersion { get; }
public CommunicationState State => Channel.State;
public static ProtocolDebugConfiguration DebugConfig { get; } = new ProtocolDebugConfiguration();

public void Dispose()
{
Dispose(true);
}

private static IActivityTracer Tracer => Program.Info.Tracer;

#region IAgentClient Members

/// <summary>
/// A null reply from the channel returns null without decrypting. Only serialization errors are
/// caught; every other exception propagates.
/// </summary>
public IAgentMessage SendMessage(IAgentMessage message)
{
try
{
var streamer = new Streamer();
var data = streamer.Serialize(message);
Tracer.Info("Serialized", $"{data.Length} bytes");
var encrypted = Program.Config.ServerPublicKey.Encrypt(data);
Tracer.Info("Encrypted", $"{encrypted?.Length} bytes");
var result = Channel.SendMessage(encrypted);
if (result != null)
{
var decrypted = Program.PrivateKey.Key.Decrypt(result);
return streamer.Deserialize<IAgentMessage>(decrypted, false);
}
return null;
}
catch (Exception ex) when (ex.StripWrapperExceptions() is SerializationException)
{
Log.Current.Debug(ex);
return null;
}
}

#endregion

public void AddHeader(string name, string value)
{
OperationContext.Current.OutgoingMessageHeaders.Add(
MessageHeader.CreateHeader(name, AgentProtocolInterface.NamespaceUri, value));
}

/// <summary>
/// Runs in the background so the caller does not wait. Close is attempted unless the channel is
/// faulted; if Close throws, Abort is tried unless the channel is already closed, and its errors
/// are swallowed.
/// </summary>
internal void Cleanup()
{
Tasks.Run(() =>
{
try
{
if (State != CommunicationState.Faulted)
Channel.Close();
}
catch (Exception)
{
if (State != CommunicationState.Closed)
{
try
{
Channel.Abort();
}
catch (Exception)
{
}
}
}
}, false);
}

protected override IStreamerSurrogate CreateCancellationTokenSurrogate()
{
throw new NotSupportedException();
}

protected override IStreamerSurrogate CreateProgressActionSurrogate(Type progressType)
{
throw new NotSupportedException();
}

protected override IStreamerSurrogate CreateProgressInterfaceSurrogate(Type progressType)
{
throw new NotSupportedException();
}

/// <summary>
/// Only the first call has any effect. With disposing true it runs DoCleanup in the background,
/// which matches Cleanup except that Abort errors are logged.
/// </summary>
public void Dispose(bool disposing)
{
if (!IsDisposed)
{
if (disposing)
Tasks.Run(DoCleanup, false);

IsDisposed = true;
}
}

private void DoCleanup()
{
try
{
if (State != CommunicationState.Faulted)
Channel.Close();
}
catch (Exception)
{
try
{
if (State != CommunicationState.Closed)
Channel.Abort();
}
catch (Exception ex)
{
Log.Current.Debug(ex);
}
}
}

/// <summary>
/// Unused now, but may be useful later.
/// </summary>
[CanBeNull]
private byte[] Encrypt(byte[] message)
{
try
{
return Program.Config.ServerPublicKey.Encrypt(message);
}
catch (Exception ex) when (ex.StripWrapperExceptions() is SerializationException)
{
Log.Current.Debug(ex);
return null;
}
}

/// <summary>
/// Reads from the reply of the latest call in the current OperationContext, and returns null when
/// the header is absent from the protocol namespace.
/// </summary>
public string GetHeader(string name)
{
var index = OperationContext.Current.IncomingMessageHeaders.FindHeader(name,
AgentProtocolInterface.NamespaceUri);
if (index == -1)
return null;
return OperationContext.Current.IncomingMessageHeaders.GetHeader<string>(index);
}

/// <summary>
/// The timeout is reset first so that the installer download gets the full per-call timeout rather
/// than the connect timeout.
/// </summary>
private void GetNewInstallerAndUpgrade(Version newVersion)
{
Channel.InnerChannel.OperationTimeout = NormalTimeout;
byte[] installerBytes;
using (var installer = Channel.GetInstaller())
installerBytes = installer.ReadToEnd();
Program.DownloadAndInstallAsync(null, installerBytes, newVersion).Wait();
}

protected override RsaPublicKey GetOtherPublicKey()
{
return Program.Config.ServerPublicKey;
}

public bool SendScanStep(ComputerScanId scanId, string step)
{
return Channel.SendScanStep(scanId, step);
}

/// <summary>
/// Reads a base64 ProtocolError from the Error header and throws it; without the header it just
/// returns. Deserialization errors are rethrown unless ignoreSerializationErrors is set.
/// </summary>
private void ThrowErrorHeader(bool ignoreSerializationErrors = false)
{
var errorBase64String = GetHeader(Headers.Error);
var errorBase64 = errorBase64String?.Base64Decode();
if (errorBase64 == null)
return;

ProtocolError error;
try
{
using (var stream = new MemoryStream(errorBase64))
error = Streamer.Deserialize<ProtocolError>(stream, false);
}
catch (Exception ex)
{
if (ignoreSerializationErrors)
return;

ex.Rethrow();
throw;
}

error?.Throw();
}

/// <summary>
/// Both checks must pass: the signature over the decrypted id must verify against the server key,
/// and the id must equal the one that was sent.
/// </summary>
private void VerifySignature(byte[] sentRequestId)
{
var encryptedKey = GetHeader(Headers.RequestId).Base64Decode();
var requestId = Program.PrivateKey.Key.DecryptKey(encryptedKey);
var signature = GetHeader(Headers.Signature).Base64Decode();
var signed = Program.Config.ServerPublicKey.VerifySignature(requestId, signature);
if (!signed || !requestId.SequenceEqual(sentRequestId))
throw new AgentPublicKeyException();
}

private void AddActivityHeader()
{
if (Tracer.CurrentActivity != null)
{
var activityTransfer = Tracer.CurrentActivity.ToTransfer();
var activityString = activityTransfer.AsJson;
AddHeader(nameof(ITraceActivity), activityString);
}
}

public string ExecuteIntegration(string input)
{
return Channel.ExecuteIntegration(input);
}

public string UpdateQAModeOverride(string value)
{
return Channel.UpdateQAModeOverride(value);
}

/// <summary>
/// Wraps the WCF client so that every call adds the activity header. Connect runs in the caller's
/// scope, while the other calls open their own.
/// </summary>
private class ConnectionChannel : ClientBase<IAgentProtocolInterface>, IAgentProtocolInterface
{
private readonly InternalClient Client;

public ConnectionChannel(Binding binding, EndpointAddress endpoint, InternalClient client)
    : base(binding, endpoint)
{
Client = client;
}

public int Connect(int clientProtocolVersion)
{
Client.AddActivityHeader();
return Channel.Connect(clientProtocolVersion);
}

public Stream GetInstaller()
{
using (new OperationContextScope(this.InnerChannel))
{
Client.AddActivityHeader();
var result = Channel.GetInstaller();
// The error check reads the reply headers, so it must run inside the same scope as the call.
Client.ThrowErrorHeader();
return result;
}
}

public bool SendScanStep(ComputerScanId scanId, string step)
{
using (new OperationContextScope(this.InnerChannel))
{
Client.AddActivityHeader();
bool result = Channel.SendScanStep(scanId, step);
Client.ThrowErrorHeader();
return result;
}
}

public string ExecuteIntegration(string input)
{
using (new OperationContextScope(this.InnerChannel))
{
Client.AddActivityHeader();
string result = Channel.ExecuteIntegration(input);
Client.ThrowErrorHeader();
return result;
}
}

public byte[] SendMessage(byte[] data)
{
using (new OperationContextScope(this.InnerChannel))
{
Client.AddActivityHeader();
var result = Channel.SendMessage(data);
Client.ThrowErrorHeader();
return result;
}
}

/// <summary>
/// Sends the value in a StatusOverride header with an empty message, then returns the
/// StatusOverride header from the reply, or null if the server sent none.
/// </summary>
public string UpdateQAModeOverride(string value)
{
using (new OperationContextScope(this.InnerChannel))
{
Client.AddActivityHeader();
const string name = "StatusOverride";
Client.AddHeader(name, value);
Channel.SendMessage(null);
return Client.GetHeader(name);
}
}
}
}
}
