using System;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Exceptions;
using Xunit;

namespace UzFiscalModule.Tests
{
    public class LifeCycleTests
    {
        [Fact]
        public void StartConnectsTheCardAndStopStopsTheDevice()
        {
            using (var rig = new Rig())
            {
                Assert.Equal(State.Started, rig.Device.GetDeviceInfo().State);
                Assert.Equal("1001", rig.Device.GetCashRegisterData().SerialNumber);
                rig.Device.Stop();
                Assert.Equal(State.Stopped, rig.Device.GetDeviceInfo().State);
                Assert.Throws<DeviceNotStartedException>(() => rig.Device.GetCashRegisterData());
            }
        }
    }
}
