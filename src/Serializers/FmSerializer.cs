/*
 * Converts classes marked with FmPacketAttribute to and from the flat byte layout exchanged with
 * the fiscal module, field by field through reflection. GetOrAddProcessedSerializationInfo builds
 * a list of the fields carrying FmFieldAttribute, once per type, and caches it in
 * SerializeInfoDict. Each field in that list is paired with serialize and deserialize handlers
 * chosen by its type, and the list is sorted by the attribute's Index. Serialize concatenates the
 * handler output in that order, and SerializeApdu wraps the result into an ApduCommand using the
 * header values of FmRequestPacketAttribute. Deserialize creates an instance, and
 * DeserializeInternal walks the same list, giving each handler the bytes from a running offset and
 * adding the count it reports as consumed. Nested packets and packet arrays recurse through
 * Serialize and DeserializeInternal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.ApduCommon;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers
{
    public static class FmSerializer
    {
        /// <summary>
        /// Field values are read by reflection, including non-public fields. ToArray runs every
        /// handler inside this call, so a field that cannot be written throws here rather than
        /// later while the caller enumerates.
        /// </summary>
        public static IEnumerable<byte> Serialize(object graph)
        {
            if (graph == null)
            {
                throw new ArgumentNullException("graph");
            }

            var processedInfo = GetOrAddProcessedSerializationInfo(graph.GetType());
            return processedInfo.Fields.SelectMany(field => field.SerializeHandler(field.FieldAttribute, field.FieldInfo.GetValue(graph))).ToArray();
        }

        /// <summary>
        /// The request bytes are built first, so a null graph or an unwritable field fails before
        /// the attribute check. The type must carry FmRequestPacketAttribute rather than some other
        /// FmPacketAttribute, or ArgumentException is thrown; Cla, Ins, P1 and P2 come from that
        /// attribute.
        /// </summary>
        public static ApduCommand SerializeApdu(object graph)
        {
            var data = FmSerializer.Serialize(graph).ToArray();

            var processedInfo = FmSerializer.GetOrAddProcessedSerializationInfo(graph.GetType());
            var requestAttr = processedInfo.PacketAttribute as FmRequestPacketAttribute;
            if (requestAttr == null)
            {
                throw new ArgumentException("graph");
            }

            return new ApduCommand(((byte)requestAttr.Cla), (byte)requestAttr.Ins, requestAttr.P1, requestAttr.P2, data, 0);
        }

        /// <summary>
        /// Null data gives null instead of an exception. TResult needs a parameterless constructor
        /// for Activator.CreateInstance, and parsing failures reach the caller as DeviceException
        /// through DeserializeInternal.
        /// </summary>
        public static TResult Deserialize<TResult>(IEnumerable<byte> data) where TResult : class
        {
            if (data == null)
            {
                return null;
            }

            var obj = (TResult) Activator.CreateInstance(typeof(TResult));
            FmSerializer.DeserializeInternal(typeof (TResult), obj, data);
            return obj;
        }

        /// <summary>
        /// Returns the number of bytes the fields of type consumed, so a caller parsing a nested
        /// packet or an array element can advance past it.
        /// </summary>
        private static int DeserializeInternal(Type type, object result, IEnumerable<byte> data)
        {
            try
            {
                var processedInfo = FmSerializer.GetOrAddProcessedSerializationInfo(type);
                // Aggregate threads the offset: each handler sees data starting right after the
                // previous field and returns how many bytes it used. Example: a byte field with
                // Length 0, then a DateTime? field, then a bool gives offsets 0, 1 and 7, and a
                // total of 8.
                var totalLength = processedInfo.Fields.Aggregate(0, (offset, field) => offset + field.DeserializeHandler(field.FieldInfo, field.FieldAttribute, result, data.Skip(offset)));

                var response = result as FmResponse;
                // FmData receives the whole input, including any bytes after the last parsed
                // field. For a nested packet or an array element, that input is the slice starting
                // at that element.
                if (response != null)
                {
                    response.FmData = data.ToArray();
                }

                return totalLength;
            }
            catch (Exception ex)
            {
                // A DeviceException from a nested call or from the array count check passes
                // through unchanged, so it is not wrapped twice.
                if (ex is Api.Exceptions.DeviceException) throw;

                // Any other failure, such as too few bytes or an unknown encoding name, becomes a
                // DeviceException carrying WrongFmResponseFormat and the original exception text.
                throw new Api.Exceptions.DeviceException(PluginResources.WrongFmResponseFormat, ex.ToString());
            }
        }

        /// <summary>
        /// The first request for a type builds its field list and stores it, and later calls reuse
        /// it. A type whose build throws is not stored, so the next call tries again.
        /// </summary>
        private static ProcessedSerializationInfo GetOrAddProcessedSerializationInfo(Type type)
        {
            ProcessedSerializationInfo processedInfo;
            if (!SerializeInfoDict.TryGetValue(type, out processedInfo))
            {
                processedInfo = GetProcessedSerializationInfo(type);
                SerializeInfoDict.Add(type, processedInfo);
            }

            return processedInfo;
        }

        private static ProcessedSerializationInfo GetProcessedSerializationInfo(Type type)
        {
            // Only types carrying FmPacketAttribute, or a derived attribute such as
            // FmRequestPacketAttribute, can be processed; any other type throws ArgumentException.
            var packetAttr = Attribute.GetCustomAttribute(type, typeof(FmPacketAttribute)) as FmPacketAttribute;
            if (packetAttr == null)
            {
                throw new ArgumentException("type");
            }

            var processedFieldInfos = type
                .GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .SelectMany(fieldInfo =>
                {
                    // Fields without FmFieldAttribute are skipped and never reach the wire.
                    var fieldAttr = Attribute.GetCustomAttribute(fieldInfo, typeof (FmFieldAttribute)) as FmFieldAttribute;
                    if (fieldAttr == null)
                    {
                        return Enumerable.Empty<ProcessedFieldInfo>();
                    }

                    FieldSerializeHandler serializeHandler;
                    FieldDeserializeHandler deserializeHandler;

                    // Matching is by exact field type, so a date must be declared as DateTime?,
                    // and enums or signed integers fall through to the unsupported-type exception.
                    var fieldType = fieldInfo.FieldType;
                    if (fieldType == typeof (String))
                    {
                        serializeHandler = SerializeString;
                        deserializeHandler = DeserializeString;
                    }
                    else if (fieldType == typeof (decimal))
                    {
                        serializeHandler = SerializeDecimal;
                        // decimal fields have a serializer only; no deserialize handler is stored
                        // for them.
                        deserializeHandler = null;
                    }
                    else if (fieldType == typeof (byte))
                    {
                        serializeHandler = SerializeByte;
                        deserializeHandler = DeserializeByte;
                    }
                    else if (fieldType == typeof (ushort))
                    {
                        serializeHandler =SerializeUShort;
                        deserializeHandler = DeserializeUShort;
                    } 
                    else if (fieldType == typeof (uint))
                    {
                        serializeHandler = SerializeUInt;
                        deserializeHandler = DeserializeUInt;
                    }
                    else if (fieldType == typeof (ulong))
                    {
                        serializeHandler = SerializeULong;
                        deserializeHandler = DeserializeULong;
                    }
                    else if (fieldType == typeof (DateTime?))
                    {
                        serializeHandler = SerializeDateTime;
                        deserializeHandler = DeserializeDateTime;
                    }
                    else if (fieldType == typeof (bool))
                    {
                        serializeHandler = SerializeBool;
                        deserializeHandler = DeserializeBool;
                    }
                    else if (fieldType.IsSubclassOf(typeof (FmBasePacket)))
                    {
                        serializeHandler = SerializeFmPacket;
                        deserializeHandler = DeserializeFmPacket;
                    }
                    else if (fieldType.IsArray)
                    {
                        // Only byte[] and arrays of FmBasePacket subclasses are accepted here; any
                        // other element type throws.
                        var elementType = fieldType.GetElementType();
                        if (elementType == typeof (byte))
                        {
                            serializeHandler = SerializeByteArray;
                            deserializeHandler = DeserializeByteArray;
                        }
                        else if (elementType != null && elementType.IsSubclassOf(typeof (FmBasePacket)))
                        {
                            serializeHandler = SerializeFmPacketArray;
                            deserializeHandler = DeserializeFmPacketArray;
                        }
                        else
                        {
                            throw new InvalidOperationException("Field " + fieldInfo.Name + " has unsupported array type: " + (elementType != null ? elementType.Name : String.Empty));
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Field " + fieldInfo.Name + " has unsupported type: " + fieldType.Name);
                    }

                    return new[] { new ProcessedFieldInfo(fieldInfo, fieldAttr, serializeHandler, deserializeHandler, fieldType) };
                })
                .OrderBy(field => field.FieldAttribute.Index < 0 ? 1000 + field.FieldAttribute.Index : field.FieldAttribute.Index)
                .ToArray();

            return new ProcessedSerializationInfo(packetAttr, processedFieldInfos);
        }

        /// <summary>
        /// Only "ASCII" and "UTF8" are recognised; any other name, null included, throws
        /// ArgumentException.
        /// </summary>
        private static System.Text.Encoding GetEncoding(String encodingName)
        {
            switch (encodingName)
            {
                case "ASCII":
                    return System.Text.Encoding.ASCII;
                case "UTF8":
                    return System.Text.Encoding.UTF8;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Null writes nothing, not even the length prefix. Otherwise the encoded bytes are
        /// preceded by their byte count in PrefixSizeInBytes bytes when that size is non-zero; with
        /// UTF8 the count is of bytes, not characters.
        /// </summary>
        private static IEnumerable<byte> SerializeString(FmFieldAttribute attr, object value)
        {
            if (value == null)
            {
                return Enumerable.Empty<byte>();
            }

            var data = GetEncoding(attr.EncodingName).GetBytes((String)value);
            return attr.PrefixSizeInBytes == 0
                ? data
                : CommonUtils.SerializeNumber((ulong)data.Length, attr.PrefixSizeInBytes, 8).Concat(data);
        }

        /// <summary>
        /// Writes a one-byte precision followed by the value scaled to an integer in Length - 1
        /// bytes, so the field takes Length bytes. Example: 12.34 with Precision 2 and Length 6
        /// gives byte 2, then 1234 in five bytes.
        /// </summary>
        private static IEnumerable<byte> SerializeDecimal(FmFieldAttribute attr, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            var num = (decimal)value;
            for (int i = 0; i < attr.Precision; i++)
            {
                num *= 10;
            }

            var precision = new byte[] { attr.Precision };
            // Math.Round on a decimal rounds halves to even, so 1234.5 becomes 1234. A negative
            // value cannot be converted to ulong and throws OverflowException.
            var number = CommonUtils.SerializeNumber((ulong)Math.Round(num), (byte)(attr.Length - 1), 8);
            return precision.Concat(number);
        }

        private static IEnumerable<byte> SerializeByte(FmFieldAttribute attr, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            return SerializeByte((byte)value);
        }

        private static IEnumerable<byte> SerializeByte(byte value)
        {
            return new[] { value };
        }

        /// <summary>
        /// Length sets the number of output bytes for this serializer and for the uint and ulong
        /// ones. The unboxing cast matches the exact type checked in GetProcessedSerializationInfo.
        /// </summary>
        private static IEnumerable<byte> SerializeUShort(FmFieldAttribute attr, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            return CommonUtils.SerializeNumber((ushort)value, attr.Length, 2);
        }

        private static IEnumerable<byte> SerializeUInt(FmFieldAttribute attr, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            return CommonUtils.SerializeNumber((uint)value, attr.Length, 4);
        }

        private static IEnumerable<byte> SerializeULong(FmFieldAttribute attr, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            return CommonUtils.SerializeNumber((ulong)value, attr.Length, 8);
        }

        /// <summary>
        /// Writes six bytes: year minus 2000, month, day, hour, minute and second. Null becomes six
        /// zero bytes, which DeserializeDateTime reads back as null.
        /// </summary>
        private static IEnumerable<byte> SerializeDateTime(FmFieldAttribute attr, object value)
        {
            var dt = (DateTime?) value;
            if (!dt.HasValue)
            {
                return new byte[6];
            }

            // The year minus 2000 is cast to byte, so only years 2000 through 2255 fit.
            return new[] { (byte)(dt.Value.Year - 2000), (byte)dt.Value.Month, (byte)dt.Value.Day, (byte)dt.Value.Hour, (byte)dt.Value.Minute, (byte)dt.Value.Second };
        }

        /// <summary>
        /// The layout is an optional size prefix, an optional count prefix, then the bytes. The
        /// size prefix counts the data plus the count prefix, and the count prefix holds the array
        /// length. Example: 3 data bytes with both prefix sizes 2 give a size of 5, a count of 3
        /// and 7 bytes in all.
        /// </summary>
        private static IEnumerable<byte> SerializeByteArray(FmFieldAttribute attr, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            var data = (byte[]) value;
            var lengthBytes = (attr.PrefixSizeInNumber > 0
                ? CommonUtils.SerializeNumber((ulong)data.Length, attr.PrefixSizeInNumber, 8)
                : new byte[0]).ToArray();

            return (attr.PrefixSizeInBytes > 0
                ? CommonUtils.SerializeNumber((ulong)(data.Length + attr.PrefixSizeInNumber), attr.PrefixSizeInBytes, 8)
                : new byte[0]).Concat(lengthBytes).Concat(data);
        }

        /// <summary>
        /// This uses the same framing as SerializeByteArray, but the count prefix holds the number
        /// of elements and the size prefix holds the serialized element bytes plus
        /// PrefixSizeInNumber. A null array fails the as-cast and throws ArgumentException, and
        /// each element is written by its runtime type.
        /// </summary>
        private static IEnumerable<byte> SerializeFmPacketArray(FmFieldAttribute attr, object value)
        {
            var dataAsSerializable = value as FmBasePacket[];
            if (dataAsSerializable == null)
            {
                throw new ArgumentException("value");
            }

            var data = dataAsSerializable.SelectMany(Serialize).ToArray();
            var lengthBytes = (attr.PrefixSizeInNumber > 0
                ? CommonUtils.SerializeNumber((ulong)dataAsSerializable.Length, attr.PrefixSizeInNumber, 8)
                : new byte[0]).ToArray();

            return (attr.PrefixSizeInBytes > 0
                ? CommonUtils.SerializeNumber((ulong)(data.Length + attr.PrefixSizeInNumber), attr.PrefixSizeInBytes, 8)
                : new byte[0]).Concat(lengthBytes).Concat(data);
        }

        private static IEnumerable<byte> SerializeBool(FmFieldAttribute attr, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // true is written as 1 and false as 0.
            return new[] { ((bool)value) ? (byte)1 : (byte)0 };
        }

        /// <summary>
        /// A null value is not an FmBasePacket and throws ArgumentException; otherwise the nested
        /// packet is written by its runtime type with no length prefix.
        /// </summary>
        private static IEnumerable<byte> SerializeFmPacket(FmFieldAttribute attr, object value)
        {
            var dataAsSerializable = value as FmBasePacket;
            if (!(value is FmBasePacket))
            {
                throw new ArgumentException("value");
            }

            return Serialize(dataAsSerializable);
        }

        /// <summary>
        /// Length comes from a PrefixSizeInBytes-byte prefix when present, otherwise from the fixed
        /// attr.Length, and the reported size is the prefix plus that length. Example: a one-byte
        /// prefix holding 4 reads four bytes after it and returns 5.
        /// </summary>
        private static int DeserializeString(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            var offset = 0;

            int length;
            var rawData = data.ToArray();
            if (attr.PrefixSizeInBytes > 0)
            {
                length = (int)CommonUtils.DeserializeNumber(rawData, attr.PrefixSizeInBytes);
                offset += attr.PrefixSizeInBytes;
            }
            else
            {
                length = attr.Length;
            }

            // Take stops at the end of the input, so a short buffer yields a shorter string
            // instead of an exception.
            var result = GetEncoding(attr.EncodingName).GetString(rawData.Skip(offset).Take(length).ToArray());
            fieldInfo.SetValue(obj, result);

            return offset + length;
        }

        /// <summary>
        /// Follows the same length rule as DeserializeString, but stores the raw bytes in the array
        /// field.
        /// </summary>
        private static int DeserializeByteArray(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            var offset = 0;

            int length;
            var rawData = data.ToArray();
            if (attr.PrefixSizeInBytes > 0)
            {
                length = (int)CommonUtils.DeserializeNumber(rawData, attr.PrefixSizeInBytes);
                offset += attr.PrefixSizeInBytes;
            }
            else
            {
                length = attr.Length;
            }

            var result = rawData.Skip(offset).Take(length).ToArray();
            fieldInfo.SetValue(obj, result);

            return offset + length;
        }

        /// <summary>
        /// Reads only the element count, from PrefixSizeInNumber bytes, then parses that many
        /// elements back to back; each element consumes what its own fields report. Returns the
        /// prefix size plus all element bytes.
        /// </summary>
        private static int DeserializeFmPacketArray(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            var offset = 0;
            var rawData = data.ToArray();
            var count = CommonUtils.DeserializeNumber(rawData, attr.PrefixSizeInNumber);
            offset += attr.PrefixSizeInNumber;

            // Rejects a count larger than the bytes left after the prefix, which also keeps the
            // cast to int in range. Example: a count of 5 with 3 bytes remaining throws
            // DeviceException, and DeserializeInternal passes that through unwrapped.
            var remaining = Math.Max(0, rawData.Length - offset);
            if (count > (ulong)remaining)
            {
                throw new Api.Exceptions.DeviceException(PluginResources.WrongFmResponseFormat);
            }

            var length = (int) count;

            var type = fieldInfo.FieldType.GetElementType();
            var result = Array.CreateInstance(type, length);
            for (var i = 0; i < length; i++)
            {
                // Element types need a parameterless constructor, and each element is parsed from
                // the bytes after the previous one.
                var item = Activator.CreateInstance(type);
                offset += FmSerializer.DeserializeInternal(type, item, rawData.Skip(offset));
                result.SetValue(item, i);
            }

            fieldInfo.SetValue(obj, result);

            return offset;
        }

        private static int DeserializeFmPacket(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            // The nested packet receives all remaining bytes and reports how many it used, which
            // becomes this field's length.
            var result = Activator.CreateInstance(fieldInfo.FieldType);
            var actualLength = FmSerializer.DeserializeInternal(fieldInfo.FieldType, result, data);
            fieldInfo.SetValue(obj, result);

            return actualLength;
        }

        private static int DeserializeByte(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            // A Length of 0 means the natural width: 1 for byte, 2 for ushort, 4 for uint and 8
            // for ulong in these handlers. A non-zero Length reads that many bytes, and the
            // returned count is always that length.
            var length = attr.Length != 0 ? attr.Length : 1;
            var result = (byte) CommonUtils.DeserializeNumber(data, length);

            fieldInfo.SetValue(obj, result);

            return length;
        }

        private static int DeserializeUShort(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            var length = attr.Length != 0 ? attr.Length : 2;
            var result = (ushort)CommonUtils.DeserializeNumber(data, length);

            fieldInfo.SetValue(obj, result);

            return length;
        }

        private static int DeserializeUInt(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            var length = attr.Length != 0 ? attr.Length : 4;
            var result = (uint)CommonUtils.DeserializeNumber(data, length);

            fieldInfo.SetValue(obj, result);

            return length;
        }

        private static int DeserializeULong(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            var length = attr.Length != 0 ? attr.Length : 8;
            var result = CommonUtils.DeserializeNumber(data, length);

            fieldInfo.SetValue(obj, result);

            return length;
        }

        /// <summary>
        /// Always consumes six bytes, and all zeros give null, matching what a null value writes.
        /// An impossible value such as month 13 throws ArgumentOutOfRangeException, which is caught
        /// as ArgumentException and stored as null. Fewer than six bytes with any non-zero byte
        /// throws IndexOutOfRangeException, which DeserializeInternal wraps.
        /// </summary>
        private static int DeserializeDateTime(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            var nums = data.Take(6).ToArray();
            DateTime? result;
            try
            {
                result = nums.Any(item => item != 0)
                    ? new DateTime(2000 + nums[0], nums[1], nums[2], nums[3], nums[4], nums[5])
                    : (DateTime?)null;
            }
            catch (ArgumentException)
            {
                result = null;
            }

            fieldInfo.SetValue(obj, result);

            return 6;
        }

        private static int DeserializeBool(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, object obj, IEnumerable<byte> data)
        {
            // First throws on empty input, which DeserializeInternal turns into a DeviceException;
            // any non-zero byte reads as true.
            var result = data.First() != 0;
            fieldInfo.SetValue(obj, result);

            return 1;
        }

        /// <summary>
        /// Holds one serializable field with its attribute and the handler pair chosen for its
        /// type; DeserializeHandler is null for decimal fields.
        /// </summary>
        public sealed class ProcessedFieldInfo
        {
            public readonly System.Reflection.FieldInfo FieldInfo;

            public readonly FmFieldAttribute FieldAttribute;

            public readonly FieldSerializeHandler SerializeHandler;

            public readonly FieldDeserializeHandler DeserializeHandler;

            public ProcessedFieldInfo(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute fieldAttribute, FieldSerializeHandler serializeHandler, FieldDeserializeHandler deserializeHandler, Type elementType)
            {
                FieldInfo = fieldInfo;
                FieldAttribute = fieldAttribute;
                SerializeHandler = serializeHandler;
                DeserializeHandler = deserializeHandler;
            }
        }

        /// <summary>
        /// Holds the cached layout of one packet type: its packet attribute and its fields, already
        /// sorted into wire order.
        /// </summary>
        private sealed class ProcessedSerializationInfo
        {
            public readonly FmPacketAttribute PacketAttribute;

            public readonly ProcessedFieldInfo[] Fields;

            public ProcessedSerializationInfo(FmPacketAttribute packetAttribute, ProcessedFieldInfo[] fields)
            {
                PacketAttribute = packetAttribute;
                Fields = fields;
            }
        }

        /// <summary>
        /// Returns the bytes for one field value; the attribute supplies length, prefix, precision
        /// and encoding settings.
        /// </summary>
        public delegate IEnumerable<byte> FieldSerializeHandler(FmFieldAttribute attr, Object value);
        
        /// <summary>
        /// Sets the field on obj from data that starts at the field's first byte, and returns the
        /// bytes consumed so the caller can advance its offset.
        /// </summary>
        public delegate int FieldDeserializeHandler(System.Reflection.FieldInfo fieldInfo, FmFieldAttribute attr, Object obj, IEnumerable<byte> value);

        /// <summary>
        /// Keyed by the exact runtime type, so a subclass gets its own entry.
        /// </summary>
        private static readonly Dictionary<Type, ProcessedSerializationInfo> SerializeInfoDict = new Dictionary<Type, ProcessedSerializationInfo>();
    }
}
