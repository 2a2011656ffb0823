/*
 * Sends one message to the relay's agent endpoint by HTTP POST and wraps the reply. The headers
 * queued with AddHeader go first, then the public half of the subclass's private key, the routing
 * keys, the Accept type and the escaped JSON debug text. A 404 becomes
 * ExternalServerPageNotFoundException, and any other web error passes to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using QuabeNix.Data;
using QuabeNix.Net;
using QuabeNix.QA;
using QuabeNix.Serialization;

namespace QuabeNix.AllaLia
{
	/// <summary>
	/// Posts the agent's encrypted messages to the external relay, https://agentapi.example/ (http://localhost:5555/
	/// while QA mode's Agent debug site runs), with the agent's public key for the relay to encrypt its answer to.
	/// </summary>
	public abstract class ExternalClientConnection : IDisposable
	{
		/// <summary>
		/// These are per-connection headers. A later AddHeader with the same name replaces the
		/// earlier value, and null values are skipped when sending.
		/// </summary>
		readonly Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();

		protected abstract RsaPrivateKey SourcePrivateKey { get; }

		public static string RelayUrl => QAMode.IsDebugSiteRunning("Agent") ? "http://localhost:5555/" : "https://agentapi.example/";

		public void AddHeader(string name, object value)
		{
			this.RequestHeaders[name] = value.AsString();
		}

		public Response Submit(byte[] data, string messageKey, string privateMessageKey, string accept, Transfer debugMessage)
		{
			var url = RelayUrl + "agent";
			using(var client = new WebClient())
			{
				client.PrepareClient();
				foreach(var header in this.RequestHeaders.Where(item => item.Value != null))
					client.Headers[header.Key] = header.Value;
				// These fixed headers are set after the queued ones, so they override a queued
				// header with the same name.
				client.Headers[Headers.PublicKey] = this.SourcePrivateKey.PublicKey.ToString();
				client.Headers["MessageKey"] = messageKey;
				// A null private key is sent as an empty header value.
				client.Headers["PrivateMessageKey"] = privateMessageKey ?? "";
				client.Headers[HttpRequestHeader.Accept] = accept;
				client.Headers["DebugMessage"] = Uri.EscapeDataString(debugMessage?.AsJson ?? "");
				byte[] answer;
				try
				{
					answer = client.UploadData(url, data);
				}
				catch(WebException error) when((error.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
				{
					throw new ExternalServerPageNotFoundException(url);
				}
				// The dictionary ignores case, so GetHeader finds a header however the server
				// spelled its name.
				var headers = client.ResponseHeaders.AllKeys.ToDictionary(name => name, name => client.ResponseHeaders[name], StringComparer.OrdinalIgnoreCase);
				// An empty body reaches the caller as null, not as a zero-length array.
				return new Response(answer.Length == 0 ? null : answer, client.ResponseHeaders[HttpResponseHeader.ContentType], headers);
			}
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
