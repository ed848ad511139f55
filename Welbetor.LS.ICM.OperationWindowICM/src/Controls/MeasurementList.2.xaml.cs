/*
 * Code-behind for a measurement-folder list shown as a GridView, whose detail columns are inserted
 * and removed at runtime. In the collapsed layout only the fixed columns stay, and Description
 * marks the expanded layout. It follows the view model's folder-lookup and maintenance-mode
 * events, re-attaching them whenever the DataContext changes. Clicks on column headers sort the
 * default collection view by the header's Name and remember the last sort. Other handlers set the
 * experiment folder from drops, combo selections and history, play videos in a loop, and keep the
 * analysis selection in step with the checkboxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// MeasurementList.xaml の相互作用ロジック
    /// </summary>
    public partial class MeasurementList : UserControl
    {
        //表示の際に必要なメンバ
        private string _sortHeader;
        /// <summary>
        /// _sortHeader and _direction hold the last sort. Only Sort writes them, and
        /// ListViewHeader_Click reads them to decide whether a second click reverses the order.
        /// </summary>
        private ListSortDirection _direction;

        public MeasurementList()
        {
            InitializeComponent();

            // GridViewColumnHeader derives from ButtonBase, so header clicks bubble to the list
            // view as Click events. Clicks from other buttons arrive here too and are filtered in
            // the handler.
            measurementListView.AddHandler(Button.ClickEvent, new RoutedEventHandler(this.ListViewHeader_Click));
        }

        /// <summary>
        /// Returns null when the DataContext is not a MeasurementListViewModel.
        /// </summary>
        public MeasurementListViewModel MeasurementListViewModelDC
        {
            get { return DataContext as MeasurementListViewModel; }
        }


        public GridView MeasurementListGridView
        {
            get { return measurementListView.View as GridView; }
        }

        /// <summary>
        /// These properties return the column objects built in XAML. The objects stay alive while
        /// they are out of GridView.Columns, so the same instances, widths included, can be
        /// inserted again later.
        /// </summary>
        public GridViewColumn PlateIDColumn
        {
            get { return plateIDColumn; }
        }

        public GridViewColumn SampleHolderColumn
        {
            get { return sampleHolderColumn; }
        }

        public GridViewColumn SampleVesselColumn
        {
            get { return sampleVesselColumn; }
            
        }

        public GridViewColumn ImagingStatusColumn   
        {
            get { return imagingStatusColumn; }
        }

        public GridViewColumn AnalysisFolderColumn
        {
            get { return analysisFolderColumn; }
        }

        public GridViewColumn DescriptionColumn
        {
            get { return descriptionColumn; }
        }

        public GridViewColumn WellColumn
        {
            get { return wellColumn; }
        }

        public GridViewColumn TimePointColumn
        {
            get { return this.timePointColumn; }
        }

        public GridViewColumn ZColumn
        {
            get { return this.zColumn; }
        }

        public GridViewColumn ChColumn
        {
            get { return this.chColumn; }
        }

        /// <summary>
        /// Handlers move from the old view model to the new one, so a replaced view model no longer
        /// drives this control. The detail columns are collapsed unless the panel is in full view
        /// mode.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null && e.OldValue is MeasurementListViewModel)
            {
                ((MeasurementListViewModel)e.OldValue).Experiment.OnLookUpMeasurementFoler -= LookUpMeasurementFolder;
                ((MeasurementListViewModel)e.OldValue).MeasurementContextViewModel.ChangeMaintenanceMode -= maintenanceMode_Changed;
            }

            var newDc = e.NewValue as MeasurementListViewModel;
            if (newDc != null)
            {
                newDc.Experiment.OnLookUpMeasurementFoler += LookUpMeasurementFolder;
                newDc.MeasurementContextViewModel.ChangeMaintenanceMode += maintenanceMode_Changed;
                if (!newDc.IsPanelFullViewMode)
                {
                    ResetDetaileColumn();
                }
            }

        }


        /// <summary>
        /// Only the folder-lookup handler is detached here. The maintenance-mode handler is
        /// detached in UserControl_DataContextChanged.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            var dc = (DataContext as MeasurementListViewModel);
            if (DataContext != null && DataContext is MeasurementListViewModel)
            {
                dc.Experiment.OnLookUpMeasurementFoler -= LookUpMeasurementFolder;
            }
        }

        /// <summary>
        /// The toggle button switches between the expanded column set (checked) and the collapsed
        /// one (unchecked).
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            SetDetaileColumn();
        }
        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            ResetDetaileColumn();
        }

        private void measurementListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The Description column is refitted only while the layout is expanded, because that
            // column is absent otherwise.
            if(MeasurementListGridView.Columns.Contains(DescriptionColumn))
            {
                DescriptionColumn.Width = GetDescriptionColumnWidth();
            }
        }

        private void maintenanceMode_Changed(object sender, EventArgs e)
        {
            // The analysis-folder column follows maintenance mode only when analysis is disabled
            // in the deploy settings and the panel is in full view. When analysis is enabled,
            // SetDetaileColumn always inserts that column.
            if (!Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.SettingProvider.System.DeploySetting.AnalysisEnabled && MeasurementListViewModelDC.IsPanelFullViewMode)
            {
                // メンテナンスモードのときのみ有効。解析モードならば何もしない
                if (MeasurementListViewModelDC.IsMaintenanceMode)
                {
                    // The column goes directly after Ch. If Ch is at index 8, it is inserted at 9.
                    // If Ch is absent, IndexOf gives -1 and the column lands at index 0.
                    int i = MeasurementListGridView.Columns.IndexOf(ChColumn);
                    MeasurementListGridView.Columns.Insert(++i, AnalysisFolderColumn);
                }
                else
                {
                    MeasurementListGridView.Columns.Remove(AnalysisFolderColumn);
                }
            }
        }

        /// <summary>
        /// Whether Description is present tells whether the layout is expanded. Expanding inserts
        /// the detail columns in a fixed order just before writeDescriptionColumn. Because i is
        /// post-incremented, with writeDescriptionColumn at index 2 PlateID goes to 2,
        /// ImagingStatus to 3, and so on. writeDescriptionColumn is pushed right and ends up after
        /// Description.
        /// </summary>
        private void SetDetaileColumn()
        {
            if (!MeasurementListGridView.Columns.Contains(DescriptionColumn))
            {
                int i = MeasurementListGridView.Columns.IndexOf(writeDescriptionColumn);

                MeasurementListGridView.Columns.Insert(i++, PlateIDColumn);
                MeasurementListGridView.Columns.Insert(i++, ImagingStatusColumn);
                MeasurementListGridView.Columns.Insert(i++, SampleHolderColumn);
                MeasurementListGridView.Columns.Insert(i++, SampleVesselColumn);
                MeasurementListGridView.Columns.Insert(i++, WellColumn);
                MeasurementListGridView.Columns.Insert(i++, TimePointColumn);
                MeasurementListGridView.Columns.Insert(i++, ZColumn);
                MeasurementListGridView.Columns.Insert(i++, ChColumn);
                // The analysis-folder column is always added when analysis is enabled. Otherwise
                // it is added only in maintenance mode, and the Contains check keeps the same
                // column from being added twice.
                if(Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.SettingProvider.System.DeploySetting.AnalysisEnabled)
                {
                    MeasurementListGridView.Columns.Insert(i++, AnalysisFolderColumn);
                }
                else if(MeasurementListViewModelDC.IsMaintenanceMode && !MeasurementListGridView.Columns.Contains(AnalysisFolderColumn))
                {
                    MeasurementListGridView.Columns.Insert(i++, AnalysisFolderColumn);
                }
                MeasurementListGridView.Columns.Insert(i++, DescriptionColumn);
            }
            else
            {
                // When the layout is already expanded, the only change made here is to drop the
                // analysis-folder column when analysis is disabled and maintenance mode is off.
                if(!Welbetor.LS.ICM.Model.Models.AppModel.CurrentInstance.SettingProvider.System.DeploySetting.AnalysisEnabled && !MeasurementListViewModelDC.IsMaintenanceMode
                    && MeasurementListGridView.Columns.Contains(AnalysisFolderColumn))
                {
                    MeasurementListGridView.Columns.Remove(AnalysisFolderColumn);
                }
            }
        }

        /// <summary>
        /// Removing a column that is not in the collection just returns false. That is why
        /// AnalysisFolderColumn can be removed even if it was never inserted.
        /// </summary>
        private void ResetDetaileColumn()
        {
            if (MeasurementListGridView.Columns.Contains(DescriptionColumn))
            {
                MeasurementListGridView.Columns.Remove(PlateIDColumn);
                MeasurementListGridView.Columns.Remove(ImagingStatusColumn);
                MeasurementListGridView.Columns.Remove(SampleHolderColumn);
                MeasurementListGridView.Columns.Remove(SampleVesselColumn);
                MeasurementListGridView.Columns.Remove(WellColumn);
                MeasurementListGridView.Columns.Remove(TimePointColumn);
                MeasurementListGridView.Columns.Remove(ZColumn);
                MeasurementListGridView.Columns.Remove(ChColumn);
                MeasurementListGridView.Columns.Remove(AnalysisFolderColumn);
                MeasurementListGridView.Columns.Remove(DescriptionColumn);
            }
        }

        /// <summary>
        /// The width is the list's actual width, less 30, less the actual width of every other
        /// column, with a floor of 250. With a width of 1200 and other columns totalling 700, it is
        /// 1200 - 30 - 700 = 470. If the others total 1000, the result is 170, which is raised to
        /// 250. The int casts drop any fractional pixels.
        /// </summary>
        private int GetDescriptionColumnWidth()
        {
            //Scrollバーの幅/列の幅の補正を30にした。
            int descriptionColumnWidth = (int)measurementListView.ActualWidth - 30;
            foreach(var column in MeasurementListGridView.Columns)
            {
                if(column != DescriptionColumn)
                {
                    descriptionColumnWidth -= (int)column.ActualWidth;
                }
            }
            if(descriptionColumnWidth < 250)
            {
                descriptionColumnWidth = 250;
            }

            return descriptionColumnWidth;
        }

        /// <summary>
        /// リストビューヘッダークリック
        /// </summary>
        /// <param name="sender"> ヘッダーオブジェクト</param>
        /// <param name="e"></param>
        private void ListViewHeader_Click(object sender, RoutedEventArgs e)
        {
            // Only column headers go on to sort. Headers without a Name and the padding header to
            // the right of the last column are ignored.
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            if (header == null)
            {
                return;
            }
            else if (header.Name == "")
            {
                return;
            }
            else if (header == null || header.Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }

            string t = header.Column.Header.ToString();
            ListSortDirection direction;
            // Clicking the same column again turns Descending into Ascending and anything else
            // into Descending. A newly clicked column starts descending if its name is "Date" and
            // ascending otherwise.
            if (_sortHeader == header.Name)
            {
                if (_direction == ListSortDirection.Descending)
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    direction = ListSortDirection.Descending;
                }
            }
            else if (header.Name == "Date")
            {
                direction = ListSortDirection.Descending;
            }
            else
            {
                direction = ListSortDirection.Ascending;
            }

            // The header's Name is used as the sort property path, so header names have to match
            // property names on the list items.
            this.Sort(header.Name, direction);
        }

        /// <summary>
        /// 測定フォルダを再検索
        /// </summary>
        /// <param name="sender"> experiment</param>
        /// <param name="e"></param>
        private void LookUpMeasurementFolder(object sender, EventArgs e)
        {
            // After the folder is looked up again, the items are refreshed, sorted by Date
            // descending and scrolled to the first row. Because this goes through Sort, the next
            // click on the Date header gives ascending order.
            this.measurementListView.Items.Refresh();
            this.Sort("Date", ListSortDirection.Descending);

            if (measurementListView.Items.Count > 0)
            {
                this.measurementListView.ScrollIntoView(this.measurementListView.Items[0]);
            }
        }

        /// <summary>
        /// ソート
        /// </summary>
        /// <param name="header">ソートを行うカラム名</param>
        /// <param name="direction">ソート方向</param>
        public void Sort(string header, ListSortDirection direction)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(this.measurementListView.Items);
            // Clearing the earlier descriptions first means only one column sorts at a time.
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(header, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();

            _sortHeader = header;
            _direction = direction;
        }

        private void measurementListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var dc = this.DataContext as MeasurementListViewModel;
            if(dc == null)
            {
                return;
            }
            // The double-click does nothing when the command cannot execute. It passes null as the
            // parameter both when checking and when executing.
            if (dc.ReadRecordingDataCommand.CanExecute(null))
            {
                dc.ReadRecordingDataCommand.Execute(null);
            }
        }

        private void modeSelecterPopup_Closed(object sender, EventArgs e)
        {
            var fElement = sender as FrameworkElement;
            if(fElement != null)
            {
                // The popup's Tag carries the list item view model. Its Source saves the
                // description when the popup closes, so edits made in the popup are stored at that
                // point.
                var measurementListItem = fElement.Tag as MeasurementListItemViewModel;
                measurementListItem.Source.SaveDescription();
            }
        }

        private void ComboBox_Drop(object sender, DragEventArgs e)
        {
            // The drop is marked handled so the combo box does not process it. Only the first
            // dropped path is used, and only when it names an existing directory.
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                // ドラッグ＆ドロップされたファイル名（フルパス）を取得
                string[] files = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                string path = files.First();
                // フォルダが存在するか確認
                var dc = this.DataContext as MeasurementListViewModel;
                if (System.IO.Directory.Exists(path))
                {
                    dc.SetExperimentFolderPath(path);
                }
            }
        }

        private void ComboBox_DragEnter(object sender, DragEventArgs e)
        {
            // Shows the copy cursor when a drag enters the combo box.
            e.Effects = DragDropEffects.Copy;
        }

        /// <summary>
        /// Walks up the visual tree starting at current itself and returns the first element of
        /// type T. It returns null when the root is passed without a match.
        /// </summary>
        private static T FindAnchestor<T>(DependencyObject current)
            where T : DependencyObject
        {
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            } while (current != null);
            return null;
        }

        private void ComboBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking the preview event handled also marks the bubbling DragOver as handled, so
            // ordinary DragOver handlers do not run.
            e.Handled = true;
        }

        // 選択が変わったらパスを追加する
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 選択したパスを取得
            var selectedItem = (sender as ComboBox).SelectedItem as string;
            var dc = this.DataContext as MeasurementListViewModel;
            // A selection that is not an existing directory, including null, is replaced by the
            // current ExperimentFolderPath. Setting SelectedItem raises SelectionChanged again,
            // which then takes the first branch if that path exists.
            if (System.IO.Directory.Exists(selectedItem))
            {
                dc.SetExperimentFolderPath(selectedItem);
            }
            else
            {
                (sender as ComboBox).SelectedItem = dc.ExperimentFolderPath;
            }
        }

        private void Summary_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // Each time the tooltip opens, the report images of the selected analysis are loaded
            // from its ReportFolder, with 6 passed as the second argument.
            var listItem = (sender as DockPanel).DataContext as MeasurementListItemViewModel;
            // 解析報告ビューの図を表示
            listItem.SelectedAnalysis.Source.LoadReportImages(listItem.SelectedAnalysis.Source.ReportFolder, 6);
        }

        private void textBoxSummaryOfDescription_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus moves to the text box as soon as it becomes visible, so typing goes straight
            // into it.
            if ((bool)e.NewValue)
            {
                (sender as TextBox).Focus();
            }
        }

        /// <summary>
        /// After the media opens, switching to Manual and calling Play starts playback.
        /// MediaElement_MediaEnded checks for Manual, so looping only begins once this handler has
        /// run.
        /// </summary>
        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            (sender as MediaElement).LoadedBehavior = System.Windows.Controls.MediaState.Manual;
            (sender as MediaElement).Play();
        }

        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            var mediaElement = sender as MediaElement;
            if (mediaElement.LoadedBehavior != System.Windows.Controls.MediaState.Manual)
            {
                return;
            }

            // Rewinding to zero and playing again makes the video loop.
            mediaElement.Position = new TimeSpan(0);
            mediaElement.Play();
        }

        private void AnalysisPopup_Opened(object sender, EventArgs e)
        {
            // popupが開いたとき、列の表示状況をいったんリセットする
            var listItem = (sender as FrameworkElement).DataContext as MeasurementListItemViewModel;
            // Each analysis checkbox is reset to whether that analysis is the current data. This
            // discards checks from an earlier opening that were never applied.
            foreach (var analysisItem in listItem.AnalysisList)
            {
                analysisItem.IsSelected = analysisItem.IsCurrentData;
            }
        }

        private void checkBoxAnalysisList_Checked(object sender, RoutedEventArgs e)
        {
            // File名で他のItemはすべてUncheckする
            var listItem = (sender as FrameworkElement).DataContext as MeasurementListItemViewModel;
            // Only the checked item keeps IsSelected true, so the checkboxes behave as a single
            // choice across all measurements.
            foreach (var item in this.MeasurementListViewModelDC.Measurements)
            {
                item.IsSelected = listItem == item;
            }

            // CheckすることでControl領域の解析情報が切り替わる
            this.MeasurementListViewModelDC.SelectedItem = listItem;
        }

        // ------------------------------------------
        // 履歴のメニューアイテムをクリックされたら、該当の履歴を削除する
        // ------------------------------------------
        private void HistoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // A history entry is removed unless it is the folder currently selected. In that case
            // an error message box is shown and the history is left unchanged.
            var selectedItem = (sender as FrameworkElement).DataContext as string;
            var dc = this.DataContext as MeasurementListViewModel;
            if (dc.ExperimentFolderPath != selectedItem)
            {
                dc.RemoveExperimentFolderHistory(selectedItem);
                return;
            }
            System.Windows.MessageBox.Show(App.Current.MainWindow, "This folder is selected.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
        }
    }
}
