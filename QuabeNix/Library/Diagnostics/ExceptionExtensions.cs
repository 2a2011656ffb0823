using System;

namespace QuabeNix.Library.Diagnostics
{
	public static class ExceptionExtensions
	{
		/// <summary>
		/// The exception's type, message and stack trace, with each inner exception's after it.
		/// </summary>
		public static string GetFullStackTrace(this Exception error) => error?.ToString();
	}
}
