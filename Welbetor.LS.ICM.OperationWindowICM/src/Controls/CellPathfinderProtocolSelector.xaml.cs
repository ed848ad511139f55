/*
 * Code-behind for a UserControl that asks its view model to rebuild the protocol list each time a
 * drop-down opens.
 */
using System;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// CellPathfinderProtocolSelector.xaml 의 상호 작용 논리
    /// </summary>
    public partial class CellPathfinderProtocolSelector : UserControl
    {
        public CellPathfinderProtocolSelector()
        {
            InitializeComponent();
        }

        public CellPathfinderProtocolSelectorViewModel ViewModel
        {
            get => DataContext as CellPathfinderProtocolSelectorViewModel;
        }

        /// <summary>
        /// Runs on every opening rather than once, so UpdateProtocolList is called before each
        /// display of the choices.
        /// </summary>
        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            ViewModel.UpdateProtocolList();
        }
    }
}
