using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.ModelData
{
    /// <summary>
    /// Settings files written by 027's classes and read back through ICMSchemaUtil.ReadAndCreateDefaultFile,
    /// the loader AppModel uses at start-up.
    /// </summary>
    public class SettingsFileTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public SettingsFileTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void SystemSetting_MissingFileIsCreatedWithDefaultsAndEditsSurviveAReload()
        {
            string path = Path.Combine(this.folder, SystemSetting.File_Name);

            SystemSetting created = ICMSchemaUtil.ReadAndCreateDefaultFile<SystemSetting>(path, true);
            Assert.True(File.Exists(path));
            Assert.Equal(SystemSetting.Current_Version, created.FileInformation.Version);

            created.BacklashSetting.ZBackDistance = 77;
            created.OtherSystemParameters.StageCenterOffsetX = 12.5M;
            created.CVMetadataSystemParameter.OutputTarget = CVMetadataOutputTarget.ImageAndProjection;
            created.DeploySetting.ProductName = "Product";
            created.Save(path);

            SystemSetting loaded = ICMSchemaUtil.ReadAndCreateDefaultFile<SystemSetting>(path, true);
            Assert.Equal(77, loaded.BacklashSetting.ZBackDistance);
            Assert.Equal(12.5M, loaded.OtherSystemParameters.StageCenterOffsetX);
            Assert.Equal(CVMetadataOutputTarget.ImageAndProjection, loaded.CVMetadataSystemParameter.OutputTarget);
            Assert.Equal("Product", loaded.DeploySetting.ProductName);
            Assert.Equal(Resource.GenDefault().Select(r => r.FileName), loaded.DeploySetting.ResourceSet.Select(r => r.FileName));
            Assert.Equal(created.FileInformation.CreateTime, loaded.FileInformation.CreateTime);
            Assert.NotNull(loaded.FileInformation.LastUpdateTime);
            Assert.Equal(99, loaded.TrimmingParameterLimitOfGeometry.MaxNaX);
        }

        [Fact]
        public void SystemSetting_OldFileWithoutLaterPartsLoadsWithFallbacksAndSavesAgain()
        {
            string path = Path.Combine(this.folder, SystemSetting.File_Name);
            XElement root = SystemSetting.GenDefault().GetElement();
            foreach (string name in new[] { "ExternalControlSetting", "DeploySetting", "GasMixerParameter", "MinThreadParameter", "SampleContainerTestPointList" })
            {
                root.Element(ICMSchemaUtil.NS + name).Remove();
            }
            ICMSchemaUtil.Save(path, root);

            SystemSetting loaded = SystemSetting.Load(path);
            Assert.Null(loaded.ExternalControlSetting);
            Assert.Null(loaded.DeploySetting);
            Assert.Equal(GasMixerParameter.BaudRateICM, loaded.GasMixerParameter.SerialCommunication.BaudRate);
            Assert.NotNull(loaded.MinThreadParameter);
            Assert.Single(loaded.SampleContainerTestPointList);

            loaded.Save(path);
            XElement saved = ICMSchemaUtil.Load(path);
            Assert.Null(saved.Element(ICMSchemaUtil.NS + "ExternalControlSetting"));
            Assert.NotNull(saved.Element(ICMSchemaUtil.NS + "GasMixerParameter"));
        }

        [Fact]
        public void UserSetting_FallsBackForMissingSections()
        {
            XElement root = UserSetting.GenDefault().GetElement();
            root.Element(ICMSchemaUtil.NS + ImageViewerParameter.Element_Name).Remove();
            root.Element(ICMSchemaUtil.NS + ExitParameter.Element_Name).Remove();
            UserSetting old = UserSetting.GetInstance(root);
            Assert.False(old.ImageViewerParameter.IsMoveWithLeftButton);
            Assert.True(old.ExitParameter.IsStopCO2Control);
        }

        [Fact]
        public void ReadAndCreateDefaultFile_OfABrokenFileGivesDefaultsAndLeavesTheFile()
        {
            string path = Path.Combine(this.folder, UserSetting.File_Name);
            File.WriteAllText(path, "<UserSetting");

            UserSetting setting = ICMSchemaUtil.ReadAndCreateDefaultFile<UserSetting>(path, true);

            Assert.Equal(UserSetting.Element_Name, setting.FileInformation.Name);
            Assert.Equal("<UserSetting", File.ReadAllText(path));
        }

        [Fact]
        public void LaserCalibrationList_KeepsEachLaserUnderItsKeyAndScalesByTheCameraRatio()
        {
            string path = Path.Combine(this.folder, LaserCalibrationList.File_Name);
            decimal ratio = LaserCalibrationList.GetLaserCalibrationRatio(Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.CV8000);
            LaserCalibrationList list = LaserCalibrationList.GenDefault_ICM(ratio);
            list.Save(path);

            LaserCalibrationList loaded = LaserCalibrationList.Load(path);
            Assert.Equal(new[] { "405nm", "488nm", "561nm", "640nm" }, loaded.Keys);
            Assert.Equal(PowerCalibrationSetting.GenDefault_488nm(1.0M).TargetValue * 0.8M, loaded["488nm"].TargetValue);

            XElement root = ICMSchemaUtil.Load(path);
            root.Add(root.Elements(ICMSchemaUtil.NS + LaserCalibrationList.Laser_Calibration_Element_Name).First());
            Assert.Throws<ArgumentException>(() => LaserCalibrationList.GetInstance(root));
        }

        [Fact]
        public void MeasurementProtocol_SavedFileLoadsBackThroughTheUpdater()
        {
            string path = Path.Combine(this.folder, MeasurementProtocol.File_Name);
            EquipmentConfiguration config = EquipmentConfiguration.GenDefault();
            var channel = new Channel { Number = 1, LightSource = config.LightSourceList.GetLightSource(2).ToLightSourceParameter(), Emission = config.EmissionFilters.GetFilter("BP525/50").ToEmissionFilterSetting() };
            channel.LightSource.Exposure = 100M;
            channel.Name = channel.ToString();
            var well = new Well { Number = 1, Row = 1, Column = 1, Areas = { new Area { Fields = { new Field { X = 1, Y = 2 } } } } };
            var protocol = new MeasurementProtocol
            {
                MeasurementTarget = new MeasurementTarget { EnvironmentSetting = new EnvironmentSetting { Co2ControlParameter = Co2ControlParameter.GenDefault() } },
                ImagingProtocol = new ImagingProtocol
                {
                    ChannelList = new ChannelList { channel },
                    ZSetting = new ZSetting { BottomAbs_um = 100M, Slices = 5, StepHeight_um = 2M, Range = 8M },
                    Wells = new Wells { well },
                    ObjectiveList = { ObjectiveLens.GenDefault_UPLSAPO10X2() },
                },
                // An older analysis protocol: detection objects alone, no link.
                AnalysisProtocol = new AnalysisProtocol { ObjectDetectSettingList = { new ObjectDetectSetting { Name = "Nucleus", Caption = "Nucleus" } } },
            };
            protocol.StructVersion = "3.0";
            protocol.Save(path);

            MeasurementProtocol loaded = MeasurementProtocol.Load(path, ProtocolUpdater.Execution);

            Assert.Equal("3.0", loaded.StructVersion);
            Assert.Equal("Link_Nucleus", loaded.AnalysisProtocol.ObjectLinkSetting.Name);
            Assert.Equal("Nucleus", loaded.AnalysisProtocol.ObjectLinkSetting.Root.TrgetNode);
            Assert.Equal("Link_Nucleus", loaded.AnalysisProtocol.FeatureSetting.FeatureTargetList.Single().TargetNode);
            Channel back = Assert.Single(loaded.ImagingProtocol.ChannelList);
            Assert.Equal("Ch1_488nm_BP525/50", back.Name);
            Assert.Equal(488, back.LightSource.WaveLength);
            Assert.Equal(100M, back.LightSource.Exposure);
            Assert.Equal(1, back.Emission.FilterWheelPosition);
            Assert.Equal(104M, loaded.ImagingProtocol.ZSetting.CenterAbs_um);
            Assert.Equal(2M, loaded.ImagingProtocol.Wells.Single().Areas.Single().Fields.Single().Y);
            Assert.Equal("UPLSAPO10X2", loaded.ImagingProtocol.ObjectiveList.Single().ProductInformation.Name);
            Assert.Equal(5.0M, loaded.MeasurementTarget.EnvironmentSetting.Co2ControlParameter.TargetCO2Value);
            Assert.Null(loaded.MeasurementTarget.EnvironmentSetting.TemperatureControlParameter);

            var clone = (MeasurementProtocol)loaded.Clone();
            clone.ImagingProtocol.ChannelList[0].LightSource.Exposure = 5M;
            clone.ImagingProtocol.Wells[0].Areas[0].Fields[0].X = 99M;
            Assert.Equal(100M, loaded.ImagingProtocol.ChannelList[0].LightSource.Exposure);
            Assert.Equal(1M, loaded.ImagingProtocol.Wells[0].Areas[0].Fields[0].X);
        }

        [Fact]
        public void MeasurementProtocol_CellSamplingProtocolLoadsBackAndAnOlderFileGetsTheDefault()
        {
            string path = Path.Combine(this.folder, MeasurementProtocol.File_Name);
            var protocol = new MeasurementProtocol();
            protocol.CellSamplingProtocol.ChartViewParameter = new ChartViewParameter { ThumbnailMode = "Histogram", TableName = "Nucleus", XColumnName = "Area", IsLogScaleY = true };
            protocol.CellSamplingProtocol.ExtractionParameter = new ExtractionParameter { MinX = 1.5, MaxX = 20 };
            protocol.Save(path);

            MeasurementProtocol loaded = MeasurementProtocol.Load(path);
            ChartViewParameter chart = loaded.CellSamplingProtocol.ChartViewParameter;
            Assert.Equal(new object[] { "Histogram", "Nucleus", "Area", null, false, true },
                new object[] { chart.ThumbnailMode, chart.TableName, chart.XColumnName, chart.YColumnName, chart.IsLogScaleX, chart.IsLogScaleY });
            ExtractionParameter range = loaded.CellSamplingProtocol.ExtractionParameter;
            Assert.Equal(new double?[] { 1.5, 20, null, null }, new[] { range.MinX, range.MaxX, range.MinY, range.MaxY });

            var clone = (MeasurementProtocol)loaded.Clone();
            clone.CellSamplingProtocol.ExtractionParameter.MinX = 3;
            Assert.Equal(1.5, loaded.CellSamplingProtocol.ExtractionParameter.MinX);

            // A file saved before the cell sampling protocol existed: the cell search reads the default.
            XElement root = ICMSchemaUtil.Load(path);
            root.Element(ICMSchemaUtil.NS + CellSamplingProtocol.Element_Name).Remove();
            ICMSchemaUtil.Save(path, root, MeasurementProtocol.Element_Name);
            ChartViewParameter none = MeasurementProtocol.Load(path).CellSamplingProtocol.ChartViewParameter;
            Assert.Null(none.TableName);
        }
    }
}
