/*
 * Checks StitchHelper in two ways. CreateStitchedImage crops a frame to the camera's effective
 * area, centred on the sensor, and the cut comes back with its region-of-interest flag clear while
 * the source frame's flag is set. SetCameraAperature writes the stitch share of the sensor into
 * the static CameraAperture, or the whole sensor when stitching is off. The camera accessor stub
 * reports an 8 x 6 sensor with a 6 x 4 effective area, and its function, property and sequence
 * members are null.
 */
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ImageProcessing;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The stitch setting narrows the camera's effective area; the frame is cut to that area
    /// before it is written or tiled.
    /// </summary>
    public class StitchHelperTests
    {
        /// <summary>Reports a sensor of 8 x 6 pixels whose effective area is 6 x 4.</summary>
        private class SensorOf8x6 : ICameraAccessor
        {
            public ICameraFunction IFunction => null;
            public ICameraProperty IProperty => null;
            public ICameraSequenceProvider ISequenceProvider => null;
            public int DeviceEffectiveHorizontalPixels_pixel => 8;
            public int DeviceEffectiveVerticalPixels_pixel => 6;
            public int EffectiveHorizontalPixels_pixel => 6;
            public int EffectiveVerticalPixels_pixel => 4;
            public decimal HorizonalCellSize_um => 6.5m;
            public decimal VerticalCellSize_um => 6.5m;
            public int DarkCharge_ADU => 100;
            public bool IsFPSSettingDisabled => false;
            public bool IsFastTimelaps => false;
            public bool IsDisconnectAtPowerOff => false;
            public DarkOffsetType DarkOffsetType => default(DarkOffsetType);
        }

        [Fact]
        public void CreateStitchedImage_CutsTheFrameToTheEffectiveAreaAndClearsTheCut()
        {
            // Each pixel holds its own row-major index, so any value in the cut tells which frame
            // pixel it came from.
            var frame = new YCVImage(8, 6);
            for (int i = 0; i < frame.data.Length; i++)
            {
                frame.data[i] = (ushort)i;
            }

            var channel = new Channel();
            channel.CameraSetting.Binning = 1;
            channel.CameraSetting.Camera = new CameraAccessor(new SensorOf8x6());

            YCVImage cut = new StitchHelper { Stitcher = new Stitcher() }.CreateStitchedImage(frame, channel);

            Assert.Equal(6, cut.Width);
            Assert.Equal(4, cut.Height);
            // One pixel of margin on each side: the first pixel is (1, 1) of the frame.
            Assert.Equal(9, cut.data[0]);
            // The margins are (8 - 6) / 2 = 1 column and (6 - 4) / 2 = 1 row, so the last cut
            // pixel is frame row 4, column 6, at index 8 * 4 + 6 = 38.
            Assert.Equal(8 * 4 + 6, cut.data[cut.data.Length - 1]);
            Assert.False(cut.Description.IsRoiEnabled);
            Assert.True(frame.Description.IsRoiEnabled);
        }

        [Fact]
        public void SetCameraAperature_SetsTheShareOfTheSensorThatCamerasUse()
        {
            // CameraAperture is static, so the finally block puts both shares back to 1.0 even
            // when an assert fails.
            try
            {
                // NaX and NaY are percentages: 85 becomes 0.85 and 90 becomes 0.9.
                StitchHelper.SetCameraAperature(new StitchParameter { IsStitchEnabled = true, NaX = 85, NaY = 90 });
                Assert.Equal(0.85m, CameraAperture.HolizontalNA);
                Assert.Equal(0.9m, CameraAperture.VerticalNA);

                // With stitching off, the given numbers are not used and the horizontal share
                // returns to the whole sensor.
                StitchHelper.SetCameraAperature(new StitchParameter { IsStitchEnabled = false, NaX = 85, NaY = 90 });
                Assert.Equal(1.0m, CameraAperture.HolizontalNA);
            }
            finally
            {
                CameraAperture.HolizontalNA = CameraAperture.VerticalNA = 1.0m;
            }
        }
    }
}
