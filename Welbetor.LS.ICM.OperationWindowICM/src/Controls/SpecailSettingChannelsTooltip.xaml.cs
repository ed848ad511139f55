/*
 * Tooltip control whose code-behind only exposes its DataContext as a SubItemViewModel.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
	/// <summary>
	/// Interaction logic for SpecailSettingChannelsTooltip.xaml
	/// </summary>
	public partial class SpecailSettingChannelsTooltip : UserControl
	{
		public SpecailSettingChannelsTooltip()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Returns null when the DataContext is not a SubItemViewModel.
        /// </summary>
        public SubItemViewModel AreaViewModel
		{
			get { return this.DataContext as SubItemViewModel; }
		}
		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
		}
	}
}
