using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace QuabeNix.Serialization
{
	/// <summary>
	/// Stands in for a type that can't be serialized as it is (a cancellation token, a progress callback).
	/// </summary>
	public interface IStreamerSurrogate : ISerializationSurrogate
	{
		Type Type { get; }
	}

	/// <summary>
	/// Binary serialization of [Serializable] objects.
	/// </summary>
	public sealed class Streamer
	{
		public byte[] Serialize(object value)
		{
			using(var stream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(stream, value);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// With verifyType, data that isn't a T throws a SerializationException; without it, it gives default(T).
		/// </summary>
		public T Deserialize<T>(byte[] data, bool verifyType = true)
		{
			using(var stream = new MemoryStream(data))
				return Deserialize<T>(stream, verifyType);
		}

		public static T Deserialize<T>(Stream stream, bool verifyType = true)
		{
			var value = new BinaryFormatter().Deserialize(stream);
			if(value is T result)
				return result;
			if(verifyType && value != null)
				throw new SerializationException($"{value.GetType()} is not {typeof(T)}");
			return default(T);
		}
	}
}
