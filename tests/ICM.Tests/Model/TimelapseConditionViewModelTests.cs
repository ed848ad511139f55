using System;
using System.IO;
using System.Reflection;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The main window's time-lapse condition, joined as MainViewModel joins it: its estimates read
    /// the current imaging protocol through the AppModel, its setting is that protocol's
    /// TimelapsSetting (which MainViewModel hands over through MeasurementViewModel, a WPF-bound view
    /// model that Mono cannot load, so the protocol's setting is handed over here directly).
    /// </summary>
    [Collection("Provider")]
    public class TimelapseConditionViewModelTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));
        private readonly Assembly savedMainAssembly = VersionInfoCollecter.MainAssembly;

        public void Dispose()
        {
            VersionInfoCollecter.MainAssembly = this.savedMainAssembly;
            Directory.Delete(this.folder, true);
        }

        private class ProtocolTimelapse : ITargetObjectProvider<TimelapsSetting>
        {
            public AppModel Model;

            public TimelapsSetting GetObject(TimelapsSetting type, object indicator) => this.Model.Experiment.CurrentImagingProtocol.TimelapsSetting;
        }

        [Fact]
        public void TheRunIsTotalledFromTheProtocol_AndATotalPeriodBeyondTheTimePointLimitIsRefused()
        {
            // The first start's settings, loaded as the start loads them, from the settings folders
            // named after this test assembly (as AppModelSettingsTests and MeasurementTests do).
            VersionInfoCollecter.MainAssembly = typeof(TimelapseConditionViewModelTests).Assembly;
            Directory.Delete(FolderUtil.GetSystemSettingFolder(true), true);
            Directory.Delete(FolderUtil.GetUserSettingFolder(), true);
            var model = new AppModel();
            model.LoadSettingFromFile();
            model.CreateDefaultExperiment(Directory.CreateDirectory(this.folder).FullName);
            // The first channel over three slices, with its MIP; one well of two fields.
            MeasurementProtocol protocol = model.FillDefaultMeasurementSetting();
            ImagingProtocol imaging = protocol.ImagingProtocol;
            imaging.ZSetting = new ZSetting { Slices = 3, Range = 4, StepHeight_um = 2 };
            foreach (Channel ch in imaging.ChannelList)
            {
                ch.IsEnabled = ch.Number == 1;
                ch.ZParameter.ZStackMode = EChannelZStackMode.All;
            }
            imaging.ImageFileInfo.ExistsMIP = true;
            imaging.Wells.Add(new Well { Number = 1, Row = 1, Column = 1, Areas = { new Area { Fields = { new Field(), new Field() } } } });
            model.OnMeasurementSettingUpdated(protocol);
            var condition = new TimelapseConditionViewModel
            {
                TimelapsConditionAlias = new AliasObject<TimelapsSetting> { TargetObjectProvider = new ProtocolTimelapse { Model = model } },
                MeasurementSettingAlias = new AliasObject<ImagingProtocol> { TargetObjectProvider = model },
            };

            condition.Interval = TimeSpan.FromSeconds(30);
            condition.Iteration = 10;

            TimelapsSetting setting = model.Experiment.CurrentImagingProtocol.TimelapsSetting;
            Assert.Equal(TimeSpan.FromSeconds(300), condition.DurationSpan);
            // Two fields, ten time points, three slices and the MIP a field.
            Assert.Equal(2 * 10 * (3 + 1), condition.TotalImagesNum);

            // More than 9999 time points at the lowest rate (0.1 fps) cannot be taken: the period
            // is refused and the protocol keeps its own.
            TimeSpan before = setting.TotalPeriod;
            condition.TotalPeriod = TimeSpan.FromSeconds(99991);
            Assert.Equal(before, setting.TotalPeriod);
        }
    }
}
