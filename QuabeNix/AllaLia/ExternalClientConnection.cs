using System;
using System.Collections.Generic;
using QuabeNix.Data;
using QuabeNix.Serialization;

namespace QuabeNix.AllaLia
{
	/// <summary>
	/// Posts the agent's encrypted messages to the external relay.
	/// </summary>
	public abstract class ExternalClientConnection : IDisposable
	{
		protected readonly Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();

		protected abstract RsaPrivateKey SourcePrivateKey { get; }

		public void AddHeader(string name, object value)
		{
			this.RequestHeaders[name] = value.AsString();
		}

		public Response Submit(byte[] data, string messageKey, string privateMessageKey, string accept, Transfer debugMessage)
		{
			throw new NotImplementedException("External relay: ExternalClientConnection over HTTP and the relay side of the server stand-in");
		}

		public void Dispose()
		{
		}

		public sealed class Response
		{
			readonly Dictionary<string, string> Headers;

			public Response(byte[] data, string contentType, Dictionary<string, string> headers)
			{
				this.Data = data;
				this.ContentType = contentType;
				this.Headers = headers;
			}

			public byte[] Data { get; }
			public string ContentType { get; }

			public string GetHeader(string name) => this.Headers.TryGetValue(name, out var value) ? value : null;
		}
	}
}
