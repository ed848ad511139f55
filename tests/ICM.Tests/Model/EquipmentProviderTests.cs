/*
 * Tests EquipmentProvider's start-up load of the equipment files, its choice of AF parameters for
 * a lens, and the R104 ChannelViewModel built on a provider's configuration. Each test instance
 * gets its own temporary folder, made in the constructor and deleted in Dispose. Load points every
 * path of LoadEquipmentFiles into that folder, so a test controls which files exist before the
 * load and can read back whatever the load writes. The Provider collection makes these tests run
 * one after another on the shared fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The equipment files read at start-up through EquipmentProvider.LoadEquipmentFiles, as
    /// AppModel.LoadSettingFromFile calls it, the AF parameter chosen for a lens, and a channel
    /// edited against the provider's configuration, as the channel setting window edits it.
    /// </summary>
    [Collection("Provider")]
    public class EquipmentProviderTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps this instance's files apart from other tests and from earlier
        /// runs.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public EquipmentProviderTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the files the load wrote, such as the
            // configuration and its backups.
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Directory.CreateDirectory returns the DirectoryInfo, so the three folders exist before
        /// the call and are passed as full paths. The file paths are passed whether or not the
        /// files exist.
        /// </summary>
        private EquipmentProvider Load(bool useDummyCamera)
        {
            var provider = new EquipmentProvider();
            provider.LoadEquipmentFiles(
                Path.Combine(this.folder, "EquipmentConfiguration.xml"),
                Directory.CreateDirectory(Path.Combine(this.folder, "Attachment")).FullName,
                Directory.CreateDirectory(Path.Combine(this.folder, "Container")).FullName,
                Directory.CreateDirectory(Path.Combine(this.folder, "UserContainer")).FullName,
                Path.Combine(this.folder, "ObjectiveLensCalibrationList.xml"),
                Path.Combine(this.folder, "AutoFocusParameterList.xml"),
                Path.Combine(this.folder, "LaserCalibrationList.xml"),
                useDummyCamera,
                ZPositions.GenDefault());
            return provider;
        }

        [Fact]
        public void FirstStart_WritesTheConfigurationWithItsCameraPort_AndPairsEachLensWithItsAFParameters()
        {
            var lens = ObjectiveLens.GenDefault_UPLSAPO10X2();
            var peak1 = new AutoFocusPeakParameter { GAIN = 1 };
            var liqShort = new AutoFocusPeakParameter { GAIN = 2 };
            // Each peak parameter has its own GAIN, so the asserts below can tell which of the
            // four was chosen. Only airLong also sets RECINTERVAL.
            var airLong = new AutoFocusPeakParameter { GAIN = 3, RECINTERVAL = 4 };
            var liqLong = new AutoFocusPeakParameter { GAIN = 5 };
            // The list has an entry for another product and one for the lens. Only the lens's
            // entry is expected as a key of AfParameterOfLensDic, matching the single lens in the
            // written configuration.
            new AutoFocusParameterList
            {
                new AutoFocusParameter { ProductName = "Other" },
                new AutoFocusParameter
                {
                    ProductName = lens.ProductInformation.Name,
                    Peak1AnyShortParameter = peak1,
                    Peak2LiqShortParameter = liqShort,
                    Peak2AirLongParameter = airLong,
                    Peak2LiqLongParameter = liqLong,
                },
            }.Save(Path.Combine(this.folder, "AutoFocusParameterList.xml"));

            // No configuration file exists yet, so this load is a first start, and the asserts
            // read the file it wrote.
            EquipmentProvider provider = this.Load(false);

            EquipmentConfiguration saved = EquipmentConfiguration.Load(Path.Combine(this.folder, "EquipmentConfiguration.xml"));
            CameraPortInformation port = Assert.Single(saved.CameraPortInfos);
            Assert.Equal(CameraName.Zyla_5_5, port.CameraParameter.Camera.Name);
            Assert.StartsWith("Port1,", port.CameraParameterKey);
            Assert.Equal(Path.Combine("Camera", "Zyla_5_5", "Zyla_5_5.xml"), port.CameraParameter.Camera.CamIniFileRelativePath);
            Assert.Equal(EMachineType.ICM, provider.MachineType);
            Assert.Equal(lens.ProductInformation.Name, saved.ObjectiveLenses.Single().ProductInformation.Name);

            Assert.Equal(new[] { lens.ProductInformation.Name }, provider.AfParameterOfLensDic.Keys.ToArray());
            // The expected values tie each set of arguments to one entry. With a Dish, (2, true,
            // true) gives peak1 (GAIN 1) and (2, false, false) gives liqShort (GAIN 2). With a
            // PreparedSlide, (2, true, false) gives airLong, seen through RECINTERVAL 4.
            Assert.Equal(1, provider.GetAutoFocusParameterOfLens(lens, 2, true, true, new Dish()).GAIN);
            Assert.Equal(2, provider.GetAutoFocusParameterOfLens(lens, 2, false, false, new Dish()).GAIN);
            Assert.Equal(4, provider.GetAutoFocusParameterOfLens(lens, 2, true, false, new PreparedSlide()).RECINTERVAL);
            // The static function is expected to answer from the parameters this load read. The
            // same (2, true, false) with a Dish gives liqLong (GAIN 5), not airLong.
            Assert.Equal(5, AFConditionProvider.GetAutoFocusParameterOfLensFunc(lens, 2, true, false, new Dish()).GAIN);
            // With 3 in place of 2, the same arguments still give liqShort.
            Assert.Equal(2, provider.GetAutoFocusParameterOfLens(lens, 3, false, false, new Dish()).GAIN);
            // A lens with no entry throws instead of falling back to a default.
            Assert.Throws<KeyNotFoundException>(() => provider.GetAutoFocusParameterOfLens(ObjectiveLens.GenDefault_UPLXAPO10X(), 1, false, false, new Dish()));
        }

        [Fact]
        public void AChannelEditedWithTheProvider_KeepsItsCameraPort_AndTakesAnExposure()
        {
            var provider = new EquipmentProvider { Config = EquipmentProvider.GenDefaultEquipmentConfigurationICM() };
            string first = provider.Config.CameraPortInfos[0].CameraParameterKey;
            // The key keeps everything from the first comma on and changes only the port prefix,
            // for example "Port1,X" becomes "Port2,X".
            string second = "Port2" + first.Substring(first.IndexOf(','));
            provider.Config.CameraPortInfos.Add(new CameraPortInformation { Number = 2, CameraParameterKey = second });
            Func<string, Channel> channel = key => new Channel
            {
                LightSource = provider.Config.LightSourceList[0].ToLightSourceParameter(),
                Emission = provider.Config.EmissionFilters[0].ToEmissionFilterSetting(),
                CameraSetting = new CameraSetting { Key = key },
            };

            var onSecond = new Welbetor.LS.ICM.Model.Models.R104.ChannelViewModel(channel(second), provider);
            Assert.Equal(second, onSecond.CameraParameterKey);
            // Exposure set on the view model writes through to the source channel's light source.
            onSecond.Exposure = 200;
            Assert.Equal(200, onSecond.SourceChannel.LightSource.Exposure);

            // A channel without a camera, or with one no port offers, takes the first port's.
            Assert.Equal(first, new Welbetor.LS.ICM.Model.Models.R104.ChannelViewModel(channel(null), provider).CameraParameterKey);
            // This key has the same camera part, but no port numbered 3 exists, so the view model
            // falls back to the first port.
            Assert.Equal(first, new Welbetor.LS.ICM.Model.Models.R104.ChannelViewModel(channel("Port3" + first.Substring(first.IndexOf(','))), provider).CameraParameterKey);

            // A filter and light source this machine lacks are cleared, and the channel opens again.
            Channel missing = channel(first);
            missing.Emission.Name = "Removed";
            missing.LightSource.LightSourceIndex = 99;
            // The first view model clears the missing filter and light source from the channel
            // itself. Building a second view model on the same channel checks that the cleared
            // channel still opens.
            new Welbetor.LS.ICM.Model.Models.R104.ChannelViewModel(missing, provider);
            var reopened = new Welbetor.LS.ICM.Model.Models.R104.ChannelViewModel(missing, provider);
            Assert.Null(reopened.Emission);
            Assert.Null(reopened.Excitation);
        }

        [Fact]
        public void OlderFile_IsBackedUpUnderItsVersion()
        {
            string path = Path.Combine(this.folder, "EquipmentConfiguration.xml");
            EquipmentConfiguration old = EquipmentProvider.GenDefaultEquipmentConfigurationICM();
            old.FileInformation.Version = "0.9";
            old.Save(path);

            // The load finds the file at version 0.9 and keeps it beside the original as a .bak
            // file named with that version.
            this.Load(false);

            string backup = Path.Combine(this.folder, "EquipmentConfiguration_0.9.xml.bak");
            Assert.Equal("0.9", EquipmentConfiguration.Load(backup).FileInformation.Version);
        }
    }
}
