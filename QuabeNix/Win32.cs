/*
 * Declares the Terminal Services and WOW64 functions called through P/Invoke. It also answers the
 * one supported WMI query, the boot time, from /proc/stat or the tick count rather than from WMI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace QuabeNix
{
	/// <summary>
	/// Declarations of the Windows functions that the programs call.
	/// </summary>
	public static class Win32
	{
		public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

		public enum WTS_INFO_CLASS
		{
			WTSUserName = 5,
			WTSDomainName = 7,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct WTS_SESSION_INFO
		{
			public uint SessionId;
			[MarshalAs(UnmanagedType.LPStr)]
			public string pWinStationName;
			public int State;
		}

		[DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

		/// <summary>
		/// No CharSet is given, so the ANSI entry point is bound, which matches the LPStr station
		/// name in WTS_SESSION_INFO.
		/// </summary>
		[DllImport("wtsapi32.dll", SetLastError = true)]
		static extern bool WTSEnumerateSessions(IntPtr hServer, uint reserved, uint version, out IntPtr ppSessionInfo, out uint pCount);

		public static bool WTSEnumerateSessions(out IntPtr ppSessionInfo, out uint pCount) => WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, out ppSessionInfo, out pCount);

		/// <summary>
		/// Frees the buffers that WTSQuerySessionInformation and WTSEnumerateSessions return.
		/// </summary>
		[DllImport("wtsapi32.dll")]
		public static extern void WTSFreeMemory(IntPtr pMemory);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);
	}

	/// <summary>
	/// WMI queries, answered from the operating system where WMI is missing: Win32_OperatingSystem's LastBootUpTime.
	/// </summary>
	public static class Wmi
	{
		public static IDictionary<string, object> QueryOne(string query)
		{
			// Any query that names Win32_OperatingSystem gets the same one-key answer, whatever
			// columns it selects.
			if(query.IndexOf("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase) < 0)
				throw new NotSupportedException(query);
			return new Dictionary<string, object> { ["LastBootUpTime"] = GetLastBootUpTime() };
		}

		static DateTime GetLastBootUpTime()
		{
			const string stat = "/proc/stat";
			// The btime line holds the boot time in seconds since the Unix epoch; Substring(6)
			// drops the "btime " prefix.
			var bootTime = File.Exists(stat) ? File.ReadLines(stat).FirstOrDefault(line => line.StartsWith("btime ")) : null;
			if(bootTime != null)
				return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(bootTime.Substring(6)));
			// Without a btime line, uptime comes from TickCount, which is cast to uint so that a
			// count that has wrapped negative still reads as a positive number of milliseconds.
			var boot = DateTime.UtcNow.AddMilliseconds(-(uint)Environment.TickCount);
			// Ticks are cut to whole seconds, so that 123,456,789 ticks become 120,000,000 and the
			// result carries no fraction of a second.
			return new DateTime(boot.Ticks - boot.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
		}
	}
}
