using System;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;

namespace QuabeNix.Threading
{
	/// <summary>
	/// A value made at its first use and kept until Reset.
	/// </summary>
	public sealed class OnDemand<T>
	{
		readonly Func<T> Factory;
		readonly object Lock = new object();
		bool HasValue;
		T _value;

		public OnDemand()
			: this(() => (T)Activator.CreateInstance(typeof(T), true))
		{
		}

		public OnDemand(Func<T> factory)
		{
			this.Factory = factory;
		}

		public T Value
		{
			get
			{
				lock(this.Lock)
				{
					if(!this.HasValue)
					{
						this._value = this.Factory();
						this.HasValue = true;
					}
					return this._value;
				}
			}
		}

		public void Reset()
		{
			lock(this.Lock)
			{
				this.HasValue = false;
				this._value = default(T);
			}
		}

		public static implicit operator T(OnDemand<T> value) => value.Value;
	}

	/// <summary>
	/// Runs an action once, a delay after Start; calls to Start before it runs join that run, and a call while it runs
	/// brings one more run after it.
	/// </summary>
	public sealed class DelayedTrigger
	{
		readonly Action Action;
		readonly TimeSpan Delay;
		readonly object Lock = new object();
		bool IsPending;
		bool IsRunning;

		public DelayedTrigger(Action action, TimeSpan delay = default(TimeSpan))
		{
			this.Action = action;
			this.Delay = delay;
		}

		public void Start()
		{
			lock(this.Lock)
			{
				if(this.IsPending)
					return;
				this.IsPending = true;
				if(this.IsRunning)
					return;
			}
			Task.Delay(this.Delay).ContinueWith(task => this.Run());
		}

		void Run()
		{
			lock(this.Lock)
			{
				this.IsPending = false;
				this.IsRunning = true;
			}
			try
			{
				this.Action();
			}
			catch(Exception error)
			{
				Log.Current.Debug(error);
			}
			bool again;
			lock(this.Lock)
			{
				this.IsRunning = false;
				again = this.IsPending;
			}
			if(again)
				Task.Delay(this.Delay).ContinueWith(task => this.Run());
		}
	}

	public static class Tasks
	{
		/// <summary>
		/// Runs the action on the thread pool; an error is logged, or with logErrors false only kept at debug level.
		/// </summary>
		public static Task Run(Action action, bool logErrors = true) => Task.Run(action).FireAndForget(logErrors);

		public static Task Run<T>(Action<T> action, T argument) => Run(() => action(argument));

		/// <summary>
		/// True when the task finished within the timeout.
		/// </summary>
		public static async Task<bool> AwaitCompletion(Task task, TimeSpan timeout)
		{
			return await Task.WhenAny(task, Task.Delay(timeout)) == task;
		}
	}

	public static class TaskExtensions
	{
		public static Task FireAndForget(this Task task, bool logErrors = true)
		{
			task.ContinueWith(done =>
			{
				var error = done.Exception.StripWrapperExceptions();
				if(logErrors)
					Log.Current.Error(error);
				else
					Log.Current.Debug(error);
			}, TaskContinuationOptions.OnlyOnFaulted);
			return task;
		}

		public static Task AsTask(this WaitHandle handle)
		{
			var source = new TaskCompletionSource<bool>();
			ThreadPool.RegisterWaitForSingleObject(handle, (state, timedOut) => source.TrySetResult(true), null, -1, true);
			return source.Task;
		}
	}
}
