// Stand-in for the front program's plug-in API: the plain types that the plug-in reads or fills.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin { }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }
        public DeviceException(string format, params object[] args) : base(string.Format(format, args)) { }
    }

    public class DeviceNotStartedException : DeviceException
    {
        public DeviceNotStartedException(string message) : base(message) { }
    }
}

namespace Brarovo.Front.Api.Devices
{
    public interface ICashRegister
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        void RemoveDevice();
        DeviceInfo GetDeviceInfo();
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager);
        CashRegisterResult GetCashRegisterData();
        CashRegisterResult DoZReport(string cashierName, string cashierTaxpayerId, bool printEklzReport, IViewManager viewManager);
        CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields);
        CashRegisterResult DoXReport(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        void PrintText(string text);
        void DoOpenSession(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager);
        void OpenDrawer(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        bool IsDrawerOpened();
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(CommandExecute execute);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        void DoCorrection(CorrectionTask task, IViewManager viewManager);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
    }

    public interface ICashRegisterFactory
    {
        string CodeName { get; }
        /// <summary>The settings that a new device of this kind starts with.</summary>
        CashRegisterSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public enum State { Stopped, Starting, Started, Stopping }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? sessionNumber, string serialNumber,
            int? documentNumber, int? billNumber, int? chequeNumber, string message)
        {
            CashSum = cashSum; TotalIncomeSum = totalIncomeSum; SessionNumber = sessionNumber; SerialNumber = serialNumber;
            DocumentNumber = documentNumber; BillNumber = billNumber; ChequeNumber = chequeNumber; Message = message;
        }

        public decimal? CashSum { get; }
        public decimal? TotalIncomeSum { get; }
        public int? SessionNumber { get; }
        public string SerialNumber { get; }
        public int? DocumentNumber { get; }
        public int? BillNumber { get; }
        public int? ChequeNumber { get; }
        public string Message { get; }
    }

    public enum CashRegisterStatusField { SessionStatus }

    public class CashRegisterStatus
    {
        public int? SessionStatus { get; set; }
    }

    public class Document
    {
        public Document(List<string> lines) => Lines = lines;
        public List<string> Lines { get; }
    }

    public class DirectIoResult
    {
        public DirectIoResult(Document document, string message)
        {
            Document = document;
            Message = message;
        }

        public Document Document { get; }
        public string Message { get; }
    }

    public class SupportedCommand
    {
        public SupportedCommand(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }

    public class QueryInfoResult
    {
        public List<SupportedCommand> SupportedCommands { get; set; }
        public bool CapQueryElectronicJournalByLastSession { get; set; }
    }

    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
    }

    public class FiscalRegisterPaymentType { }

    public class FiscalRegisterTaxItem { }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public class DeviceSettings { }

    public class CashRegisterSettings : DeviceSettings
    {
        public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; } = new List<FiscalRegisterPaymentType>();
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; } = new List<FiscalRegisterTaxItem>();
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public DeviceNumberSetting Font0Width { get; set; }
    }

    public class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
    }

    public class DeviceBooleanSetting : DeviceSetting
    {
        public bool Value { get; set; }
    }

    public class DeviceNumberSetting : DeviceSetting { }

    public class DeviceCustomEnumSetting : DeviceSetting { }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public Guid? PrepaymentId { get; set; }
        public bool IsRefund { get; set; }
        public string CashierName { get; set; }
        public int OrderNumber { get; set; }
        public string TableNumber { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
        public decimal CashPayment { get; set; }
        public decimal PrepaymentSum { get; set; }
        public bool PrintVat { get; set; }
        public decimal DiscountSum { get; set; }
        public decimal IncreaseSum { get; set; }
    }

    public class ChequeSale
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
        public decimal? Vat { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
    }

    public class ChequeCardPayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
    }

    public class BillTask { }

    public class CorrectionTask { }

    public class CustomerDisplayTextTask { }

    public class CommandExecute
    {
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
    }

    public class User : IUser
    {
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        DateTime OpenTime { get; }
        IUser Waiter { get; }
        IReadOnlyList<IUser> Guests { get; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; }
        public DateTime OpenTime { get; set; }
        public IUser Waiter { get; set; }
        public IReadOnlyList<IUser> Guests { get; set; } = new List<IUser>();
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public class PrinterRef
    {
        public PrinterRef(string name) => Name = name;
        public string Name { get; }
    }

    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager { }
}
