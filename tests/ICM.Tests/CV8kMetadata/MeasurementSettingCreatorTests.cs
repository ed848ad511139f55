/*
 * Tests MeasurementSettingCreator.Create end to end on two protocols. The first is a split
 * time-lapse Z stack with soft focus and stitching, expected to give tiled points, separate slice
 * and projection channel blocks and a trailing ImageAF channel. The second is a single-slice live
 * run with per-well settings, expected to give cell-count points and one channel block. Each test
 * builds a protocol, an ImagingResult with pixel sizes, an equipment configuration and a plate,
 * calls Create once, and then walks the resulting timeline, light sources, channels and actions.
 * CreateMeasurementChPair is checked against the first result to map metadata channels back to
 * protocol channels.
 */
using System;
using System.Linq;
using System.Windows.Media;
using Welbetor.LS.BTS.Measurement.Data;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Utility.CV8kMetadataCreator;
using Xunit;
using Channel = Welbetor.LS.ICM.Models.ModelData.Schema.Channel;
using ChannelList = Welbetor.LS.ICM.Models.ModelData.Schema.ChannelList;

namespace ICM.Tests.CV8kMetadata
{
    /// <summary>
    /// MeasurementSettingCreator.Create: a measurement protocol turned into the other instrument's
    /// measurement setting (channels, light sources, actions, timeline, wells and points).
    /// </summary>
    public class MeasurementSettingCreatorTests
    {
        [Fact]
        public void Create_ZStackWithSoftFocusSplitsSliceAndProjectionChannelsIntoBlocks()
        {
            // Channel 1 is a confocal laser at power 12.7 with binning 2 on camera 1. Channel 2 is
            // a lamp bright field on camera 2 with no filter wheel position.
            var confocal = NewChannel(1, MethodType.ConfocalFluorescence, "488nm", LightSourceType.Laser, 488, 12.7M, 100M, "BP525/50", 2, binning: 2, camera: 1);
            confocal.ViewSetting = new ViewSetting { Color = Color.FromRgb(0, 255, 0), MinContrast = 0, MaxContrast = 2047, BitDepth = 12 };
            var bright = NewChannel(2, MethodType.BrightField, "LED", LightSourceType.Lamp, 0, 50M, 20M, "Open", null, binning: 1, camera: 2);
            // Soft focus targets channel 1 with its own power 5, exposure 30 and binning 4. These
            // values, not the channel's own, are expected on the ImageAF light source and channel.
            var sf = new SFParameter { TargetCh = 1, SFRange = 20M, SFSlices = 5 };
            sf.Add(new SFMethodParameter { Method = MethodType.ConfocalFluorescence, Power = 5M, Exposure = 30, Binning = 4 });
            // With UsesSameSettingParWell set, the four fields of SameSetting serve the wells. Of
            // the three wells, only row 1 column 1 is neither ignored nor disabled, and it is the
            // single target well expected below.
            var wells = new Wells
            {
                UsesSameSettingParWell = true,
                SameSetting = new Well { Areas = { new Area { Fields = { Field(0, 0), Field(100, 0), Field(0, 100), Field(100, 100) } } } },
            };
            wells.AddRange(new[] { new Well { Row = 1, Column = 1 }, new Well { Row = 1, Column = 2, IsIgnore = true }, new Well { Row = 2, Column = 1, IsEnabled = false } });
            var protocol = new MeasurementProtocol
            {
                ImagingProtocol = new ImagingProtocol
                {
                    ChannelList = new ChannelList { confocal, bright },
                    ObjectiveList = { new ObjectiveLens { ProductInformation = new ProductInformation { Name = "20X" }, Magnification = 20M, Immersion = ImmersionType.Oil, IsLongLens = true, Purpose = PurposeType.DIC } },
                    ZSetting = new ZSetting { BottomAbs_um = 100M, Slices = 5, StepHeight_um = 2M, Range = 8M },
                    Wells = wells,
                    TimelapsSetting = new TimelapsSetting { TimelapseSelectType = ETimelapseSelectType.Split, Interval = TimeSpan.FromSeconds(2.5), Iteration = 4 },
                    FocusSetting = new FocusSetting { IsSoftFocusEnabled = true, SFParameter = sf },
                    ImageFileInfo = new SaveImageFileInfo { ExistsSlice = true, ExistsMIP = true },
                },
            };
            var result = new ImagingResult();
            // Stitching is enabled with a 1900 x 900 ROI at 50, 50. The tiled area and overlap
            // asserted below follow from these values and the 0.65 um pixel size.
            result.ChannelInfoList.Add(new ChannelInfo { HorizontalPixelSize = 0.65M, VerticalPixelSize = 0.65M, StitchROIWidth = 1900, StitchROIHeight = 900, StitchROITopLeftX = 50, StitchROITopLeftY = 50 });
            result.CameraApertureResults.StitchParameter.IsStitchEnabled = true;
            var equip = EquipmentConfiguration.GenDefault();
            // The default equipment keeps only light sources with index 2 or less and gains one
            // more camera port, taken from the ICM default configuration.
            equip.LightSourceList.RemoveAll(source => source.LightSourceIndex > 2);
            equip.CameraPortInfos.Add(EquipmentProvider.GenDefaultEquipmentConfigurationICM().CameraPortInfos[0]);
            // With IsSplitChannelOfSameIndex set, each protocol channel is expected once in the
            // slice block and once in the projection block.
            var parameter = new CV8kMetadataCreateParameter { OutputFolderType = OutputFolderType.Measurement, IsSplitChannelOfSameIndex = true };

            MeasurementSetting setting = MeasurementSettingCreator.Create(parameter, protocol, result, equip, new WellPlateProduct { ProductID = "P96", Columns = 12, Rows = 8 });

            Assert.Equal(new object[] { "P96", 12, 8 }, new object[] { setting.ProductID, setting.Columns, setting.Rows });
            Timeline timeline = Assert.Single(setting.Timelapse.Timeline);
            // Period 10 matches 4 iterations of 2.5 s. The 2.5 s interval is expected as 3 in both
            // Interval and ExpectedTime.
            Assert.Equal(new[] { 10, 3, 3 }, new[] { timeline.Period, timeline.Interval, timeline.ExpectedTime });
            TargetWell target = Assert.Single(timeline.WellSequence.TargetWell);
            Assert.Equal(new[] { 1, 1 }, new[] { target.Column, target.Row });

            // Stitch ROI offset 50 at binning 2 overlaps 200 pixels; the tile extent is half the
            // ROI size (0.65 um x 1900 / 2), widened by 10 % on the end side.
            Assert.Equal("PartialTiledPosition", timeline.PointSequence.Method);
            PartialTiledPosition tiled = Assert.Single(timeline.PointSequence.PartialTiledPosition);
            Assert.Equal(200, tiled.OverlappingPixels);
            TiledArea area = Assert.Single(tiled.TiledArea);
            // Traced: half the ROI is 0.65 x 1900 / 2 = 617.5 in X and 0.65 x 900 / 2 = 292.5 in
            // Y. X runs from 0 - 617.5 to 100 + 617.5 x 1.1 = 779.25. Y runs the other way, from
            // 100 + 292.5 = 392.5 down to 0 - 292.5 x 1.1 = -321.75.
            Assert.Equal(new[] { -617.5, 392.5, 779.25, -321.75 }, new[] { area.StartPointX, area.StartPointY, area.EndPointX, area.EndPointY });

            Assert.True(setting.LightSourceList.UseCalibratedLaserPower);
            // Each light source name joins channel, source name and power, with the power 12.7
            // appearing as 12. The ImageAF entry carries the soft-focus power 5 and comes last.
            Assert.Equal(new[] { "Ch1_488nm_12", "Ch2_LED_50", "ImageAF_Ch1_488nm_5" }, setting.LightSourceList.LightSource.Select(l => l.Name));
            // The lamp, given wavelength 0, is expected to have no wavelength at all.
            Assert.Equal(new int?[] { 488, null, 488 }, setting.LightSourceList.LightSource.Select(l => l.WaveLength));

            // Slice block Ch 1-2, MIP block Ch 3-4, ImageAF last.
            var channels = setting.ChannelList.Channel;
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, channels.Select(c => c.Ch));
            Assert.Equal(
                new[] { "Ch1_ConfocalFluorescence_488nm_BP525/50", "Ch2_BrightField_LED_Open", "Ch3_ConfocalFluorescence_488nm_BP525/50", "Ch4_BrightField_LED_Open", "ImageAF_Ch5_ConfocalFluorescence_488nm_BP525/50" },
                channels.Select(c => c.Target));
            // The projection block reuses the slice block's light sources rather than getting
            // entries of its own, so three light sources serve five channels.
            Assert.Equal(new[] { "Ch1_488nm_12", "Ch2_LED_50", "Ch1_488nm_12", "Ch2_LED_50", "ImageAF_Ch1_488nm_5" }, channels.Select(c => c.LightSourceName.Single()));
            // FilterID is the wheel position, with 1 where the bright field channel has none. The
            // ImageAF channel's exposure and binning come from the soft-focus method parameter.
            Assert.Equal(new[] { 2, 1, 2, 1, 2 }, channels.Select(c => c.FilterID));
            Assert.Equal(new[] { 100M, 20M, 100M, 20M, 30M }, channels.Select(c => c.ExposureTime));
            Assert.Equal(new[] { 2, 1, 2, 1, 4 }, channels.Select(c => c.Binning));
            // The camera type follows each channel's camera number, and the ImageAF channel takes
            // that of its target channel 1.
            Assert.Equal(new[] { "Andor", "DCAM", "Andor", "DCAM", "Andor" }, channels.Select(c => c.CameraType));
            Assert.Equal(new[] { "ConfocalFluorescence", "Brightfield" }, channels.Take(2).Select(c => c.Kind));
            // Every channel carries the same objective ID, from the protocol's single objective.
            Assert.All(channels, c => Assert.Equal(20007, c.ObjectiveID));
            Assert.All(channels, c => Assert.Equal("405/488", c.Method));
            // The color is the view color as ARGB hex with full alpha.
            Assert.Equal("#FF00FF00", channels[0].Color);
            // Channel 1's fixed contrast of 0 to 2047 is scaled by the 12-bit maximum 4095.
            // Channel 2, left on auto, spans the whole range 0 to 1.
            Assert.Equal(new[] { 0, 2047 / 4095.0, 0, 1 }, new[] { channels[0].MinLevel, channels[0].MaxLevel, channels[1].MinLevel, channels[1].MaxLevel });

