/*
 * Builds trees of plain data that write themselves out as JSON or XML through Newtonsoft tokens
 * and can be read back from JSON text. Each node kind turns itself into a JToken with ToToken, and
 * FromToken rebuilds a tree from a parsed token. JSON text comes in through TransferFormat.Parse
 * and goes out through AsJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuabeNix.Serialization
{
	/// <summary>
	/// A tree of plain data that passes between programs as JSON: a map, a list, a value, binary data or null.
	/// </summary>
	[Serializable]
	public abstract class Transfer
	{
		public string AsJson => this.ToToken().ToString(Formatting.None);

		/// <summary>
		/// The tree is first wrapped under a Value property so that a list or a plain value still
		/// converts, giving a Transfer root with one Value child.
		/// </summary>
		public string AsXml => JsonConvert.DeserializeXNode(new JObject { ["Value"] = this.ToToken() }.ToString(), "Transfer").ToString();

		/// <summary>
		/// Only TransferBinary overrides BinaryValue and only TransferValue overrides AsString;
		/// every other node answers null to both.
		/// </summary>
		public virtual byte[] BinaryValue => null;

		public virtual string AsString() => null;

		internal abstract JToken ToToken();

		internal static Transfer FromToken(JToken token)
		{
			switch(token)
			{
				case null:
					return new TransferNull();
				case JObject map:
					var result = new TransferMap();
					foreach(var property in map.Properties())
						result[property.Name] = FromToken(property.Value);
					return result;
				case JArray list:
					return new TransferList(list.Select(FromToken));
				case JValue value when value.Type == JTokenType.Null:
					return new TransferNull();
				default:
					// Numbers and booleans land here too and keep only their text, so they come
					// back out as JSON strings; the base64 text of a TransferBinary likewise comes
					// back as a TransferValue.
					return new TransferValue(token.ToString());
			}
		}

		public override string ToString() => this.AsJson;
	}

	[Serializable]
	public sealed class TransferNull : Transfer
	{
		internal override JToken ToToken() => JValue.CreateNull();
	}

	[Serializable]
	public sealed class TransferValue : Transfer
	{
		readonly string Value;

		public TransferValue(string value)
		{
			this.Value = value;
		}

		public override string AsString() => this.Value;

		internal override JToken ToToken() => new JValue(this.Value);
	}

	/// <summary>
	/// Binary data, as base64 in JSON.
	/// </summary>
	[Serializable]
	public sealed class TransferBinary : Transfer
	{
		readonly byte[] Data;

		public TransferBinary(byte[] data)
		{
			this.Data = data;
		}

		public override byte[] BinaryValue => this.Data;

		internal override JToken ToToken() => new JValue(this.Data.Base64Encode());
	}

	[Serializable]
	public sealed class TransferList : Transfer
	{
		public TransferList(IEnumerable<Transfer> items)
		{
			// ToList reads the items once, so a lazy sequence such as the Select in FromToken is
			// evaluated here.
			this.Items = items.ToList();
		}

		public List<Transfer> Items { get; }

		internal override JToken ToToken() => new JArray(this.Items.Select(item => item.ToToken()));
	}

	[Serializable]
	public sealed class TransferMap : Transfer
	{
		readonly Dictionary<string, Transfer> Items = new Dictionary<string, Transfer>();

		public Transfer this[string name]
		{
			// A missing name reads as a new TransferNull rather than null; setting a name that is
			// already present replaces its value.
			get { return this.Items.TryGetValue(name, out var value) ? value : new TransferNull(); }
			set { this.Items[name] = value; }
		}

		internal override JToken ToToken()
		{
			var result = new JObject();
			foreach(var item in this.Items)
				result[item.Key] = item.Value.ToToken();
			return result;
		}
	}

	public sealed class TransferFormat
	{
		public static readonly TransferFormat Json = new TransferFormat();

		/// <summary>
		/// Text that IsEmpty accepts gives a TransferNull here, whereas AsTransfer gives null for
		/// it.
		/// </summary>
		public Transfer Parse(string text) => text.IsEmpty() ? new TransferNull() : Transfer.FromToken(JToken.Parse(text));
	}

	public static class TransferExtensions
	{
		public static Transfer AsTransfer(this string json) => json.IsEmpty() ? null : TransferFormat.Json.Parse(json);
	}
}
