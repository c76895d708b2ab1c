/*
 * Holds one TCP connection to HostAddress:HostPort and exchanges serialized request and response
 * packets over it. Connect must come before SendRequest. Both Connect and Disconnect return at
 * once when the client is already in the state they would produce. SendRequest writes the request,
 * reads one framed reply, deserializes and logs it, and throws if the reply carries an error code.
 * Argument, socket and IO failures are rethrown as DeviceException; during a request they also
 * disconnect. Any other exception propagates unchanged. Dispose only disconnects.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers
{
    public class OfmClientDriver : IDisposable
    {
        private TcpClient client;
        private NetworkStream stream;

        /// <summary>
        /// Milliseconds, so 20 seconds, applied to each blocking read of a response.
        /// </summary>
        private const int StreamReadTimeout = 20 * 1000;

        public string HostAddress { get; set; }

        public int HostPort { get; set; }

        public bool Connected { get; private set; }

        public virtual void Connect()
        {
            if (Connected)
            {
                return;
            }

            try
            {
                PluginContext.Log.Info($"OfmClient.Connecting to {HostAddress}:{HostPort}");
                // A null host or out-of-range port raises an ArgumentException subtype, which
                // IsNetworkException treats as a connection failure.
                client = new TcpClient(HostAddress, HostPort);
                stream = client.GetStream();
                Connected = true;
            }
            catch (Exception e)
            {
                if (!IsNetworkException(e))
                {
                    throw;
                }
                PluginContext.Log.Info("OfmClient failed to connect with error: " + e.Message);
                Disconnect();
                throw new DeviceException(PluginResources.ErrorServerConnectFormat, e.Message);
            }
            PluginContext.Log.Info("OfmClient.Connected");
        }

        public virtual void Disconnect()
        {
            if (!Connected)
            {
                return;
            }

            try
            {
                // Stream and client are closed in separate try blocks, so a network error on the
                // first still lets the second close and Connected reset.
                stream?.Close();
            }
            catch (Exception e)
            {
                if (!IsNetworkException(e))
                {
                    throw;
                }
            }

            try
            {
                client?.Close();
            }
            catch (Exception e)
            {
                if (!IsNetworkException(e))
                {
                    throw;
                }
            }

            Connected = false;
            PluginContext.Log.Info("OfmClient.Disconnected");
        }

        public virtual ServerResponsePacket SendRequest(ServerRequestPacket request)
        {
            if (!Connected)
            {
                throw new InvalidOperationException("Ofm client not connected");
            }

            try
            {
                PluginContext.Log.Info("OfmClient.Request=" + CommonUtils.SerializeJson(request));
                var requestBytes = ServerSerializer.Serialize(request);
                stream.Write(requestBytes, 0, requestBytes.Length);
                // When a read times out, NetworkStream raises an IOException, which the catch
                // below turns into a disconnect and a DeviceException.
                stream.ReadTimeout = StreamReadTimeout;
                // The whole frame is read, however it arrives: the sync byte and the 4-byte payload
                // length, then the payload. A reply without the sync byte goes to the deserializer as
                // it is, which refuses it.
                var header = Read(5);
                var length = header[0] == ServerSerializer.SyncByte ? (int)CommonUtils.DeserializeNumber(header.Skip(1), 4) : 0;
                // The deserializer receives header plus payload together; a payload length of 12
                // gives a 17-byte array.
                var responseBytes = header.Concat(Read(length)).ToArray();
                var response = ServerSerializer.Deserialize(responseBytes);
                PluginContext.Log.Info("OfmClient.Response=" + CommonUtils.SerializeJson(response));
                // Check throws a DeviceException, which is not a network exception, so a
                // server-reported error leaves the connection open.
                Check(response);
                return response;
            }
            catch (Exception e)
            {
                if (IsNetworkException(e))
                {
                    // After this, Connected is false and further SendRequest calls throw
                    // InvalidOperationException until Connect succeeds again.
                    Disconnect();
                    throw new DeviceException(PluginResources.ErrorServerRequestFormat, e.Message);
                }
                throw;
            }
        }

        public virtual void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Reads count bytes from the stream; a server that closes the connection first is a network
        /// error.
        /// </summary>
        private byte[] Read(int count)
        {
            // With count 0 the loop never runs and an empty array is returned; this is the path a
            // reply without the sync byte takes.
            var buffer = new byte[count];
            for (var offset = 0; offset < count;)
            {
                // Stream.Read may return fewer bytes than asked, so the offset advances until the
                // buffer is full.
                var numberOfBytesRead = stream.Read(buffer, offset, count - offset);
                if (numberOfBytesRead == 0)
                {
                    throw new System.IO.IOException("The server closed the connection");
                }
                offset += numberOfBytesRead;
            }
            return buffer;
        }

        private static bool IsNetworkException(Exception e)
        {
            return e is ArgumentException || e is SocketException || e is System.IO.IOException;
        }

        private static void Check(ServerResponsePacket response)
        {
            // A null ErrorCode means success; any value is mapped through
            // Exceptions.ServerOperationException.
            if (response.ErrorCode != null)
            {
                PluginContext.Log.Error($"Server returned error: {response.ErrorCode}");
                throw Exceptions.ServerOperationException(response.ErrorCode.Value);
            }
        }
    }
}
