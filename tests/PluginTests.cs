/*
 * Checks the plug-in entry points without a card or server. Constructing the plug-in is expected
 * to log a licence refusal and register nothing. The factory's default settings are checked
 * against the resource texts, along with the fresh copy it gives on each read, the device it
 * creates and the storage file that creation leaves in the folder.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.UzFiscalModuleDalvobex;
using Xunit;

namespace UzFiscalModule.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingLogsTheLicenceRefusalAndRegistersNothing()
        {
            UzbekistanPlugin plugin = null;
            // The log is captured around the constructor alone, so the refusal has to be written
            // during construction.
            var log = Rig.CaptureLog(() => plugin = new UzbekistanPlugin());

            Assert.Contains("WARN No licence for the plug-in 'UzFiscalModuleDalvobex'", log);
            Assert.DoesNotContain("successfully registered", log);
            plugin.Dispose();
            // The second call shows that Dispose can run again on a disposed plug-in without
            // throwing.
            plugin.Dispose();
        }

        [Fact]
        public void PluginFactoryGivesTheDefaultSettingsAndCreatesTheDevice()
        {
            var factory = new PluginFactory();
            var settings = factory.DefaultDeviceSettings;

            Assert.Equal(new[] {"ServerAddress", "ServerPort", "IsBatchMode"}, settings.Settings.Select(s => s.Name));
            // Labels come from the plug-in's resources, and the third label's resource is named
            // TransactionBatchMode although the setting is named IsBatchMode.
            Assert.Equal(new[] {Rig.Text("ServerAddress"), Rig.Text("ServerPort"), Rig.Text("TransactionBatchMode")}, settings.Settings.Select(s => s.Label));
            Assert.False(((DeviceBooleanSetting) settings.Settings[2]).Value);
            ((DeviceStringSetting) settings.Settings[1]).Value = "17011";
            // The value set on the first copy is absent here, so each read of
            // DefaultDeviceSettings builds new setting objects.
            Assert.Null(((DeviceStringSetting) factory.DefaultDeviceSettings.Settings[1]).Value);

            PluginContext.Integration.DataStorageDirectoryPath = Path.Combine(Path.GetTempPath(), "uzfm-factory-" + Guid.NewGuid().ToString("N"));
            var deviceId = Guid.NewGuid();
            var device = Assert.IsType<UzCashRegister>(factory.Create(deviceId, settings));
            Assert.Equal(deviceId, device.DeviceId);
            Assert.Same(settings, device.GetDeviceInfo().Settings);
            Assert.True(File.Exists(Path.Combine(PluginContext.Integration.DataStorageDirectoryPath, "Store.sdf")));
        }
    }
}
