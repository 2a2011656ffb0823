using System;

namespace QuabeNix.Data
{
	/// <summary>
	/// A program's tables: the version that it writes, the oldest version that can read them, and how to make them.
	/// </summary>
	public interface IDatabaseSchema
	{
		Version ApplicationVersion { get; }
		Version MinimumVersion { get; }
		void Initialize(Version oldVersion);
		void PostInitialize(Version oldVersion);
	}
}
