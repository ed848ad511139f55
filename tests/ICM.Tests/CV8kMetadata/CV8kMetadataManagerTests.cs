/*
 * Tests how the results writer decides which of the other instrument's metadata it makes.
 * CreateCV8kMetadataCreateParameter turns the user's output switch and the system's output target
 * into one parameter per output folder. CheckOutputCVFormat returns an alarm when the protocol
 * holds something that format cannot hold, and null when it holds nothing of the kind. Both take a
 * protocol built by Protocol(). The second test changes that protocol and the system setting
 * between calls, so each assertion sees every change made before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Welbetor.LS.BTS.Measurement.Data;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Utility.CV8kMetadataCreator;
using Xunit;
using Channel = Welbetor.LS.ICM.Models.ModelData.Schema.Channel;
using ChannelList = Welbetor.LS.ICM.Models.ModelData.Schema.ChannelList;

namespace ICM.Tests.CV8kMetadata
{
    /// <summary>
    /// The other instrument's metadata, as the results writer makes it for a measurement: one
    /// manager per output folder of the system's output target, each writing the measurement
    /// setting at start and end and the image record at the end.
    /// </summary>
    [Collection("Provider")]
    public class CV8kMetadataManagerTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary path for each test instance, which Dispose removes with its contents
        /// if it exists.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "icm-cv8k-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        /// <summary>
        /// A minimal protocol: one 488 nm laser channel, the default objective, a three-slice Z
        /// stack, and one well with one area of two fields 100 apart. Both slices and maximum
        /// projections are saved, which the projection checks below depend on.
        /// </summary>
        private static MeasurementProtocol Protocol()
        {
            var channel = new Channel
            {
                Number = 1,
                LightSource = new LightSourceParameter { Name = "488nm", Caption = "488nm", Type = LightSourceType.Laser, WaveLength = 488, Power = 10M, Exposure = 100M },
                Emission = new EmissionFilterSetting { Name = "BP525/50", FilterWheelPosition = 2 },
                CameraSetting = new CameraSetting { Binning = 1, Number = 1 },
                ViewSetting = new ViewSetting { IsAuto = true, BitDepth = 12 },
            };
            var well = new Well { Number = 1, Row = 1, Column = 1, Areas = { new Area { Fields = { new Field { X = 0, Y = 0 }, new Field { X = 100, Y = 0 } } } } };
            return new MeasurementProtocol
            {
                ImagingProtocol = new ImagingProtocol
                {
                    ChannelList = new ChannelList { channel },
                    ObjectiveList = { ObjectiveLens.GenDefault_UPLSAPO10X2() },
                    ZSetting = new ZSetting { BottomAbs_um = 100M, Slices = 3, StepHeight_um = 2M, Range = 4M },
                    Wells = new Wells { well },
                    ImageFileInfo = new SaveImageFileInfo { ExistsSlice = true, ExistsMIP = true },
                },
            };
        }

        [Fact]
        public void ImagesAndProjections_GetMetadataFoldersOfTheirOwn()
        {
            // Both settings start from their defaults, and only the output switch and the output
            // target are changed here.
            var setting = new SettingProvider { System = SystemSetting.GenDefault(), User = UserSetting.GenDefault() };
            setting.User.CV8kMetadataParameter.IsOutput = true;
            setting.System.CVMetadataSystemParameter.OutputTarget = CVMetadataOutputTarget.ImageAndProjection;
            var measurement = new Measurement
            {
                Protocol = new ProtocolProvider { MeasurementProtocol = Protocol() },
                MeasurementContext = new MeasurementContext { SelectedSampleContainer = new Microplate { ProductID = "P96", RowCount = 8, ColumnCount = 12 } },
            };
            var result = new ImagingResult { ImageFileInfo = measurement.Protocol.MeasurementProtocol.ImagingProtocol.ImageFileInfo };
            result.ChannelInfoList.Add(new ChannelInfo { Ch = 1, HorizontalPixelSize = 0.65M, VerticalPixelSize = 0.65M });

            var parameters = CV8kMetadataCreateParameter.CreateCV8kMetadataCreateParameter(measurement.Protocol.MeasurementProtocol, setting.System, setting.User, result);
            // The ImageAndProjection target is expected to give two parameters, Image first and
            // Projection second.
            Assert.Equal(new[] { OutputFolderType.Image, OutputFolderType.Projection }, parameters.Select(p => p.OutputFolderType).ToArray());
            // The output turned off makes no metadata at all.
            setting.User.CV8kMetadataParameter.IsOutput = false;
            Assert.Empty(CV8kMetadataCreateParameter.CreateCV8kMetadataCreateParameter(measurement.Protocol.MeasurementProtocol, setting.System, setting.User, result));
        }

        [Fact]
        public void CheckOutputCVFormat_WarnsOfWhatTheOtherFormatCannotHold()
        {
            var system = SystemSetting.GenDefault();
            var user = UserSetting.GenDefault();
            var protocol = Protocol();

            // With the two overlap values equal and the protocol as built, nothing is reported.
            // Changing only the second value to 40 raises the each-overlap XY alarm.
            Assert.Null(CV8kMetadataManager.CheckOutputCVFormat(system, user, protocol, 48, 48));
            Assert.Equal(AlarmDefines.CV8k_METADATA_EACHOVERLAPXY_ALARM, CV8kMetadataManager.CheckOutputCVFormat(system, user, protocol, 48, 40));
            // A second area in the well, with per-area output disabled in the system condition,
            // gives the each-area caution. The overlaps are kept equal, at 0 and 0, as in the
            // first call.
            protocol.ImagingProtocol.Wells[0].Areas.Add(new Area());
            system.CVMetadataSystemParameter.Condition.IsEnableEachArea = false;
            Assert.Equal(AlarmDefines.CV8k_METADATA_EACHAREA_CAUTION, CV8kMetadataManager.CheckOutputCVFormat(system, user, protocol, 0, 0));
            // The each-area state set above stays in place. Narrowing the output target to images
            // while the protocol still saves projections is expected to return the projection
            // caution instead.
            system.CVMetadataSystemParameter.OutputTarget = CVMetadataOutputTarget.Image;
            Assert.Equal(AlarmDefines.CV8k_METADATA_OUTPUT_PROJECTION_CAUTION, CV8kMetadataManager.CheckOutputCVFormat(system, user, protocol, 0, 0));
        }
    }
}
