using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex
{
    /// <summary>
    /// The cash register factory that the plug-in registers with the front program.
    /// </summary>
    public sealed class PluginFactory : ICashRegisterFactory
    {
        public string CodeName => "UzFiscalModuleDalvobex";

        /// <summary>
        /// A new device gets its own copies of the settings that UzbekistanSettings looks up.
        /// </summary>
        public CashRegisterSettings DefaultDeviceSettings => new CashRegisterSettings
        {
            Settings = new List<DeviceSetting>
            {
                new DeviceStringSetting {Name = UzbekistanSettings.Address.Name, Label = UzbekistanSettings.Address.Label},
                new DeviceStringSetting {Name = UzbekistanSettings.ServerPort.Name, Label = UzbekistanSettings.ServerPort.Label},
                new DeviceBooleanSetting
                {
                    Name = UzbekistanSettings.IsBatchMode.Name,
                    Label = UzbekistanSettings.IsBatchMode.Label,
                    Value = UzbekistanSettings.IsBatchMode.Value
                },
            }
        };

        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings) => new UzCashRegister(deviceId, settings);
    }
}
