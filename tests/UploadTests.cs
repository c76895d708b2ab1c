using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage;
using Xunit;

namespace UzFiscalModule.Tests
{
    public class UploadTests
    {
        [Fact]
        public void RegisteredTransactionsGoToTheServerWithTheReceiptTextAtDetailed()
        {
            using (var rig = new Rig("detailed"))
            {
                var task = Rig.Sale(addOrder: false);
                rig.Device.DoCheque(task, null);
                using (var storage = new TransactionStorage(rig.Storage))
                {
                    // Uploads finish in the background, so the test polls until every transaction
                    // of the order is marked as on the server.
                    Rig.WaitFor(() => storage.Get(task.OrderId, false, false).All(t => t.IsRegisteredOnServer));
                    var transactions = storage.Get(task.OrderId, false, false).OrderBy(t => t.Id).ToArray();
                    // At Detailed the first transaction by id sends its card answer followed by
                    // its receipt text, while the second sends only the card answer.
                    Assert.Equal(transactions[0].FmResponseData.Concat(transactions[0].ReceiptText), transactions[0].ServerRequestData);
                    Assert.Equal(transactions[1].FmResponseData, transactions[1].ServerRequestData);
                    // Every reply is longer than six bytes, so none of them has the length of the
                    // error reply in SerializerTests.
                    Assert.All(transactions, t => Assert.True(t.ServerResponseData.Length > 6));
                }
            }
        }

        [Theory]
        [InlineData("simple", false, "do not upload in simplified mode")]
        [InlineData("normal", true, "do not upload in batch mode")]
        public void NothingGoesSinglyAtSimpleOrInBatchMode(string detailLevel, bool batchMode, string reason)
        {
            using (var rig = new Rig(detailLevel, batchMode))
            {
                var task = Rig.Sale(addOrder: false);
                // The log is awaited for the line that names the reason, so the check below runs
                // only after the upload step has decided not to send.
                Rig.CaptureLog(() => rig.Device.DoCheque(task, null), log => log.Contains("UploadTransaction.Select - " + reason));
                using (var storage = new TransactionStorage(rig.Storage))
                    Assert.All(storage.Get(task.OrderId, false, false), t => Assert.False(t.IsRegisteredOnServer));
            }
        }

        [Fact]
        public void AServerThatCannotBeReachedFailsTheUpload()
        {
            using (var rig = new Rig(port: "1"))
            {
                var task = Rig.Sale(addOrder: false);
                var expected = string.Format(Rig.Text("ErrorServerConnectFormat"), "");
                var log = Rig.CaptureLog(() => rig.Device.DoCheque(task, null), text => text.Contains("Failed with error: " + expected));
                using (var storage = new TransactionStorage(rig.Storage))
                    Assert.All(storage.Get(task.OrderId, false, false), t => Assert.False(t.IsRegisteredOnServer));
                // The Select line with an id shows that a transaction was picked for upload before
                // the connection failed.
                Assert.Contains("UploadTransaction.Select - id=", log);
            }
        }

        [Fact]
        public void AServerErrorCodeReachesTheCashierAsErrorCodesMessage()
        {
            using (var client = new OfmClientDriver {HostAddress = "127.0.0.1", HostPort = Rig.ServerPort})
            {
                client.Connect();
                var error = Assert.Throws<DeviceException>(() => client.SendRequest(new ServerRequestPacket {Data = new byte[] {0, 0, 3, 233, 9, 0, 0, 0, 1, 0}}));
                Assert.Equal(string.Format(Rig.Text("ErrorServerReturnMessageFormat"), ServerErrorCode.ServerUnknownCommand, Rig.Text("ServerError_UnknownCommand")), error.Message);
                // An error reply leaves the connection open.
                Assert.True(client.Connected);
            }
            // A code with no text of its own falls back to the format that shows only the code.
            Assert.Equal(string.Format(Rig.Text("ErrorServerReturnCodeFormat"), (ServerErrorCode) 200),
                Exceptions.ServerOperationException((ServerErrorCode) 200).Message);
        }

