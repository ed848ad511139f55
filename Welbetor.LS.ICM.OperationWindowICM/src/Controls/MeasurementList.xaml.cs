using Microsoft.Win32;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using AppLocalizeResource = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;


namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// MeasurementList.xaml の相互作用ロジック
    /// </summary>
    public partial class MeasurementList : UserControl
    {
        #region Fields

        private Point? mouseLeftDownStartPoint;
        private MeasurementListItemViewModel previousHitVM;
        private string _sortHeader;
        private ListSortDirection _direction;
        private Dictionary<MeasurementListItemViewModel, bool> multiSelectVMDic = new Dictionary<MeasurementListItemViewModel, bool>();

        #endregion Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementList"/> class.
        /// </summary>
        public MeasurementList()
        {
            this.InitializeComponent();
            // Column headers derive from ButtonBase, so their clicks bubble to the list view as
            // Button.ClickEvent and are caught here.
            this.measurementListView.AddHandler(Button.ClickEvent, new RoutedEventHandler(ListViewHeader_Click));
        }

        #endregion Public Constructors

        #region Properties

        /// <summary>
        /// Gets the MeasurementListViewModelDC .
        /// </summary>
        /// <value>The MeasurementListViewModelDC.</value>
        public MeasurementListViewModel MeasurementListViewModelDC
        {
            get
            {
                // Null when the DataContext is not a MeasurementListViewModel.
                return this.DataContext as MeasurementListViewModel;
            }
        }

        /// <summary>
        ///  Gets the grid view of the measurement list.
        /// </summary>
        public System.Windows.Controls.GridView MeasurementListGridView 
        {
            get
            {
                return this.measurementListView.View as System.Windows.Controls.GridView;
            }
        }

        /// <summary>
        ///  Gets the column containing the PlateID.
        /// </summary>
        /// <remarks>
        ///  PlateID is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn PlateIDColumn
        {
            get
            {
                return this.plateIDColumn;
            }
        }

        /// <summary>
        /// Gets the column containing the SampleHolder.
        /// </summary>
        /// <remarks>
        ///  SampleHolder is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn SampleHolderColumn
        {
            get
            {
                return this.sampleHolderColumn;
            }
        }

        /// <summary>
        /// Gets the column containing the SampleVessel.
        /// </summary>
        /// <remarks>
        ///  SampleVessel is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn SampleVesselColumn
        {
            get
            {
                return this.sampleVesselColumn;
            }
        }

        /// <summary>
        /// Gets the column containing the ImagigStatus.
        /// </summary>
        /// <remarks>
        ///  ImagigStatus is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn ImagingStatusColumn
        {
            get
            {
                return this.imagingStatusColumn;
            }
        }
        

        /// <summary>
        /// Gets the column containing the "Analysis Folder".
        /// </summary>
        /// <remarks>
        ///  Analysis folder is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn AnalysisFolderColumn
        {
            get
            {
                return this.analysisFolderColumn;
            }
        }

        /// <summary>
        /// Gets the column containing the "Description".
        /// </summary>
        /// <remarks>
        ///  Description is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn DescriptionColumn
        {
            get
            {
                return this.descriptionColumn;
            }
        }

        /// <summary>
        /// Gets the column containing the "Well".
        /// </summary>
        /// <remarks>
        ///  Description is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn WellColumn
        {
            get
            {
                return this.wellColumn;
            }
        }
        /// <summary>
        /// Gets the column containing the "TimePoint".
        /// </summary>
        /// <remarks>
        ///  Description is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn TimePointColumn
        {
            get
            {
                return this.timePointColumn;
            }
        }
        /// <summary>
        /// Gets the column containing the "Z".
        /// </summary>
        /// <remarks>
        ///  Description is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn ZColumn
        {
            get
            {
                return this.zColumn;
            }
        }
        /// <summary>
        /// Gets the column containing the "channel".
        /// </summary>
        /// <remarks>
        ///  Description is not displayed if the panel is full view mode and "Description Mode".
        /// </remarks>
        public GridViewColumn ChColumn
        {
            get
            {
                return this.chColumn;
            }
        }
        #endregion Properties

        #region Event Handlers

        /// <summary>
        /// Handles the DataContextChanged event of the UserControl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Handlers are detached from the old view model so its events no longer update this
            // control once it shows another one.
            if (e.OldValue != null && e.OldValue is MeasurementListViewModel)
            {
                (e.OldValue as MeasurementListViewModel).Experiment.OnLookUpMeasurementFoler -= LookUpMeasurementFolder;
                (e.OldValue as MeasurementListViewModel).MeasurementContextViewModel.ChangeMaintenanceMode -= maintenanceMode_Changed;
            }

            if (e.NewValue is MeasurementListViewModel viewModel)
            {
                viewModel.Experiment.OnLookUpMeasurementFoler += LookUpMeasurementFolder;
                viewModel.MeasurementContextViewModel.ChangeMaintenanceMode += maintenanceMode_Changed;

                // Outside full view mode the detail columns start collapsed.
                if (!viewModel.IsPanelFullViewMode)
                {
                    ResetDetaileColumn();
                }
            }
        }

        /// <summary>
        /// Handles the Unloaded event of the UserControl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as MeasurementListViewModel;
            if (this.DataContext != null && this.DataContext is MeasurementListViewModel)
            {
                // Only the folder lookup handler is detached here.
                viewModel.Experiment.OnLookUpMeasurementFoler -= LookUpMeasurementFolder;
            }
        }

        /// <summary>
        /// Handles the Checked event of the ToggleButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            this.SetDetaileColumn();
        }

        /// <summary>
        /// Handles the Unchecked event of the ToggleButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            this.ResetDetaileColumn();
        }
        /// <summary>
        /// Handles the SizeChanged event of the measurementListView control.
        /// DescriptionColumn.Width is final.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void measurementListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Description is present only while the detail columns are shown, so the width is
            // adjusted only then.
            if(MeasurementListGridView.Columns.Contains(this.DescriptionColumn))
            {
                this.DescriptionColumn.Width = this.GetDescriptionColumnWidth();
            }
        }

        /// <summary>
        /// Handles a event of the maintenance mode changed for measurementListView control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void maintenanceMode_Changed(object sender, EventArgs e)
        {   
            // #58377
            // When the system is not installed analysis component, is displayed for check that "Analysis Folder" .
            // In normal full view mode, Heat mode user can know, populate column "Analysis Folder" .
            // Admin mode user doesn't need know.
            // It should be displayed only in "maintenance mode".
            if (!AppModel.CurrentInstance.SettingProvider.System.DeploySetting.AnalysisEnabled && this.MeasurementListViewModelDC.IsPanelFullViewMode)
            {
                // populate column "Analysis Folder" .
                if (this.MeasurementListViewModelDC.IsMaintenanceMode)
                {
                    // Analysis Folder is inserted directly after the channel column.
                    int insertIndex = this.MeasurementListGridView.Columns.IndexOf(this.ChColumn);
                    this.MeasurementListGridView.Columns.Insert(++insertIndex, this.AnalysisFolderColumn);
                }
                else
                {
                    // remove column "Analysis Folder" .
                    this.MeasurementListGridView.Columns.Remove(this.AnalysisFolderColumn);
                }
            }
        }

        #endregion Event Handlers

        #region privete methods

        /// <summary>
        /// Sets the detaile column.
        /// </summary>
        private void SetDetaileColumn()
        {
            // The presence of DescriptionColumn marks the expanded state. Columns are inserted
            // once, in this order, just before writeDescriptionColumn, which is pushed right with
            // each insert.
            if (!this.MeasurementListGridView.Columns.Contains(this.DescriptionColumn))
            {
                int insertIndex = this.MeasurementListGridView.Columns.IndexOf(this.writeDescriptionColumn);
                this.MeasurementListGridView.Columns.Insert(insertIndex++, this.PlateIDColumn);
                this.MeasurementListGridView.Columns.Insert(insertIndex++, this.ImagingStatusColumn);
                this.MeasurementListGridView.Columns.Insert(insertIndex++, this.SampleHolderColumn);
                this.MeasurementListGridView.Columns.Insert(insertIndex++, this.SampleVesselColumn);
                this.MeasurementListGridView.Columns.Insert(insertIndex++, this.WellColumn);
                this.MeasurementListGridView.Columns.Insert(insertIndex++, this.TimePointColumn);
                this.MeasurementListGridView.Columns.Insert(insertIndex++, this.ZColumn);
                this.MeasurementListGridView.Columns.Insert(insertIndex++, this.ChColumn);

                // With analysis enabled, Analysis Folder always appears. Otherwise it appears only
                // in maintenance mode.
                if (AppModel.CurrentInstance.SettingProvider.System.DeploySetting.AnalysisEnabled)
                {
                    // populate column "Analysis Folder" .
                    // #58377 When the system is not installed analysis component, to see it is not necessary, we won't displayed it. 
                    this.MeasurementListGridView.Columns.Insert(insertIndex++, this.AnalysisFolderColumn);
                }
                // #58377
                // When the system is not installed analysis component, is displayed for check that "Analysis Folder" .
                // In normal full view mode, Heat mode user can not know, unpopulate column "Analysis Folder" .
                // Admin mode user doesn't need know.
                // It should be displayed only in "maintenance mode".
                else if (this.MeasurementListViewModelDC.IsMaintenanceMode)
                {
                    // In maintenance mode, populate column "Analysis Folder" .
                    if(!this.MeasurementListGridView.Columns.Contains(this.AnalysisFolderColumn))
                    { 
                        this.MeasurementListGridView.Columns.Insert(insertIndex++, this.AnalysisFolderColumn);
                    }
                }
                // Description goes in last, so the Contains checks elsewhere see the expanded
                // state only after the other detail columns are in place.
                this.MeasurementListGridView.Columns.Insert(insertIndex++, this.DescriptionColumn);
            }
            else
            {
                // #58377
                // When the system is not installed analysis component, is displayed for check that "Analysis Folder" .
                // In normal full view mode, Heat mode user can not know, unpopulate column "Analysis Folder" .
                // Admin mode user doesn't need know.
                // It should be displayed only in "maintenance mode".
                if (!AppModel.CurrentInstance.SettingProvider.System.DeploySetting.AnalysisEnabled &&
                    !this.MeasurementListViewModelDC.IsMaintenanceMode)
                {
                    if(this.MeasurementListGridView.Columns.Contains(this.AnalysisFolderColumn))
                    {
                        // In normal full view mode, remove column "Analysis Folder" .
                        this.MeasurementListGridView.Columns.Remove(this.AnalysisFolderColumn);
                    }
                }
            }
        }

        /// <summary>
        /// Resets the detaile column.
        /// </summary>
        private void ResetDetaileColumn()
        {
            // This runs only when expanded. Removing a column that is not in the collection, such
            // as Analysis Folder when it was hidden, does nothing.
            if (this.MeasurementListGridView.Columns.Contains(this.DescriptionColumn))
            {
                this.MeasurementListGridView.Columns.Remove(this.PlateIDColumn);
                this.MeasurementListGridView.Columns.Remove(this.ImagingStatusColumn);
                this.MeasurementListGridView.Columns.Remove(this.SampleHolderColumn);
                this.MeasurementListGridView.Columns.Remove(this.SampleVesselColumn);
                this.MeasurementListGridView.Columns.Remove(this.WellColumn);
                this.MeasurementListGridView.Columns.Remove(this.TimePointColumn);
                this.MeasurementListGridView.Columns.Remove(this.ZColumn);
                this.MeasurementListGridView.Columns.Remove(this.ChColumn);
                this.MeasurementListGridView.Columns.Remove(this.AnalysisFolderColumn);

                this.MeasurementListGridView.Columns.Remove(this.DescriptionColumn);
            }
        }

        /// <summary>
        /// Gets the width of the description column.
        /// </summary>
        /// <returns>the width</returns>
        private int GetDescriptionColumnWidth()
        {
            // The width left for Description is the view width minus 30 and minus every other
            // column. A 1200 px view with 800 px of other columns gives 370. With 1000 px of other
            // columns it gives 170, which is raised to 250. Fractional widths are truncated.
            int actualWidth = (int)this.measurementListView.ActualWidth - 30;  // view Width

            foreach (var col in this.MeasurementListGridView.Columns)
            {
                if (col != this.DescriptionColumn)
                {
                    actualWidth = actualWidth - (int)col.ActualWidth;
                }
            }

            if (actualWidth < 250)  // Minimum width for "Select file button"
            {
                actualWidth = 250;
            }

            return actualWidth;
        }
        /// <summary>
        /// Handles the Click event of the ListViewHeader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ListViewHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader parent = e.OriginalSource as GridViewColumnHeader;

            if (parent == null)
            {
                return;
            }
            // @112141  カギ穴のＨＥＡＤＥＲをクリック   #120603
            if (parent.Name == "")
            {
                return;
            }
            // The padding header fills the space after the last column and is not sortable.
            if (parent == null || parent.Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }

            String field = parent.Column.Header.ToString();
            ListSortDirection direction;
            // The header's Name is the sort key, so it must match a property name on the row item.
            // A second click on the same header flips the direction.
            if (_sortHeader == parent.Name)
            {
                // ソートキーが同じなら昇降を反転
                if (_direction == ListSortDirection.Descending)
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    direction = ListSortDirection.Descending;
                }
            }
            else
            {
                // 指定キーのデフォルトのソートの仕方
                if (parent.Name == "Date")
                {
                    direction = ListSortDirection.Descending; // 日付は新しいのが上になる
                }
                else
                {
                    direction = ListSortDirection.Ascending;
                }
            }
            Sort(parent.Name, direction);
        }

        /// <summary>
        /// Looks up measurement folder.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void LookUpMeasurementFolder(object sender, EventArgs e)
        {
            // After the folder is reloaded, the list is re-sorted by Date descending and scrolled
            // to the first row. This also records Date as the key, so the next click on the Date
            // header flips it to ascending.
            this.measurementListView.Items.Refresh();
            this.Sort("Date", ListSortDirection.Descending);        // 最新情報が見えるように日付で降順表示する

            if (this.measurementListView.Items.Count > 0)
            {
                this.measurementListView.ScrollIntoView(this.measurementListView.Items[0]);
            }
        }

        /// <summary>
        /// Sorts the specified header.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="direction">The direction.</param>
        public void Sort(string header, ListSortDirection direction)
        {

            ICollectionView dataView = CollectionViewSource.GetDefaultView(measurementListView.Items);
            // Any previous key is cleared, so only one sort key is ever active.
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(header, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();

            // The stored key and direction let the next header click decide whether to flip.
            _sortHeader = header;
            _direction = direction;
        }

        #endregion privete methods

        #region Event handlers

        private void measurementListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var viewModel = this.DataContext as MeasurementListViewModel;
            // The recording opens only when the command allows it.
            if (viewModel != null && viewModel.OpenRecordingDataWithCPfCommand.CanExecute(null))
            {
                viewModel.OpenRecordingDataWithCPfCommand.Execute(null);
            }
        }

        private void modeSelecterPopup_Closed(object sender, EventArgs e)
        {
            // The row's item is held in Tag. Its description is saved whenever the popup closes.
            var element = sender as FrameworkElement;
            if (element != null)
            {
                ((element.Tag as MeasurementListItemViewModel).Source).SaveDescription();
            }
        }

        /// <summary>
        /// Handles the Drop event of the ComboBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DragEventArgs"/> instance containing the event data.</param>
        private void ComboBox_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped path is used, and only if it is an existing directory.
            // Dropped files are ignored.
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                string fileName = (e.Data.GetData(DataFormats.FileDrop, true) as string[]).First();

                var viewModel = this.DataContext as MeasurementListViewModel;

                if (Directory.Exists(fileName))
                {
                    viewModel.SetExperimentFolderPath(fileName);
                }
            }
        }

        /// <summary>
        /// Handles the DragEnter event of the ComboBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DragEventArgs"/> instance containing the event data.</param>
        private void ComboBox_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }

        /// <summary>
        /// Finds an ancestor.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="current">The current.</param>
        /// <returns>The T.</returns>
        private static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            // The element itself is returned if it already matches. Null is returned when no
            // visual ancestor has the type.
            while (current != null)
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }


        /// <summary>
        /// Handles the PreviewDragOver event of the ComboBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DragEventArgs"/> instance containing the event data.</param>
        private void ComboBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking the drag-over handled keeps later handlers in the route from changing the
            // Copy effect set in ComboBox_DragEnter.
            e.Handled = true;
        }

        /// <summary>
        /// Handles the SelectionChanged event of the ComboBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string s = (string)(sender as ComboBox).SelectedItem;

            var viewModel = this.DataContext as MeasurementListViewModel;

            // A history entry whose folder no longer exists is not applied, and the selection goes
            // back to the current folder.
            if (Directory.Exists(s))
            {
                viewModel.SetExperimentFolderPath(s);
            }
            else
            {
                (sender as ComboBox).SelectedItem = viewModel.ExperimentFolderPath;
            }
        }

        private void Summary_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var listItem = (sender as DockPanel).DataContext as MeasurementListItemViewModel;
            // 解析報告ビューの図を表示
            listItem.SelectedAnalysis.Source.LoadReportImages(listItem.SelectedAnalysis.Source.ReportFolder, 6);
        }

        private void textBoxSummaryOfDescription_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The summary text box takes focus each time it becomes visible.
            if ((bool)e.NewValue == true)
            {
                (sender as TextBox).Focus();
            }
        }

        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            (sender as MediaElement).LoadedBehavior = MediaState.Manual;
            (sender as MediaElement).Play();
                
        }

        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaElement element = sender as MediaElement;
            // Looping starts only after MediaElement_MediaOpened has set Manual.
            if (element.LoadedBehavior != MediaState.Manual) return;

            element.Position = TimeSpan.Zero;
            element.Play();
        }
        /// <summary>
        /// Handles the Opened event of the AnalysisPopup control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void AnalysisPopup_Opened(object sender, EventArgs e)
        {
            var viewModel = (sender as FrameworkElement).DataContext as MeasurementListItemViewModel;
            // Each time the popup opens, its selection is reset to the entry that is the current
            // data.
            foreach (MeasurementListAnalysisViewModel child in viewModel.AnalysisList)
            {
                child.IsSelected = child.IsCurrentData;
            }
        }

        /// <summary>
        /// Handles the Checked event of the checkBoxAnalysisList control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void checkBoxAnalysisList_Checked(object sender, RoutedEventArgs e)
        {
            var viewModel = (sender as FrameworkElement).DataContext as MeasurementListItemViewModel;
            // Checking an entry makes its row the only selected row and the SelectedItem.
            foreach (MeasurementListItemViewModel child in this.MeasurementListViewModelDC.Measurements)
            {
                child.IsSelected = (viewModel == child);
            }
            this.MeasurementListViewModelDC.SelectedItem = viewModel;
        }

        /// <summary>
        /// Handles the Opened event of the CellSamplePopup control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void CellSamplePopup_Opened(object sender, EventArgs e)
        {
            var viewModel = (sender as FrameworkElement).DataContext as MeasurementListItemViewModel;
            foreach (MeasurementListCellSamplerViewModel child in viewModel.CellSampleList)
            {
                // #115211: Selected line is CurrenctData line
                child.IsSelected = child.IsCurrentData;
            }
        }

        /// <summary>
        /// Handles the Checked event of the checkBoxCellSampleList control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void checkBoxCellSampleList_Checked(object sender, RoutedEventArgs e)
        {
            var viewModel = (sender as FrameworkElement).DataContext as MeasurementListItemViewModel;
            // Checking an entry makes its row the only selected row and the SelectedItem.
            foreach (MeasurementListItemViewModel child in this.MeasurementListViewModelDC.Measurements)
            {
                child.IsSelected = (viewModel == child);
            }
            this.MeasurementListViewModelDC.SelectedItem = viewModel;
        }
        /// <summary>
        /// Handles the Click event of the HistoryMenuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void HistoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var hitemVM = (sender as FrameworkElement).DataContext as string;
            var viewModel = this.DataContext as MeasurementListViewModel;
            // The folder now in use cannot be removed from the history. An error is shown instead.
            if (viewModel.ExperimentFolderPath != hitemVM)
            {
                viewModel.RemoveExperimentFolderHistory(hitemVM);
            }
            else
            {
                MessageBox.Show(Application.Current.MainWindow, AppLocalizeResource.MSG_MeasurementList_Error_Selected, AppLocalizeResource.COMMON_MSG_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles the MouseEnter event of the Control control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void Control_MouseEnter(object sender, MouseEventArgs e)
        {
            // This catches a button released outside the control while a drag was tracked, and
            // ends that drag on re-entry.
            if (mouseLeftDownStartPoint.HasValue && Mouse.LeftButton == MouseButtonState.Released)
            {
                ReleaseMouseButton(this.measurementListView);
            }
        }

        /// <summary>
        /// Handles the PreviewMouseDown event of the Control control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void Control_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // If this is a right mouse click, then return
            if ((e.LeftButton != MouseButtonState.Pressed) || (e is InnterMouseButtonEventArgs))
            {
                return;
            }

            // This clears any leftover drag state before a new drag starts. Without it, the Add in
            // StartListViewDragMode would throw on a key left over from an unfinished drag.
            ReleaseMouseButton(this.measurementListView);
            if ((Keyboard.GetKeyStates(Key.LeftAlt) & KeyStates.Down) == KeyStates.Down
                || (Keyboard.GetKeyStates(Key.RightAlt) & KeyStates.Down) == KeyStates.Down)
            {
                StartListViewDragMode();
            }
        }
                
        /// <summary>
        /// Handles the PreviewMouseUp event of the Control control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void Control_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.mouseLeftDownStartPoint.HasValue)
            {
                this.ReleaseMouseButton(this.measurementListView);
                Point endPoint = Mouse.GetPosition(this.measurementListView);
                var viewModel = this.GetItemUnderPoint(endPoint);
                if (viewModel != null && this.measurementListView.ItemContainerGenerator.ContainerFromItem(viewModel) is ListViewItem)
                {
                    // This synthetic left press is sent to the list view after the Alt-drag ends.
                    // It is raised only when the pointer ends over a row that has a ListViewItem
                    // container.
                    var args = new InnterMouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left);
                    args.RoutedEvent = PreviewMouseDownEvent;
                    // Pending dispatcher work is flushed before the delayed press is scheduled.
                    UIThreadUtil.DoEvents();
                    Task.Run(() =>
                    {
                        System.Threading.Thread.Sleep(100);
                        // The delay runs on a pool thread, so RaiseEvent is marshalled back to the
                        // UI thread, which owns the list view.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.measurementListView.RaiseEvent(args);
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Handles the PreviewMouseMove event of the Control control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void Control_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (this.mouseLeftDownStartPoint.HasValue && e.LeftButton == MouseButtonState.Pressed)
            {
                // Mouse button is currently down				
                Point endPoint = Mouse.GetPosition(this.measurementListView);
                var viewModel = GetItemUnderPoint(endPoint);

                // Check to see if there is anything interesting going on
                if (previousHitVM != viewModel)
                {
                    // Both points are ordered so the sweep always runs from the smaller Y to the
                    // larger one.
                    if (this.mouseLeftDownStartPoint.Value.Y <= endPoint.Y)
                    {
                        this.SelectChangeItem(this.mouseLeftDownStartPoint.Value, endPoint, 5);
                    }
                    else
                    {
                        this.SelectChangeItem(endPoint, this.mouseLeftDownStartPoint.Value, 5);
                    }
                    previousHitVM = viewModel;
                }
                // Marking the preview handled also marks the paired bubbling MouseMove. The list
                // view's own handlers then do not act on moves during an Alt-drag.
                e.Handled = true;
            }
        }

        #endregion Event handlers

        /// <summary>
        /// Starts the list view drag mode.
        /// </summary>
        private void StartListViewDragMode()
        {
            Point startPoint = Mouse.GetPosition(this.measurementListView);
            var viewModel = GetItemUnderPoint(startPoint);
            if (viewModel == null)
            {
                return;
            }

            // Mouse button was just pressed down, so cache point in case it moves
            this.multiSelectVMDic.Add(viewModel, false);
            previousHitVM = viewModel;

            // Ctrl toggles only the pressed row and keeps the rest of the selection.
            if ((Keyboard.GetKeyStates(Key.LeftCtrl) & KeyStates.Down) == KeyStates.Down
                || (Keyboard.GetKeyStates(Key.RightCtrl) & KeyStates.Down) == KeyStates.Down)
            {
                // Add single item 
                // release change select
                if (viewModel != null)
                {
                    viewModel.IsSelected = !viewModel.IsSelected;
                }
            }
            else if (((Keyboard.GetKeyStates(Key.LeftShift) & KeyStates.Down) == KeyStates.Down
                || (Keyboard.GetKeyStates(Key.RightShift) & KeyStates.Down) == KeyStates.Down)
                && (this.MeasurementListViewModelDC.SelectedItem != null))
            {
                // Select the one from the last selected item to the clicked item.
                int startIndex = this.MeasurementListViewModelDC.Measurements.IndexOf(this.MeasurementListViewModelDC.SelectedItem);
                int endIndex = this.MeasurementListViewModelDC.Measurements.IndexOf(viewModel);
                int stopIndex = startIndex > endIndex ? endIndex : startIndex;
                int startendIndex = (startIndex > endIndex ? startIndex : endIndex);
                for (int i = stopIndex; i <= startendIndex; i++)
                {
                    this.MeasurementListViewModelDC.Measurements[i].IsSelected = true;
                }
            }
            else
            {
                // Unselect and release change select 
                foreach (var item in this.MeasurementListViewModelDC.Measurements)
                {
                    item.IsSelected = false;
                }
                if (viewModel != null)
                {
                    viewModel.IsCurrentData = true;
                    viewModel.IsSelected = true;
                }
            }

            // Set the item's IsSelected property to true,
            // cache the mouse location, and capture the mouse 
            this.mouseLeftDownStartPoint = startPoint;
            // The capture keeps move and up events coming to the list view while the pointer is
            // outside it.
            this.measurementListView.CaptureMouse();
        }
        /// <summary>
        /// Selects the change item.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        private void SelectChangeItem(Point start, Point end, int step)
        {
            // The whole sweep keeps the X of the start point. Only Y varies.
            Point point = new Point(start.X, 0);
            for (double y = start.Y; y <= end.Y; y = y + step)
            {
                point.Y = y;
                var viewModel = GetItemUnderPoint(point);
                if (viewModel != null)
                {
                    if (multiSelectVMDic.ContainsKey(viewModel))
                    {
                        multiSelectVMDic[viewModel] = true;
                    }
                    else
                    {
                        viewModel.IsSelected = !viewModel.IsSelected;
                        // Each item is toggled only once, on the first pass that reaches it. With
                        // rows 20 px tall, a 60 px sweep at step 5 samples 13 points, yet each of
                        // the three rows is toggled a single time.
                        multiSelectVMDic.Add(viewModel, true);// the viewmodel to be judged from now on.
                    }
                }
            }
            // Comparing two objects on Dictionary.There is a change, more than once.
            foreach (var item in multiSelectVMDic.Keys.ToList())
            {
                if (multiSelectVMDic[item] == true)
                {
                    multiSelectVMDic[item] = false;
                }
                else
                {
                    item.IsSelected = !item.IsSelected;
                    multiSelectVMDic.Remove(item);// Since changing one time is reset, it delete.
                }
            }
        }

        /// <summary>
        /// Gets the item under point.
        /// </summary>
        /// <param name="point">The point.</param>
        /// <returns>The MeasurementListItemViewModel.</returns>
        private MeasurementListItemViewModel GetItemUnderPoint(Point point)
        {
            // The point is relative to the list view. Any element inside a row inherits the row's
            // DataContext, so a hit on a cell still yields the row's item. A hit that is not a
            // FrameworkElement returns null.
            FrameworkElement element = this.measurementListView.InputHitTest(point) as FrameworkElement;
            if (element == null)
            {
                return null;
            }

            MeasurementListItemViewModel viewModel = element.DataContext as MeasurementListItemViewModel;
            return viewModel;
        }

        /// <summary>
        /// Releases the mouse button.
        /// </summary>
        /// <param name="element">The element.</param>
        private void ReleaseMouseButton(UIElement element)
        {
            // This resets all drag state: capture, anchor, last hovered row and the sweep
            // dictionary. Calling it when no drag is active only clears the fields.
            element.ReleaseMouseCapture();
            this.mouseLeftDownStartPoint = null;
            previousHitVM = null;
            this.multiSelectVMDic.Clear();

        }

        #region InnterMouseButtonEventArgs
        /// <summary>
        /// InnterMouseButtonEventArgs.
        /// </summary>
        private class InnterMouseButtonEventArgs : MouseButtonEventArgs
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="InnterMouseButtonEventArgs"/> class.
            /// </summary>
            /// <param name="mouse">The mouse.</param>
            /// <param name="timestamp">The timestamp.</param>
            /// <param name="button">The button.</param>
            public InnterMouseButtonEventArgs(MouseDevice mouse, int timestamp, MouseButton button) : base(mouse, timestamp, button)
            {
            }
        }

        #endregion
    }
}
