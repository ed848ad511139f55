using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Welbetor.LS.ICM.AdministrationTool;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Views.AdministrationTool.Model;
using Xunit;

namespace ICM.Tests.Tools
{
    /// <summary>
    /// The administration tool's command line and the model of its silent run, as Program.cs
    /// joins them.
    /// </summary>
    public class AdministrationToolTests : IDisposable
    {
        private readonly Assembly savedMainAssembly = VersionInfoCollecter.MainAssembly;

        public AdministrationToolTests()
        {
            // The settings folder is named after the main assembly; the tool's own assembly gives
            // a folder that no other test uses, emptied here.
            VersionInfoCollecter.MainAssembly = typeof(AdministrationModel).Assembly;
            Directory.Delete(FolderUtil.GetSystemSettingFolder(true), true);
        }

        public void Dispose()
        {
            VersionInfoCollecter.MainAssembly = this.savedMainAssembly;
        }

        [Fact]
        public void Arguments_SilentMachineAnd8dot3AreRead_AndABadLineIsReported()
        {
            var good = AdminArgumentsManagerCreator.Create().ReadArguments(new[] { "/S", "/Macine", "ICM", "/S83", "DisabledAlways" });
            Assert.Empty(good.ExceptionList);
            Assert.True(good.Silent);
            Assert.Equal("ICM", good.MacineType);
            Assert.True(good.Setting8dot3);
            Assert.Equal(CQ1AdminToolLauncher.Setting8dot3Option.DisabledAlways, good.Setting8dot3Value);

            var bad = AdminArgumentsManagerCreator.Create().ReadArguments(new[] { "/S", "/S", "/Macine", "/X" });
            Assert.Equal(3, bad.ExceptionList.Count);
            Assert.Contains(bad.ExceptionList, e => e.Message.StartsWith("Overlap Arg:/S"));
            Assert.Contains(bad.ExceptionList, e => e.Message.StartsWith("Parameter error:/Macine"));
            Assert.Contains(bad.ExceptionList, e => e.Message.StartsWith("Unknown Arg:/X"));
            Assert.Null(bad.MacineType);
        }

        /// <summary>
        /// The model that the silent run (/S) saves: with no settings it holds the defaults of the
        /// machine type, and with settings it holds theirs. (The save itself, the main view model's
        /// OK, cannot run under Mono: handing it the model builds the COM port lists through WMI,
        /// which Mono's System.Management does not implement.)
        /// </summary>
        [Fact]
        public void SilentRunModel_StartsFromDefaultsInAnEmptyFolder_AndFromTheSettingsWhenPresent()
        {
            var model = new AdministrationModel { IsSilentMode = true };
            model.Initialize();
            Assert.Equal(EMachineType.ICM, model.CurrentMachineType);
            var target = model.CurrentEquipmentInfo;
            Assert.Equal(new[] { 1, 2, 3, 4 }, target.Config.LightSourceList.Select(l => l.LightSourceIndex));
            Assert.Equal(LaserCalibrationList.Current_Version, target.LaserCalibrationDic[target.CameraNameAtStartup].FileInformation.Version);

            // Settings written before (a CV1000 configuration and a system setting) are read back.
            string system = FolderUtil.GetSystemSettingFolder(true);
            var config = EquipmentConfiguration.GenDefaultCV1000();
            config.Save(Path.Combine(system, EquipmentConfiguration.File_Name));
            var setting = SystemSetting.GenDefault();
            setting.SerialCommunication.SerialPort = "COM7";
            setting.DeploySetting.ProductName = "Product";
            setting.Save(Path.Combine(system, SystemSetting.File_Name));
            model.Initialize();
            Assert.Equal(EMachineType.CV1000, model.CurrentMachineType);
            Assert.Equal("COM7", model.CurrentEquipmentInfo.SerialCommunication.SerialPort);
            Assert.Equal("Product", model.CurrentDeploySetting.ProductName);
            Assert.Equal(SerialCommunication.BaudRateICM, model.EditItemDic[EMachineType.ICM].SerialCommunication.BaudRate);
        }

        /// <summary>
        /// The equipment screen fills its light source slots from the silent run's configuration,
        /// picking each from the selectable list (where light sources stand with no slot number).
        /// The OK (silent or not) waits for a valid list: one light source in two slots is not.
        /// Each chosen light source is saved under its slot's number.
        /// </summary>
        [Fact]
        public void LightSourceSlots_RefuseOneSourceInTwoSlots_AndSaveEachUnderItsSlotNumber()
        {
            var model = new AdministrationModel { IsSilentMode = true };
            model.Initialize();
            var target = model.CurrentEquipmentInfo;
            var lights = new LightSourceListViewModel();
            lights.InitializeLightSource(target.Config, target.MachineData.MaxLightSource, target.MachineData.SettingLightSourceTypeList,
                target.DefaultConfig.LightSourceList, target.SelectableLightSourceList);
            Assert.True(lights.IsValid);
            Assert.Equal(target.Config.LightSourceList, lights.GetLightSourceList());
            Assert.False(lights.LightSources[4].IsEnable);

            lights.LightSources[1].SelectedItem = lights.LightSources[0].SelectedItem;
            Assert.False(lights.IsValid);
            lights.LightSources[1].SelectedItem = SelectableLightSourceList.NothingLightSource;
            lights.LightSources[4].SelectedItem = lights.LightSources[4].SelectableList.First(l => l is Lamp);
            Assert.True(lights.IsValid);
            Assert.Equal(new[] { 1, 3, 4, 5 }, lights.GetLightSourceList().Select(l => l.LightSourceIndex));
        }
    }
}
