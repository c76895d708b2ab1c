/*
 * Static helpers for big-endian number encoding with width truncation, random byte generation,
 * SHA-1 hashing, JSON text output and hex formatting of byte arrays, including a write-only
 * Newtonsoft converter that renders byte arrays as hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex
{
	public static class CommonUtils
	{
		/// <summary>
		/// Takes the 8 big-endian bytes of the value and keeps only the lowest-order size bytes,
		/// where size is min(protocolSize, typeSize) unless protocolSize is 0; e.g. 0x0102 with
		/// protocolSize 0 and typeSize 2 gives 01 02, and any higher bytes are dropped.
		/// </summary>
		public static IEnumerable<byte> SerializeNumber(ulong value, byte protocolSize, byte typeSize)
		{
			var data = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian)
				Array.Reverse(data);
			var size = protocolSize > 0 ? Math.Min(protocolSize, typeSize) : typeSize;
			return data.Skip(Math.Max(0, data.Length - size));
		}

		public static ulong DeserializeNumber(IEnumerable<byte> data, int length)
		{
			if(length == 1)
				return data.First();

			// Left-pads the first length bytes with zeros to 8 and reads them big-endian, so 01 02
			// with length 2 gives 258; length above 8 makes the Repeat count negative and throws.
			var buffer = Enumerable.Repeat((byte) 0, 8 - length).Concat(data.Take(length)).ToArray();
			if (BitConverter.IsLittleEndian)
				Array.Reverse(buffer);

			return BitConverter.ToUInt64(buffer, 0);
		}

		private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

		public static byte[] CreateByteArray(int length)
		{
			var result = new byte[length];
			random.GetBytes(result);
			return result;
		}

		public static byte[] CalcSha1(this byte[] data)
		{
			using (var sha1 = new SHA1CryptoServiceProvider())
				return sha1.ComputeHash(data);
		}

		public static string SerializeJson(object graph)
		{
			// A null graph yields the literal text "<null>" rather than JSON.
			if (graph == null)
				return "<null>";
			var memoryStream = new MemoryStream();
			var serializer = new DataContractJsonSerializer(graph.GetType());
			serializer.WriteObject(memoryStream, graph);
			memoryStream.Position = 0;
			return new StreamReader(memoryStream).ReadToEnd();
		}

		public static string DataToHex(byte[] data, string separator)
		{
			// Null data gives an empty string; otherwise each byte becomes two uppercase hex
			// digits joined by the separator.
			return data == null ? string.Empty : string.Join(separator, data.Select(bin => bin.ToString("X2")).ToArray());
		}

		/// <summary>
		/// Output only: CanRead is false and ReadJson throws, so byte arrays can be written as
		/// space-separated hex but not read back.
		/// </summary>
		public class ByteArrayHexConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType)
			{
				return objectType == typeof (byte[]);
			}

			public override bool CanRead => false;

			public override bool CanWrite => true;

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				throw new NotSupportedException();
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				var writeValue = string.Join(" ", ((byte[]) value).Select(p => p.ToString("X2")));
				writer.WriteValue(writeValue);
			}
		}
	}
}
