using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;

namespace QuabeNix.Service
{
	/// <summary>
	/// Work that a service repeats every Interval on a thread of its own. Start makes and starts each thread registered
	/// for ServiceThread; StopAll cancels them and waits for them.
	/// </summary>
	public abstract class ServiceThread
	{
		static readonly List<ServiceThread> Threads = new List<ServiceThread>();
		readonly AutoResetEvent WakeUp = new AutoResetEvent(false);
		readonly CancellationTokenSource Cancel = new CancellationTokenSource();
		Thread Thread;

		protected ServiceThread(TimeSpan interval)
		{
			this.Interval = interval;
		}

		public TimeSpan Interval { get; set; }

		public static IEnumerable<ServiceThread> AllThreads
		{
			get
			{
				lock(Threads)
					return Threads.ToList();
			}
		}

		protected abstract void Execute(CancellationToken cancellationToken);

		/// <summary>
		/// Runs Execute now instead of at the end of the interval.
		/// </summary>
		public void RunImmediately() => this.WakeUp.Set();

		public static void Start()
		{
			foreach(var thread in ProgramInfo.Current.ResolveAll<ServiceThread>())
			{
				lock(Threads)
					Threads.Add(thread);
				thread.Thread = new Thread(thread.Loop) { IsBackground = true, Name = thread.GetType().Name };
				thread.Thread.Start();
			}
		}

		public static void StopAll()
		{
			List<ServiceThread> threads;
			lock(Threads)
			{
				threads = Threads.ToList();
				Threads.Clear();
			}
			foreach(var thread in threads)
			{
				thread.Cancel.Cancel();
				thread.WakeUp.Set();
			}
			foreach(var thread in threads)
				thread.Thread.Join(TimeSpan.FromSeconds(10));
		}

		void Loop()
		{
			var token = this.Cancel.Token;
			while(!token.IsCancellationRequested)
			{
				try
				{
					this.Execute(token);
				}
				catch(Exception error)
				{
					Log.Current.Error(error);
				}
				WaitHandle.WaitAny(new[] { this.WakeUp, token.WaitHandle }, this.Interval);
			}
		}
	}
}
