/*
 * Pins the byte layouts of both wire formats: the APDU built for a card request, the card's
 * module-info and receipt-registration answers, and the framed packets exchanged with the server.
 * Each test builds or parses bytes by hand and checks single fields, so a change of field order,
 * width or byte order in the serializers shows up here.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Xunit;

namespace UzFiscalModule.Tests
{
    public class SerializerTests
    {
        [Fact]
        public void FmSerializerWritesARequestWithItsApduHeader()
        {
            var request = new FmRegisterTransactionWithReceiptRequest
            {
                TransactionType = FmTransactionType.NonCashRefund, Sum = 0x0102030405, VatSum = 7,
                DateTime = new DateTime(2026, 12, 13, 18, 30, 5), IsReceiptPresent = true, ReceiptTextSha1 = Enumerable.Repeat((byte) 0xAB, 20).ToArray()
            };

            var apdu = FmSerializer.SerializeApdu(request);

            Assert.Equal(new byte[] {0x80, (byte) ApduInstruction.RegisterTransaction, 1, 0}, new[] {apdu.Cla, apdu.Ins, apdu.P1, apdu.P2});
            // Traced from the request: NonCashRefund is the byte 3, Sum 0x0102030405 fills six
            // big-endian bytes 0,1,2,3,4,5, VatSum 7 fills the next six, and the date runs
            // 26,12,13,18,30,5 with the year less 2000. Then comes 1 for the receipt flag and the
            // 20-byte hash.
            var expected = new byte[] {3, 0, 1, 2, 3, 4, 5, 0, 0, 0, 0, 0, 7, 26, 12, 13, 18, 30, 5, 1}
                .Concat(Enumerable.Repeat((byte) 0xAB, 20));
            Assert.Equal(expected, apdu.Data);
        }

        [Fact]
        public void FmSerializerReadsAModuleInfoAnswer()
        {
            // Numbers are big-endian: 0,0,3,0xE9 gives DeviceNumber 1001 and 0x27,0x10 gives
            // MaxSumm 10000, and the two 8-byte values are built with BitConverter and then
            // reversed into that order.
            var data = new byte[] {1, 2, 0, 0, 0x03, 0xE9, 1, 3, (byte) 'U', (byte) 'Z', (byte) '1', 0, 0, 0, 9, 0, 0, 0, 2}
                .Concat(new byte[] {0, 0, 0, 0, 0, 0, 0x27, 0x10, 0, 0, 0, 100, 0, 1})
                .Concat(new byte[] {2, 0, 0, 0, 1, 1, 0, 0, 0, 2, 0})
                .Concat(new byte[] {1, 1}).Concat(BitConverter.GetBytes(500UL).Reverse()).Concat(BitConverter.GetBytes(60UL).Reverse()).Concat(new byte[] {0, 0, 0, 4})
                .Concat(new byte[] {2}).ToArray();

            var info = FmSerializer.Deserialize<FmGetModuleInfoResponse>(data);

            Assert.Equal(1001u, info.DeviceNumber);
            Assert.Equal("UZ1", info.SerialNumber);
            Assert.Equal(9u, info.LastTransactionNumber);
            Assert.Equal(10000ul, info.MaxSumm);
            Assert.Equal(new[] {1u, 2u}, info.Sessions.Select(s => s.Number));
            Assert.Equal(2u, info.GetLastSession().Number);
            Assert.False(info.GetLastSession().IsClosed);
            Assert.Equal(FmTransactionType.NonCashSale, info.Totals.Single().TransactionType);
            Assert.Equal(500ul, info.Totals.Single().Sum);
            Assert.Equal(4u, info.Totals.Single().TransactionsCount);
            Assert.Equal(FmDetailLevel.Detailed, info.DetailLevel);
            // FmData keeps the whole answer as received, alongside the parsed fields.
            Assert.Equal(data, info.FmData);
            // A 20-byte prefix ends inside the fields, and this short answer is refused with a
            // DeviceException rather than read with default values.
            Assert.Throws<DeviceException>(() => FmSerializer.Deserialize<FmGetModuleInfoResponse>(data.Take(20)));
        }

        [Fact]
        public void FmSerializerReadsAReceiptRegistrationAnswerAtTheCardsOffsets()
        {
            var data = new byte[] {0, 0, 3, 233, 1, 0, 0, 0, 5, 0, 0, 0, 2, 0, 0, 0, 1, 3, 0, 0, 0, 0, 0x30, 0x39, 0, 0, 0, 0, 0, 7}
                .Concat(new byte[] {26, 12, 13, 18, 30, 5, 0, 0, 0, 1}).Concat(Enumerable.Repeat((byte) 0xAB, 20)).Concat(Enumerable.Repeat((byte) 0xCD, 128)).ToArray();

            var answer = FmSerializer.Deserialize<FmTransactionWithReceiptResponse>(data);

            Assert.Equal((5u, 1u, FmTransactionType.NonCashRefund), (answer.TransactionNumber, answer.ZReportNumber, answer.TransactionType));
            // Sum reads 0,0,0,0,0x30,0x39 as 12345, the same six-byte width that Sum has in the
            // request.
            Assert.Equal((12345ul, 7ul), (answer.Sum, answer.VatSum));
            Assert.Equal(new DateTime(2026, 12, 13, 18, 30, 5), answer.DateTime);
            Assert.True(answer.IsReceiptPresent);
            Assert.Equal(Enumerable.Repeat((byte) 0xAB, 20), answer.ReceiptSha1);
            Assert.Equal(Enumerable.Repeat((byte) 0xCD, 128), answer.Signature);
        }

        [Fact]
        public void ServerSerializerFramesRequestsAndReadsDataAndErrorReplies()
        {
            // A frame is the marker 0x46, a four-byte big-endian length and then the data, so
            // three data bytes give 0x46,0,0,0,3.
            Assert.Equal(new byte[] {0x46, 0, 0, 0, 3, 7, 8, 9}, ServerSerializer.Serialize(new ServerRequestPacket {Data = new byte[] {7, 8, 9}}));

            var data = ServerSerializer.Deserialize(new byte[] {0x46, 0, 0, 0, 7, 1, 2, 3, 4, 5, 6, 7});
            Assert.Null(data.ErrorCode);
            Assert.Equal(new byte[] {1, 2, 3, 4, 5, 6, 7}, data.Data);

            // This six-byte body is read as ServerBatchIsNotClosed with no data; UploadTests
            // expects real replies to be longer than six bytes.
            var error = ServerSerializer.Deserialize(new byte[] {0x46, 0, 0, 0, 6, 0, 0, 0, 0, 6, 0});
            Assert.Equal(ServerErrorCode.ServerBatchIsNotClosed, error.ErrorCode);
            Assert.Empty(error.Data);

            Assert.Equal(Rig.Text("WrongServerResponse"),
                Assert.Throws<DeviceException>(() => ServerSerializer.Deserialize(new byte[] {0x47, 0, 0, 0, 6, 0, 0, 0, 0, 6, 0})).Message);
            // A frame whose body is a single byte is rejected as well.
            Assert.Throws<DeviceException>(() => ServerSerializer.Deserialize(new byte[] {0x46, 0, 0, 0, 1, 0}));
        }
    }
}