            var actions = timeline.ActionList.ActionItem;
            Assert.Equal(
                new[] { typeof(ActionSoftFocus), typeof(ActionAcquire3D), typeof(ActionAcquire3D), typeof(ActionAcquireBF3D), typeof(ActionAcquireBF3D) },
                actions.Select(a => a.GetType()));
            // Soft focus runs first on ImageAF channel 5. The 3D acquisitions follow, fluorescence
            // channels 1 and 3 before bright field channels 2 and 4.
            Assert.Equal(new[] { 5, 1, 3, 2, 4 }, actions.Select(a => a.Ch.Single()));
            var softFocus = (ActionSoftFocus)actions[0];
            // The soft-focus range 20 gives distances of plus and minus 10 around 104, which is
            // the stack bottom 100 plus half its range 8.
            Assert.Equal(new[] { 104, 10, -10, 5.0 }, new[] { softFocus.AFShiftBase, softFocus.TopDistance, softFocus.BottomDistance, softFocus.SliceLength });
            var stacks = actions.Skip(1).Cast<IActionAcquire3D>().ToList();
            // Slice acquisitions have no image processing. The fluorescence projection is a
            // Maximum and the bright field projection a Minimum.
            Assert.Equal(new[] { null, "Maximum", null, "Minimum" }, stacks.Select(a => a.ImageProcessing));
            // Every stack centres on 104 with plus and minus 4, half of the range 8, and keeps the
            // 2 um step.
            Assert.All(stacks, a => Assert.Equal(new[] { 104, 4, -4, 2.0 }, new[] { a.AFShiftBase, a.TopDistance, a.BottomDistance, a.SliceLength }));
            // The first fluorescence stack is expected to use the soft focus result.
            Assert.True(((ActionAcquire3D)actions[1]).UseSoftFocus);

