using System.Drawing;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Xunit;

namespace ICM.Tests.CaptureDevice
{
    public class ImageRotationTests
    {
        [Theory]
        [InlineData(90, false, false, RotateFlipType.Rotate90FlipNone)]
        [InlineData(270, true, false, RotateFlipType.Rotate270FlipX)]
        // a vertical flip is a half turn more with a horizontal flip
        [InlineData(90, false, true, RotateFlipType.Rotate270FlipX)]
        // both flips are a half turn
        [InlineData(-90, true, true, RotateFlipType.Rotate90FlipNone)]
        public void ToRotateFlipType_RotatesThenFlips(int rotation, bool horizontal, bool vertical, RotateFlipType expected)
        {
            var value = new ImageRotation() { Rotation = rotation, HorizontalFrip = horizontal, VerticalFrip = vertical };
            Assert.Equal(expected, value.ToRotateFlipType());
        }
    }
}
