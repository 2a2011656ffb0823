/*
 * Gathers small extension helpers for strings, objects, dates, files, streams and exceptions. Most
 * are conversions that return null, zero or an empty value instead of throwing on text they can't
 * parse. AsString turns any value into invariant-culture text, and AsInt reads its number through
 * it. Reflected reads a date from a DateTime, a CIM date string or a round-trip string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;

namespace QuabeNix
{
	[AttributeUsage(AttributeTargets.All)]
	public sealed class NotNullAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class CanBeNullAttribute : Attribute
	{
	}

	public static class Assertion
	{
		public static T NotNull<T>(T value) where T : class
		{
			// The exception is given the type's name as its parameter name.
			if(value == null)
				throw new ArgumentNullException(typeof(T).Name);
			return value;
		}
	}

	/// <summary>
	/// The small conversions and helpers that the programs call on values.
	/// </summary>
	public static class Extensions
	{
		public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);
		public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);
		/// <summary>
		/// Null, or a sequence with no first element, counts as empty.
		/// </summary>
		public static bool IsEmpty(this IEnumerable values) => values == null || !values.GetEnumerator().MoveNext();

		public static T NotNull<T>(this T value) where T : class => Assertion.NotNull(value);

		public static bool IsOneOf<T>(this T value, params T[] values) => values.Contains(value);

		public static string FormatWith(this string format, params object[] args) => string.Format(format, args);

		public static string SurroundWithQuotes(this string value) => "\"" + value + "\"";

		public static string JoinLines(this IEnumerable<string> lines) => string.Join(Environment.NewLine, lines);

		public static string Comma(this string first, params string[] others) => string.Join(", ", new[] { first }.Concat(others));

		public static string SubstringBefore(this string value, string separator)
		{
			var index = value.IndexOf(separator, StringComparison.Ordinal);
			// The search is ordinal. Without the separator the whole string comes back here, while
			// SubstringAfter returns "", so "a=b=c" with "=" gives "a" and "b=c".
			return index < 0 ? value : value.Substring(0, index);
		}

		public static string SubstringAfter(this string value, string separator)
		{
			var index = value.IndexOf(separator, StringComparison.Ordinal);
			return index < 0 ? "" : value.Substring(index + separator.Length);
		}

		public static byte[] Utf8Encode(this string value) => Encoding.UTF8.GetBytes(value);
		public static string Base64Encode(this byte[] data) => data == null ? null : Convert.ToBase64String(data);
		/// <summary>
		/// Null and empty strings give null rather than an empty array.
		/// </summary>
		public static byte[] Base64Decode(this string value) => value.IsEmpty() ? null : Convert.FromBase64String(value);
		public static string UrlDecode(this string value) => WebUtility.UrlDecode(value);

		public static bool TryMatch(this Regex regex, string input, out Match match)
		{
			// A null input is matched as "", so a pattern that accepts empty text still succeeds.
			match = regex.Match(input ?? "");
			return match.Success;
		}

		public static string AsString(this object value)
		{
			switch(value)
			{
				case null:
				case DBNull _:
					return null;
				case XNode node:
					return node.ToString(SaveOptions.DisableFormatting);
				// TimeSpan is itself IFormattable, so this case must come first to get the
				// constant format, as in "1.02:03:04".
				case TimeSpan span:
					return span.ToString("c");
				case IFormattable formattable:
					// Numbers and dates use the invariant culture, so 1.5 always gives "1.5".
					return formattable.ToString(null, CultureInfo.InvariantCulture);
				default:
					return value.ToString();
			}
		}

		public static int AsInt(this object value, int defaultValue = 0)
		{
			var text = value.AsString();
			// Only integer text parses, so "12.5", null or a DBNull value gives defaultValue.
			return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
		}

		public static Guid AsGuid(this string value) => Guid.TryParse(value, out var result) ? result : Guid.Empty;

		public static Version AsVersion(this string value) => Version.TryParse(value ?? "", out var result) ? result : null;

		public static XElement AsXElement(this string value) => value.IsEmpty() ? null : XElement.Parse(value);

		/// <summary>
		/// Names are matched without regard to case, and text that doesn't parse gives null.
		/// </summary>
		public static T? AsEnum<T>(this string value) where T : struct => Enum.TryParse(value, true, out T result) ? result : (T?)null;

		public static TimeSpan? AsTimeSpan(this string value) => TimeSpan.TryParse(value ?? "", CultureInfo.InvariantCulture, out var result) ? result : (TimeSpan?)null;

		/// <summary>
		/// As AsTimeSpan, with a zero span read as no span.
		/// </summary>
		public static TimeSpan? AsTimeSpan0(this string value)
		{
			var result = value.AsTimeSpan();
			// "00:00:00" and "0" both read as null, just like unparsable text.
			return result == TimeSpan.Zero ? null : result;
		}

		public static Reflected Reflect(this object value) => new Reflected(value);

		/// <summary>
		/// An unspecified kind is taken as already UTC and only relabelled, while a local time is
		/// converted.
		/// </summary>
		public static DateTime AsUniversalTime(this DateTime value) => value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();

		public static string ToRoundTripString(this DateTime value) => value.ToString("o", CultureInfo.InvariantCulture);

		/// <summary>
		/// DateTime.MinValue gives TimeSpan.MaxValue, so it exceeds any limit it is compared with.
		/// </summary>
		public static TimeSpan Elapsed(this DateTime since) => since == DateTime.MinValue ? TimeSpan.MaxValue : DateTime.Now - since;

		public static string GetStringValue(this RegistryKey key, string name) => key?.GetValue(name) as string;

		public static FileInfo GetFile(this DirectoryInfo folder, string name) => new FileInfo(Path.Combine(folder.FullName, name));

		public static byte[] ReadAllBytes(this FileInfo file) => File.ReadAllBytes(file.FullName);

		public static void ClearReadonly(this FileInfo file)
		{
			if(file.Exists && file.IsReadOnly)
				file.IsReadOnly = false;
		}

		public static bool TryDelete(this FileInfo file)
		{
			return FileSystem.TryDeleteFile(file.FullName);
		}

		public static byte[] ReadToEnd(this Stream stream)
		{
			using(var memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				// Copies from the stream's current position to its end.
				return memory.ToArray();
			}
		}

		public static Task WriteFullBufferAsync(this Stream stream, byte[] data) => stream.WriteAsync(data, 0, data.Length);

		/// <summary>
		/// Throws the exception again with its original stack trace kept.
		/// </summary>
		public static void Rethrow(this Exception error) => ExceptionDispatchInfo.Capture(error).Throw();

		/// <summary>
		/// The exception without the aggregate and invocation wrappers around it.
		/// </summary>
		public static Exception StripWrapperExceptions(this Exception error)
		{
			while(true)
			{
				switch(error)
				{
					// Only aggregates with exactly one inner exception are opened. The loop peels
					// the layers in turn, so an AggregateException around a
					// TargetInvocationException around an IOException gives the IOException.
					case AggregateException aggregate when aggregate.InnerExceptions.Count == 1:
						error = aggregate.InnerExceptions[0];
						break;
					case System.Reflection.TargetInvocationException invocation when invocation.InnerException != null:
						error = invocation.InnerException;
						break;
					default:
						return error;
				}
			}
		}

		public static IEnumerable<Exception> GetInnerExceptions(this Exception error)
		{
			if(error == null)
				yield break;
			yield return error;
			// Depth first: each exception comes before each of its inner ones, and a missing
			// InnerException is skipped by the null check at the top.
			var inner = error is AggregateException aggregate ? aggregate.InnerExceptions : (IEnumerable<Exception>)new[] { error.InnerException };
			foreach(var child in inner)
				foreach(var item in child.GetInnerExceptions())
					yield return item;
		}
	}

	/// <summary>
	/// A value read without knowing its type: a DateTime, a WMI (CIM) date string or a round-trip date string.
	/// </summary>
	public struct Reflected
	{
		readonly object Value;

		public Reflected(object value)
		{
			this.Value = value;
		}

		public DateTime AsDateTime()
		{
			switch(this.Value)
			{
				case DateTime date:
					return date;
				// A CIM date is 14 digits of local time and six of microseconds, followed by the
				// offset from UTC in signed minutes.
				case string text when Regex.IsMatch(text, @"^\d{14}\.\d{6}[+-]\d{3}$"):
					var local = DateTime.ParseExact(text.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
					var offset = int.Parse(text.Substring(21), CultureInfo.InvariantCulture);
					// Subtracting the offset gives UTC: 12:00:00 at +060 becomes 11:00:00, and at
					// -300 it becomes 17:00:00.
					return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc);
				default:
					// Any other value is parsed as invariant text; RoundtripKind keeps the kind
					// the text states, such as UTC for a trailing Z.
					return DateTime.Parse(this.Value.AsString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			}
		}
	}
}
