using System;

namespace QuabeNix.QA
{
	/// <summary>
	/// Settings of QA mode (QUABENIX_QA_MODE=1): the agent's status override (Internal unless set), and the debug sites running
	/// on this machine (QUABENIX_DEBUG_SITES, a comma-separated list of names).
	/// </summary>
	public static class QAMode
	{
		public static class Inventory
		{
			public static class Agent
			{
				public static string StatusOverride { get; set; } = Environment.GetEnvironmentVariable("QUABENIX_QA_STATUS_OVERRIDE") ?? "Internal";
			}
		}

		public static bool IsDebugSiteRunning(string name)
		{
			var sites = Environment.GetEnvironmentVariable("QUABENIX_DEBUG_SITES") ?? "";
			return AppInfo.IsQAMode && Array.Exists(sites.Split(','), site => site.Trim() == name);
		}
	}
}
