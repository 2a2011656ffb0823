using System;

namespace QuabeNix.Data.SQLiteMigration
{
	/// <summary>
	/// A row of the PendingScans table: a scan request kept until it runs.
	/// </summary>
	public sealed class PendingScans
	{
		public long PendingScanId { get; set; }
		public DateTime Created { get; set; }
		public byte[] Data { get; set; }
		public string Activity { get; set; }
	}
}
