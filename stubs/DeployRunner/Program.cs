// Stand-in for the deploy product's service executable (ZALVOTODeployService.exe), which the agent runs from its
// Deploy folder in an AppDomain: for each request it asks the server one integration question and answers with a
// result made from the request and the server's answer.
using System.Collections.Generic;
using System.Text;
using QuabeNix.Integration;
using QuabeNix.Serialization;

namespace QuabeNix.ZALVOTOInventory.DeployRunner
{
	public sealed class Runner : IIntegrationRunner
	{
		IIntegrationCallback Callback;

		public void Open(IDictionary<string, object> initializationData, IIntegrationCallback callback)
		{
			this.Callback = callback;
		}

		public void Receive(Transfer message)
		{
			var request = Encoding.UTF8.GetString(message.BinaryValue);
			var answer = this.Callback.Send(new TransferMap { ["Request"] = new TransferValue(request) });
			this.Callback.Send(new TransferBinary(Encoding.UTF8.GetBytes($"Deployed {request}: {answer.AsJson}")));
		}

		static void Main()
		{
		}
	}
}
