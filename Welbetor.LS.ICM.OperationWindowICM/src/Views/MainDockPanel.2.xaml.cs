/*
 * Hosts a dock manager and supplies it with viewer controls. The constructor creates one instance
 * of each viewer, gives the dock manager GetFrameworkElement as its lookup, and then initializes
 * it. Menu items call AddFrameworkElement_Execute to dock a viewer by content kind, or
 * ChangeLayout_Execute to pass a list of kinds to the dock manager's visibility change. The lookup
 * always returns the instances made in the constructor, so each kind refers to one shared control.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Properties;
using Welbetor.LS.ICM.Views.InfragisticsView.Chart;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public partial class MainDockPanel : UserControl
    {
        #region プロパティ

        /// <summary>
        /// Each viewer property is filled once in the constructor and is what GetFrameworkElement
        /// returns for its content kind.
        /// </summary>
        public AllImageViewer AllImageViewer { get; set; }
        public GateChartScatter GateChartScatter { get; set; }
        public GateTable GateTable { get; set; }
        public WellTable WellTable { get; set; }
        public FeatureTable FeatureTable { get; set; }
        public AllMapViewer AllMapViewer { get; set; }
        //Thumbler
        public ThumbnailChart ThumbnailChartViewer1 { get; set; }
        public ThumbnailChart ThumbnailChartViewer2 { get; set; }
        public ThumbnailChart ThumbnailChartViewer3 { get; set; }
        public PropertyViewer PropertyViewer { get; set; }

        /// <summary>
        /// Null when the DataContext is not a ViewerViewModel.
        /// </summary>
        public ViewModels.ViewerViewModel ViewerViewModel
        {
            get { return this.DataContext as ViewModels.ViewerViewModel; }
        }
        #endregion

        #region コンストラクタ

        public MainDockPanel()
        {
            InitializeComponent();
            // 全体表示 -> 画像表示
            this.AllImageViewer = new AllImageViewer();
            // 分布表示 -> グラフ表示
            this.GateChartScatter = new GateChartScatter();
            // 特徴量 -> テーブル表示
            this.GateTable = new GateTable();
            //Well値 -> テーブル表示
            this.WellTable = new WellTable();
            // サムネイル
            this.ThumbnailChartViewer1 = new ThumbnailChart();
            this.ThumbnailChartViewer2 = new ThumbnailChart();
            this.ThumbnailChartViewer3 = new ThumbnailChart();
            // 特徴量 -> テーブル表示
            this.PropertyViewer = new PropertyViewer();
            // 特徴量 -> テーブル表示
            this.FeatureTable = new FeatureTable();
            // 全体表示 -> 画像表示
            this.AllMapViewer = new AllMapViewer();


            // The lookup is assigned before Initialize is called so that it is already in place
            // when the dock manager initializes.
            this.myDockManager.GetFrameworkElement = GetFrameworkElement;
            // ドックマネージャーを初期化
            this.myDockManager.Initialize();
        }

        #endregion

        #region メソッド

        /// <summary>
        /// DataContextが変更された
        /// </summary>
        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = this.DataContext as ViewModels.ViewerViewModel;
        }

        /// <summary>
        /// Maps a content kind to its viewer instance; Table maps to FeatureTable, and kinds
        /// without a case return null.
        /// </summary>
        public System.Windows.FrameworkElement GetFrameworkElement(DockManagerContent dockManagerContent)
        {
            switch (dockManagerContent)
            {
                case DockManagerContent.AllImageViewer:
                    return AllImageViewer;
                case DockManagerContent.GateChartScatter:
                    return GateChartScatter;
                case DockManagerContent.ThumbnailChart1:
                    return ThumbnailChartViewer1;
                case DockManagerContent.ThumbnailChart2:
                    return ThumbnailChartViewer2;
                case DockManagerContent.ThumbnailChart3:
                    return ThumbnailChartViewer3;
                case DockManagerContent.GateTable:
                    return GateTable;
                case DockManagerContent.WellTable:
                    return WellTable;
                case DockManagerContent.Table:
                    return FeatureTable;
                case DockManagerContent.AllMapViewer:
                    return AllMapViewer;
                case DockManagerContent.PropertyViewer:
                    return PropertyViewer;
                default:
                    return null;
            }
        }
        #endregion

        #region パブリック メソッド

        /// <summary>
        /// メニューパネルにハマっているMenuItemからコールされる
        /// dataBindingで表現することを放棄
        /// </summary>
        public void AddFrameworkElement_Execute(DockManagerContent type)
        {
            // The enum name, such as "GateTable", is the key the dock manager uses to tell whether
            // that viewer is already present.
            System.Windows.FrameworkElement element = GetFrameworkElement(type);
            string s = type.ToString();

            // A viewer is registered only when nothing is registered under that name and the kind
            // maps to a control, so repeated calls for the same kind add nothing and unmapped
            // kinds are ignored.
            if (!HasViewr(s) && element != null) { MakeViewer(s, element); }
        }

        /// <summary>
        /// メニューパネルにハマっているMenuItemからコールされる
        /// dataBindingで表現することを放棄
        /// </summary>
        /// <param name="types"></param>
        public void ChangeLayout_Execute(System.Collections.Generic.List<DockManagerContent> types)
        {
            // The list is passed through unchanged, and the dock manager decides what to show.
            this.myDockManager.ChangeVisibility(types);
        }
        /// <summary>
        /// 要素が無いか判断する
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool HasViewr(string type)
        {
            return this.myDockManager.HasViewr(type);
        }

        /// <summary>
        /// エレメントを登録させる
        /// </summary>
        /// <param name="type"></param>
        /// <param name="element"></param>
        private void MakeViewer(string type, FrameworkElement element)
        {
            this.myDockManager.MakeViewer(type, element);
        }

        #endregion
    }
}
