/*
 * Code-behind for the Z-profile plot, which passes the plot area's rendered size to its
 * ZProfileViewModel and dims the canvas when it is disabled.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
	/// <summary>
	/// ZProfileView.xaml の相互作用ロジック
	/// </summary>
	public partial class ZProfileView : UserControl
	{
		public ZProfileView()
		{
			InitializeComponent();
		}

		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var native = e.NewValue;
		}

		/// <summary>
		/// The rendered size of polygonProtPoints becomes the view model's plot canvas size, so the
		/// plot can be scaled to the space it has. This does nothing when the DataContext is not a
		/// ZProfileViewModel.
		/// </summary>
		private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			var vm = this.DataContext as ZProfileViewModel;
			if (vm != null)
			{
				vm.PlotCanvasWidth = this.polygonProtPoints.ActualWidth;
				vm.PlotCanvasHeight = this.polygonProtPoints.ActualHeight;
			}
		}

		/// <summary>
		/// Leaves the change in opacity between enabled and disabled to the shared visual-effect
		/// helper.
		/// </summary>
		private void Canvas_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Utility.WpfControlLibrary.VisualEffectClass.SetEnableDisableOpacityValue(sender);
		}
	}
}
