using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Serialization;

namespace QuabeNix.Integration
{
	/// <summary>
	/// Runs another program's service executable in an AppDomain of its own and passes Transfers between the two.
	/// </summary>
	public static class AppDomainIntegration
	{
		public interface ISession
		{
			ManualResetEventSlim Closed { get; }
			void Open();
			Task SendMessageAsync(Transfer message);
		}

		public static ISession CreateRequestSession(FileInfo assemblyFile, Func<Transfer, Transfer> handler, Dictionary<string, object> initializationData)
		{
			throw new NotImplementedException("Deploy with agent: runner program files, the AppDomain session and the deploy runner stand-in");
		}
	}

	/// <summary>
	/// Where a sibling product's debug build is, while it is debugged beside this one (QUABENIX_SIBLING_DEBUG_EXECUTABLE).
	/// </summary>
	public sealed class ZALVOTOSiblingDebugConfiguration
	{
		public ZALVOTOSiblingDebugConfiguration(ISiblingInfo sibling)
		{
			var fileName = Environment.GetEnvironmentVariable("QUABENIX_SIBLING_DEBUG_EXECUTABLE");
			if(fileName.IsNotEmpty() && Path.GetFileName(fileName) == sibling.ServiceExecutableFileName)
				this.ServiceExecutable = new FileInfo(fileName);
		}

		public bool UseDebugBranch => this.ServiceExecutable != null;
		public FileInfo ServiceExecutable { get; }
	}
}
