/*
 * Code-behind for a WPF list control that sorts its list view when a column header is clicked and
 * loops embedded media. Header clicks bubble up to a handler that picks a direction, and Sort
 * applies it through the default collection view. The last sort key and direction are kept in
 * fields so the next click on the same header can reverse it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// AnalysisList.xaml の相互作用ロジック
    /// </summary>
    public partial class AnalysisList : UserControl
    {
        /// <summary>
        /// Null when the DataContext is unset or is not a MeasurementListItemViewModel.
        /// </summary>
        public Welbetor.LS.ICM.OperationWindowICM.ViewModels.MeasurementListItemViewModel ViewModel
        {
            get { return this.DataContext as Welbetor.LS.ICM.OperationWindowICM.ViewModels.MeasurementListItemViewModel; }
        }

        private string _sortHeader;
        private ListSortDirection _direction;

        public AnalysisList()
        {
            InitializeComponent();
            // Header clicks are routed ButtonBase.Click events, so one handler on the list view
            // catches clicks from every column header.
            analysisListView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(this.ListViewHeader_Click));
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        
        private void ListViewHeader_Click(object sender, RoutedEventArgs e)
        {

            // Clicks from other buttons inside the list are ignored because the cast yields null
            // for them.
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            if (header == null) return;
            
            if (header.Name == "") return;
            if (header == null || header.Role == GridViewColumnHeaderRole.Padding)
                return;

            //HeaderText
            
            string header_txt = header.Column.Header.ToString();

           
            // Clicking the header that is already sorted reverses its direction, e.g. Ascending
            // becomes Descending. A newly clicked header starts Ascending, except "Folder", which
            // starts Descending.
            var direction = new ListSortDirection();

            //NameHeader
            if (_sortHeader == header.Name)
            {
                if (_direction == ListSortDirection.Ascending)
                    direction = ListSortDirection.Descending;
                else
                    direction = ListSortDirection.Ascending;
            }
            else
            {
                if (header.Name == "Folder")
                    direction = ListSortDirection.Descending;
                else
                    direction = ListSortDirection.Ascending;
            }


            Sort(header.Name, direction);
           
        }

        /// <summary>
        /// The header argument is used as the sort property path, so a header's Name must match a
        /// property of the list items. Existing sort descriptions are cleared first, so only one
        /// key sorts at a time.
        /// </summary>
        public void Sort(string header, ListSortDirection direction)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView
                    (analysisListView.Items);
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(header, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();

            // These are stored only after the sort is applied, so the next header click compares
            // against the sort actually in effect.
            _sortHeader = header;
            _direction = direction;
        }

        /// <summary>
        /// Switching to Manual here marks this player as one that should loop, which the MediaEnded
        /// handler checks.
        /// </summary>
        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            (sender as MediaElement).LoadedBehavior = MediaState.Manual;
            (sender as MediaElement).Play();
        }

        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaElement me = sender as MediaElement;

            // Only players already switched to Manual are rewound and replayed, which makes them
            // loop endlessly.
            if (me.LoadedBehavior != MediaState.Manual)
                return;

            me.Position = TimeSpan.Zero;

            me.Play();
        }
       
    }
}