            var pairs = MeasurementSettingCreator.CreateMeasurementChPair(protocol.ImagingProtocol.ChannelList, setting.ChannelList);
            // The pairs pair protocol channels 1, 2, 1, 2 with metadata channels 1 to 4 and leave
            // out the ImageAF channel.
            Assert.Equal(new[] { 1, 2, 1, 2 }, pairs.Select(p => p.Item1.Number));
            Assert.Equal(new[] { 1, 2, 3, 4 }, pairs.Select(p => p.Item2.Ch));
        }

        [Fact]
        public void Create_LiveSingleSliceWithPerWellSettingsUsesCellCountAndOneChannelBlock()
        {
            // Channel 1 is an epifluorescence laser and channel 2 a lamp bright field, both on
            // camera 1. Each of the two wells carries its own two fields instead of a shared
            // setting.
            var epi = NewChannel(1, MethodType.EpiFluorescence, "405nm", LightSourceType.Laser, 405, 10M, 50M, "BP450/50", 1, binning: 1, camera: 1);
            var bright = NewChannel(2, MethodType.BrightField, "LED", LightSourceType.Lamp, 0, 50M, 20M, "Open", null, binning: 1, camera: 1);
            var wells = new Wells();
            wells.Add(new Well { Row = 1, Column = 1, Areas = { new Area { Fields = { Field(0, 0), Field(10, 0) } } } });
            wells.Add(new Well { Row = 1, Column = 2, Areas = { new Area { Fields = { Field(0, 0), Field(10, 0) } } } });
            // One slice at bottom 50, with a Live time-lapse at 4 frames per second over 10 s.
            var protocol = new MeasurementProtocol
            {
                ImagingProtocol = new ImagingProtocol
                {
                    ChannelList = new ChannelList { epi, bright },
                    ObjectiveList = { ObjectiveLens.GenDefault_UPLSAPO10X2() },
                    ZSetting = new ZSetting { BottomAbs_um = 50M, Slices = 1 },
                    Wells = wells,
                    TimelapsSetting = new TimelapsSetting { TimelapseSelectType = ETimelapseSelectType.Live, FPS = 4M, TotalPeriod = TimeSpan.FromSeconds(10) },
                    ImageFileInfo = new SaveImageFileInfo { ExistsSlice = true, ExistsMIP = true },
                },
            };
            // With laser enhancement requested, calibrated laser power is expected to be off in
            // the output.
            protocol.ImagingProtocol.ChannelList.DoLaserEnhancement = true;
            var parameter = new CV8kMetadataCreateParameter { OutputFolderType = OutputFolderType.Image };

            // Nothing in the empty result enables stitching, and the points are expected as a
            // single cell-count entry.
            MeasurementSetting setting = MeasurementSettingCreator.Create(parameter, protocol, new ImagingResult(), EquipmentConfiguration.GenDefault(), new WellPlateProduct());

            // Outside Split mode the period is the total period in seconds times the 4 fields.
            Timeline timeline = setting.Timelapse.Timeline.Single();
            Assert.Equal(new[] { 40, 40 }, new[] { timeline.Period, timeline.Interval });
            Assert.Equal("CellCount", timeline.PointSequence.Method);
            Assert.Single(timeline.PointSequence.CellCount);
            // Both wells are targets, since neither is ignored or disabled.
            Assert.Equal(2, timeline.WellSequence.TargetWell.Count);

            Assert.False(setting.LightSourceList.UseCalibratedLaserPower);
            // Only two channels are expected, with no projection copies and no ImageAF channel,
            // even though MIP is saved.
            Assert.Equal(new[] { 1, 2 }, setting.ChannelList.Channel.Select(c => c.Ch));
            Assert.Equal(new[] { "Epifluorescence", "Brightfield" }, setting.ChannelList.Channel.Select(c => c.Kind));
            Assert.Equal(10000, setting.ChannelList.Channel[0].ObjectiveID);

            var actions = timeline.ActionList.ActionItem;
            Assert.Equal(new[] { typeof(ActionAcquire), typeof(ActionAcquireBF) }, actions.Select(a => a.GetType()));
            var acquires = actions.Cast<IActionAcquire>().ToList();
            Assert.Equal(new[] { 1, 2 }, acquires.Select(a => a.Ch.Single()));
            // Each acquisition's Z offset is the protocol's bottom, 50.
            Assert.All(acquires, a => Assert.Equal(50.0, a.ZOffset));
            // The live options are in milliseconds: 1000 / 4 fps = 250 between frames, and the 10
            // s total period becomes 10000.
            Assert.All(acquires, a => Assert.Equal(new[] { 250, 10000 }, new[] { a.LiveOption.Single().Interval, a.LiveOption.Single().Period }));
        }

        /// <summary>
        /// Builds a protocol channel whose view is on auto at 12 bits. A null wheel leaves the
        /// emission filter without a position.
        /// </summary>
        private static Channel NewChannel(int number, MethodType method, string source, LightSourceType type, int waveLength, decimal power, decimal exposure, string emission, int? wheel, int binning, int camera)
        {
            return new Channel
            {
                Number = number,
                Method = method,
                LightSource = new LightSourceParameter { Name = source, Caption = source, Type = type, WaveLength = waveLength, Power = power, Exposure = exposure },
                Emission = new EmissionFilterSetting { Name = emission, FilterWheelPosition = wheel },
                CameraSetting = new CameraSetting { Binning = binning, Number = camera },
                ViewSetting = new ViewSetting { IsAuto = true, BitDepth = 12 },
            };
        }

        private static Field Field(decimal x, decimal y)
        {
            return new Field { X = x, Y = y };
        }
    }
}
