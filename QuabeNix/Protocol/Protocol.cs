using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using QuabeNix.Data;
using QuabeNix.Serialization;

namespace QuabeNix.Protocol
{
	/// <summary>
	/// The program's own setup of its protocol, where it has one.
	/// </summary>
	public interface IProductProtocolSetup
	{
	}

	/// <summary>
	/// A client's connection to a protocol server whose public key it knows.
	/// </summary>
	public abstract class ProtocolConnection
	{
		protected abstract RsaPublicKey GetOtherPublicKey();
		protected abstract IStreamerSurrogate CreateCancellationTokenSurrogate();
		protected abstract IStreamerSurrogate CreateProgressActionSurrogate(Type progressType);
		protected abstract IStreamerSurrogate CreateProgressInterfaceSurrogate(Type progressType);
	}

	public static class ProtocolDefaults
	{
		const int MaxMessageSize = 256 * 1024 * 1024;

		/// <summary>
		/// A buffered net.tcp binding with room for large messages; on Mono the reply's headers reach OperationContext.
		/// </summary>
		public static NetTcpBinding CreateTcpBinding()
		{
			var binding = new ReplyHeadersNetTcpBinding
			{
				TransferMode = TransferMode.Buffered,
				MaxReceivedMessageSize = MaxMessageSize,
				MaxBufferSize = MaxMessageSize,
				MaxBufferPoolSize = MaxMessageSize,
			};
			binding.ReaderQuotas.MaxArrayLength = MaxMessageSize;
			binding.ReaderQuotas.MaxStringContentLength = MaxMessageSize;
			binding.ReaderQuotas.MaxBytesPerRead = MaxMessageSize;
			return binding;
		}
	}

	/// <summary>
	/// An error that the server sends back in a header; Throw raises it on the client.
	/// </summary>
	[Serializable]
	public sealed class ProtocolError
	{
		public ProtocolError(Exception error)
		{
			this.Exception = error;
		}

		public Exception Exception { get; }

		public void Throw()
		{
			this.Exception?.Rethrow();
		}
	}

	public sealed class ProtocolDebugConfiguration
	{
		/// <summary>
		/// Connects to the server on this machine, where the server runs in the debugger beside the agent (QUABENIX_USE_SERVER_APPDOMAIN).
		/// </summary>
		public bool UseServerAppDomain => Environment.GetEnvironmentVariable("QUABENIX_USE_SERVER_APPDOMAIN") == "1";
	}

	[Serializable]
	public class AbortedException : OperationCanceledException
	{
		public AbortedException()
			: base("The operation was aborted")
		{
		}

		protected AbortedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
