/*
 * Builds every view that can be docked in the main area once, up front, and lets the dock manager
 * look them up by DockManagerContent value through GetFrameworkElement. Cell sampler views are
 * created only when the equipment provider reports handling support, so on other equipment their
 * lookups yield null. Menu commands call AddFrameworkElement_Execute to dock one view, keyed by
 * the enum value's name, and ChangeLayout_Execute to pass a set of contents to the dock manager's
 * visibility change.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// MainDockPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class MainDockPanel : UserControl
    {
        #region prop.
        // all image
        public AllImageViewer AllImageViewer { get; set; }

        // ChartScatter
        public ICM.Views.InfragisticsView.Chart.GateChartScatter GateChartScatter { get; set; }

        // GateTable
        public ICM.Views.InfragisticsView.Controls.GateTable GateTable { get; set; }

        // WellTable
        public WellTable WellTable { get; set; }


        // FeatureTable
        public FeatureTable FeatureTable { get; set; }

        // CellSampler
        public FrameworkElement CellSamplerView { get; set; }
        public PropertyViewer CellSamplerPropertyView { get; set; }

        // AllMapView
        public AllMapViewer AllMapViewer { get; set; }

        // ThumbnailTable
        public ICM.Views.InfragisticsView.Chart.ThumbnailChart ThumbnailChartViewer1 { get; set; }
        public ICM.Views.InfragisticsView.Chart.ThumbnailChart ThumbnailChartViewer2 { get; set; }
        public ICM.Views.InfragisticsView.Chart.ThumbnailChart ThumbnailChartViewer3 { get; set; }

        // PpropertyView
        public PropertyViewer PropertyViewer { get; set; }

        /// <summary>
        /// Yields null whenever the DataContext is not a ViewerViewModel.
        /// </summary>
        public ViewerViewModel ViewerViewModel
        {
            get { return this.DataContext as ViewerViewModel; }
        }
        #endregion

        public MainDockPanel()
        {
            InitializeComponent();

            // all imageviewr
            this.AllImageViewer = new AllImageViewer();
            // ChartScatter
            this.GateChartScatter = new ICM.Views.InfragisticsView.Chart.GateChartScatter();
            // GateTable
            this.GateTable = new ICM.Views.InfragisticsView.Controls.GateTable();
            // WellTable
            this.WellTable = new WellTable();
            // ThumbnailTable
            ThumbnailChartViewer1 = new ICM.Views.InfragisticsView.Chart.ThumbnailChart();
            ThumbnailChartViewer2 = new ICM.Views.InfragisticsView.Chart.ThumbnailChart();
            ThumbnailChartViewer3 = new ICM.Views.InfragisticsView.Chart.ThumbnailChart();
            // PropertyView
            this.PropertyViewer = new PropertyViewer();
            // The property viewer is bound to a view model taken from MainViewModel.Current, so
            // that instance must already exist when this panel is constructed.
            this.PropertyViewer.DataContext = ViewModels.MainViewModel.Current.PropertyViewerViewModel;
            // FeatureTable
            this.FeatureTable = new FeatureTable();

            // Without handling support CellSamplerView and CellSamplerPropertyView stay null;
            // GetFrameworkElement then returns null for the two cell culture tool contents, and
            // AddFrameworkElement_Execute docks nothing for them.
            if (AppModel.CurrentInstance.EquipmentProvider.HasHandling)
            {
                this.CellSamplerView = ViewModels.MainViewModel.GetCellSamplerView();
                this.CellSamplerPropertyView = new PropertyViewer();
                this.CellSamplerPropertyView.DataContext = ViewModels.MainViewModel.Current.CellSamplerPropertyViewerViewModel;
            }

            this.AllMapViewer = new AllMapViewer();

            // The lookup delegate is assigned before Initialize, so the dock manager already has
            // it when it initializes, and every view it can return was created above.
            this.myDockManager.GetFrameworkElement = GetFrameworkElement;
            this.myDockManager.Initialize();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = this.DataContext;
        }

        /// <summary>
        /// Each call returns the same instance created in the constructor, not a new one; any
        /// content value not listed here yields null.
        /// </summary>
        public FrameworkElement GetFrameworkElement(DockManagerContent dockManagerContent)
        {
            if (dockManagerContent == DockManagerContent.ImageViewer)
            { return AllImageViewer; }
            else if (dockManagerContent == DockManagerContent.GateChart)
            { return GateChartScatter; }
            else if (dockManagerContent == DockManagerContent.ThumbnailChart1)
            { return ThumbnailChartViewer1; }
            else if (dockManagerContent == DockManagerContent.ThumbnailChart2)
            { return ThumbnailChartViewer2; }
            else if (dockManagerContent == DockManagerContent.ThumbnailChart3)
            { return ThumbnailChartViewer3; }
            else if (dockManagerContent == DockManagerContent.GateTable)
            { return GateTable; }
            else if (dockManagerContent == DockManagerContent.WellTable)
            { return WellTable; }
            else if (dockManagerContent == DockManagerContent.FeatureTable)
            { return FeatureTable; }
            else if (dockManagerContent == DockManagerContent.Map)
            { return AllMapViewer; }
            else if (dockManagerContent == DockManagerContent.Information)
            { return PropertyViewer; }
            else if (dockManagerContent == DockManagerContent.CellCultureToolView)
            { return CellSamplerView; }
            else if (dockManagerContent == DockManagerContent.CellCultureToolPropertyViewer)
            { return CellSamplerPropertyView; }
            else { return null; }
        }

        public void AddFrameworkElement_Execute(DockManagerContent type)
        {// コンテンツ追加コマンドに使う
            var element = GetFrameworkElement(type);
            // The enum name, such as "GateTable" for DockManagerContent.GateTable, serves both as
            // the viewer title and as the key for the duplicate check.
            var title = type.ToString();

            // 登録済みコントロールパネルの追加は不要
            if (HasViewr(title))
            {
                return;
            }

            // 監視コントロールパネルを画面に追加する
            if (element != null)
            {
                MakeViewer(title, element);
            }
        }

        public void ChangeLayout_Execute(System.Collections.Generic.List<DockManagerContent> types)
        {
            // The list is passed through unchanged to the dock manager's ChangeVisibility.
            myDockManager.ChangeVisibility(types);
        }

        /// <summary>
        /// 指定のビューワを持っているか否か
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool HasViewr(string type)
        {
            // HasViewr and MakeViewer only forward to the dock manager, so whether a title counts
            // as already present is decided there.
            return this.myDockManager.HasViewr(type);
        }

        private void MakeViewer(string type, FrameworkElement element)
        {
            this.myDockManager.MakeViewer(type, element);
        }
    }
}
