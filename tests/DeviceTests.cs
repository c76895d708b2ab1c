/*
 * Checks the UzCashRegister device apart from cheques: its Started and Stopped states, what start
 * copies from the card into storage, failures at start and on a device not started, the GetInfo
 * DirectIo command, status and report results, fixed capabilities and unsupported operations, and
 * how card status words become messages. Most tests build a Rig without starting it, so that
 * transactions can be put on the simulated card before the device first reads it.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage;
using Xunit;

namespace UzFiscalModule.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void StartStopSetupAndRemoveMoveTheDeviceThroughItsStates()
        {
            using (var rig = new Rig(start: false))
            {
                Assert.Equal(Rig.Text("Info_DeviceStoppedState"), rig.Device.GetDeviceInfo().Comment);
                rig.Device.Start();
                var info = rig.Device.GetDeviceInfo();
                Assert.Equal(State.Started, info.State);
                Assert.Equal(Rig.Text("Info_DeviceStartedState"), info.Comment);

                // Setup while started keeps the device started and keeps the very same settings
                // object.
                var newSettings = Rig.Settings(true, Rig.ServerPort.ToString());
                rig.Device.Setup(newSettings);
                Assert.Equal(State.Started, rig.Device.GetDeviceInfo().State);
                Assert.Same(newSettings, rig.Device.GetDeviceInfo().Settings);

                rig.Device.Stop();
                Assert.Equal(State.Stopped, rig.Device.GetDeviceInfo().State);
                // Setup while stopped does not start the device, and removing a started device
                // stops it.
                rig.Device.Setup(Rig.Settings(false, Rig.ServerPort.ToString()));
                Assert.Equal(State.Stopped, rig.Device.GetDeviceInfo().State);
                rig.Device.Start();
                rig.Device.RemoveDevice();
                Assert.Equal(State.Stopped, rig.Device.GetDeviceInfo().State);
            }
        }

        [Fact]
        public void StartFillsStorageWithTheModulesSessions()
        {
            using (var rig = new Rig(start: false))
            {
                Rig.RegisterOnCard(5000);
                rig.Device.Start();
                using (var storage = new TransactionStorage(rig.Storage))
                {
                    // Session 1 of module 1001 was written to storage by start from the card, with
                    // the one registered sale as Sum1.
                    var session = storage.GetSession(1001, 1);
                    Assert.False(session.IsClosed);
                    Assert.Equal((byte) FmDetailLevel.Normal, session.FmDetailLevel);
                    Assert.Equal(5000, session.Sum1);
                }
            }
        }

        [Fact]
        public void StartFailsOnAPortThatIsNotANumberAndWithNoCard()
        {
            using (var rig = new Rig(port: "80x", start: false))
            {
                // A port that does not parse as a number fails start with its own message and
                // leaves the device stopped.
                var error = Assert.Throws<DeviceException>(() => rig.Device.Start());
                Assert.Equal(string.Format(Rig.Text("InvalidPortNumberFormat"), "80x"), error.Message);
                Assert.Equal(State.Stopped, rig.Device.GetDeviceInfo().State);
            }
            using (var rig = new Rig(start: false, insertCard: false))
            {
                var error = Assert.Throws<DeviceException>(() => rig.Device.Start());
                // Without a card the error comes from the smart-card layer, and only the first 20
                // characters of its format are compared.
                Assert.StartsWith(Rig.Text("WinSCardErrorFormat").Substring(0, 20), error.Message);
                Assert.Equal(State.Stopped, rig.Device.GetDeviceInfo().State);

                // Each failed try releases the reader's context: a device or a driver that tries
                // again and again keeps no more handles open.
                var handles = Directory.GetFiles("/proc/self/fd").Length;
                // Counts the process's open descriptors on Linux through /proc/self/fd; ten failed
                // starts and ten failed driver connects may leave at most three more than before.
                using (var driver = new FmDriver {ReaderName = string.Empty})
                    for (var i = 0; i < 10; i++)
                    {
                        Assert.Throws<DeviceException>(() => rig.Device.Start());
                        Assert.Throws<DeviceException>(() => driver.Connect());
                    }
                Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, handles + 3);
            }
        }

        [Fact]
        public void EveryOperationOnADeviceNotStartedFails()
        {
            using (var rig = new Rig(start: false))
            {
                var device = rig.Device;
                var operations = new Action[]
                {
                    () => device.DoCheque(new ChequeTask(), null), () => device.GetCashRegisterData(),
                    () => device.DoZReport("", "", false, null), () => device.GetCashRegisterStatus(new[] {CashRegisterStatusField.SessionStatus}),
                    () => device.DoXReport("", "", null), () => device.PrintText(""), () => device.DoOpenSession("", "", null),
                    () => device.DoPayIn(1, new User(), null), () => device.DoPayOut(1, new User(), null),
                    () => device.OpenDrawer("", "", null), () => device.DirectIo(new CommandExecute {Name = "GetInfo"}),
                };
                // Each of these operations must fail with DeviceNotStartedException and the same
                // message.
                foreach (var operation in operations)
                    Assert.Equal(Rig.Text("ErrorDeviceNotStarted"), Assert.Throws<DeviceNotStartedException>(operation).Message);
            }
        }

        [Fact]
        public void GetInfoListsTheModuleAndEachSessionInTheCardAndInStorage()
        {
            using (var rig = new Rig(start: false))
            {
                // One sale on the card gives one open session, which GetInfo reports both as the
                // module's current session and in the session list.
                Rig.RegisterOnCard(5000);
                rig.Device.Start();
                var lines = rig.Device.DirectIo(new CommandExecute {Name = "GetInfo"}).Document.Lines;
                var expected = new[]
                {
                    string.Format(Rig.Text("GetInfoSerialNumberFormat"), rig.Card.Serial),
                    string.Format(Rig.Text("GetInfoDeviceNumberFormat"), 1001),
                    string.Format(Rig.Text("GetInfoFirmwareVersionFormat"), 1, 0),
                    string.Format(Rig.Text("GetInfoDetailLevelFormat"), "Обычный"),
                    string.Format(Rig.Text("GetInfoSessionsCountFormat"), 1),
                    string.Format(Rig.Text("GetInfoSessionStatusFormat"), Rig.Text("SessionOpened")),
                    Rig.Text("GetInfoLineDelimiter"),
                    string.Format(Rig.Text("GetInfoSessionNumberFormat"), 1),
                    string.Format(Rig.Text("GetInfoSessionStatusFormat"), Rig.Text("SessionOpened")),
                };
                // The first nine lines are fixed: serial, device number 1001, firmware 1 and 0,
                // detail level, session count and status, the delimiter, then session 1 and its
                // status; after them the open time starts with today's date, the upload status
                // says no, and the twelfth line is not checked.
                Assert.Equal(expected, lines.Take(9));
                Assert.StartsWith(string.Format(Rig.Text("GetInfoSessionOpenDateTimeFormat"), DateTime.Today.ToString("d")), lines[9]);
                Assert.Equal(string.Format(Rig.Text("GetInfoSessionUploadStatusFormat"), Rig.Text("StatusNo")), lines[10]);
                Assert.Equal(12, lines.Count);

                // Any other command name fails with a message that names it.
                var error = Assert.Throws<DeviceException>(() => rig.Device.DirectIo(new CommandExecute {Name = "Reboot"}));
                Assert.Equal(string.Format(Rig.Text("ErrorUnknownDirectIoCommand"), "Reboot"), error.Message);
            }
        }

        [Fact]
        public void StatusDataAndReportsAnswerFromTheCard()
        {
            using (var rig = new Rig(start: false))
            {
                var last = Rig.RegisterOnCard(5000);
                rig.Device.Start();
                // A card holding a registered sale reports session status 1; an empty card reports
                // 0, as the capabilities test shows.
                Assert.Equal(1, rig.Device.GetCashRegisterStatus(new[] {CashRegisterStatusField.SessionStatus}).SessionStatus);

                rig.Device.DoOpenSession("Кассир", "", null);
                // The data, the X report, pay in and pay out all answer from the card alike:
                // serial 1001, the card's last transaction number as document number, and no
                // session number.
                foreach (var result in new[]
                {
                    rig.Device.GetCashRegisterData(), rig.Device.DoXReport("Кассир", "", null),
                    rig.Device.DoPayIn(100, new User(), null), rig.Device.DoPayOut(100, new User(), null)
                })
                {
                    Assert.Equal("1001", result.SerialNumber);
                    Assert.Equal((int) last.TransactionNumber, result.DocumentNumber);
                    Assert.Null(result.SessionNumber);
                }
            }
        }

        [Fact]
        public void CapabilitiesAndWhatTheModuleDoesNotDo()
        {
            using (var rig = new Rig())
            {
                Assert.Equal(0, rig.Device.GetCashRegisterStatus(new[] {CashRegisterStatusField.SessionStatus}).SessionStatus);
                var query = rig.Device.GetQueryInfo();
                // Only these two DirectIo commands are offered, and the electronic journal cannot
                // be queried by last session.
                Assert.Equal(new[] {"GetInfo", "CloseSessionInFm"}, query.SupportedCommands.Select(c => c.Name));
                Assert.False(query.CapQueryElectronicJournalByLastSession);
                var parameters = rig.Device.GetCashRegisterDriverParameters();
                // Font 0 fits 42 characters and fonts 1 and 2 fit 21; QR codes print, cash is
                // zeroed on close and cancellation is not supported.
                Assert.Equal(new[] {42, 21, 21}, new[] {parameters.Font0Width, parameters.Font1Width, parameters.Font2Width});
                Assert.True(parameters.CanPrintQRCode && parameters.ZeroCashOnClose && !parameters.IsCancellationSupported);

                Assert.Equal(Rig.Text("ErrorBillNotSupported"), Assert.Throws<DeviceException>(() => rig.Device.DoBillCheque(new BillTask(), null)).Message);
                Assert.Equal(Rig.Text("ErrorCorrectionNotSupported"), Assert.Throws<DeviceException>(() => rig.Device.DoCorrection(new CorrectionTask(), null)).Message);
                // Printing text, opening the drawer and the customer display calls succeed but
                // leave the card untouched: the drawer reads as closed and the last transaction
                // number stays 0.
                rig.Device.PrintText("text");
                rig.Device.OpenDrawer("", "", null);
                Assert.False(rig.Device.IsDrawerOpened());
                rig.Device.CustomerDisplayIdle(TimeSpan.FromSeconds(1));
                rig.Device.CustomerDisplayText(new CustomerDisplayTextTask());
                Assert.Equal(0u, Rig.ModuleInfo().LastTransactionNumber);
            }
        }

        [Fact]
        public void CardStatusWordsReachTheCashierAsErrorCodesMessages()
        {
            // Talks to the simulated card through the driver alone, with no device or storage.
            using (new Card())
            using (var driver = new FmDriver {ReaderName = string.Empty})
            {
                // Asking for batch 99 makes the card answer with a status word that maps to
                // FmWrongBatchId and its own text.
                var error = Assert.Throws<DeviceException>(() => driver.GetBatch(new FmGetBatchRequest {Number = 99}));
                Assert.Equal(string.Format(Rig.Text("ErrorFmInstructionMessageFormat"), FmInstructionErrorCode.FmWrongBatchId, Rig.Text("FmError_WrongBatchId")), error.Message);
            }
            // A status word with no message of its own gets the generic code format, and the text
            // still contains the code as 6D00.
            var unmapped = Exceptions.ApduOperationException((FmInstructionErrorCode) 0x6D00);
            Assert.Equal(string.Format(Rig.Text("ErrorFmInstructionCodeFormat"), (FmInstructionErrorCode) 0x6D00), unmapped.Message);
            Assert.Contains("6D00", unmapped.Message);
        }
    }
}
