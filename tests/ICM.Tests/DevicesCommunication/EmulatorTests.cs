using System;
using System.IO;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.DevicesCommunication
{
    /// <summary>
    /// The emulators' command tables: replies that follow earlier writes, and the command file
    /// that keeps the user's edits.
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

        [Fact]
        public void EmuCommands_SavedEditsComeBackOnLoad()
        {
            string file = Path.Combine(FolderUtil.GetUserSettingFolder(), "EmurateParams.xml");
            string backup = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                File.Delete(file);
                var emulator = EmuCommandsMaker.LoadEmuCommands();
                Assert.Equal("1.07.01", emulator.CommandDictionary["SYS_VER,0"].ResStr);
                Assert.NotNull(emulator.SiTypes);

                var command = emulator.CommandDictionary["SYS_VER,0"];
                command.ResStr = "9.99.99";
                command.ErrCode = "123";
                command.ReturnsError = true;
                EmuCommandsMaker.SaveEmuCommands(emulator.Model);

                var loaded = EmuCommandsMaker.LoadEmuCommands().CommandDictionary;
                Assert.Equal("9.99.99", loaded["SYS_VER,0"].ResStr);
                Assert.Equal("123", loaded["SYS_VER,0"].ErrCode);
                Assert.True(loaded["SYS_VER,0"].ReturnsError);
                Assert.Equal("0001", loaded["SYS_SN,0"].ResStr);
                // The loaded table still acts: the stage query answers the live position.
                Assert.True(loaded["ST_MOVE,1"].ActQuery(new[] { "ST_MOVE", "1", "?" }, loaded["ST_MOVE,1"]));
                Assert.Equal("630000", loaded["ST_MOVE,1"].ResStr);
            }
            finally
            {
                if (backup == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, backup);
            }
        }
    }
}
