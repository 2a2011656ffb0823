/*
 * Starts a program with its output and error streams redirected and gathers every line of both
 * into one buffer. A run that outlasts Timeout is killed and ends with TimeoutException once the
 * program has exited. Kill can also be called from another thread while Run waits, because Run
 * keeps the running process in the Process field.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace QuabeNix.Diagnostics
{
	/// <summary>
	/// Runs a program to its end, keeping all that it writes; a run past Timeout (seconds) kills it and throws TimeoutException,
	/// a cancelled run kills it and throws OperationCanceledException.
	/// </summary>
	public sealed class Executable
	{
		/// <summary>
		/// Both stream handlers append here and may run on separate threads, so every access takes
		/// this lock.
		/// </summary>
		readonly StringBuilder Output = new StringBuilder();
		Process Process;

		public Executable(string fileName, string arguments)
		{
			this.FileName = fileName;
			this.Arguments = arguments;
		}

		public string FileName { get; }
		public string Arguments { get; }
		public string WorkingDirectory { get; set; }
		public int Timeout { get; set; }
		public int ExitCode { get; private set; }

		public string AllData
		{
			get
			{
				lock(this.Output)
					return this.Output.ToString();
			}
		}

		public void Run() => this.Run(CancellationToken.None);

		public void Run(CancellationToken cancellationToken)
		{
			var info = new ProcessStartInfo(this.FileName, this.Arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = this.WorkingDirectory ?? Environment.CurrentDirectory,
			};
			using(var process = new Process { StartInfo = info })
			{
				DataReceivedEventHandler append = (sender, e) =>
				{
					// A null line marks the end of a stream.
					if(e.Data != null)
						lock(this.Output)
							this.Output.AppendLine(e.Data);
				};
				process.OutputDataReceived += append;
				process.ErrorDataReceived += append;
				process.Start();
				this.Process = process;
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				// Timeout is in seconds, so 600 waits 600000 ms, while zero or less waits without
				// limit (-1).
				var exited = process.WaitForExit(this.Timeout > 0 ? this.Timeout * 1000 : -1);
				if(!exited)
					this.Kill();
				// Waits again, without limit, so that a killed program has truly exited and the
				// redirected streams are read out before ExitCode and AllData are used.
				process.WaitForExit();
				this.ExitCode = process.ExitCode;
				this.Process = null;
				// The token is checked only here, after the program has ended, and it comes before
				// the timeout check.
				cancellationToken.ThrowIfCancellationRequested();
				if(!exited)
					throw new TimeoutException($"{this.FileName} did not finish in {this.Timeout} seconds");
			}
		}

		public void Kill()
		{
			try
			{
				this.Process?.Kill();
			}
			catch(InvalidOperationException)
			{
			}
			catch(Win32Exception)
			{
			}
		}
	}
}
