// Stand-in for the front program that loads the plug-in: its log, its operations and its
// integration services, reduced to the members the plug-in calls. The front program's part
// (the example, the tests) sets the data folder and adds orders.
using System;
using System.Collections.Concurrent;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api
{
    public static class PluginContext
    {
        public static PluginLog Log { get; } = new PluginLog();
        public static PluginOperations Operations { get; } = new PluginOperations();
        public static PluginIntegration Integration { get; } = new PluginIntegration();
    }

    /// <summary>One line per call, with its level, to the console.</summary>
    public sealed class PluginLog
    {
        private static void Write(string level, string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args));
    }

    public sealed class PluginOperations
    {
        private readonly ConcurrentDictionary<Guid, IOrder> orders = new ConcurrentDictionary<Guid, IOrder>();

        /// <summary>
        /// The front program's licence check. The stand-in has no licence to give, so every
        /// registration is refused.
        /// </summary>
        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
        {
            throw new LicenseRestrictionException($"No licence for the plug-in '{factory.CodeName}': the cash register is not registered.");
        }

        public PrinterRef TryGetReceiptChequePrinter(bool required) => new PrinterRef("receipt");

        /// <summary>Writes the document's markup to the console.</summary>
        public void Print(PrinterRef printer, Document document) => Console.WriteLine($"PRINT {printer.Name}:{Environment.NewLine}{document.Markup}");

        public IOrder TryGetOrderById(Guid orderId) => orders.TryGetValue(orderId, out var order) ? order : null;

        /// <summary>The front program's part adds the orders that its cheques belong to.</summary>
        public void AddOrder(IOrder order) => orders[order.Id] = order;
    }

    public sealed class PluginIntegration
    {
        /// <summary>Set by the front program's part.</summary>
        public string DataStorageDirectoryPath { get; set; }

        public string GetDataStorageDirectoryPath() => DataStorageDirectoryPath;
    }
}
