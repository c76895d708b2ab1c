/*
 * Checks how EntitiesAdapter turns a cheque task into fiscal-module transactions and sale lines.
 * Money is in whole units on the task and in hundredths on the results. The sale tests cover the
 * order of cash and card transactions, change taken out of cash, VAT shared by payment, where the
 * receipt is kept, refunds, and cheques with one kind of payment; the last test covers how a
 * line's price and amount are chosen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage;
using Xunit;

namespace UzFiscalModule.Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// Both lines total 180 with VAT 12 + 6 = 18, a tenth of the total, so each transaction's
        /// VAT comes out as a tenth of its sum.
        /// </summary>
        private static ChequeTask Task(bool isRefund, decimal cash, params decimal[] cards) => new ChequeTask
        {
            IsRefund = isRefund,
            Sales = new List<ChequeSale>
            {
                new ChequeSale {Name = "Плов", Price = 90, Amount = 1, Sum = 90, Vat = 12},
                new ChequeSale {Name = "Чай", Price = 45, Amount = 2, Sum = 90, Vat = 6},
            },
            CashPayment = cash,
            CardPayments = cards.Select(sum => new ChequeCardPayment {Name = "Humo", Sum = sum}).ToList()
        };

        [Fact]
        public void CreateTransactionsPutsCashFirstTakesChangeOutOfCashAndSplitsVat()
        {
            // 150 cash plus 50 card pays 180 with 20 change, taken off cash: 130 and 50, or 13000
            // and 5000 in hundredths, with VAT 18 × 130 / 180 = 13 and 18 × 50 / 180 = 5.
            var transactions = EntitiesAdapter.CreateTransactions(Task(false, 150, 50), FmDetailLevel.Detailed);

            Assert.Equal(new[] {FmTransactionType.CashSale, FmTransactionType.NonCashSale}, transactions.Select(t => t.FmTransactionType).ToArray());
            Assert.Equal(new[] {13000L, 5000L}, transactions.Select(t => t.Sum));
            Assert.Equal(new[] {1300L, 500L}, transactions.Select(t => t.VatSum));
            Assert.Equal(new[] {true, false}, transactions.Select(t => t.IsReceiptPresent));
            Assert.All(transactions, t => Assert.Equal((byte) FmDetailLevel.Detailed, t.FmDetailLevel));
            // Only the cash transaction carries the receipt, yet both hold the same array, and the
            // card transaction keeps its SHA-1 hash.
            Assert.Same(transactions[0].ReceiptText, transactions[1].ReceiptText);
            using (var sha1 = SHA1.Create())
                Assert.Equal(sha1.ComputeHash(transactions[0].ReceiptText), transactions[1].ReceiptTextSha1);
        }

        [Fact]
        public void CreateTransactionsForRefundsCashOnlyAndAllCardCheques()
        {
            var refund = EntitiesAdapter.CreateTransactions(Task(true, 100, 80), FmDetailLevel.Normal);
            Assert.Equal(new[] {FmTransactionType.CashRefund, FmTransactionType.NonCashRefund}, refund.Select(t => t.FmTransactionType).ToArray());

            var cashOnly = EntitiesAdapter.CreateTransactions(Task(false, 200), FmDetailLevel.Normal).Single();
            Assert.Equal(FmTransactionType.CashSale, cashOnly.FmTransactionType);
            Assert.Equal(18000L, cashOnly.Sum);
            Assert.Equal(1800L, cashOnly.VatSum);

            // With no cash, no cash transaction is made and each card payment keeps its own sum.
            var allCard = EntitiesAdapter.CreateTransactions(Task(false, 0, 100, 80), FmDetailLevel.Normal);
            Assert.Equal(new[] {FmTransactionType.NonCashSale, FmTransactionType.NonCashSale}, allCard.Select(t => t.FmTransactionType).ToArray());
            Assert.Equal(new[] {10000L, 8000L}, allCard.Select(t => t.Sum));
        }

        [Fact]
        public void CreateFmChequeSaleDataFallsBackToThePriceOfTheSumAndThenToAmountOne()
        {
            var exact = EntitiesAdapter.CreateFmChequeSaleData(new ChequeSale {Name = "Чай", Code = "2", Price = 10, Amount = 3, Sum = 30});
            Assert.Equal((1000ul, 3m), (exact.Price, exact.Amount));

            // Sum 27 over amount 3 is 9 a unit, so the price becomes 900 and the amount stays 3.
            var discounted = EntitiesAdapter.CreateFmChequeSaleData(new ChequeSale {Price = 10, Amount = 3, Sum = 27});
            Assert.Equal((900ul, 3m), (discounted.Price, discounted.Amount));

            // 29.99 / 3 is not a whole number of hundredths, so the whole sum becomes the price of
            // one unit.
            var uneven = EntitiesAdapter.CreateFmChequeSaleData(new ChequeSale {Price = 10, Amount = 3, Sum = 29.99m});
            Assert.Equal((2999ul, 1m), (uneven.Price, uneven.Amount));
        }
    }
}
