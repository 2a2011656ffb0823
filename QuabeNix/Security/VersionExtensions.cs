/*
 * Tells whether a version sorts before one built from four given parts.
 */
using System;

namespace QuabeNix.Security
{
	public static class VersionExtensions
	{
		public static bool IsOlderThan(this Version version, int major, int minor, int build, int revision)
		{
			return version < new Version(major, minor, build, revision);
		}
	}
}
