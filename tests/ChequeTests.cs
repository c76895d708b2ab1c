/*
 * Runs UzCashRegister.DoCheque end to end through the Rig helper, which supplies a device, a
 * simulated card and a storage database. The tests check that each payment becomes a stored
 * transaction registered on the card and printed, and that a repeated cheque reuses what is
 * stored. They also cover the simple detail level, storage lagging behind the card, a card that
 * refuses or answers late, and a transaction found still Registering at start.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage;
using Xunit;

namespace UzFiscalModule.Tests
{
    public class ChequeTests
    {
        [Fact]
        public void DoChequeRegistersEachPaymentAndPrintsTheReceipt()
        {
            using (var rig = new Rig())
            {
                var task = Rig.Sale();
                // The predicate holds once "PrintCheque completed." has appeared at least twice,
                // since only then does the split give more than two parts.
                var log = Rig.CaptureLog(() =>
                {
                    var result = rig.Device.DoCheque(task, null);
                    Assert.Equal("1001", result.SerialNumber);
                    // The document number is the card's last transaction number; the cash and card
                    // payments were registered as 1 and 2.
                    Assert.Equal(2, result.DocumentNumber);
                }, text => text.Split(new[] {"PrintCheque completed."}, StringSplitOptions.None).Length > 2);

                using (var storage = new TransactionStorage(rig.Storage))
                {
                    var transactions = storage.Get(task.OrderId, false, false).OrderBy(t => t.Id).ToArray();
                    Assert.Equal(new[] {FmTransactionType.CashSale, FmTransactionType.NonCashSale}, transactions.Select(t => t.FmTransactionType).ToArray());
                    // The sale of 95000, after a 5000 discount, is paid 55000 cash and 40000 by
                    // card; storage keeps the sums in hundredths.
                    Assert.Equal(new[] {5500000L, 4000000L}, transactions.Select(t => t.Sum));
                    Assert.All(transactions, t => Assert.Equal(RegistrationInFmStatus.Registered, t.RegistrationInFmStatus));
                    // Normal detail level: totals only.
                    Assert.All(transactions, t => Assert.Equal(19, t.FmApduRequestData.Length));
                    Assert.Equal(new[] {1, 2}, transactions.Select(t => t.FmTransactionNumber));
                }

                // Only the text after the receipt's print marker is searched for the receipt
                // parts, while the payment lines below are matched against the whole log.
                var receipt = log.Substring(log.IndexOf("PRINT receipt", StringComparison.Ordinal));
                foreach (var part in new[] {"<center>" + Rig.Text("OrderPaymentReceipt"), "13.12.2026 12:00", string.Format(Rig.Text("BillHeaderWaiterPattern"), "Азиз"),
                    string.Format(Rig.Text("GuestsPattern"), 2), "<ct>Плов</ct>", "90000.00", "<ct>-5000.00</ct>", Rig.Text("VatSum"), "95000.00", "<qrcode>"})
                    Assert.Contains(part, receipt);
                Assert.Contains($"left=\"{Rig.Text("Cash")}\" right=\"55000.00\"", log);
                Assert.Contains("left=\"Humo\" right=\"40000.00\"", log);

                // The same cheque again: the stored transactions are reused, nothing is registered twice.
                Assert.Equal(2, rig.Device.DoCheque(task, null).DocumentNumber);
                // The repeated cheque left the card's last transaction number at 2.
                Assert.Equal(2u, Rig.ModuleInfo().LastTransactionNumber);

                // Turned into a full cash refund of 95000, the task registers one more
                // transaction, number 3.
                task.IsRefund = true;
                task.CardPayments.Clear();
                task.CashPayment = 95000;
                Assert.Equal(3, rig.Device.DoCheque(task, null).DocumentNumber);
                // With true as the third argument the lookup gives the order's refund side: a
                // single CashRefund.
                using (var storage = new TransactionStorage(rig.Storage))
                    Assert.Equal(FmTransactionType.CashRefund, storage.Get(task.OrderId, false, true).Single().FmTransactionType);
            }
        }

        [Fact]
        public void SimpleLevelRegistersTheReceiptHashAndAMissingOrderPrintsNothing()
        {
            using (var rig = new Rig("simple"))
            {
                // The order is not added, so nothing is printed, yet the payment is still
                // registered.
                var task = Rig.Sale(addOrder: false);
                task.CardPayments.Clear();
                task.CashPayment = 95000;
                var log = Rig.CaptureLog(() => rig.Device.DoCheque(task, null));

                Assert.Contains($"Order id={task.OrderId} not found", log);
                Assert.DoesNotContain("PrintCheque", log);
                using (var storage = new TransactionStorage(rig.Storage))
                {
                    var transaction = storage.Get(task.OrderId, false, false).Single();
                    // At this level the request has P1 = 1 and its data goes past the 19 bytes of
                    // the normal level: the byte at index 19 holds 1 and the bytes from index 20
                    // hold the SHA-1 hash of the receipt text.
                    Assert.Equal(1, transaction.FmApduRequestP1);
                    using (var sha1 = SHA1.Create())
                        Assert.Equal(sha1.ComputeHash(transaction.ReceiptText), transaction.FmApduRequestData.Skip(20).ToArray());
                    Assert.Equal(1, transaction.FmApduRequestData[19]);
                    Assert.Equal(RegistrationInFmStatus.Registered, transaction.RegistrationInFmStatus);
                }
            }
        }

        [Fact]
        public void ASaleIsRefusedWhenStorageMissesTheCardsLastTransaction()
        {
            using (var rig = new Rig(start: false))
            {
                // The card gets a transaction storage never saw; start fills in the session, but
                // the sale is refused because storage lacks the card's last transaction.
                Rig.RegisterOnCard(5000);
                rig.Device.Start();
                var error = Assert.Throws<DeviceException>(() => rig.Device.DoCheque(Rig.Sale(), null));
                Assert.Equal(Rig.Text("ErrorStorageDataMissing"), error.Message);
            }
        }

        [Fact]
        public void ARefusedRegistrationReachesTheCashierAndRemovesTheOrdersTransactions()
        {
            // The card set up with maxSum 100000 answers this sale with FmWrongAmount, which
            // reaches the cashier as the code and its text.
            using (var rig = new Rig(maxSum: 100000))
            {
                var task = Rig.Sale();
                var error = Assert.Throws<DeviceException>(() => rig.Device.DoCheque(task, null));
                Assert.Equal(string.Format(Rig.Text("ErrorFmInstructionMessageFormat"), FmInstructionErrorCode.FmWrongAmount, Rig.Text("FmError_WrongAmount")), error.Message);
                // The failure removes every transaction of the order from storage, and the card's
                // last transaction number stays 0.
                using (var storage = new TransactionStorage(rig.Storage))
                    Assert.Empty(storage.Get(task.OrderId, false, false));
                Assert.Equal(0u, Rig.ModuleInfo().LastTransactionNumber);
            }
        }

        [Fact]
        public void AChequeNotRegisteredInTimeFailsWithItsMessage()
        {
            using (var rig = new Rig())
            {
                var task = Rig.Sale();
                // The card answers the registration later than the cheque waits.
                var registration = (RecurringAction<Transaction, FmTransactionResponse>) typeof(UzCashRegister)
                    .GetField("recurringRegisterTransaction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rig.Device);
                var answer = new ManualResetEvent(false);
                // The handler holds each selected transaction up to 30 s until answer is set and
                // passes at once when nothing is selected, so the cheque's own wait runs out
                // first.
                registration.OnSelected += transaction => answer.WaitOne(transaction == null ? 0 : 30000);
                var error = Assert.Throws<DeviceException>(() => rig.Device.DoCheque(task, null));
                Assert.Equal(Rig.Text("ErrorRegisterTransactionTimeout"), error.Message);
                // Releasing the handler lets the held registrations finish; WaitFor then polls
                // until all of the order's transactions are Registered, so the timeout did not
                // drop them.
                answer.Set();
                using (var storage = new TransactionStorage(rig.Storage))
                    Rig.WaitFor(() => storage.Get(task.OrderId, false, false).All(t => t.RegistrationInFmStatus == RegistrationInFmStatus.Registered));
            }
        }

        /// <summary>
        /// A transaction left Registering, with the card's last transaction number saved before it
        /// was sent: registered when the card holds it as the next one, sent again when the card
        /// still has the number before, refused when storage and card disagree.
        /// </summary>
        [Theory]
        [InlineData(2, 1, RegistrationInFmStatus.Registered, 2u)]
        [InlineData(1, 1, RegistrationInFmStatus.Registered, 2u)]
        [InlineData(1, 5, RegistrationInFmStatus.Registering, 1u)]
        public void ATransactionLeftRegisteringIsCheckedAgainstTheCard(int onCard, int numberBefore, RegistrationInFmStatus status, uint lastOnCard)
        {
            using (var rig = new Rig(start: false))
            {
                // Each RegisterOnCard moves the card's last transaction number on by one, so
                // onCard is that number when the device starts.
                for (var i = 0; i < onCard; i++)
                    Rig.RegisterOnCard(70000);
                Transaction transaction;
                using (var storage = new TransactionStorage(rig.Storage))
                {
                    // The transaction records the card's last number as numberBefore: card 2 and
                    // numberBefore 1 means it is already there; 1 and 1 means it is sent again and
                    // the card goes to 2; 1 and 5 disagree, so nothing changes.
                    transaction = new Transaction
                    {
                        OrderId = Guid.NewGuid(), PaymentName = "Наличные", FmTransactionType = FmTransactionType.CashSale, Sum = 70000,
                        DateTime = DateTime.Now, FmDetailLevel = (byte) FmDetailLevel.Normal, IsReceiptPresent = true,
                        ReceiptText = new byte[0], ReceiptTextSha1 = new byte[20],
                        RegistrationInFmStatus = RegistrationInFmStatus.Registering, TransactionNumberBefore = numberBefore, SessionNumberBefore = 1
                    };
                    storage.Insert(new[] {transaction});
                }
                rig.Device.Start();
                using (var storage = new TransactionStorage(rig.Storage))
                {
                    // A status that changes is polled for; the unchanged one has nothing to wait
                    // on, so the test sleeps 2 s to give start time to act before checking.
                    if (status == RegistrationInFmStatus.Registered)
                        Rig.WaitFor(() => storage.Get(transaction.Id).RegistrationInFmStatus == status);
                    else
                        System.Threading.Thread.Sleep(2000);
                    Assert.Equal(status, storage.Get(transaction.Id).RegistrationInFmStatus);
                }
                Assert.Equal(lastOnCard, Rig.ModuleInfo().LastTransactionNumber);
            }
        }
    }
}
