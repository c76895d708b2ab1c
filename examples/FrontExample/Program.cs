// The front program's part, and no more: it loads the plug-in (the licence stand-in refuses it),
// then, behind the refusal, creates the device as the front program would after a granted
// registration, and drives it with typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UzFiscalModuleDalvobex;

namespace FrontExample
{
    /// <summary>
    /// A console loop that stands in for the front program's side: it builds one device from the
    /// factory's default settings, reads commands one line at a time and passes each to the device.
    /// </summary>
    public static class Program
    {
        private const string Help = @"Commands:
  start | stop | remove | info                 the device's life cycle
  setup PORT [batch]                           new settings (server port, batch mode); restarts a running device
  cheque ITEM... [cash=SUM] [card=NAME:SUM]... a sale; ITEM is name:price:amount[:vat%]
  refund ITEM... [cash=SUM] [card=NAME:SUM]... a refund, the same way
  z | x | status | data                        Z report, X report, session status, cash register data
  directio NAME                                GetInfo, CloseSessionInFm
  query | params                               supported commands, driver parameters
  payin SUM | payout SUM | opensession
  print TEXT | drawer | isdrawer | bill | correction | display TEXT | idle
  help | quit";

        /// <summary>
        /// The first argument, if given, is the data folder; otherwise a folder "uzfm-example"
        /// under the temp path is used. The loop ends on "quit" or at end of input, then the device
        /// is stopped while the plug-in is still alive.
        /// </summary>
        public static int Main(string[] args)
        {
            // Set before the plug-in object and the device are created, so both see the folder
            // from their first call.
            PluginContext.Integration.DataStorageDirectoryPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "uzfm-example");
            // The plug-in is disposed when this block ends, after device.Stop() below.
            using (new UzbekistanPlugin())
            {
                // Behind the licence refusal: what the front program does with a registered factory.
                ICashRegisterFactory factory = new PluginFactory();
                var settings = factory.DefaultDeviceSettings;
                // The OFM_SERVER_PORT environment variable overrides the default port 17011; batch
                // mode starts off.
                SetServer(settings, Environment.GetEnvironmentVariable("OFM_SERVER_PORT") ?? "17011", false);
                // A new Guid on every run, so each run gives a device with a different id.
                var device = factory.Create(Guid.NewGuid(), settings);
                Console.WriteLine($"Device {device.DeviceName} ({device.DeviceId}). Type 'help' for the commands.");
                while (true)
                {
                    Console.Write("> ");
                    var line = Console.ReadLine();
                    // Null means input has ended, for example a redirected file ran out; "quit"
                    // counts only as the whole line once surrounding spaces are trimmed.
                    if (line == null || line.Trim() == "quit")
                        break;
                    // Only spaces separate words, and runs of spaces give no empty words, so
                    // "cheque  tea:2:1" still yields the two words "cheque" and "tea:2:1".
                    var words = line.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                        continue;
                    try
                    {
                        // The raw line goes along as well, because "print" needs its text with
                        // inner spaces kept.
                        Run(device, words[0], words.Skip(1).ToArray(), line);
                    }
                    catch (Exception ex)
                    {
                        // A failing command prints only its exception type and message, such as
                        // "FormatException: ...", and the loop waits for the next line.
                        Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
                    }
                }
                device.Stop();
            }
            return 0;
        }

        /// <summary>
        /// Single throws unless the list holds exactly one setting of that type and name, so
        /// settings passed here must carry all three names. The address is always 127.0.0.1.
        /// </summary>
        private static void SetServer(CashRegisterSettings settings, string port, bool batchMode)
        {
            settings.Settings.OfType<DeviceStringSetting>().Single(s => s.Name == "ServerAddress").Value = "127.0.0.1";
            settings.Settings.OfType<DeviceStringSetting>().Single(s => s.Name == "ServerPort").Value = port;
            settings.Settings.OfType<DeviceBooleanSetting>().Single(s => s.Name == "IsBatchMode").Value = batchMode;
        }

