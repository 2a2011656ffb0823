using System;
using System.Net;

namespace QuabeNix.Protocol.Http
{
	public static class WebConnection
	{
		/// <summary>
		/// The system's proxy with the process's credentials, and the program's name and version as the user agent.
		/// </summary>
		public static void PrepareClient(WebClient client)
		{
			client.Proxy = WebRequest.DefaultWebProxy;
			if(client.Proxy != null)
				client.Proxy.Credentials = CredentialCache.DefaultCredentials;
			client.Headers[HttpRequestHeader.UserAgent] = $"{AppInfo.Entry.ProductName.Replace(" ", "")}/{AppInfo.Entry.Version}";
		}
	}
}
