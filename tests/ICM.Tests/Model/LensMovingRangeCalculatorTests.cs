using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// Where the objective lens may go under the attachment and the container: the Z range the
    /// Z-stack settings are limited to, and the window insets the map restriction keeps.
    /// </summary>
    public class LensMovingRangeCalculatorTests
    {
        private readonly LensMovingRangeCalculator calculator = new LensMovingRangeCalculator();

        private static ObjectiveLens Lens()
        {
            var lens = ObjectiveLens.GenDefault_UPLSAPO10X2();
            lens.ObserveOrignAbs_mm = 2M;
            lens.WorkingDistance = 3M;
            return lens;
        }

        private static AttachmentProvider Provider()
        {
            var provider = new AttachmentProvider();
            provider.SetAttachment(Attachment.GenDefault_ICMAttachment(), null);
            return provider;
        }

        [Fact]
        public void ZRange_StopsTheClearanceBelowTheContainersUnderside_AndALensTooWideForTheWindowIsMovedDown()
        {
            // Observed face 0.3 + 0.17 mm above the holding surface: the tip touches the
            // underside at 2 + 3 + 0.3 = 5.3, so the lens may rise 5.3 - 0.5 - 2 = 2.8 mm.
            var dish = Dish.GenDefault_81158();
            dish.BottomHeight_mm = 0.3M;
            dish.SampleThickness_mm = 0.17M;
            var attachment = Provider();
            Assert.Equal(2.8M, this.calculator.GetRange(Lens(), attachment, dish, false).Milli);
            Assert.Equal(3M, this.calculator.GetRange(Lens(), attachment, dish, true).Milli);
            dish.BottomHeight_mm = 5M;
            Assert.Equal(3M, this.calculator.GetRange(Lens(), attachment, dish, false).Milli);

            // Up there the tip is 0.8 mm into the 1 mm thick holder's window, where the lens is
            // 8 mm wide: 9 mm with the clearance, too wide for an 8 mm window only.
            dish.BottomHeight_mm = 0.3M;
            Assert.Equal(ELensMoveingMode.Normal, this.calculator.GetLensMoveingMode(Lens(), attachment, dish));
            attachment.HolderInfoList[0].LensAccessWindowSize = new Coord { X = 8M, Y = 8M };
            Assert.Equal(ELensMoveingMode.CauseErrorMovingDown, this.calculator.GetLensMoveingMode(Lens(), attachment, dish));
            // Under a thinner holder the lens never rises into the window.
            attachment.Attachment.HolderBottomThickness = 0.2M;
            Assert.Equal(ELensMoveingMode.Normal, this.calculator.GetLensMoveingMode(Lens(), attachment, dish));
        }

        [Fact]
        public void Obstacles_DeepenTheInsetOfTheEdgeTheyAreNearest_AndCountOnlyBeyondTheLensClearance()
        {
            var holder = new HolderInfo { LensAccessWindowSize = new Coord { X = 100M, Y = 60M } };
            holder.ObstacleList.Add(new Obstacle { Left = 90M, Top = 20M, Width = 5M, Height = 10M });
            holder.ObstacleList.Add(new Obstacle { Left = 40M, Top = 0M, Width = 20M, Height = 3M });
            List<RestrictRange> obstacles = Provider().GetObstacleList(holder);

            var range = new RestrictRange();
            range.SetAll(4M);
            range.CheckObstacle(obstacles);
            Assert.Equal(new[] { 4M, 4M, 10M, 4M }, new[] { range.Left, range.Top, range.Right, range.Bottom });

            // Measured from nothing, the 3 mm obstacle stays within a 5 mm lens clearance, the
            // 10 mm one does not; raising to the clearance keeps the deeper inset.
            range.SetAll(0M);
            range.CheckObstacle(obstacles);
            Assert.False(range.IsAllBelowValue(5M));
            range.UpdateValue(5M, false);
            Assert.Equal(new[] { 5M, 5M, 10M, 5M }, new[] { range.Left, range.Top, range.Right, range.Bottom });
        }
    }
}
