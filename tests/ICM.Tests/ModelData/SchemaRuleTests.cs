/*
 * Exercises the rule checks and XML round trips of several schema classes: post-process move
 * actions and destination folders, rebuilding a post-process list, camera reconnection counting,
 * trimming limits, magnification band lookup, defaults for absent elements, protocol field totals
 * and a resource without a file name. Several tests build XML with GetElement, edit it with LINQ
 * to XML under the shared schema namespace and read it back with GetInstance. Those tests show
 * which missing attributes fall back to defaults and which throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.ModelData
{
    public class SchemaRuleTests
    {
        /// <summary>
        /// Element and attribute names added or removed below are qualified with the same namespace
        /// the schema classes write, so the lookups find the nodes GetElement produced.
        /// </summary>
        private static readonly XNamespace NS = ICMSchemaUtil.NS;

        [Fact]
        public void CVPPPostProcess_ChecksMoveActionNamesAndDestinationFolders()
        {
            string message;
            // The move-action name is matched without regard to case: "COPY" is accepted, while
            // "Delete" is rejected with a message that names it.
            Assert.True(CVPPPostProcess.CanSetFileMoveAction("COPY", out message));
            Assert.False(CVPPPostProcess.CanSetFileMoveAction("Delete", out message));
            Assert.Contains("Delete", message);

            // A unique temporary root holds a real Measurement folder for the destination checks;
            // the finally block removes it whatever the outcome.
            string root = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));
            string measurement = Path.Combine(root, "Measurement");
            Directory.CreateDirectory(measurement);
            try
            {
                // A destination whose parent folders do not exist yet passes under a length limit
                // of 1000.
                Assert.True(CVPPPostProcess.CanSetFolderDestination(Path.Combine(root, "Out", "New"), 1000, out message), message);
                // The same root plus a 50-character name fails a limit of 20, and the exact
                // too-long message is checked.
                Assert.False(CVPPPostProcess.CanSetFolderDestination(Path.Combine(root, new string('x', 50)), 20, out message));
                Assert.Equal("Folder name is too long.", message);

                // Once a folder holds an ImagingResult.xml file, a destination inside it is
                // refused, and so is an empty path.
                File.WriteAllText(Path.Combine(measurement, "ImagingResult.xml"), "<ImagingResult/>");
                Assert.False(CVPPPostProcess.CanSetFolderDestination(Path.Combine(measurement, "Sub"), 1000, out message));
                Assert.False(CVPPPostProcess.CanSetFolderDestination(string.Empty, 1000, out message));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void PostProcessList_RebuildsKnownProcessesAndSkipsTheRest()
        {
            // One valid process is serialized, then an unknown element and a bare CVPPPostProcess
            // element with no attributes are appended. The rebuilt list is expected to hold only
            // the first, so both extras are skipped rather than failing the load.
            var list = new PostProcessList
            {
                new CVPPPostProcess { IsValid = true, FileMoveAction = CVPPFileMoveAction.Copy },
            };
            XElement element = list.GetElement();
            element.Add(new XElement(NS + "UnknownPostProcess", new XAttribute(NS + "IsValid", true)));
            element.Add(new XElement(NS + "CVPPPostProcess"));

            PostProcessList back = PostProcessList.GetInstance(element);

            var process = Assert.IsType<CVPPPostProcess>(Assert.Single(back));
            // With Copy as the move action, the process reports the measurement data as closed and
            // does not remove the source.
            Assert.True(process.IsCloseMeasurementData());
            Assert.False(process.RemoveSource);
        }

        [Fact]
        public void CameraReconnection_CountsImagesUntilResetAndMatchesTheConnectedCamera()
        {
            // These checks depend on the calls made before them, so their order matters: the
            // answer for a count of 1 turns from true to false only after Reset.
            CameraReconnectionParameter parameter = CameraReconnectionParameter.GenDefault();
            Assert.False(parameter.CheckAcquisitionCount(5000));
            Assert.True(parameter.CheckAcquisitionCount(1));
            parameter.Reset();
            Assert.False(parameter.CheckAcquisitionCount(1));
            Assert.False(parameter.CheckOperationTime());

            // The product name sits on the second of two channels, so the target camera is
            // searched across the whole list; an empty list matches nothing.
            var channels = new ChannelList { new Channel(), new Channel() };
            channels[1].CameraSetting.CameraConnectionInfo.ProductName = "Zyla_EN_BU";
            Assert.True(parameter.CheckTargetCamera(channels));
            Assert.False(parameter.CheckTargetCamera(new ChannelList()));

            // A negative reconnect count is expected to switch the acquisition check off, since
            // even 100000 images gives false.
            parameter.ReconnectAcquisitionCount = -1;
            Assert.False(parameter.CheckAcquisitionCount(100000));

            XElement element = parameter.GetElement();
            // Without ReconnectWaitTime, GetInstance throws ArgumentNullException, so that
            // attribute is required rather than defaulted.
            element.Attribute(NS + "ReconnectWaitTime").Remove();
            Assert.Throws<ArgumentNullException>(() => CameraReconnectionParameter.GetInstance(element));
        }

        [Fact]
        public void TrimmingParameterLimit_RejectsAndClampsParametersOutsideTheLimit()
        {
            // The geometry-correction default limit accepts the default stitch parameter. An NaX
            // of 120, with stitching off and writing the stitched image on, is rejected.
            TrimmingParameterLimit limit = TrimmingParameterLimit.GenDefaultOfGeometryCorrection();
            StitchParameter stitch = StitchParameter.GenDefault();
            Assert.True(limit.CheckTrimmingParameter(stitch));

            stitch.NaX = 120;
            stitch.IsStitchEnabled = false;
            stitch.IsWritingStitchedImageEnabled = true;
            Assert.False(limit.CheckTrimmingParameter(stitch));

            // ChangeTrimmingParameter takes the parameter by ref and clamps NaX to 99. It turns
            // stitching back on and leaves the writing flag set, after which the parameter passes
            // the check.
            limit.ChangeTrimmingParameter(ref stitch);
            Assert.Equal(99, stitch.NaX);
            Assert.True(stitch.IsStitchEnabled);
            Assert.True(stitch.IsWritingStitchedImageEnabled);
            Assert.True(limit.CheckTrimmingParameter(stitch));
        }

        [Fact]
        public void FieldSlideRatio_PicksTheBandThatHoldsTheMagnification()
        {
            // The default bands are looked up by lens magnification. 10 and 40 fall in the bands
            // starting at 10 and 40, 59.9 stays in the band starting at 40, and 200 matches no
            // band and yields null.
            List<FieldSlideRatioSetting> bands = FlatFieldCorrectionParameter.GenDefault().FieldSlideRatioSettingList;
            Func<decimal, FieldSlideRatioSetting> find = mag => FieldSlideRatioSetting.GetSlideRatios(new ObjectiveLens { Magnification = mag }, bands);

            Assert.Equal(10, find(10M).LensMagnificationRangeLow);
            Assert.Equal(40, find(40M).LensMagnificationRangeLow);
            Assert.Equal(40, find(59.9M).LensMagnificationRangeLow);
            Assert.Null(find(200M));

            // A band from 30 to 50 overlaps the band starting at 40 that also holds 45. With two
            // matches, the lookup throws InvalidOperationException instead of picking one.
            bands.Add(new FieldSlideRatioSetting { LensMagnificationRangeLow = 30, LensMagnificationRangeHigh = 50, SlideRatios = new List<decimal>() });
            Assert.Throws<InvalidOperationException>(() => find(45M));
        }

        [Fact]
        public void FlatFieldCorrection_OldFilesKeepTheDefaults()
        {
            // An element with only two attributes stands for a file lacking the later settings.
            // GetInstance fills the bead density (32), the band list (empty) and the batch high
            // magnification (60) with defaults, while an element lacking even these attributes
            // throws.
            var old = new XElement(NS + FlatFieldCorrectionParameter.Element_Name,
                new XAttribute(NS + "IsFlatFieldCorrectionEnabled", false),
                new XAttribute(NS + "ThresholdMinMaxRatio", 0.2));
            FlatFieldCorrectionParameter fromOld = FlatFieldCorrectionParameter.GetInstance(old);
            Assert.Equal(32, fromOld.DensityOfFluorescentBeads.Value);
            Assert.Empty(fromOld.FieldSlideRatioSettingList);
            Assert.Equal(60, fromOld.FlatFieldBatchModeParameter.HighMagnification);
            Assert.Throws<ArgumentNullException>(() => FlatFieldCorrectionParameter.GetInstance(new XElement(NS + "FlatFieldCorrectionParameter")));
        }

        [Fact]
        public void AffineCalculate_WritesItsOwnBatchElementAndOldFilesKeepTheDefaults()
        {
            // The batch-mode parameter is written as a child element of its own. Removing that
            // child and the Algorithm attribute gives back the default low magnification of 4 and
            // algorithm Ver2, not the 10 set here.
            AffineCalculateParameter parameter = AffineCalculateParameter.GenDefault();
            parameter.AffineBatchModeParameter.LowMagnification = 10;
            XElement element = parameter.GetElement();
            Assert.NotNull(element.Element(NS + AffineBatchModeParameter.Element_Name));

            element.Element(NS + AffineBatchModeParameter.Element_Name).Remove();
            element.Attribute(NS + "Algorithm").Remove();
            AffineCalculateParameter old = AffineCalculateParameter.GetInstance(element);
            Assert.Equal(4, old.AffineBatchModeParameter.LowMagnification);
            Assert.Equal("Ver2", old.Algorithm);
        }
        [Fact]
        public void TotalField_CountsTheFieldsOfTargetWellsOnly()
        {
            // The area helper makes n fields. Wells 1 and 2 give 3 + 2 + 4 = 9, while disabled
            // well 3 and ignored well 4 add nothing.
            Func<int, Area> area = n => new Area { Fields = Enumerable.Range(0, n).Select(i => new Field { X = i }).ToList() };
            var protocol = new ImagingProtocol
            {
                Wells = new Wells
                {
                    new Well { Number = 1, Areas = { area(3), area(2) } },
                    new Well { Number = 2, Areas = { area(4) } },
                    new Well { Number = 3, Areas = { area(7) }, IsEnabled = false },
                    new Well { Number = 4, Areas = { area(7) }, IsIgnore = true },
                },
            };
            Assert.Equal(9, ImagingProtocol.GetTotalField(protocol));

            // With the same-setting flag on, the shared well's 6 fields count once per target
            // well, 2 × 6 = 12, and the wells' own areas are not counted.
            protocol.Wells.UsesSameSettingParWell = true;
            protocol.Wells.SameSetting = new Well { Areas = { area(6) } };
            Assert.Equal(12, ImagingProtocol.GetTotalField(protocol));
        }

        [Fact]
        public void Resource_WithoutAFileNameIsWrittenAsAnEmptyElement()
        {
            // A resource given only a name is read back with an empty file name, not null.
            XElement element = new Resource { Name = "Icon" }.GetElement();

            Resource read = Resource.GetInstance(element);
            Assert.Equal("Icon", read.Name);
            Assert.Equal(string.Empty, read.FileName);
        }
    }
}
