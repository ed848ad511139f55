using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Xunit;

namespace ICM.Tests.OperationWindow
{
    /// <summary>
    /// Control-side logic of the main window that runs without WPF: the scale bar a viewer lays
    /// over its image, the well map with its row and column labels, and the automatic contrast
    /// bounds a viewer takes from an image, and the room a lens's outline needs that the map's
    /// restrictions take. (The converters all implement PresentationFramework's IValueConverter,
    /// which Mono cannot load.)
    /// </summary>
    public class ViewerControlsTests
    {
        [Fact]
        public void ScaleBar_StepLengthFollowsPixelSizeAndZoom_AndIsZeroWithoutACamera()
        {
            // 6.5 µm cells, 2048 sensor pixels, a 20x lens with ratio 1, as the viewers create it.
            var camera = new CameraAccessor { HorizonalCellSize_um = 6.5m, EffectiveHorizontalPixels_pixel = 2048 };
            var provider = new ImagingProtocolProvider
            {
                Source = new MeasurementProtocol { ImagingProtocol = new ImagingProtocol { ObjectiveList = { new ObjectiveLens { Magnification = 20m } } } },
                SelectedChannel = new Channel { CameraSetting = new CameraSetting { Camera = camera } },
            };
            var bar = new ScaleBarControlViewModel(provider, 1024, 1024, ViewerMode.MeasurementResult, 0.5)
            {
                PastMagnificationRatio = new LensMagnificationCoefficient { Coefficient = 1m },
            };
            // A binned 1024 frame: 0.65 µm a pixel, so 10 µm is 15.38 frame pixels, 7.69 at zoom 0.5.
            Assert.Equal(0.65, bar.PixelSize_um, 6);
            Assert.Equal(7.6923, bar.Space_pixel_Calibed, 3);

            var changed = new List<string>();
            bar.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            bar.UpdateScale(2048, 2048, 1.0);
            Assert.Contains(nameof(ScaleBarControlViewModel.Space_pixel_Calibed), changed);
            Assert.Equal(30.769, bar.Space_pixel_Calibed, 2);
            bar.ScaleStep = EScaleStep.S5;
            Assert.Equal(15.385, bar.Space_pixel_Calibed, 2);

            provider.SelectedChannel.CameraSetting.Camera = null;
            Assert.Equal(0d, bar.Space_pixel_Calibed);
        }

        [Fact]
        public void WellMap_OneButtonAWellWithLetteredRowsAndNumberedColumns_AndEmptyWithoutAContainer()
        {
            // An eight-well chamber (2 x 4) on the cover glass chamber holder; the protocol's wells
            // are made as the program makes them, and the target search map is built from a clone.
            CoverGlassChamber chamber = CoverGlassChamber.GenDefault_Lab_TekI_155411();
            var attachment = new AttachmentProvider();
            attachment.SetAttachment(Attachment.GenDefault_ICMAttachment(), AdditionalAttachment.GenDefault_CoverGlassChamber());
            var imaging = new ImagingProtocolProvider { Source = new MeasurementProtocol { ImagingProtocol = new ImagingProtocol() } };
            imaging.InitializeWells(chamber, attachment, EMachineType.ICM);
            var map = new TargetSearchContainerViewModel { MeasurementSetting = imaging.Protocol };
            map.InitializeControl(chamber, attachment);

            Assert.Equal(8, map.WellBtnViewModels.Count);
            Assert.Equal(new[] { "1", "2", "3", "4", "A", "B" }, map.WellTableWellIndexViewModels.Select(label => label.Label));
            WellBtnViewModel sixth = map.WellBtnViewModels[5];
            Assert.Equal(6, sixth.Well.Number);
            Assert.Equal(2, sixth.Row);
            Assert.Equal(2, sixth.Col);
            Assert.Equal(6, sixth.CommandParameter);

            map.InitializeControl(null, attachment);
            Assert.Empty(map.WellBtnViewModels);
            Assert.Empty(map.WellTableWellIndexViewModels);
        }

