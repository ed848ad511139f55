/*
 * Code-behind for a list view of measurement items that sorts by a clicked column header and keeps
 * the videos in its rows looping. The constructor registers a click handler on the list view,
 * which catches header clicks that bubble up as Button clicks. That handler picks a direction from
 * the last sorted header and passes it to Sort. Sort replaces the default view's sort and records
 * the header and direction in the two fields. The media handlers switch each video to manual
 * control when it opens and restart it from the beginning when it ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.ComponentModel;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// CellSampleList.xaml の相互作用ロジック
    /// </summary>
    public partial class CellSampleList : UserControl
    {
        #region プライベート変数
        /// <summary>
        /// Name of the header last passed to Sort, together with its direction; they decide whether
        /// the next click on the same header flips the order.
        /// </summary>
        string _sortHeader;
        ListSortDirection _direction;

        #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CellSampleList()
        {
            InitializeComponent();
            // GridViewColumnHeader derives from ButtonBase, so header clicks bubble up as
            // Button.ClickEvent and are caught here on the list view.
            cellSampleListView.AddHandler(Button.ClickEvent, new RoutedEventHandler(ListViewHeader_Click));

        }
        #endregion
        #region プロパティ
        /// <summary>
        /// ビューモデルを取得する
        /// </summary>
        public MeasurementListItemViewModel ViewModel
        {
            get { return this.DataContext as MeasurementListItemViewModel; }
        }
        #endregion
        #region 内部メソッド
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void ListViewHeader_Click(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the clicked header itself; clicks from other buttons inside the
            // list give null and are ignored.
            var header = e.OriginalSource as GridViewColumnHeader;

            if (header == null)
            {
                return;
            }

            // Headers without a Name are skipped, because the name is used as the property path
            // for sorting.
            if (header.Name == "")
            {
                return;
            }
            // The padding header only fills the space to the right of the last column and has no
            // column to sort.
            if (header == null || header.Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }

            var columnHeader = header.Column.Header.ToString();

            ListSortDirection direction;

            //前回と同じHeaderをKickしたら反対に、
            //違うHederをした際はAscでSortする。
            if (this._sortHeader == header.Name)
            {
                // Example: clicking Folder twice sorts Descending and then Ascending; clicking any
                // other header afterwards starts again at Ascending.
                if (this._direction == ListSortDirection.Ascending)
                {
                    direction = ListSortDirection.Descending;
                }
                else
                {
                    direction = ListSortDirection.Ascending;
                }
            }
            else if (header.Name == "Folder")
            {
                //フォルダパスは逆昇順が初回
                direction = ListSortDirection.Descending;
            }
            else
            {
                direction = ListSortDirection.Ascending;
            }

            this.Sort(header.Name, direction);

        }
        /// <summary>
        /// 並び替えをするメソッド
        /// </summary>
        /// <param name="header">ソートヘッダ</param>
        /// <param name="direction">ソート方法</param>
        public void Sort(string header, ListSortDirection direction)
        {
            // The sort is applied to the collection view over the list's items, not to the
            // underlying collection.
            ICollectionView dataView = CollectionViewSource.GetDefaultView(cellSampleListView.Items);
            // Clearing first keeps a single sort key; without it, each click would add another key
            // behind the earlier ones.
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(header, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();

            // The header and direction are stored after sorting, so the next header click compares
            // against this call, including calls made from outside.
            _sortHeader = header;
            _direction = direction;
        }

        #endregion

        #region リスト内の動画再生コントロール設定

        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            MediaElement media = sender as MediaElement;

            //動画はスクロールしてくるポジション次第でビジュアルツリー上で切れてしまいメモリから
            //切り離されると動画の再生が止まってしまう。
            //LoadedBehaviorをManrualにすることによって動画切れを防ぐ。
            media.LoadedBehavior = MediaState.Manual;

            // Under Manual behavior, playback is driven by explicit method calls such as this one.
            media.Play();
        }
        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaElement media = sender as MediaElement;
            // Only videos switched to Manual in MediaOpened are looped; any other video is left as
            // it is.
            if (media.LoadedBehavior != MediaState.Manual)
            {
                return;
            }
            // Rewinding to zero before calling Play restarts the clip, which gives an endless
            // loop.
            media.Position = TimeSpan.Zero;
            media.Play();
        }
        #endregion
    }
}
