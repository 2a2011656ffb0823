/*
 * Exception types for a failed agent install, an agent service that is not running as LocalSystem,
 * and a server signature that does not match its public key.
 */
using System;
using System.Runtime.Serialization;

namespace QuabeNix.AllaLia
{
	[Serializable]
	public class AgentInstallException : Exception
	{
		public AgentInstallException(string message, Exception innerException = null)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Rebuilds the exception from serialized data, which binary serialization of the type
		/// needs.
		/// </summary>
		protected AgentInstallException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}

	[Serializable]
	public class AgentServiceUserException : Exception
	{
		public AgentServiceUserException()
			: base("The agent service must run as LocalSystem")
		{
		}
	}

	[Serializable]
	public class AgentPublicKeyException : Exception
	{
		public AgentPublicKeyException()
			: base("The server's signature does not match its public key")
		{
		}

		protected AgentPublicKeyException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
