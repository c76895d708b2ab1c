// Test helpers: the card stand-in as a process of the test's own, and the front program's part
// as the example does it (PluginFactory's default settings, pointed at the server stand-in).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UzFiscalModuleDalvobex;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UzFiscalModule.Tests
{
    public sealed class Card : IDisposable
    {
        /// <summary>
        /// Shared by all cards in the process and bumped atomically, so serials differ: the second
        /// card of process 4321 gets UZ-TEST-4321-2.
        /// </summary>
        private static int inserted;
        private readonly Process process;

        public string Serial { get; }

        /// <summary>Inserts a new card and waits until the reader answers with it.</summary>
        public Card(string detailLevel = "normal", long maxSum = 10000000000)
        {
            Serial = $"UZ-TEST-{Process.GetCurrentProcess().Id}-{Interlocked.Increment(ref inserted)}";
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(Rig.Root, "stubs", "fiscal-card", "card.py")}\" --detail-level {detailLevel} --serial {Serial} --max-sum {maxSum}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Redirected output and error are drained with empty handlers, because an unread pipe
            // can fill and stall the child process.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var deadline = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    // A call that throws is retried while the deadline lasts, and a module that
                    // answers with another serial keeps the loop going as well.
                    using (var driver = new FmDriver { ReaderName = string.Empty })
                        if (driver.GetModuleInfo().SerialNumber == Serial)
                            return;
                }
                catch (Exception) when (DateTime.Now < deadline)
                {
                }
                // Past the deadline a throwing call escapes with its own exception, since the
                // filter no longer matches; only a wrong or late serial reaches this
                // TimeoutException.
                if (DateTime.Now > deadline)
                    throw new TimeoutException("The card stand-in did not answer in the reader.");
                Thread.Sleep(200);
            }
        }

        /// <summary>Takes the card out of the reader.</summary>
        public void Dispose()
        {
            // Returning early on an exited process makes a second Dispose harmless, which Rig
            // relies on when insertCard is false and the card is disposed again at the end.
            if (process.HasExited)
                return;
            process.Kill();
            process.WaitForExit();
            Thread.Sleep(300);
        }
    }

    /// <summary>A till: a card in the reader, a storage folder and the device that PluginFactory creates.</summary>
    public sealed class Rig : IDisposable
    {
        /// <summary>
        /// Resolved once per run; the card script path is built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Read on each access: an unset variable gives 17011, and a non-numeric one makes
        /// int.Parse throw.
        /// </summary>
        public static int ServerPort => int.Parse(Environment.GetEnvironmentVariable("OFM_SERVER_PORT") ?? "17011");

        public Card Card { get; }
        public string Storage { get; }
        public UzCashRegister Device { get; }

        public Rig(string detailLevel = "normal", bool batchMode = false, string port = null, bool start = true, bool insertCard = true,
            long maxSum = 10000000000)
        {
            // The card is always started, and with insertCard false it is taken out at once, so
            // the device meets a reader with no card.
            Card = new Card(detailLevel, maxSum);
            if (!insertCard)
                Card.Dispose();
            Storage = Path.Combine(Path.GetTempPath(), "uzfm-test-" + Guid.NewGuid().ToString("N"));
            // This static context is shared by every test, and the factory creates Store.sdf in
            // this folder, so the folder has to be set before Create.
            PluginContext.Integration.DataStorageDirectoryPath = Storage;
            try
            {
                Device = (UzCashRegister) new PluginFactory().Create(Guid.NewGuid(), Settings(batchMode, port ?? ServerPort.ToString()));
                if (start)
                    Device.Start();
            }
            catch
            {
                // Without this the card process would outlive a failed Create or Start; the
                // original exception is then rethrown.
                Card.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Each Single throws if the named setting is missing or appears twice.
        /// </summary>
        public static CashRegisterSettings Settings(bool batchMode, string port)
        {
            var settings = new PluginFactory().DefaultDeviceSettings;
            settings.Settings.OfType<DeviceStringSetting>().Single(s => s.Name == "ServerAddress").Value = "127.0.0.1";
            settings.Settings.OfType<DeviceStringSetting>().Single(s => s.Name == "ServerPort").Value = port;
            settings.Settings.OfType<DeviceBooleanSetting>().Single(s => s.Name == "IsBatchMode").Value = batchMode;
            return settings;
        }

        /// <summary>Registers a transaction in the card past the device, as another till would.</summary>
        public static FmTransactionResponse RegisterOnCard(ulong sum, FmTransactionType type = FmTransactionType.CashSale)
        {
            // Registering through a separate driver moves the card's counters without any record
            // in the device's storage.
            using (var driver = new FmDriver {ReaderName = string.Empty})
                return driver.RegisterTransaction(new FmRegisterTransactionRequest {TransactionType = type, Sum = sum, DateTime = DateTime.Now});
        }

        /// <summary>A sale of two items, 95000.00 after a discount of 5000.00, with VAT rates 12 and 0, paid 60000.00 cash and 40000.00 by card.</summary>
        public static ChequeTask Sale(bool addOrder = true)
        {
            var task = new ChequeTask
            {
                OrderId = Guid.NewGuid(), CashierName = "Кассир", OrderNumber = 7, TableNumber = "3", PrintVat = true,
                Sales = new List<ChequeSale>
                {
                    new ChequeSale {Name = "Плов", Code = "1", Price = 45000, Amount = 2, Sum = 90000, Vat = 12},
                    new ChequeSale {Name = "Чай", Code = "2", Price = 5000, Amount = 1, Sum = 5000, Vat = 0},
                },
                DiscountSum = 5000,
                CashPayment = 60000,
                CardPayments = new List<ChequeCardPayment> {new ChequeCardPayment {Name = "Humo", Sum = 40000}}
            };
            // The Order gets the cheque's OrderId, so lookups of that id in
            // PluginContext.Operations find it; callers that pass false add no order.
            if (addOrder)
                PluginContext.Operations.AddOrder(new Order
                {
                    Id = task.OrderId, OpenTime = new DateTime(2026, 12, 13, 12, 0, 0), Waiter = new User {Name = "Азиз"},
                    Guests = new List<IUser> {new User {Name = "1"}, new User {Name = "2"}}
                });
            return task;
        }

        public static FmGetModuleInfoResponse ModuleInfo()
        {
            using (var driver = new FmDriver {ReaderName = string.Empty})
                return driver.GetModuleInfo();
        }

        /// <summary>The plug-in's own text of a resource, as the cashier sees it.</summary>
        public static string Text(string name) =>
            new ResourceManager("Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources.PluginResources", typeof(UzCashRegister).Assembly).GetString(name);

        /// <summary>What the plug-in logs while action runs, and after it until the log shows what until waits for.</summary>
        public static string CaptureLog(Action action, Func<string, bool> until = null)
        {
            // Console.Out is swapped for a synchronized writer because background actions can
            // write while until reads the text; finally restores the old writer even when the
            // action or the wait fails.
            var original = Console.Out;
            var log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                action();
                if (until != null)
                    WaitFor(() => until(log.ToString()));
            }
            finally
            {
                Console.SetOut(original);
            }
            // The text is read after the restore, so it covers the action and any wait but nothing
            // written later.
            return log.ToString();
        }

        /// <summary>Waits for what the background actions do.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the first sleep, so one already met returns at once;
            // otherwise it is polled every 100 ms and the assertion fails once the deadline
            // passes.
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "The background action did not finish in time.");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Device.Stop();
            // This returns at once when the constructor already removed the card.
            Card.Dispose();
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, which TrimEnd strips so that GetDirectoryName
            // climbs one level per step; at the file-system root it yields null and Path.Combine
            // throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "fiscal-card")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }
}