        [Fact]
        public void WellMap_DishHoldersAndSlideJigs_GetOneWellAHolderAtItsCentre()
        {
            // The wells a chosen container gets (MainViewModel's SampleContainerSelected join): a
            // dish holder has a well on each of its holders, a slide jig one well without sites.
            var attachment = new AttachmentProvider();
            var imaging = new ImagingProtocolProvider { Source = new MeasurementProtocol { ImagingProtocol = new ImagingProtocol() } };
            AdditionalAttachment dishes = AdditionalAttachment.GenDefault_3Dish();
            attachment.SetAttachment(Attachment.GenDefault_ICMAttachment(), dishes);
            Dish dish = Dish.GenDefault_81158();
            imaging.InitializeWells(dish, attachment, EMachineType.ICM);

            Assert.Equal(dishes.HolderInfoList.Select(holder => holder.Center.X), imaging.Protocol.Wells.Select(well => well.CenterCoord.X));

            attachment.SetAttachment(Attachment.GenDefault_ICMAttachment(), AdditionalAttachment.GenDefault_Right_Slide_Jig());
            PreparedSlide slide = PreparedSlide.GenDefault_GeneralSlide();
            imaging.InitializeWells(slide, attachment, EMachineType.ICM);

            Assert.Equal(attachment.HolderInfoList[0].Center.X, imaging.Protocol.Wells.Single().CenterCoord.X);
        }

        [Fact]
        public void SendToImageJ_StitchingButton_IsOffForAVisibleChannelWithoutImages()
        {
            // A channel shown in the viewer that has no image in the current well and field, in
            // the single-plane view and in the projection view.
            var channel = new Channel { Number = 1, ZParameter = new ZParameter { ZStackMode = EChannelZStackMode.All } };
            var set = new ViewerRecChannelSet { RecChannel = channel, ViewChannel = channel, ImageExistsQuery = new ImageExistsQuery { ChannelNumber = 1 } };

            Assert.False(SendToImageJ.GetEnableFlugByChannel(ESendToIJMode.IJStitiching, false, set, ViewerTabSelection.Area));
            Assert.False(SendToImageJ.GetEnableFlugByChannel(ESendToIJMode.IJStitiching, true, set, ViewerTabSelection.Area));
        }

        [Fact]
        public void Contrast_FloatImageWithPaddedRows_SamplesEveryRowAndNoPadding()
        {
            // A 4 x 3 float image whose rows are 24 bytes apart: two padding floats end each row.
            const float pad = 9999f;
            float[] buffer =
            {
                10, 20, 30, 40, pad, pad,
                50, 60, 70, 80, pad, pad,
                90, 100, 110, 120, pad, pad,
            };
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                float[] contrast = AdjustmentOfContrast.GetContrastValueF32(handle.AddrOfPinnedObject(), 4, 3, 6 * sizeof(float), System.Windows.Media.Colors.White, 0);

                Assert.Equal(new[] { 10f, 120f }, contrast);
            }
            finally
            {
                handle.Free();
            }
        }

        [Fact]
        public void LensOutline_RoomNearAHeight_KeepsTheClearanceAsked()
        {
            // A tip 4 mm wide up to 2 mm, then a cone out to 12 mm at 6 mm: at 4 mm the radius is
            // 4 mm on a 45° flank, so a 1 mm clearance normal to it needs 1 mm * √2 beyond it.
            var lens = new ObjectiveLensViewModel
            {
                Source = new ObjectiveLens
                {
                    ObjectiveLensShapeInfoList =
                    {
                        new ObjectiveLensShapeInfo { Height = 2m, Diameter = 4m },
                        new ObjectiveLensShapeInfo { Height = 6m, Diameter = 12m },
                    },
                },
            };

            Assert.Equal(4m, lens.GetRadiusToCertainHeight(4m));
            Assert.Equal(Math.Sqrt(2), (double)lens.GetRadiusNearCertainHeight(4m, 1m), 6);
        }
    }
}
