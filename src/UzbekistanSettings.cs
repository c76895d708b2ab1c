/*
 * Typed view over CashRegisterSettings: some properties pass host settings straight through, while
 * server address, port and batch mode are looked up by name in the generic settings list. The
 * static descriptors define the names, labels and default value of those extra settings, and only
 * their names are used for lookup here.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex
{
    public sealed class UzbekistanSettings
    {
        private readonly CashRegisterSettings cashRegisterSettings;

        internal static readonly DeviceStringSetting Address = new DeviceStringSetting
        {
            Name = "ServerAddress",
            Label = PluginResources.ServerAddress,
        };

        internal static readonly DeviceStringSetting ServerPort = new DeviceStringSetting
        {
            Name = "ServerPort",
            Label = PluginResources.ServerPort
        };

        internal static readonly DeviceBooleanSetting IsBatchMode = new DeviceBooleanSetting
        {
            Name = "IsBatchMode",
            Value = false,
            Label = PluginResources.TransactionBatchMode
        };


        
        public UzbekistanSettings(CashRegisterSettings cashRegisterSettings) =>
            this.cashRegisterSettings = cashRegisterSettings;
        public CashRegisterSettings CashRegisterSettings => cashRegisterSettings;

        /// <summary>
        /// Returns the first setting whose Name matches cast to T, or null when none matches; a
        /// matching setting of another type throws InvalidCastException.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting =>
            (T) cashRegisterSettings.Settings.FirstOrDefault(setting => setting.Name == name);

        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentItems =>
            cashRegisterSettings.FiscalRegisterPaymentTypes;
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems => cashRegisterSettings.FiscalRegisterTaxItems;
        public DeviceCustomEnumSetting OfdProtocolVersion => cashRegisterSettings.OfdProtocolVersion;
        public DeviceNumberSetting Font0Width => cashRegisterSettings.Font0Width;
        public DeviceStringSetting ServerAddress => GetSetting<DeviceStringSetting>(Address.Name);
        public DeviceStringSetting Port => GetSetting<DeviceStringSetting>(ServerPort.Name);
        /// <summary>
        /// Null when the setting is absent; the descriptor's default of false is not applied here.
        /// </summary>
        public DeviceBooleanSetting BatchMode => GetSetting<DeviceBooleanSetting>(IsBatchMode.Name);
    }
}
