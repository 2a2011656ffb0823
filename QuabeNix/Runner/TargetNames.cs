using System;
using System.Net;
using System.Net.Sockets;

namespace QuabeNix.Runner
{
	public static class TargetNames
	{
		/// <summary>
		/// The host's entry from DNS; a name that can't be resolved gives an entry with no addresses.
		/// </summary>
		public static IPHostEntry Lookup(string hostName)
		{
			try
			{
				if(IPAddress.TryParse(hostName, out var address))
					return new IPHostEntry { HostName = hostName, AddressList = new[] { address } };
				return Dns.GetHostEntry(hostName);
			}
			catch(SocketException)
			{
				return new IPHostEntry { HostName = hostName, AddressList = new IPAddress[0] };
			}
		}
	}
}
