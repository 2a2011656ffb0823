/*
 * Reduces an exception to its type name, message and full stack trace, so it can be stored or sent
 * as JSON and read back. A null exception, an empty string or a JSON null each give the shared
 * Empty instance.
 */
using System;
using QuabeNix.Library.Diagnostics;
using Newtonsoft.Json;

namespace QuabeNix
{
	/// <summary>
	/// An exception reduced to its type, message and stack trace, that can be kept as a string.
	/// </summary>
	public sealed class Error
	{
		public static readonly Error Empty = new Error();

		public string Type { get; set; }
		public string Message { get; set; }
		public string StackTrace { get; set; }

		/// <summary>
		/// Counts as empty when both type and message are empty, whatever the stack trace holds.
		/// </summary>
		[JsonIgnore]
		public bool IsEmpty => this.Type.IsEmpty() && this.Message.IsEmpty();

		[JsonIgnore]
		public bool IsNotEmpty => !this.IsEmpty;

		public static Error Create(Exception error)
		{
			if(error == null)
				return Empty;
			return new Error { Type = error.GetType().FullName, Message = error.Message, StackTrace = error.GetFullStackTrace() };
		}

		public static Error Create(string encoded)
		{
			if(encoded.IsEmpty())
				return Empty;
			return JsonConvert.DeserializeObject<Error>(encoded) ?? Empty;
		}

		public string EncodeAsString() => JsonConvert.SerializeObject(this);

		public override string ToString() => $"{this.Type}: {this.Message}";
	}
}
