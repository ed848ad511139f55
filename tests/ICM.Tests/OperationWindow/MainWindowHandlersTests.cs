using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Xunit;

namespace ICM.Tests.OperationWindow
{
    /// <summary>
    /// Jobs of the measurement window that MainViewModel joins when the start hands it the
    /// AppModel. MainViewModel, which joins them, and MeasurementViewModel, which raises their
    /// events, cannot be made under Mono (fields of WPF types): the handlers run here as those
    /// events call them, the connection's lens read as MainViewModel.ReadObjectiveLens makes it.
    /// </summary>
    [Collection("Provider")]
    public class MainWindowHandlersTests
    {
        private class ProtocolFocus : ITargetObjectProvider<FocusSetting>
        {
            public FocusSetting Setting;

            public FocusSetting GetObject(FocusSetting type, object indicator) => this.Setting;
        }

        [Fact]
        public void AProtocolReload_SelectsItsLaserAFType_OrTheListsFirstWhenTheListLacksIt()
        {
            // No view has read the AF mode command yet, as when the image tab was never shown.
            var focus = new ProtocolFocus { Setting = FocusSetting.GenDefault_ICM() };
            var condition = new AutofocusConditionViewModel(new AliasObject<FocusSetting> { TargetObjectProvider = focus });

            focus.Setting.LaserAFType = LaserAFType.UseNeighbor;
            condition.MeasurementViewModel_MeasurementSettingReloaded(null, EventArgs.Empty);
            Assert.Equal(LaserAFType.UseNeighbor, condition.SelectedLaserAFType.Item1);

            // WellVirtual is listed only for a plate of 96 wells or more; with no container the
            // first entry is taken and written back to the protocol.
            focus.Setting.LaserAFType = LaserAFType.WellVirtual;
            condition.MeasurementViewModel_MeasurementSettingReloaded(null, EventArgs.Empty);
            Assert.Equal(LaserAFType.CurrentPosition, condition.SelectedLaserAFType.Item1);
            Assert.Equal(LaserAFType.CurrentPosition, focus.Setting.LaserAFType);
        }

        [Fact]
        public void TheConnectionsLensRead_GivesTheRevolversLens_AndForAPositionNoLensHoldsNoneAndClearsTheRevolversLens()
        {
            // The revolver of the emulated controller board, a 10x lens at 1 and a 20x lens at 2.
            var config = EquipmentConfiguration.GenDefault();
            var lens20 = (ObjectiveLens)config.ObjectiveLenses[0].Clone();
            lens20.RevolverPosition = 2;
            lens20.Magnification = 20;
            config.ObjectiveLenses.Add(lens20);
            var equipment = new EquipmentProvider { Config = config };
            IDeviceManageable manager = DeviceManagerFactory.Create(equipment, new SettingProvider { System = SystemSetting.GenDefault() });
            var connection = new ConnectionManager(manager);
            connection.InitMeasurementSite(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, GasMixerParameter.BaudRateICM, true);
            try
            {
                var maker = new ActionListMaker(manager, null, null, null, null, equipment);
                maker.MakeChangeObjectiveLens(lens20, false).Exec();

                // As MainViewModel.ReadObjectiveLens hands the lens to UpdateObjectiveLensSelection.
                ObjectiveLens read = null;
                Assert.Equal(EResult.OK, maker.MakeReadObjectiveLens(lens => read = lens, false).Exec().Result);
                Assert.Same(lens20, read);

                // The configuration holds no lens at the revolver's position: the read hands on no
                // lens and clears the revolver model's current lens (the 20x lens until then).
                lens20.RevolverPosition = 3;
                maker.MakeReadObjectiveLens(lens => read = lens, false).Exec();
                Assert.Null(read);
                Assert.Null(manager.MSRevolverModel.CurrentObjectiveLens);
            }
            finally
            {
                connection.DisconnectOtherDevices();
                connection.PortClose();
            }
        }

        [Fact]
        public void PickingAMeasurement_ListsItsLog_AlsoWhenTheLogEndsWithABlankLine()
        {
            // The measurement list hands the picked measurement to the property viewer, which lists
            // the records of its Log folder's measurement logs; this log's last record is followed
            // by a blank line.
            string experiment = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(experiment, "M1", "Log");
            Directory.CreateDirectory(log);
            try
            {
                File.WriteAllText(Path.Combine(log, "MeasurementLog1.txt"),
                    "<OperationLog TimeStamp=\"2026-12-14T10:00:00\" Kind=\"Warning\"><Information>measured</Information></OperationLog>\r\n\r\n");
                var measurement = new Measurement { GetExperimentFolderPath = () => experiment };
                measurement.RecordingItems.FolderName = "M1";
                var viewer = new PropertyViewerViewModel();

                viewer.SetMeasurement(measurement);

                Assert.Equal(new[] { "measured" }, viewer.MessageListViewModel.MessageList.Select(row => row.Message));
            }
            finally
            {
                Directory.Delete(experiment, true);
            }
        }
    }
}
