/*
 * Turns a host name into an address and port for a URI, and gathers small web helpers.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using QuabeNix.Protocol.Http;

namespace QuabeNix.Net
{
	public static class Network
	{
		/// <summary>
		/// The host's first address (IPv4 before IPv6) with the port, as host:port for a URI.
		/// </summary>
		public static string GetIpAddressAndPort(string hostName, int port)
		{
			var addresses = Runner.TargetNames.Lookup(hostName).AddressList;
			// IPv4 is preferred. An IPv6 address is set in brackets, as a URI needs, and no
			// address at all raises SocketException with HostNotFound.
			var address = addresses.FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
			if(address == null)
				throw new SocketException((int)SocketError.HostNotFound);
			return address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]:{port}" : $"{address}:{port}";
		}
	}

	public static class WebClientExtensions
	{
		public static void PrepareClient(this WebClient client) => WebConnection.PrepareClient(client);
	}

	[Serializable]
	public class ExternalServerPageNotFoundException : WebException
	{
		public ExternalServerPageNotFoundException(string message)
			: base(message)
		{
		}
	}
}
