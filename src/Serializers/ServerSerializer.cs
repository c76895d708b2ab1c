/*
 * Frames requests to the server as a sync byte, a four-byte length and the payload, and parses the
 * same frame from responses. When a response's declared length is too short to carry fiscal module
 * data, the result is a packet with an error code and empty Data instead.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers
{
    public class ServerPacket
    {
        /// <summary>
        /// Json.NET applies CommonUtils.ByteArrayHexConverter to the items of Data.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(CommonUtils.ByteArrayHexConverter))]
        public Byte[] Data;
    }

    public class ServerRequestPacket : ServerPacket
    {
    }
    
    public class ServerResponsePacket : ServerPacket
    {
        /// <summary>
        /// Set only when Deserialize meets a short response, and null otherwise.
        /// </summary>
        public ServerErrorCode? ErrorCode;
    }

    public static class ServerSerializer
    {
        internal const Byte SyncByte = 0x46; // 'F' с точки зрения фискальника

        public static Byte[] Serialize(ServerRequestPacket request)
        {
            if (request == null)
            {
                throw new ArgumentNullException();
            }

            // The length counts only Data, not the sync byte or the length itself; for example, 20
            // payload bytes give a 25-byte frame.
            var lenBytes = CommonUtils.SerializeNumber((ulong)request.Data.Length, 4, 4);
            var result = new[] { SyncByte }.Concat(lenBytes).Concat(request.Data).ToArray();

            return result;
        }

        public static ServerResponsePacket Deserialize(Byte[] data)
        {
            if (!data.Any() || data.First() != SyncByte || data.Length < 10) // 10 - минимальная длина ответа (только код ошибки)
            {
                throw new Api.Exceptions.DeviceException(PluginResources.WrongServerResponse);
            }
            
            // The length comes from bytes 1 to 4, and the payload starts at byte 5; Take cuts it
            // to whatever the buffer holds.
            var length = (int)CommonUtils.DeserializeNumber(data.Skip(1), 4);
            var resultData = data.Skip(1 + 4).Take(length).ToArray();

            if (length <= 6) //  6 - минимальная длина data фискальника (только код ошибки, длина и CRC)
            {
                // The error code is read from byte 9, the fifth payload byte, which the 10-byte
                // minimum guarantees exists. Example: a length of 6 covers payload bytes 5 to 10,
                // with the code at index 9.
                return new ServerResponsePacket { Data = new Byte[0], ErrorCode = (ServerErrorCode?)data[1 + 4 + 4] };
            }
            return new ServerResponsePacket { Data = resultData };
        }
    }
}
