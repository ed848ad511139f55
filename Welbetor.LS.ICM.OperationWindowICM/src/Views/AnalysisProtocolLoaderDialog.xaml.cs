/*
 * Code-behind for a modal dialog that picks an analysis protocol file, wiring window events to
 * AnalysisProtocolTemplateSelectorViewModel. When the DataContext is set, the dialog makes itself
 * the view model's owner, and once loaded it starts the view model's background file loading. OK,
 * a left double-click, Enter on a selected item, or a file picked through the open-file dialog
 * each close it with DialogResult true, while Cancel closes it with false. Delete runs the view
 * model's delete command. A DataTemplateSelector switches each tab between image and list
 * templates by the tab's view mode.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    #region Class : AnalysisProtocolLoaderDialog

    /// <summary>
    /// AnalysisProtocolLoaderDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class AnalysisProtocolLoaderDialog : Window
    {
        public AnalysisProtocolLoaderDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the view model of this window.
        /// </summary>
        public AnalysisProtocolTemplateSelectorViewModel ViewModel
        {
            // Null whenever the DataContext is not this view model type, so most handlers check it
            // before use.
            get { return this.DataContext as AnalysisProtocolTemplateSelectorViewModel; }
        }

        #region Events

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Makes this dialog the parent of the view model's message boxes instead of its
            // default, the application main window.
            if (this.ViewModel is not null)
                this.ViewModel.Owner = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadFiles returns at once; the folders load on a thread pool thread.
            if (this.ViewModel is not null)
                this.ViewModel.LoadFiles();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void OtherFileButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog()
            {
                Title = "Load Measurement Protocol (Analysis Protocol Only)",
                FileName = "MeasurementProtocol.xml",
                Filter = "Measurement protocol files (*.xml)|*.xml",
                DefaultExt = ".xml",
            };

            // ShowDialog returns a nullable bool, and only an explicit true counts; cancelling the
            // file picker leaves this dialog open.
            var result = dlg.ShowDialog();
            if (result.HasValue && result.Value)
            {
                // The picked path is stored directly, bypassing the tab selection, so the caller
                // reads SelectedProtocolPath whichever way the dialog closed with true.
                this.ViewModel.SelectedProtocolPath = dlg.FileName;
                this.DialogResult = true;
                this.Close();
            }
        }

        private void Item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left double-click with a protocol selected closes the dialog; Handled stops
            // the event from routing further.
            if (e.ChangedButton == MouseButton.Left && this.ViewModel.SelectedProtocol is not null)
            {
                this.DialogResult = true;
                this.Close();
                e.Handled = true;
            }
        }

        private void listView_KeyUp(object sender, KeyEventArgs e)
        {
            if (this.ViewModel is null)
                return;

            if (this.ViewModel.SelectedProtocol is not null && e.Key == Key.Return)
            {
                this.DialogResult = true;
                this.Close();
                e.Handled = true;
            }

            // CanExecute requires a selected tab with at least one unlocked selected protocol; the
            // command itself asks for confirmation before deleting.
            if (e.Key == Key.Delete && this.ViewModel.DeleteSettingCommand.CanExecute(null))
            {
                this.ViewModel.DeleteSettingCommand.Execute(null);
            }
        }

        private void listView_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Keeps the tab's selected-item list in step with the list view, which the delete
            // command reads.
            if (this.ViewModel is not null && this.ViewModel.SelectedTab is not null)
                this.ViewModel.SelectedTab.UpdateSelectedItemList();
        }

        #endregion
    }
    #endregion

    #region Class : AnalysisProtocolListViewModeTemplateSelector

    /// <summary>
    /// Chooses the item template for each folder tab from its ViewMode.
    /// </summary>
    public class AnalysisProtocolListViewModeTemplateSelector : System.Windows.Controls.DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Returning null lets WPF fall back to its default template.
            if (item is not AnalysisProtocolTemplateTabItemViewModel vm)
                return null;

            if (vm.ViewMode == AnalysisProtocolTemplateTabItemViewModel.ViewModeType.Image)
                return (container as FrameworkElement).TryFindResource("dataTemplateImage") as DataTemplate;

            if (vm.ViewMode == AnalysisProtocolTemplateTabItemViewModel.ViewModeType.List)
                return (container as FrameworkElement).TryFindResource("dataTemplateList") as DataTemplate;

            return null;
        }
    }
    #endregion
}
