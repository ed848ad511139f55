/*
 * Code-behind for a list control that sorts its list view when a column header is clicked and
 * loops media elements by hand. Button clicks bubbling out of the list view reach
 * ListViewHeader_Click, which picks a direction and calls Sort. Sort replaces the sort on the
 * items' default collection view. Sort also stores the column and direction in two fields, so the
 * next click on the same header reverses the order. The media handlers switch each element to
 * manual playback when it opens and restart it from zero when it ends.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using System.Windows.Data;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AnalysisList.xaml の相互作用ロジック
    /// </summary>
    public partial class AnalysisList : UserControl
    {
        /// <summary>
        /// Returns null when the DataContext is missing or is not a MeasurementListItemViewModel.
        /// </summary>
        public MeasurementListItemViewModel ViewModel
        {
            get { return this.DataContext as MeasurementListItemViewModel; }
        }

        /// <summary>
        /// Last sorted header name and direction, written only by Sort; ListViewHeader_Click
        /// compares against them to decide whether a click toggles the order.
        /// </summary>
        private string _sortHeader;
        private ListSortDirection _direction;

        public AnalysisList()
        {
            InitializeComponent();

            // イベントハンドラをリストビューのGridViewColumnHeaderを追跡する
            analysisListView.AddHandler(Button.ClickEvent, new RoutedEventHandler(this.ListViewHeader_Click));
        }

        //メディアのデフォルトループが動作しないので自分で作成
        //ヘッダー部分がムービーを再生できないなどがあったので対処
        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            ((MediaElement)sender).LoadedBehavior = MediaState.Manual;
            ((MediaElement)sender).Play();
        }
        /// <summary>
        /// Restarts only elements that MediaOpened has already set to Manual, so an element that
        /// never opened is not looped.
        /// </summary>
        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (((MediaElement)sender).LoadedBehavior != MediaState.Manual) return;
            ((MediaElement)sender).Position = TimeSpan.Zero;
            ((MediaElement)sender).Play();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Registered with AddHandler on Button.ClickEvent, so it receives every button click
        /// inside the list view and must filter out anything that is not a named column header.
        /// </summary>
        private void ListViewHeader_Click(object sender, RoutedEventArgs e)
        {
            // イベントハンドラーはすべてのボタン クリック イベントをキャッチするため、
            // GridViewColumnHeaderを持つボタンのクリックイベントのみをキャッチする
            var headerClicked = e.OriginalSource as GridViewColumnHeader;
            if (headerClicked == null) return;

            // Wasn't a click on a column header but also be catching clicks on lists vertical scroll bar thumb
            if (headerClicked.Name == "") return;

            // The Padding role is the filler header to the right of the last column, which has no
            // column to sort.
            if (headerClicked == null || headerClicked.Role == GridViewColumnHeaderRole.Padding) return;

            // Determine what field was sorted so we know how to sort it.
            string sortBy = headerClicked.Column.Header.ToString();
            ListSortDirection direction;

            // Example: clicking "Folder" first sorts descending, clicking it again sorts
            // ascending; clicking any other new header starts ascending.
            if (_sortHeader == headerClicked.Name)
            {
                if (_direction == ListSortDirection.Ascending)
                {
                    direction = ListSortDirection.Descending;
                }
                else
                {
                    direction = ListSortDirection.Ascending;
                }
            }
            else if(headerClicked.Name == "Folder")
            {
                direction = ListSortDirection.Descending;
            }
            else 
            {
                direction = ListSortDirection.Ascending;
            }

            // The header's Name, not its caption, is passed as the sort property, so each sortable
            // header's Name must match a property path on the list items.
            Sort(headerClicked.Name, direction);
        }

        public void Sort(string header, ListSortDirection direction)
        {
            // Sorting goes through the collection view, so only the displayed order changes and
            // the source collection keeps its order.
            var dataView = CollectionViewSource.GetDefaultView(analysisListView.Items);

            // Clearing first keeps exactly one sort key, so sorting by a new column drops the
            // previous one rather than adding a secondary sort.
            dataView.SortDescriptions.Clear();
            var sd = new SortDescription(header, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();

            // Stored after the refresh; an outside call to Sort also sets this state, so a later
            // header click on that column toggles from it.
            _sortHeader = header;
            _direction = direction;
        }
    }
}
