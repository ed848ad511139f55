using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Xunit;

namespace ICM.Tests.OperationWindow
{
    /// <summary>
    /// The dish editor of the sample container information: an edit is made on a copy of the dish
    /// and a commit writes it back to the dish.
    /// </summary>
    public class DishInfoViewModelTests
    {
        [Fact]
        public void CommittedEdit_ReachesTheDish()
        {
            Dish dish = Dish.GenDefault_81158();
            dish.RingType = "M3838PF";
            var viewModel = new DishInfoViewModel { Source = dish };

            viewModel.BeginEditMode();
            viewModel.RingType = "M3850GK";
            viewModel.IsBottomDetect = false;
            viewModel.CommitEditMode();

            Assert.Same(dish, viewModel.Source);
            Assert.Equal("M3850GK", dish.RingType);
            Assert.Equal(LaserAFDetectType.Nothing, dish.LaserAFDetectType);
        }
    }
}
