using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Xunit;

namespace ICM.Tests.ModelData
{
    /// <summary>
    /// The pixels of a detected object's outline that the image viewers fill, hit-test and stroke.
    /// </summary>
    public class OutlineTests
    {
        [Fact]
        public void Outline_FillsThePolygonAndStrokesItsBorderOutward()
        {
            // A triangle in a 6 x 6 box: the right angle at the top left.
            var outline = new Outline { LocationBaseX = 10, LocationBaseY = 20, Width = 6, Height = 6 };
            outline.OutlinePoints.AddRange(new[] { new Point(0, 0), new Point(6, 0), new Point(0, 6) });

            var image = outline.RegionImage;
            Assert.True(image[0]);                 // (0, 0)
            Assert.True(image[(5 * 6) + 0]);       // (0, 5): left edge, bottom row
            Assert.False(image[(5 * 6) + 5]);      // (5, 5): beyond the hypotenuse
            Assert.Equal(21, outline.Area);        // 6 + 5 + 4 + 3 + 2 + 1
            Assert.Equal(36d, outline.MinRectangleArea);

            var thin = outline.GetContourPoints(1);
            Assert.Contains(new PointInt { X = 0, Y = 3 }, thin);
            Assert.DoesNotContain(new PointInt { X = 1, Y = 1 }, thin);
            Assert.All(thin, p => Assert.True(image[(p.Y * 6) + p.X]));

            var thick = outline.GetContourPoints(2);
            Assert.Contains(new PointInt { X = -1, Y = 0 }, thick);
            Assert.True(thick.IsSupersetOf(thin));
        }
    }
}
