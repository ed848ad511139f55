using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Welbetor.LS.ICM.AdministrationTool;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The settings as the main program loads them at start (LoaderICM calls
    /// AppModel.LoadSettingFromFile). The folders are named after the main assembly; this test
    /// names them after its own, folders that no other test and no installed program uses,
    /// emptied here.
    /// </summary>
    [Collection("Provider")]
    public class AppModelSettingsTests : IDisposable
    {
        private readonly Assembly savedMainAssembly = VersionInfoCollecter.MainAssembly;
        private readonly decimal stageMicronParPulse = FieldStageWrap.MicronParPulse;
        private readonly decimal zMicronParPulse = ZPositionMotorWrap.MicronParPulse;
        private readonly decimal dishBottomOffset = Dish.GeneralDishesBottomOffset_mm;

        public AppModelSettingsTests()
        {
            VersionInfoCollecter.MainAssembly = typeof(AppModelSettingsTests).Assembly;
            Directory.Delete(FolderUtil.GetSystemSettingFolder(true), true);
            Directory.Delete(FolderUtil.GetUserSettingFolder(), true);
        }

        public void Dispose()
        {
            VersionInfoCollecter.MainAssembly = this.savedMainAssembly;
            FieldStageWrap.MicronParPulse = this.stageMicronParPulse;
            ZPositionMotorWrap.MicronParPulse = this.zMicronParPulse;
            Dish.GeneralDishesBottomOffset_mm = this.dishBottomOffset;
        }

        [Fact]
        public void LoadSettingFromFile_WritesTheDefaultsAtTheFirstStart_AndHandsWrittenSettingsToTheParts()
        {
            var model = new AppModel();
            model.LoadSettingFromFile();

            // The next start finds the settings; the lens that the start requires is there.
            Assert.True(File.Exists(model.SystemSettingPath));
            Assert.True(File.Exists(model.UserSettingPath));
            Assert.True(File.Exists(model.EquipmentConfigPath));
            Assert.NotEmpty(model.EquipmentProvider.Config.ObjectiveLenses);
            Assert.Equal(model.EquipmentProvider.Config.MotorsSpecification.XYStageResolution, FieldStageWrap.MicronParPulse);

            // Written settings: the dummy camera, the dish bottom and the motors' resolutions.
            UserSetting user = model.SettingProvider.User;
            user.DebugParameter.UseDummyCamera = true;
            user.Save(model.UserSettingPath);
            SystemSetting system = model.SettingProvider.System;
            system.ZPositions.ObsOrgCorrentedDishBottomOffset = 1.25M;
            system.Save(model.SystemSettingPath);
            EquipmentConfiguration config = EquipmentConfiguration.Load(model.EquipmentConfigPath);
            config.MotorsSpecification.XYStageResolution = 0.25M;
            config.MotorsSpecification.ZMotorResolution = 0.05M;
            config.Save(model.EquipmentConfigPath);

            model = new AppModel();
            model.LoadSettingFromFile();

            Assert.StartsWith("Port1,Dummy", model.EquipmentProvider.Config.CameraPortInfos.Single().CameraParameterKey);
            Assert.Equal(1.25M, Dish.GeneralDishesBottomOffset_mm);
            Assert.Equal((0.25M, 0.05M), (FieldStageWrap.MicronParPulse, ZPositionMotorWrap.MicronParPulse));
        }

        /// <summary>
        /// A new machine: the administration tool's silent save writes its equipment configuration
        /// first; the start's settings load then builds the default measurement protocol
        /// (LoaderICM's first start) on the written camera port. The save (the main view model's OK,
        /// AdministrationToolMainViewModel.Save) cannot run under Mono: handing the view model its
        /// model builds the COM port lists through WMI, which Mono's System.Management does not
        /// implement. The test takes the silent run's model as AdministrationToolTests does and
        /// writes its configuration as the save's first step does.
        /// </summary>
        [Fact]
        public void AfterTheAdministrationToolsSilentSave_TheDefaultProtocolUsesTheWrittenCameraPort()
        {
            var tool = new AdministrationModel { IsSilentMode = true };
            tool.Initialize();
            string path = Path.Combine(FolderUtil.GetSystemSettingFolder(true), EquipmentConfiguration.File_Name);
            tool.CurrentEquipmentInfo.Config.Save(path);
            string port = EquipmentConfiguration.Load(path).CameraPortInfos.Single().CameraParameterKey;

            var model = new AppModel();
            model.LoadSettingFromFile();
            ChannelList channels = model.FillDefaultMeasurementSetting().ImagingProtocol.ChannelList;

            Assert.NotEmpty(channels);
            Assert.All(channels, ch => Assert.Equal(port, ch.CameraSetting.Key));
        }

        /// <summary>
        /// The sample Z search on the default protocol's channels (SampleZSearchCommand.SetupTheMeasurementSetting, which Mono
        /// cannot load: it reads the ZRangeViewModel): with no search parameter in the protocol it takes the machine's default
        /// for the channel's method and copies its gain by value (Analog) or by index (Digital), else throws.
        /// </summary>
        [Fact]
        public void TheSampleZSearch_HasADefaultParameterForEachDefaultChannel_WithAGainItsCameraTakes()
        {
            var model = new AppModel();
            model.LoadSettingFromFile();

            foreach (Channel ch in model.FillDefaultMeasurementSetting().ImagingProtocol.ChannelList)
            {
                AcquisitionMethodParameter param = ZSearchParameter.GenDefault_ICM(new[] { 1, 2, 4 }).First(p => p.Method == ch.Method);
                Assert.Equal(CameraParameter.ECameraGainType.Digital, ch.CameraSetting.Gain.Type);
                Assert.Equal(0, param.Gain.Index);
            }
        }

        /// <summary>
        /// The protocol tab's Save as on the default protocol of the first start: the dialog's
        /// description and the save's own naming (SaveMeasurementProtocolCommand.UpdateProtocolInfo;
        /// the command's Execute reads MainViewModel, which Mono cannot make), then the load reads it
        /// back; a plain XML file is refused as no protocol (null) before its version is checked.
        /// </summary>
        [Fact]
        public void TheDefaultProtocol_SavedAs_LoadsBackUnderItsName_AndAPlainXmlFileIsNoProtocol()
        {
            var model = new AppModel();
            model.LoadSettingFromFile();
            MeasurementProtocol protocol = model.FillDefaultMeasurementSetting();
            string path = Path.Combine(FolderUtil.GetUserProtocol(), "Run48.xml");

            protocol.ProtocolInformation.Description = "first start";
            typeof(SaveMeasurementProtocolCommand).GetMethod("UpdateProtocolInfo", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new SaveMeasurementProtocolCommand(), new object[] { protocol, path, null });
            protocol.Save(path);
            string notes = Path.Combine(FolderUtil.GetUserProtocol(), "notes.xml");
            File.WriteAllText(notes, "<Notes><Line>Plate 7</Line></Notes>");

            FileInformation loaded = ProtocolProvider.LoadProtocol(path).ProtocolInformation;
            Assert.Equal(("Run48", "first start"), (loaded.Name, loaded.Description));
            Assert.Null(ProtocolProvider.LoadProtocol(notes));
        }
    }
}
