/*
 * Exercises the ICM device drivers against an emulated serial controller. Each test gets a manager
 * built from the default equipment configuration with the gas mixer unit enabled, plus a
 * ConnectionManager whose measurement site is opened on the emulated port; Dispose disconnects the
 * extra devices and closes the port. Tests steer the emulator by replacing or editing entries of
 * its CommandDictionary, keyed by command name and channel. They then check what the drivers
 * return, or which value the emulator stored for a set command. The gas mixer tests also cover its
 * separate port, reconnection and the connection-changed event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.DeviceManager
{
    /// <summary>
    /// The ICM device set as the program joins it: DeviceManagerFactory.Create from the equipment
    /// and settings, then ConnectionManager opens the link and creates the device drivers, which
    /// talk to the emulated controller board (the misc emulator opens no editor window).
    /// </summary>
    [Collection("Provider")]
    public class DeviceICMManagerTests : IDisposable
    {
        private readonly IDeviceManageable manager;
        private readonly ConnectionManager connection;

        public DeviceICMManagerTests()
        {
            var config = EquipmentConfiguration.GenDefault();
            config.OptionUnitsICM.IsGasMixerUnit = true;
            this.manager = DeviceManagerFactory.Create(
                new EquipmentProvider { Config = config },
                new SettingProvider { System = SystemSetting.GenDefault() });
            this.connection = new ConnectionManager(this.manager);
            this.connection.InitMeasurementSite(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, GasMixerParameter.BaudRateICM, true);
        }

        public void Dispose()
        {
            this.connection.DisconnectOtherDevices();
            this.connection.PortClose();
        }

        /// <summary>
        /// The emulator hangs off a given remote device's serial port. The gas mixer has its own
        /// remote, so the remote is a parameter rather than always the manager's.
        /// </summary>
        private static EmurateParamsViewModel EmulatorOf(RemoteDeviceSerial remote)
        {
            return (EmurateParamsViewModel)((TestSiteEmulatedSerialPort)remote.SerialClient.PortObj).EmurateParams;
        }

        private EmurateParamsViewModel Emulator => EmulatorOf(this.manager.RemoteDevice);

        private void SetReply(string key, string reply)
        {
            // Each call replaces the whole entry, so a flag on the old entry such as ReturnsError
            // is dropped. Later queries of the key get this reply.
            this.Emulator.CommandDictionary[key] = new CmdResAct { MatchStr = key, ResStr = reply };
        }

        [Fact]
        public void StageSpeed_IsNotResentWhileCachedAndTheSameValue()
        {
            var stage = this.manager.DeviceStage;
            // With the cache on, the first SetSpeed(1, 3) is sent, then the reply is forced to 9.
            // Reading 9 after a repeated SetSpeed(1, 3) shows the repeat was not sent, while
            // SetSpeed(1, 4) differs and overwrites it.
            stage.IsCachedStageSpeed = true;
            stage.SetSpeed(1, 3);
            SetReply("ST_SPEED,1", "9");

            stage.SetSpeed(1, 3);
            Assert.Equal(9, stage.GetSpeed(1));
            stage.SetSpeed(1, 4);
            Assert.Equal(4, stage.GetSpeed(1));

            // Ending the cache forgets the last value, so the same speed goes out again.
            stage.IsCachedStageSpeed = false;
            SetReply("ST_SPEED,1", "9");
            stage.SetSpeed(1, 4);
            Assert.Equal(4, stage.GetSpeed(1));
        }

        [Fact]
        public void TemperatureController_ReadsTheSensorStatus()
        {
            var controller = this.manager.DeviceTemperatureControl2;
            float temperature;
            EThermoSensorStatus status;
            controller.GetCurrentTemperature(1, out temperature, out status);
            Assert.Equal(EThermoSensorStatus.Ready, status);
            // The second field of the reply is the sensor status: 1 reads as NotFound, and 9 falls
            // through to UnknownError.
            SetReply("TC_CURRTEMP,7", "25.0,1");
            controller.GetCurrentTemperature(7, out temperature, out status);
            Assert.Equal(EThermoSensorStatus.NotFound, status);
            SetReply("TC_CURRTEMP,7", "25.0,9");
            controller.GetCurrentTemperature(7, out temperature, out status);
            Assert.Equal(EThermoSensorStatus.UnknownError, status);
        }

        [Fact]
        public void TheShippedTemperatureTable_IsTheStartsChoice_AndSendsTheSetTemperatureToBothHeaters()
        {
            // The table folder the main program's build puts next to it (and so next to the tests).
            EnvironmentControlSchemaBase.XmlSchemaSetFileInfo = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EnvironmentControlSchemaBase.File_Name));
            var provider = new EnvironmentControllerProvidor { WorkingDirectory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EnvironmentController.ClassName)) };

            var result = provider.GetController(new EnvironmentControllerGetterArgments { CoverType = ECoverType.GloveBox, AttachmentType = -1, EnvironmentControlTableType = 1 });
            result.Controller.TemperatureControllerDevice = this.manager.DeviceTemperatureControl2;
            result.Controller.SetTemperature(32.5f);

            Assert.False(result.HasError);
            Assert.True(result.Controller.GetAccessor().IsVariableTemperatureSettingEnabled);
            // The emulator keeps the last value set for each command and channel, so the on flag
            // and the 32.5 target appear on heater channels 1 and 2 alike.
            Assert.Equal(new[] { "1", "32.5", "1", "32.5" }, new[] { "TC_SSRCTRLON,1", "TC_SSRTRGTTEMP,1", "TC_SSRCTRLON,2", "TC_SSRTRGTTEMP,2" }.Select(c => this.Emulator.CommandDictionary[c].ResStr));
        }

        [Fact]
        public void BeamCheck_ReadsTheAlarmAndTheStability()
        {
            bool isAlarm = true;
            bool isStable = false;
            // The flags start opposite to the expected result, so the assertions prove that Check
            // wrote both ref values.
            this.manager.DeviceBeam.Check(2, ref isAlarm, ref isStable);
            Assert.False(isAlarm);
            Assert.True(isStable);

            // The reply is a list of key:value pairs: ALARM:1 sets the alarm flag and STABLE:0
            // clears stability.
            SetReply("BC_CHECK,2", "ALARM:1,STABLE:0");
            this.manager.DeviceBeam.Check(2, ref isAlarm, ref isStable);
            Assert.True(isAlarm);
            Assert.False(isStable);
        }

        [Fact]
        public void Utility_HandsTheLaserThresholdToTheBeamCombiner()
        {
            var utility = this.manager.DeviceUtility;
            utility.SetLaserThreshH(3, 3100);
            Assert.Equal(3100, utility.GetLaserThreshH(3));
            // SentData holds the last line sent, here the beam combiner query for channel 3 that
            // GetLaserThreshH issued, with ? in the value slot.
            Assert.Equal("BC_LASERTHRESHH,3,?", this.manager.RemoteDevice.SentData);
        }

        [Fact]
        public void SampleLoader_OpensTheDoorOnce_AndLocksItWhenClosing()
        {
            var loader = this.manager.DeviceSampleLoader;
            // Opening moves stage axis 0 to Loader1 and leaves the door unlocked; the emulator
            // tracks the door state on its own.
            loader.Exec(true);
            Assert.True(this.Emulator.IsDoorOpened);
            Assert.False(this.manager.DeviceUtility.GetIsDoorLocked());
            Assert.Equal(IStage_Pos.Loader1, this.manager.DeviceStage.GetPos(0));

            // The door is already open: the toggling command is not sent again.
            loader.Exec(true);
            Assert.True(this.Emulator.IsDoorOpened);

            loader.Exec(false);
            Assert.False(this.Emulator.IsDoorOpened);
            Assert.True(this.manager.DeviceUtility.GetIsDoorLocked());
        }

        [Fact]
        public void CheckFirmStatus_ReadsTheProtectFlag()
        {
            // A board without the flag this program sets once connected has restarted.
            Assert.Equal(SystemState.NotInitialized, this.connection.CheckFirmStatus());
            Assert.Equal(EFirmStatus.NORMAL, this.connection.FirmStatus);

            // SetINT(1) writes the flag that CheckFirmStatus reads back through SYS_INT,1, giving
            // Idle and PROTECTED. Another reply such as 2 gives a null state and NOT_ACCESS.
            this.manager.DeviceUtility.SetINT(1);
            Assert.Equal(SystemState.Idle, this.connection.CheckFirmStatus());
            Assert.Equal(EFirmStatus.PROTECTED, this.connection.FirmStatus);

            SetReply("SYS_INT,1", "2");
            Assert.Null(this.connection.CheckFirmStatus());
            Assert.Equal(EFirmStatus.NOT_ACCESS, this.connection.FirmStatus);

            // The state starts at Idle, so the null afterwards shows that CheckPreCondition
            // overwrote it when the flag query answered with an error.
            this.Emulator.CommandDictionary["SYS_INT,1"].ReturnsError = true;
            SystemState? state = SystemState.Idle;
            Assert.False(this.connection.CheckPreCondition(ref state, 1000));
            Assert.Null(state);
            Assert.Equal(EFirmStatus.NOT_ACCESS, this.connection.FirmStatus);
        }

        [Fact]
        public void GasMixer_OpensItsOwnPort_ReconnectsAndSendsTheCalibratedTarget()
        {
            var mixer = (IGasMixer)this.manager.GetOtherDevices(typeof(IGasMixer)).Single();
            // Before ConnectOtherDevice the mixer exists as a dummy with no open port, and no
            // second temperature device is listed among the other devices.
            Assert.True(mixer.IsDummy);
            Assert.False(mixer.IsOpen);
            Assert.Empty(this.manager.GetOtherDevices(typeof(ITemperature2)));

            this.manager.ConnectOtherDevice();
            Assert.True(mixer.IsOpen);
            var remote = (RemoteDeviceSerial)mixer.GetDevice();
            // The mixer talks over its own RemoteDeviceSerial, separate from the controller
            // board's.
            Assert.NotSame(this.manager.RemoteDevice, remote);
            Assert.Equal("0.90.01", mixer.GetVersion());

            // The target goes out as A x concentration + B with the mixer's own coefficients.
            EmulatorOf(remote).CommandDictionary["GM_FIXEDNUMA,1"].ResStr = "2";
            EmulatorOf(remote).CommandDictionary["GM_FIXEDNUMB,1"].ResStr = "0.5";
            mixer.SetTargetConcentration(5f);
            // With A = 2 and B = 0.5, a target of 5 becomes 2 x 5 + 0.5 = 10.5, sent before the
            // raw 5.
            Assert.Equal("GM_CO2,1,10.5,5", remote.SentData);

            mixer.Disconnect();
            var changed = new List<ISerialDevice>();
            this.connection.OtherDeviceConnectionChanged += changed.Add;
            // The event fires once for each device reconnected; here the mixer is the only one.
            Assert.True(this.connection.ReconnectOtherDevices());
            Assert.True(mixer.IsOpen);
            Assert.Equal(new ISerialDevice[] { mixer }, changed);
        }

        [Fact]
        public void ReconnectOtherDevices_AHandlerThatThrowsDoesNotBlockLaterPasses()
        {
            var mixer = (IGasMixer)this.manager.GetOtherDevices(typeof(IGasMixer)).Single();
            this.manager.ConnectOtherDevice();
            mixer.Disconnect();
            Action<ISerialDevice> failing = device => { throw new InvalidOperationException("handler"); };
            this.connection.OtherDeviceConnectionChanged += failing;
            // The throwing handler surfaces as an AggregateException. After it is removed, a full
            // disconnect and reconnect still succeed, so the failed pass left nothing that blocks
            // later ones.
            Assert.Throws<AggregateException>(() => this.connection.ReconnectOtherDevices());
            this.connection.OtherDeviceConnectionChanged -= failing;

            Assert.True(this.connection.DisconnectOtherDevices());
            Assert.False(mixer.IsOpen);
            Assert.True(this.connection.ReconnectOtherDevices());
            Assert.True(mixer.IsOpen);
        }

        [Fact]
        public void ReconnectOtherDevices_ReadBeforeTheGasMixerIsMade_SkipsIt()
        {
            var config = EquipmentConfiguration.GenDefault();
            config.OptionUnitsICM.IsGasMixerUnit = true;
            var manager = DeviceManagerFactory.Create(
                new EquipmentProvider { Config = config },
                new SettingProvider { System = SystemSetting.GenDefault() });
            var connection = new ConnectionManager(manager);

            // This manager never had CreateDeviceObjects or InitMeasurementSite called, so no gas
            // mixer object exists yet. Reconnecting still returns true on both calls.
            Assert.True(connection.ReconnectOtherDevices());
            Assert.True(connection.ReconnectOtherDevices());
        }

        [Fact]
        public void WithoutTheGasMixerUnit_NoOtherDeviceIsMade()
        {
            var manager = DeviceManagerFactory.Create(
                new EquipmentProvider { Config = EquipmentConfiguration.GenDefault() },
                new SettingProvider { System = SystemSetting.GenDefault() });
            // Device objects are created on the fixture's remote; with the gas mixer option off,
            // neither a mixer nor any other device appears.
            manager.CreateDeviceObjects(this.manager.RemoteDevice, true);
            Assert.Null(manager.DeviceGasMixer);
            Assert.Empty(manager.GetOtherDevices());
        }
    }
}