        /// <summary>
        /// The command word must match exactly, and it is case-sensitive; args holds the words
        /// after it.
        /// </summary>
        private static void Run(ICashRegister device, string command, string[] args, string line)
        {
            switch (command)
            {
                case "help": Console.WriteLine(Help); break;
                case "start": device.Start(); Show(device.GetDeviceInfo()); break;
                case "stop": device.Stop(); Show(device.GetDeviceInfo()); break;
                case "remove": device.RemoveDevice(); Show(device.GetDeviceInfo()); break;
                case "info": Show(device.GetDeviceInfo()); break;
                case "setup":
                    // The settings are rebuilt from the defaults, not from the device's current
                    // ones. A missing port becomes an empty string, and "batch" anywhere among the
                    // words turns batch mode on, e.g. "setup 17012 batch".
                    var settings = new PluginFactory().DefaultDeviceSettings;
                    SetServer(settings, args.FirstOrDefault() ?? "", args.Contains("batch"));
                    device.Setup(settings);
                    Show(device.GetDeviceInfo());
                    break;
                case "cheque":
                // The same parser serves both commands; only IsRefund differs. No view manager is
                // passed.
                case "refund": Show(device.DoCheque(Cheque(args, command == "refund"), null)); break;
                case "z": Show(device.DoZReport("Cashier", "", false, null)); break;
                case "x": Show(device.DoXReport("Cashier", "", null)); break;
                case "status":
                    // Only the session status is requested; 1 prints "open", and any other value,
                    // null included, prints "closed".
                    var status = device.GetCashRegisterStatus(new[] {CashRegisterStatusField.SessionStatus});
                    Console.WriteLine(status.SessionStatus == 1 ? "session open" : "session closed");
                    break;
                case "data": Show(device.GetCashRegisterData()); break;
                case "directio":
                    // A missing name is sent as an empty string; each line of the returned
                    // document is printed.
                    var result = device.DirectIo(new CommandExecute {Name = args.FirstOrDefault() ?? ""});
                    result.Document.Lines.ForEach(Console.WriteLine);
                    break;
                case "query":
                    foreach (var supported in device.GetQueryInfo().SupportedCommands)
                        Console.WriteLine($"{supported.Name}: {supported.Description}");
                    break;
                case "params": Show(device.GetCashRegisterDriverParameters()); break;
                // The sum uses a dot as decimal separator: "12.50" works, while "12,50" throws
                // FormatException. With no sum given, args[0] throws IndexOutOfRangeException;
                // both are reported by the loop.
                case "payin": Show(device.DoPayIn(decimal.Parse(args[0], CultureInfo.InvariantCulture), new User {Name = "Cashier"}, null)); break;
                case "payout": Show(device.DoPayOut(decimal.Parse(args[0], CultureInfo.InvariantCulture), new User {Name = "Cashier"}, null)); break;
                case "opensession": device.DoOpenSession("Cashier", "", null); Console.WriteLine("ok"); break;
                // The text is whatever follows the first space of the raw line: "print a  b"
                // prints "a  b". A bare "print" has no space, so IndexOf gives -1, the substring
                // starts at 0 and the word "print" itself is printed.
                case "print": device.PrintText(line.Substring(line.IndexOf(' ') + 1)); Console.WriteLine("ok"); break;
                case "drawer": device.OpenDrawer("Cashier", "", null); Console.WriteLine("ok"); break;
                case "isdrawer": Console.WriteLine(device.IsDrawerOpened() ? "drawer open" : "drawer closed"); break;
                // Bill, correction and display are sent as empty task objects; idle uses a fixed
                // 30 seconds.
                case "bill": Show(device.DoBillCheque(new BillTask(), null)); break;
                case "correction": device.DoCorrection(new CorrectionTask(), null); Console.WriteLine("ok"); break;
                case "display": device.CustomerDisplayText(new CustomerDisplayTextTask()); Console.WriteLine("ok"); break;
                case "idle": device.CustomerDisplayIdle(TimeSpan.FromSeconds(30)); Console.WriteLine("ok"); break;
                default: Console.WriteLine($"Unknown command '{command}'. Type 'help'."); break;
            }
        }

        /// <summary>The order is added to the front program, so that the receipt prints.</summary>
        private static ChequeTask Cheque(string[] args, bool isRefund)
        {
            // Each call gets a new order id. The order number 1, table "1" and the cashier name
            // are fixed.
            var task = new ChequeTask {OrderId = Guid.NewGuid(), IsRefund = isRefund, CashierName = "Cashier", OrderNumber = 1, TableNumber = "1", PrintVat = true};
            foreach (var arg in args)
            {
                // Both '=' and ':' split the word: "cash=5" gives cash,5; "card=Visa:20" gives
                // card,Visa,20; "tea:1.5:2:12" gives tea,1.5,2,12. So no name can contain either
                // sign.
                var parts = arg.Split(new[] {'=', ':'});
                // A repeated cash= keeps only the last sum, while each card= adds another card
                // payment.
                if (parts[0] == "cash")
                    task.CashPayment = Parse(parts[1]);
                else if (parts[0] == "card")
                    task.CardPayments.Add(new ChequeCardPayment {Name = parts[1], Sum = Parse(parts[2])});
                else
                {
                    // An item without a price or an amount throws IndexOutOfRangeException before
                    // any order is added.
                    var price = Parse(parts[1]);
                    var amount = Parse(parts[2]);
                    // Codes count up from 1 in the order the items appear. Sum is price times
                    // amount, so 1.5 × 2 gives 3. Vat is the optional fourth part, or 0.
                    task.Sales.Add(new ChequeSale
                    {
                        Name = parts[0], Code = (task.Sales.Count + 1).ToString(), Price = price, Amount = amount,
                        Sum = price * amount, Vat = parts.Length > 3 ? Parse(parts[3]) : 0m
                    });
                }
            }
            // The order is added under the task's own OrderId, and only after every argument has
            // parsed.
            PluginContext.Operations.AddOrder(new Order
            {
                Id = task.OrderId, OpenTime = DateTime.Now, Waiter = new User {Name = "Waiter"},
                Guests = new List<IUser> {new User {Name = "Guest"}}
            });
            return task;
        }

        /// <summary>
        /// Invariant culture, so the decimal separator is always a dot, whatever the machine's
        /// locale.
        /// </summary>
        private static decimal Parse(string value) => decimal.Parse(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Prints every public property as Name=value by reflection. A null value prints as nothing
        /// after "=", and DeviceSettings values print as "...". A null result throws
        /// NullReferenceException.
        /// </summary>
        private static void Show(object result)
        {
            Console.WriteLine(string.Join(", ", result.GetType().GetProperties()
                .Select(p => $"{p.Name}={(p.GetValue(result) is var value && value is DeviceSettings ? "..." : value)}")));
        }
    }
}
