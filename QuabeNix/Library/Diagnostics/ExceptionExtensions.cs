using System;
using System.Collections;
using System.Linq;

namespace QuabeNix.Library.Diagnostics
{
	public static class ExceptionExtensions
	{
		/// <summary>
		/// The exception's type, message and stack trace, with each inner exception's after it, and the data of each.
		/// </summary>
		public static string GetFullStackTrace(this Exception error)
		{
			if(error == null)
				return null;
			var data = error.GetInnerExceptions().SelectMany(item => item.Data.Cast<DictionaryEntry>()).Select(entry => $"{Environment.NewLine}{entry.Key}: {entry.Value}");
			return error + string.Concat(data);
		}
	}
}
