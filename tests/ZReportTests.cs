/*
 * Tests that a fiscal session can be closed in three ways: by a Z report, by the CloseSessionInFm
 * direct command in batch mode, or on restart after a close was cut short. Each way must leave no
 * session on the module and none in local storage. A shared helper waits for both conditions and
 * checks that the order's transactions are gone. Each test builds and disposes its own Rig.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage;
using Xunit;

namespace UzFiscalModule.Tests
{
    public class ZReportTests
    {
        private static void AssertSessionRemoved(Rig rig, Guid orderId)
        {
            // Waits until the module lists no sessions and a file matching
            // Store.sdf.*_session_1.zip exists in the storage folder.
            Rig.WaitFor(() => !Rig.ModuleInfo().Sessions.Any() && Directory.GetFiles(rig.Storage, "Store.sdf.*_session_1.zip").Any());
            using (var storage = new TransactionStorage(rig.Storage))
            {
                // 1001 matches the serial number the Z report is expected to return.
                Rig.WaitFor(() => storage.GetSession(1001, 1) == null);
                Assert.Empty(storage.Get(orderId, false, false));
            }
        }

        [Fact]
        public void DoZReportClosesUploadsAndRemovesTheSession()
        {
            using (var rig = new Rig())
            {
                var task = Rig.Sale(addOrder: false);
                rig.Device.DoCheque(task, null);
                var result = rig.Device.DoZReport("Кассир", "", false, null);
                Assert.Equal("1001", result.SerialNumber);
                AssertSessionRemoved(rig, task.OrderId);

                // With the session already closed, a second Z report must fail with the
                // FmError_SessionNotOpened text.
                var error = Assert.Throws<DeviceException>(() => rig.Device.DoZReport("Кассир", "", false, null));
                Assert.Equal(Rig.Text("FmError_SessionNotOpened"), error.Message);
            }
        }

        [Fact]
        public void CloseSessionInFmUploadsTheSessionWithItsTransactionsInBatchMode()
        {
            using (var rig = new Rig(batchMode: true))
            {
                var task = Rig.Sale(addOrder: false);
                rig.Device.DoCheque(task, null);
                // Capture ends at the database backup message, so the upload line must be logged
                // before it.
                var log = Rig.CaptureLog(() => rig.Device.DirectIo(new CommandExecute {Name = "CloseSessionInFm"}),
                    text => text.Contains("RemoveSession.Process - database backup"));
                Assert.Contains("UploadSession.Process - uploaded session.Id=1, number=1", log);
                AssertSessionRemoved(rig, task.OrderId);
            }
        }

        [Fact]
        public void ASessionCloseCutShortIsFoundClosedInTheCardAndNotClosedAgain()
        {
            using (var rig = new Rig(start: false))
            {
                Rig.RegisterOnCard(5000);
                rig.Device.Start();
                rig.Device.Stop();
                using (var storage = new TransactionStorage(rig.Storage))
                    storage.Update(storage.GetSession(1001, 1), EntitiesState.UpdateBeforeClose);
                using (var driver = new FmDriver {ReaderName = string.Empty})
                    driver.CloseBatch();

                var log = Rig.CaptureLog(() => rig.Device.Start(), text => text.Contains("RemoveSession.Process - database backup"));

                Assert.Contains("CloseSession.CheckDuplicate completed with result: isRegistered=True", log);
                // The restart must find the close already registered and must not call CloseBatch
                // again.
                Assert.DoesNotContain("FiscalModule.CloseBatch", log);
                Assert.False(Rig.ModuleInfo().Sessions.Any());
            }
        }
    }
}