        [Fact]
        public void AServerReplyInSeveralPiecesIsReadWhole()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var payload = Enumerable.Range(0, 1500).Select(i => (byte) i).ToArray();
            var server = Task.Run(() =>
            {
                using (var peer = listener.AcceptTcpClient())
                {
                    var stream = peer.GetStream();
                    stream.Read(new byte[64], 0, 64);
                    // The reply is framed with the request serializer, which SerializerTests shows
                    // uses the same marker and length header.
                    var frame = ServerSerializer.Serialize(new ServerRequestPacket {Data = payload});
                    // Sending 700 of the 1505 frame bytes, pausing and then sending the rest makes
                    // the client keep reading until the length in the header is met.
                    stream.Write(frame, 0, 700);
                    Thread.Sleep(300);
                    stream.Write(frame, 700, frame.Length - 700);
                    // Blocks until the client closes or sends, so the peer is not disposed before
                    // the client has read the whole reply.
                    stream.Read(new byte[1], 0, 1);
                }
            });
            using (var client = new OfmClientDriver {HostAddress = "127.0.0.1", HostPort = ((IPEndPoint) listener.LocalEndpoint).Port})
            {
                client.Connect();
                Assert.Equal(payload, client.SendRequest(new ServerRequestPacket {Data = new byte[] {1, 2, 3}}).Data);
            }
            // Wait rethrows any exception from the server task.
            server.Wait();
            listener.Stop();
        }

        [Fact]
        public void AFailedBackgroundActionIsRetriedLater()
        {
            var attempts = 0;
            var item = new Session();
            // The selector offers the item until two attempts have run and returns null after
            // that; the work throws on the first attempt only.
            using (var action = new RecurringAction<Session, int>(() => attempts < 2 ? item : null, source =>
            {
                if (++attempts == 1)
                    throw new DeviceException("no answer");
                return attempts;
            }, new object(), TimeSpan.FromMilliseconds(200)))
            {
                var succeeded = new ManualResetEvent(false);
                action.OnSucceded += (source, result) => succeeded.Set();
                // Wait passes the first attempt's exception to the caller, while the action tries
                // the item again after the 200 ms interval.
                Assert.Equal("no answer", Assert.Throws<DeviceException>(() => action.Wait(item, TimeSpan.FromSeconds(5))).Message);
                Assert.True(succeeded.WaitOne(TimeSpan.FromSeconds(5)));
                // There are exactly two attempts: once attempts reaches 2 the selector returns
                // null, so no third run happens.
                Assert.Equal(2, attempts);
            }
        }

        [Fact]
        public void TheBatchModeSessionRequestCarriesEachTransactionsAnswerAndReceipt()
        {
            var session = new Session {ClosingInFmStatus = RegistrationInFmStatus.Registered, FmSessionDataInBatchMode = new byte[] {1, 2, 3}};
            var normal = new Transaction
            {
                RegistrationInFmStatus = RegistrationInFmStatus.Registered, FmDetailLevel = (byte) FmDetailLevel.Normal, IsReceiptPresent = true,
                FmResponseData = Enumerable.Repeat((byte) 4, 167).ToArray(), ReceiptText = new byte[] {9}
            };
            var detailed = new Transaction
            {
                RegistrationInFmStatus = RegistrationInFmStatus.Registered, FmDetailLevel = (byte) FmDetailLevel.Detailed, IsReceiptPresent = true,
                FmResponseData = Enumerable.Repeat((byte) 5, 188).ToArray(), ReceiptText = new byte[] {6, 7}
            };

            var request = EntitiesAdapter.CreateUploadSessionInBatchModeRequest(session, new[] {normal, detailed});

            // Each card answer adds all but 128 of its bytes, 167 giving 39 and 188 giving 60;
            // only the Detailed transaction adds its receipt text, so the normal one's byte 9 is
            // absent.
            var expected = new byte[] {1, 2, 3}.Concat(Enumerable.Repeat((byte) 4, 39)).Concat(Enumerable.Repeat((byte) 5, 60)).Concat(new byte[] {6, 7});
            Assert.Equal(expected, request.Data);
            detailed.RegistrationInFmStatus = RegistrationInFmStatus.Registering;
            // Every transaction has to be Registered, and one still Registering makes the whole
            // request fail.
            Assert.Throws<InvalidOperationException>(() => EntitiesAdapter.CreateUploadSessionInBatchModeRequest(session, new[] {normal, detailed}));
            session.FmSessionDataInBatchMode = new byte[0];
            // Empty session data is refused the same way, and so is a session whose closing is not
            // Registered.
            Assert.Throws<InvalidOperationException>(() => EntitiesAdapter.CreateUploadSessionInBatchModeRequest(session, new[] {normal}));
            session.ClosingInFmStatus = RegistrationInFmStatus.Registering;
            Assert.Throws<InvalidOperationException>(() => EntitiesAdapter.CreateUploadSessionInBatchModeRequest(session, new[] {normal}));
        }
    }
}
