using System;
using System.IO;
using System.ServiceModel;

namespace QuabeNix.AllaLia
{
	/// <summary>
	/// The inventory server's net.tcp service for its agents.
	/// </summary>
	[ServiceContract(Namespace = AgentProtocolInterface.NamespaceUri)]
	public interface IAgentProtocolInterface
	{
		[OperationContract]
		int Connect(int clientProtocolVersion);

		[OperationContract]
		Stream GetInstaller();

		[OperationContract]
		bool SendScanStep(ComputerScanId scanId, string step);

		[OperationContract]
		string ExecuteIntegration(string input);

		[OperationContract]
		byte[] SendMessage(byte[] data);
	}

	public static class AgentProtocolInterface
	{
		public const string NamespaceUri = "urn:QuabeNix:AllaLia:AgentProtocol";
	}

	/// <summary>
	/// Names of the headers of the agent's requests and of the answers to them.
	/// </summary>
	public static class Headers
	{
		public const string ClientId = "ClientId";
		public const string Version = "Version";
		public const string PublicKey = "PublicKey";
		public const string RequestId = "RequestId";
		public const string Signature = "Signature";
		public const string Error = "Error";
		public const string AgentGuid = "AgentGuid";
		public const string ServerPublicKey = "ServerPublicKey";
		public const string AcceptDownloadUrl = "AcceptDownloadUrl";
		public const string HeartbeatInterval = "HeartbeatInterval";
		public const string DownloadUrl = "DownloadUrl";
	}
}
