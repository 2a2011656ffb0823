/*
 * Keeps a current trace activity for each asynchronous flow and writes trace entries to the log at
 * debug level, tagged with that activity's name and id. Start opens a new activity, and Continue
 * joins an existing one, given directly or in its Transfer form, so that work done elsewhere logs
 * under the same id. Each returns a scope whose disposal restores the activity that was current
 * before it. Verbose entries appear only in an activity on which EnableDebug was called.
 */
using System;
using System.Threading;
using QuabeNix.Serialization;

namespace QuabeNix.Diagnostics
{
	/// <summary>
	/// A unit of work that trace entries belong to; it travels with messages so that work done later or elsewhere joins it.
	/// </summary>
	public interface ITraceActivity
	{
		Guid Id { get; }
		string Name { get; }
		Transfer ToTransfer();
	}

	public interface IActivityTracer
	{
		ITraceActivity CurrentActivity { get; }
		IDisposable Start(object owner, params object[] details);
		IDisposable Continue(object owner, ITraceActivity activity, string name = null);
		IDisposable Continue(object owner, Transfer activity, string name = null);
		void EnableDebug();
		void Info(string message, params object[] details);
		void Verbose(string message);
		void Verbose(string name, Func<object> value);
		void Warning(Exception error);
		void Error(Exception error);
		void InfoOrQAModeWarning(Exception error);
	}

	[Serializable]
	public sealed class TraceActivity : ITraceActivity
	{
		public TraceActivity(Guid id, string name)
		{
			this.Id = id;
			this.Name = name;
		}

		public Guid Id { get; }
		public string Name { get; }
		/// <summary>
		/// This flag is neither serialized nor part of the Transfer, so a continued activity starts
		/// with debug off.
		/// </summary>
		[NonSerialized]
		internal bool IsDebug;

		public Transfer ToTransfer() => new TransferMap { ["Id"] = new TransferValue(this.Id.ToString()), ["Name"] = new TransferValue(this.Name) };

		public static TraceActivity FromTransfer(Transfer transfer)
		{
			var map = transfer as TransferMap;
			// Anything but a map gives null, and Continue then makes a new id.
			return map == null ? null : new TraceActivity(map["Id"].AsString().AsGuid(), map["Name"].AsString());
		}

		public override string ToString() => $"{this.Name} {this.Id}";
	}

	/// <summary>
	/// Keeps the current activity per flow of work and writes trace entries to the log at debug level.
	/// </summary>
	public sealed class ActivityTracer : IActivityTracer
	{
		/// <summary>
		/// AsyncLocal makes the value follow awaits and tasks started from this flow, while changes
		/// made inside a child flow don't reach the parent.
		/// </summary>
		readonly AsyncLocal<TraceActivity> Current = new AsyncLocal<TraceActivity>();

		public ITraceActivity CurrentActivity => this.Current.Value;

		sealed class Scope : IDisposable
		{
			readonly ActivityTracer Tracer;
			readonly TraceActivity Previous;

			public Scope(ActivityTracer tracer, TraceActivity activity)
			{
				this.Tracer = tracer;
				// Scopes nest: Dispose restores the saved activity, so scopes must be disposed in
				// the reverse order of their creation.
				this.Previous = tracer.Current.Value;
				tracer.Current.Value = activity;
			}

			public void Dispose() => this.Tracer.Current.Value = this.Previous;
		}

		static string NameOf(object owner) => owner is Type type ? type.Name : owner?.ToString();

		public IDisposable Start(object owner, params object[] details)
		{
			var scope = new Scope(this, new TraceActivity(Guid.NewGuid(), NameOf(owner)));
			this.Info("Start", details);
			return scope;
		}

		public IDisposable Continue(object owner, ITraceActivity activity, string name = null)
		{
			// Keeps the given activity's id in a new object with a new name, so entries group by
			// id; a null activity gets a fresh id.
			return new Scope(this, new TraceActivity(activity?.Id ?? Guid.NewGuid(), name ?? NameOf(owner)));
		}

		public IDisposable Continue(object owner, Transfer activity, string name = null) => this.Continue(owner, TraceActivity.FromTransfer(activity), name);

		public void EnableDebug()
		{
			if(this.Current.Value != null)
				this.Current.Value.IsDebug = true;
		}

		void Write(string level, string message)
		{
			Log.Current.Debug($"TRACE {level} [{this.Current.Value}] {message}");
		}

		public void Info(string message, params object[] details)
		{
			// Details are formatted into the message only when it holds "{0". Otherwise they are
			// appended with spaces, so Info("Start", "a", 5) writes "Start a 5".
			this.Write("Info", details.Length > 0 && message.Contains("{0") ? message.FormatWith(details) : message + " " + string.Join(" ", details));
		}

		public void Verbose(string message)
		{
			if(this.Current.Value?.IsDebug == true)
				this.Write("Verbose", message);
		}

		public void Verbose(string name, Func<object> value)
		{
			// The value function is called only when debug is on, so a costly value is built only
			// then.
			if(this.Current.Value?.IsDebug == true)
				this.Write("Verbose", name + " " + value());
		}

		public void Warning(Exception error) => this.Write("Warning", error.ToString());
		public void Error(Exception error) => this.Write("Error", error.ToString());

		public void InfoOrQAModeWarning(Exception error)
		{
			if(AppInfo.IsQAMode)
				Log.Current.Warning(error);
			else
				this.Write("Info", error.Message);
		}
	}
}
