/*
 * A series setting dialog that hands itself to its view model as Owner and copies the selection
 * state of both list boxes onto each SeriesListData.IsSelected flag.
 */
using System.Windows;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows.Controls;
using System.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// EditSeriesSettingDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class EditSeriesSettingDialog : Window
    {
        public EditSeriesSettingDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Null when the DataContext is not an EditSeriesSettingViewModel; the handlers below then
        /// do nothing.
        /// </summary>
        public EditSeriesSettingViewModel ViewModel { get { return this.DataContext as EditSeriesSettingViewModel; } }
        /// <summary>
        /// Gives the view model a reference to this window every time a new view model is assigned.
        /// </summary>
        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.ViewModel != null)
                this.ViewModel.Owner = this;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void SeledtedListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSeriesListData(sender, e);
        }
        private void UnSeledtedListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSeriesListData(sender, e);
        }
        /// <summary>
        /// Both list boxes share this handler; every added or removed item must be a
        /// SeriesListData, or Cast throws.
        /// </summary>
        private void UpdateSeriesListData(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel != null && sender is ListBox)
            {
                foreach (var item in e.AddedItems.Cast<SeriesListData>())
                {
                    item.IsSelected = true;
                }
                foreach (var item in e.RemovedItems.Cast<SeriesListData>())
                {
                    item.IsSelected = false;
                }
                
            }
        }
    }
}
