/*
 * Appends timestamped entries to the program's log file and echoes all but debug entries to the
 * console. The path comes from an ILogManager resolved through ProgramInfo.Current, or else from a
 * new LogManager. Each public method only picks a level, a message, an exception and an event id
 * for the one private Write.
 */
using System;
using System.IO;
using QuabeNix.Library.Diagnostics;

namespace QuabeNix.Diagnostics
{
	public enum EventLogId
	{
		None = 0,
	}

	public static class CommonEventLogIds
	{
		/// <summary>
		/// These ids are numbers outside the enum's named members; Write shows any id other than
		/// None, as in " [1000]".
		/// </summary>
		public const EventLogId ProgramStart = (EventLogId)1000;
		public const EventLogId ProgramErrorUnhandled = (EventLogId)1001;
		public const EventLogId InfoAgentServiceUpgrading = (EventLogId)2000;
	}

	public interface ILogManager
	{
		string LogFileName { get; }
		string ErrorInfoFileName { get; }
	}

	/// <summary>
	/// The program's log file and the file where a fatal error is kept, both in its data folder.
	/// </summary>
	public sealed class LogManager : ILogManager
	{
		public string LogFileName => Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, Path.GetFileNameWithoutExtension(AppInfo.Entry.AssemblyFileName) + ".log");
		public string ErrorInfoFileName => Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "ErrorInfo.txt");
	}

	/// <summary>
	/// Writes each entry, with its time, level and process, to the log file; Info and above also to the console.
	/// </summary>
	public sealed class Log
	{
		static readonly object Lock = new object();

		public static Log Current { get; } = new Log();

		public void Error(Exception error) => this.Write("ERROR", null, error, EventLogId.None);
		public void Error(Exception error, string message) => this.Write("ERROR", message, error, EventLogId.None);
		public void Error(string message, EventLogId eventId) => this.Write("ERROR", message, null, eventId);
		public void Warning(Exception error) => this.Write("WARNING", null, error, EventLogId.None);
		public void Info(string message, EventLogId eventId = EventLogId.None) => this.Write("INFO", message, null, eventId);
		public void Info(Exception error, string message) => this.Write("INFO", message, error, EventLogId.None);
		public void Debug(Exception error) => this.Write("DEBUG", null, error, EventLogId.None);
		public void Debug(string message) => this.Write("DEBUG", message, null, EventLogId.None);

		void Write(string level, string message, Exception error, EventLogId eventId)
		{
			var text = message ?? error?.Message;
			// When both are given the text joins them, so message "Scan failed" with error "Access
			// denied" gives "Scan failed: Access denied".
			if(error != null && message != null)
				text += ": " + error.Message;
			var id = eventId == EventLogId.None ? "" : $" [{(int)eventId}]";
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level}{id} ({System.Diagnostics.Process.GetCurrentProcess().Id}) {text}";
			// One static lock serializes console and file writes so that lines from several
			// threads don't interleave.
			lock(Lock)
			{
				if(level != "DEBUG")
					Console.WriteLine(line);
				// An IOException or UnauthorizedAccessException while writing is swallowed, so a
				// locked or unwritable file doesn't fail the caller.
				try
				{
					var logFile = ProgramInfo.Current?.Resolve<ILogManager>()?.LogFileName ?? new LogManager().LogFileName;
					// An entry with an exception gets the full stack trace, with its inner
					// exceptions and data, on the lines after it.
					File.AppendAllText(logFile, line + Environment.NewLine + (error == null ? "" : error.GetFullStackTrace() + Environment.NewLine));
				}
				catch(IOException)
				{
				}
				catch(UnauthorizedAccessException)
				{
				}
			}
		}
	}
}
