/*
 * Exercises TransactionStorage against a real database file in a fresh temp folder. The tests
 * insert, find, update and delete transactions and sessions, reopen the same file, and back up and
 * remove a finished session while pruning old archives.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage;
using Xunit;

namespace UzFiscalModule.Tests
{
    public class StorageTests
    {
        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "uzfm-storage-" + Guid.NewGuid().ToString("N"));

        private static Transaction NewTransaction(Guid orderId, FmTransactionType type) => new Transaction
        {
            OrderId = orderId, FmTransactionType = type, PaymentName = "Наличные", Sum = 150000, VatSum = 1200,
            DateTime = DateTime.Now, ReceiptText = new byte[] {1, 2, 3}, ReceiptTextSha1 = new byte[20], FmDetailLevel = 1
        };

        [Fact]
        public void StoresFindsUpdatesAndDeletesTransactionsAndSessions()
        {
            var folder = NewFolder();
            var orderId = Guid.NewGuid();
            var sale = NewTransaction(orderId, FmTransactionType.CashSale);
            var refund = NewTransaction(orderId, FmTransactionType.NonCashRefund);
            using (var storage = new TransactionStorage(folder))
            {
                Assert.True(File.Exists(storage.DatabaseFileFullPath));
                storage.Insert(new[] {sale, refund});
                // Insert fills in the ids on the caller's own objects, so IsNew turns false on
                // this instance.
                Assert.False(sale.IsNew());
                // Assert.Throws matches the exact type, so a second insert of a saved transaction
                // has to throw a plain Exception, not a subclass of it.
                Assert.Throws<Exception>(() => storage.Insert(new[] {sale}));
                Assert.Equal(sale.Id, storage.GetFirstTransactionToRegister().Id);
                Assert.Equal(sale.Id, storage.Get(orderId, false, false).Single().Id);
                // With the same order id, the second flag picks the refund instead of the sale.
                Assert.Equal(refund.Id, storage.Get(orderId, false, true).Single().Id);

                storage.Update(sale, item =>
                {
                    item.RegistrationInFmStatus = RegistrationInFmStatus.Registered;
                    item.FmDeviceNumber = 1001;
                    item.FmSessionNumber = 1;
                });
                // Marking the sale Registered takes it out of the register queue and puts it into
                // the upload queue for device 1001, session 1.
                Assert.Equal(refund.Id, storage.GetFirstTransactionToRegister().Id);
                Assert.Equal(sale.Id, storage.GetFirstTransactionToUpload(1001, 1).Id);
                storage.Delete(refund);
                // Ids with no row are skipped, so the deleted refund's id yields nothing.
                Assert.Equal(new[] {sale.Id}, storage.Get(new[] {sale.Id, refund.Id}).Select(t => t.Id));

                var session = new Session(1001, 1, false, RegistrationInFmStatus.NotRegistered, DateTime.Now, false, false);
                storage.Insert(session);
                // Unlike transactions, a repeated session insert is reported with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => storage.Insert(session));
                Assert.Null(storage.GetFirstSessionToClose());
                // A session only becomes a candidate to close after UpdateBeforeClose; the
                // reopened store shows that this update also set ZReportTaskReceived.
                storage.Update(session, EntitiesState.UpdateBeforeClose);
                Assert.Equal(session.Id, storage.GetFirstSessionToClose().Id);
                Assert.Equal(session.Id, storage.GetLastSession(1001).Id);
            }

            // The database that exists is opened again with what it holds.
            using (var storage = new TransactionStorage(folder))
            {
                // Opening the folder again reads the existing file rather than creating an empty
                // one, and byte arrays come back intact.
                var stored = storage.Get(sale.Id);
                Assert.Equal(new byte[] {1, 2, 3}, stored.ReceiptText);
                Assert.Equal(orderId, stored.OrderId);
                Assert.True(storage.GetSession(1001, 1).ZReportTaskReceived);
            }
        }

        [Fact]
        public void BackupAndRemoveSessionZipsTheDatabaseAndKeepsRecentAndUnparseableArchives()
        {
            var folder = NewFolder();
            using (var storage = new TransactionStorage(folder))
            {
                var registered = NewTransaction(Guid.NewGuid(), FmTransactionType.CashSale);
                var unregistered = NewTransaction(Guid.NewGuid(), FmTransactionType.CashSale);
                storage.Insert(new[] {registered, unregistered});
                storage.Update(registered, item =>
                {
                    item.RegistrationInFmStatus = RegistrationInFmStatus.Registered;
                    item.FmDeviceNumber = 1001;
                    item.FmSessionNumber = 3;
                });
                var session = new Session(1001, 3, true, RegistrationInFmStatus.Registered, DateTime.Now, true, true);
                storage.Insert(session);
                // Archive names carry a timestamp after Store.sdf.; one from 2020 and one 29 days
                // old lie on either side of the age limit, and a name with no timestamp tests the
                // parse failure.
                var old = Path.Combine(folder, "Store.sdf.2020-01-31_23-05-00_session_1.zip");
                var recent = Path.Combine(folder, $"Store.sdf.{DateTime.Now.AddDays(-29):yyyy-MM-dd_HH-mm-ss}_session_2.zip");
                var unparseable = Path.Combine(folder, "Store.sdf.yesterday.zip");
                foreach (var file in new[] {old, recent, unparseable})
                    File.WriteAllText(file, "");

                // Afterwards only the transactions tied to device 1001, session 3 are gone; the
                // unregistered one has no session number and stays.
                storage.BackupAndRemoveSession(session);

                Assert.Null(storage.GetSession(1001, 3));
                Assert.Null(storage.Get(registered.Id));
                Assert.NotNull(storage.Get(unregistered.Id));
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent) && File.Exists(unparseable));
                // Only the new archive ends in _session_3, and its Store.sdf entry has the length
                // of the database file as read after the call.
                var backup = Directory.GetFiles(folder, "Store.sdf.*_session_3.zip").Single();
                using (var zip = System.IO.Compression.ZipFile.OpenRead(backup))
                    Assert.Equal(new FileInfo(storage.DatabaseFileFullPath).Length, zip.GetEntry("Store.sdf").Length);
            }
        }
    }
}
