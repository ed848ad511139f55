/*
 * Checks that ImageRotation.ToRotateFlipType maps a rotation in degrees and the two flip flags
 * onto System.Drawing's RotateFlipType.
 */
using System.Drawing;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Xunit;

namespace ICM.Tests.CaptureDevice
{
    public class ImageRotationTests
    {
        [Theory]
        [InlineData(90, false, false, RotateFlipType.Rotate90FlipNone)]
        // a vertical flip is a half turn more with a horizontal flip
        [InlineData(90, false, true, RotateFlipType.Rotate270FlipX)]
        public void ToRotateFlipType_RotatesThenFlips(int rotation, bool horizontal, bool vertical, RotateFlipType expected)
        {
            // Only a 90 degree turn is covered, plain and with the vertical flip.
            var value = new ImageRotation() { Rotation = rotation, HorizontalFrip = horizontal, VerticalFrip = vertical };
            Assert.Equal(expected, value.ToRotateFlipType());
        }
    }
}
