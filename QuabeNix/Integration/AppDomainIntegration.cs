using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Serialization;

namespace QuabeNix.Integration
{
	/// <summary>
	/// What a sibling product's service executable holds for a session: a public class with a public constructor.
	/// </summary>
	public interface IIntegrationRunner
	{
		void Open(IDictionary<string, object> initializationData, IIntegrationCallback callback);
		void Receive(Transfer message);
	}

	public interface IIntegrationCallback
	{
		Transfer Send(Transfer message);
	}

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
			return new Session(assemblyFile, handler, initializationData);
		}

		sealed class Callback : MarshalByRefObject, IIntegrationCallback
		{
			readonly Func<Transfer, Transfer> Handler;

			public Callback(Func<Transfer, Transfer> handler)
			{
				this.Handler = handler;
			}

			public Transfer Send(Transfer message) => this.Handler(message);

			public override object InitializeLifetimeService() => null;
		}

		/// <summary>
		/// Made inside the new AppDomain: loads the executable and hands messages to its runner.
		/// </summary>
		sealed class Host : MarshalByRefObject
		{
			IIntegrationRunner Runner;

			public void Open(string assemblyFile, Dictionary<string, object> initializationData, IIntegrationCallback callback)
			{
				var type = Assembly.LoadFrom(assemblyFile).GetExportedTypes().First(item => typeof(IIntegrationRunner).IsAssignableFrom(item));
				this.Runner = (IIntegrationRunner)Activator.CreateInstance(type);
				this.Runner.Open(initializationData, callback);
			}

			public void Receive(Transfer message) => this.Runner.Receive(message);

			public override object InitializeLifetimeService() => null;
		}

		/// <summary>
		/// Closed, and its AppDomain unloaded, once a message fails.
		/// </summary>
		sealed class Session : ISession
		{
			readonly FileInfo AssemblyFile;
			readonly Func<Transfer, Transfer> Handler;
			readonly Dictionary<string, object> InitializationData;
			AppDomain Domain;
			Host Host;

			public Session(FileInfo assemblyFile, Func<Transfer, Transfer> handler, Dictionary<string, object> initializationData)
			{
				this.AssemblyFile = assemblyFile;
				this.Handler = handler;
				this.InitializationData = initializationData;
			}

			public ManualResetEventSlim Closed { get; } = new ManualResetEventSlim();

			public void Open()
			{
				var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(Host).Assembly.Location) };
				this.Domain = AppDomain.CreateDomain(Path.GetFileNameWithoutExtension(this.AssemblyFile.Name), null, setup);
				this.Host = (Host)this.Domain.CreateInstanceFromAndUnwrap(typeof(Host).Assembly.Location, typeof(Host).FullName);
				this.Host.Open(this.AssemblyFile.FullName, this.InitializationData, new Callback(this.Handler));
			}

			public Task SendMessageAsync(Transfer message)
			{
				return Task.Run(() =>
				{
					try
					{
						this.Host.Receive(message);
					}
					catch(Exception)
					{
						this.Closed.Set();
						AppDomain.Unload(this.Domain);
						throw;
					}
				});
			}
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
