/*
 * Round-trips settings files through a per-test temporary folder, created in the constructor and
 * deleted in Dispose. The files are a system setting with later elements stripped, a user setting
 * file that is not well-formed XML, the laser calibration list, and a measurement protocol
 * upgraded on load. Each test writes with Save or ICMSchemaUtil.Save, reads back through the
 * matching loader, and inspects the result or the saved XML.
 */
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
        public void SystemSetting_OldFileWithoutLaterPartsLoadsWithFallbacksAndSavesAgain()
        {
            string path = Path.Combine(this.folder, SystemSetting.File_Name);
            XElement root = SystemSetting.GenDefault().GetElement();
            // Removing these five elements imitates a file that lacks them. On load the external
            // control and deploy settings stay null, while the gas mixer, thread and test point
            // parts get fallbacks, and saving again writes only the parts that are set.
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
        public void ReadAndCreateDefaultFile_OfABrokenFileGivesDefaultsAndLeavesTheFile()
        {
            string path = Path.Combine(this.folder, UserSetting.File_Name);
            // The text is cut off, so parsing fails. The loader returns a default setting whose
            // file information carries the element name, and leaves the broken file as written
            // instead of replacing it.
            File.WriteAllText(path, "<UserSetting");

            UserSetting setting = ICMSchemaUtil.ReadAndCreateDefaultFile<UserSetting>(path, true);

            Assert.Equal(UserSetting.Element_Name, setting.FileInformation.Name);
            Assert.Equal("<UserSetting", File.ReadAllText(path));
        }

        [Fact]
        public void LaserCalibrationList_KeepsEachLaserUnderItsKeyAndScalesByTheCameraRatio()
        {
            string path = Path.Combine(this.folder, LaserCalibrationList.File_Name);
            // The ratio for this camera scales each default target, as the 488nm check shows: the
            // saved value equals the ratio-1.0 default times 0.8.
            decimal ratio = LaserCalibrationList.GetLaserCalibrationRatio(Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems.CameraName.CV8000);
            LaserCalibrationList list = LaserCalibrationList.GenDefault_ICM(ratio);
            list.Save(path);

            LaserCalibrationList loaded = LaserCalibrationList.Load(path);
            Assert.Equal(new[] { "405nm", "488nm", "561nm", "640nm" }, loaded.Keys);
            Assert.Equal(PowerCalibrationSetting.GenDefault_488nm(1.0M).TargetValue * 0.8M, loaded["488nm"].TargetValue);

            XElement root = ICMSchemaUtil.Load(path);
            // Appending a copy of the first laser element puts two entries under one key, and
            // reading the result throws ArgumentException instead of keeping either.
            root.Add(root.Elements(ICMSchemaUtil.NS + LaserCalibrationList.Laser_Calibration_Element_Name).First());
            Assert.Throws<ArgumentException>(() => LaserCalibrationList.GetInstance(root));
        }

        [Fact]
        public void MeasurementProtocol_AnOlderAnalysisProtocolGetsItsLinkThroughTheUpdater()
        {
            string path = Path.Combine(this.folder, MeasurementProtocol.File_Name);
            // An older analysis protocol: detection objects alone, no link.
            var protocol = new MeasurementProtocol
            {
                AnalysisProtocol = new AnalysisProtocol { ObjectDetectSettingList = { new ObjectDetectSetting { Name = "Nucleus", Caption = "Nucleus" } } },
            };
            // The protocol is saved with a detection object but no link setting. Loading through
            // the updater adds a link named after that object, with the object as its root, and
            // points the feature target at the link.
            protocol.Save(path);

            MeasurementProtocol loaded = MeasurementProtocol.Load(path, ProtocolUpdater.Execution);

            Assert.Equal("Link_Nucleus", loaded.AnalysisProtocol.ObjectLinkSetting.Name);
            Assert.Equal("Nucleus", loaded.AnalysisProtocol.ObjectLinkSetting.Root.TrgetNode);
            Assert.Equal("Link_Nucleus", loaded.AnalysisProtocol.FeatureSetting.FeatureTargetList.Single().TargetNode);
        }
    }
}
