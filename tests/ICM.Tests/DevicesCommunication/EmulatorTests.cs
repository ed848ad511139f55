using System;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Xunit;

namespace ICM.Tests.DevicesCommunication
{
    /// <summary>
    /// The emulators' command tables: replies that follow earlier writes.
    /// </summary>
    [Collection("Provider")]
    public class EmulatorTests : IDisposable
    {
        private readonly RemoteDeviceSerial device = new RemoteDeviceSerial(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, 57600);

        public void Dispose()
        {
            device.Close();
        }

        private string Query(string command, int channel)
        {
            RemoteDeviceBaseCommandResult result;
            device.SendBaseCommand(out result, command, null, channel, "?");
            return result.ReceivedData;
        }

        [Fact]
        public void IcmTemperature_FollowsTheSsrControlWrites()
        {
            RemoteDeviceBaseCommandResult result;
            device.SendBaseCommand(out result, "TC_SSRTRGTTEMP", null, 4, "37.0");
            Assert.Equal("TC_CURRTEMP,OK,25.0,0", Query("TC_CURRTEMP", 4));

            device.SendBaseCommand(out result, "TC_SSRCTRLON", null, 4, 1);
            Assert.Equal("TC_CURRTEMP,OK,37.0,0", Query("TC_CURRTEMP", 4));
            // The inner air has no control channel and stays at room temperature.
            Assert.Equal("TC_CURRTEMP,OK,25.0,0", Query("TC_CURRTEMP", 7));
        }

        [Fact]
        public void IcmLaserPower_IsTheSampleNearestTheIntensitysDacValue()
        {
            RemoteDeviceBaseCommandResult result;
            device.SendBaseCommand(out result, "BC_INTENSITY", null, 1, 52);
            Assert.Equal("BC_INTENSITY,OK,52", Query("BC_INTENSITY", 1));
            // 52 % of the DAC range 0-4000 is 2080, nearest to the 2000 sample of 10 mW.
            Assert.Equal("LS_POWER,OK,10", Query("LS_POWER", 1));
        }
    }
}
