/*
 * Describes the running program from its assembly and keeps a per-program registry of types and
 * shared instances. ProgramInfo.Initialize must run first: it points AppInfo.Entry at the
 * program's assembly before building the registry, so names and folders read during construction
 * come from that assembly. Resolve prefers a registered instance and otherwise builds a registered
 * type; ResolveAll builds fresh objects on every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using QuabeNix.Diagnostics;

namespace QuabeNix
{
	/// <summary>
	/// What the running program is: its assembly, version, names, folders and build switches.
	/// </summary>
	public sealed class AppInfo
	{
		static AppInfo _entry;

		public AppInfo(Assembly assembly)
		{
			this.Assembly = assembly;
		}

		public static AppInfo Entry
		{
			// Built on first read; this library's own assembly is used when the process has no
			// entry assembly.
			get { return _entry ?? (_entry = new AppInfo(Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly)); }
			internal set { _entry = value; }
		}

		public Assembly Assembly { get; }

		public Version Version => this.Assembly.GetName().Version;

		public string CompanyName => this.Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "QuabeNix";

		public string ProductName => this.Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? this.Assembly.GetName().Name;

		public string AssemblyFileName => this.Assembly.Location;

		public string AssemblyDirectory => Path.GetDirectoryName(this.AssemblyFileName);

		/// <summary>
		/// %ProgramData%\Company\Product; %ProgramData% falls back to the common application data folder.
		/// </summary>
		public string ProductCommonAppDataFolder
		{
			get
			{
				// Computed once and then cached. CreateDirectory makes the folder on first read,
				// does nothing if it already exists, and supplies the absolute path.
				if(this._productCommonAppDataFolder == null)
				{
					var root = Environment.GetEnvironmentVariable("ProgramData");
					if(root.IsEmpty())
						root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
					this._productCommonAppDataFolder = Directory.CreateDirectory(Path.Combine(root, this.CompanyName, this.ProductName)).FullName;
				}
				return this._productCommonAppDataFolder;
			}
		}

		string _productCommonAppDataFolder;

		/// <summary>
		/// A build counts as debug when its DebuggableAttribute disables the JIT optimizer; an
		/// assembly without the attribute counts as not debug.
		/// </summary>
		public bool IsDebugBuild => this.Assembly.GetCustomAttribute<DebuggableAttribute>()?.IsJITOptimizerDisabled == true;

		public static bool IsDebug => Entry.IsDebugBuild;
		public static bool IsNotDebug => !IsDebug;
		public static bool IsQAMode => Switch("QUABENIX_QA_MODE");
		public static bool IsNotQAMode => !IsQAMode;
		public static bool IsDebugOrQAMode => IsDebug || IsQAMode;
		public static bool IsIntegrationTesting => Switch("QUABENIX_INTEGRATION_TESTING");

		/// <summary>
		/// Only the exact values 1, true and True turn a switch on; TRUE, yes or an unset variable
		/// leave it off.
		/// </summary>
		static bool Switch(string name) => Environment.GetEnvironmentVariable(name).IsOneOf("1", "true", "True");
	}

	/// <summary>
	/// The program's registry of services and threads; one instance, made by Initialize.
	/// </summary>
	public abstract class ProgramInfo
	{
		/// <summary>
		/// Maps each base type to its implementation types in registration order. Locking this
		/// dictionary also guards Instances.
		/// </summary>
		readonly Dictionary<Type, List<Type>> Registrations = new Dictionary<Type, List<Type>>();
		readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

		public static ProgramInfo Current { get; private set; }

		public static T Initialize<T>() where T : ProgramInfo
		{
			// Set before the instance is made, so the constructor of T, which may read
			// AppInfo.Entry, sees T's assembly.
			AppInfo.Entry = new AppInfo(typeof(T).Assembly);
			// Passing true allows a non-public constructor, such as InventoryProgramInfo's
			// protected one.
			var info = (T)Activator.CreateInstance(typeof(T), true);
			Current = info;
			return info;
		}

		public void Register<TBase, TImpl>() where TImpl : TBase
		{
			lock(this.Registrations)
			{
				if(!this.Registrations.TryGetValue(typeof(TBase), out var list))
					this.Registrations[typeof(TBase)] = list = new List<Type>();
				// Registering the same pair twice keeps one entry, so ResolveAll does not build
				// that type twice.
				if(!list.Contains(typeof(TImpl)))
					list.Add(typeof(TImpl));
			}
		}

		public void RegisterInstance<T>(T instance)
		{
			// Keyed by the exact type T; a later call for the same T replaces the stored instance.
			lock(this.Registrations)
				this.Instances[typeof(T)] = instance;
		}

		public T Resolve<T>()
		{
			lock(this.Registrations)
			{
				if(this.Instances.TryGetValue(typeof(T), out var instance))
					return (T)instance;
			}
			// Without an instance, every registered implementation is built and the first is
			// returned. With none registered, the result is default(T).
			return this.ResolveAll<T>().FirstOrDefault();
		}

		/// <summary>
		/// A new instance of each type registered for T.
		/// </summary>
		public IEnumerable<T> ResolveAll<T>()
		{
			List<Type> types;
			lock(this.Registrations)
				types = this.Registrations.TryGetValue(typeof(T), out var list) ? list.ToList() : new List<Type>();
			return types.Select(type => (T)Activator.CreateInstance(type, true)).ToList();
		}
	}

	public interface ISiblingInfo
	{
		string ServiceExecutableFileName { get; }
	}

	public interface IInventoryProgramInfo
	{
		void Register<TBase, TImpl>() where TImpl : TBase;
		T Resolve<T>();
		IActivityTracer Tracer { get; }
		string AgentServiceName { get; }
		string AgentProductName { get; }
		ISiblingInfo Sibling { get; }
	}

	public class InventoryProgramInfo : ProgramInfo, IInventoryProgramInfo
	{
		sealed class DeploySibling : ISiblingInfo
		{
			public string ServiceExecutableFileName => "ZALVOTODeployService.exe";
		}

		protected InventoryProgramInfo()
		{
			// Throws unless a subclass overrides _licenseRequired to return false, before the
			// tracer or log manager exist.
			if(this._licenseRequired)
				throw new InvalidOperationException($"{AppInfo.Entry.ProductName} requires a product license");
			this.Tracer = new ActivityTracer();
			// Stored as an instance, so Resolve<ILogManager> returns this one object.
			this.RegisterInstance<ILogManager>(new LogManager());
		}

		protected virtual bool _licenseRequired => true;

		public IActivityTracer Tracer { get; }
		public string AgentServiceName => "ZALVOTOInventoryAgent";
		public string AgentProductName => "ZALVOTO Inventory Agent";
		public ISiblingInfo Sibling { get; } = new DeploySibling();
	}
}
