using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.DeviceManager
{
    /// <summary>
    /// The interlock as the ICM device set reads it from the emulated board: 1 while it is locked,
    /// 0 once cleared. (The main window's commands that join the read to the interlock state need
    /// WPF, which Mono cannot load.)
    /// </summary>
    [Collection("Provider")]
    public class InterlockTests
    {
        [Fact]
        public void TheStageCheck_SetsTheStageAgainOnlyWithTheInterlockCleared()
        {
            IDeviceManageable manager = DeviceManagerFactory.Create(
                new EquipmentProvider { Config = EquipmentConfiguration.GenDefault() },
                new SettingProvider { System = SystemSetting.GenDefault() });
            var connection = new ConnectionManager(manager);
            connection.InitMeasurementSite(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, GasMixerParameter.BaudRateICM, true);
            try
            {
                var board = (EmurateParamsViewModel)((TestSiteEmulatedSerialPort)manager.RemoteDevice.SerialClient.PortObj).EmurateParams;
                manager.DeviceStage.SetMove(0, 1200, 3400);
                var check = new ActionItemStageCheck { DeviceStage = manager.DeviceStage, DeviceUtility = manager.DeviceUtility };

                board.IsInterlocked = true;
                Assert.Equal(1, manager.DeviceUtility.GetInterlock());
                check.Exec(0);
                Assert.Equal("SYS_INTERLOCK,1,?", manager.RemoteDevice.SentData);

                board.IsInterlocked = false;
                Assert.Equal(0, manager.DeviceUtility.GetInterlock());
                check.Exec(0);
                Assert.Equal("ST_MOVE,0,1200,3400", manager.RemoteDevice.SentData);
            }
            finally
            {
                connection.DisconnectOtherDevices();
                connection.PortClose();
            }
        }
    }
}
