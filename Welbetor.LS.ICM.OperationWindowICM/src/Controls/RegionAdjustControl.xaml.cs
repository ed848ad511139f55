/*
 * Lets the user adjust how analysis regions are drawn. RegionAdjustViewModel builds one
 * RegionAdjustItemViewModel per region view setting in the analysis protocol and exposes the
 * protocol's common text settings. Each item writes edits straight into its RegionViewSetting, and
 * its drawing settings call back into the parent, which raises RegionItemChanged; the text
 * settings raise RegionDetailChanged. SetViewSetting copies each item's colour, opacity, fill,
 * visibility and stroke onto the matching drawn regions. The file also holds the code-behind of
 * two user controls, one of which sizes its grid from a MapUISizeModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models;
using System.Windows.Media;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// RegionAdjustControl.xaml の相互作用ロジック
    /// </summary>
    public partial class RegionAdjustControl : System.Windows.Controls.UserControl
    {
        public RegionAdjustControl()
        {
            InitializeComponent();
        }
    }

    public class RegionAdjustViewModel : ViewModelBase
    {
        public event EventHandler RegionItemChanged = (sender, arg) => { };
        public event EventHandler RegionDetailChanged = (sender, arg) => { };

        /// <summary>
        /// Set while the list is rebuilt so the ShowObjectID and MaxShowCount setters do not raise
        /// RegionDetailChanged; SetRegionItem raises it once at the end.
        /// </summary>
        private bool suspendUpdateEvent = false;

        private AnalysisProtocolProvider analysisProtocolProvider;
        /// <summary>
        /// Any assignment, null included, rebuilds RegionItems.
        /// </summary>
        public AnalysisProtocolProvider AnalysisProtocolProvider
        {
            get { return analysisProtocolProvider; }
            set
            {
                analysisProtocolProvider = value;
                SetRegionItem();
            }
        }

        private List<RegionAdjustItemViewModel> regionItems = new List<RegionAdjustItemViewModel>();
        public List<RegionAdjustItemViewModel> RegionItems
        {
            get { return regionItems; }
            set
            {
                regionItems = value;
                RaisePropertyChanged(() => this.RegionItems);
            }
        }

        private RegionViewCommonSetting viewCommonSetting;
        public RegionViewCommonSetting ViewCommonSetting
        {
            get { return viewCommonSetting; }
            set
            {
                viewCommonSetting = value;
                RaisePropertyChanged(() => this.ViewCommonSetting);
                RaisePropertyChanged(() => this.ShowObjectID);
                RaisePropertyChanged(() => this.MaxShowCount);
            }
        }

        /// <summary>
        /// Reads false while no common setting is present, and writes are dropped until
        /// ViewCommonSetting is set.
        /// </summary>
        public bool ShowObjectID
        {
            get
            {
                if (viewCommonSetting == null) return false;
                return viewCommonSetting.ShowText;
            }
            set
            {
                if (viewCommonSetting != null)
                {
                    viewCommonSetting.ShowText = value;
                    RaisePropertyChanged(() => this.ShowObjectID);

                    if(suspendUpdateEvent == false) RegionDetailChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Reads 100 while no common setting is present.
        /// </summary>
        public int MaxShowCount
        {
            get
            {
                if (viewCommonSetting == null) return 100;
                return viewCommonSetting.MaxShowTextCount;
            }
            set
            {
                if (viewCommonSetting != null)
                {
                    viewCommonSetting.MaxShowTextCount = value;
                    RaisePropertyChanged(() => this.MaxShowCount);

                    if (suspendUpdateEvent == false) RegionDetailChanged(this, EventArgs.Empty);
                }
            }
        }


        /// <summary>
        /// Multi-colour regions pick a brush by label modulo the table length: with 8 entries,
        /// label 10 gives index 2, Green.
        /// </summary>
        public static System.Windows.Media.Brush[] RegionColorTable = new System.Windows.Media.Brush[] {
                                                                                System.Windows.Media.Brushes.RosyBrown,
                                                                                System.Windows.Media.Brushes.Blue,
                                                                                System.Windows.Media.Brushes.Green,
                                                                                System.Windows.Media.Brushes.Gold,
                                                                                System.Windows.Media.Brushes.Red,
                                                                                System.Windows.Media.Brushes.Purple,
                                                                                System.Windows.Media.Brushes.Brown,
                                                                                System.Windows.Media.Brushes.Aquamarine,
                                                                            };

        /// <summary>
        /// Old items first get a no-op UpdateRegionView, so edits that still reach them no longer
        /// raise RegionItemChanged. New items are gathered in a separate list and assigned through
        /// RegionItems, which raises PropertyChanged for the new instance. When the provider or its
        /// protocol is null, the list ends empty and ViewCommonSetting keeps its previous value.
        /// </summary>
        private void SetRegionItem()
        {
            suspendUpdateEvent = true;
            foreach (var item in RegionItems)
            {
                item.UpdateRegionView = () => { };
            }
            RegionItems.Clear();
            var newRI = new List<RegionAdjustItemViewModel>();
            if (AnalysisProtocolProvider != null && AnalysisProtocolProvider.AnalysisProtocol != null)
            {
                foreach (var item in AnalysisProtocolProvider.GetRegionViewSettingList())
                {
                    RegionAdjustItemViewModel regionItem = new RegionAdjustItemViewModel(item, UpdateRegion);
                    newRI.Add(regionItem);
                }
                ViewCommonSetting = AnalysisProtocolProvider.AnalysisProtocol.ViewSetting.CommonSetting;
            }
            suspendUpdateEvent = false;

            RegionItems = newRI;

            RegionDetailChanged(this, EventArgs.Empty);
        }

        public void UpdateRegion()
        {
            RegionItemChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// A null collection is ignored. Each drawn region must match exactly one item by object
        /// name; Single throws InvalidOperationException when there is none or more than one.
        /// </summary>
        public void SetViewSetting(ref RegionsViewModel regions)
        {
            if (regions == null) return;
            var regionBrushTable = RegionColorTable;
            foreach (var regionItem in regions)
            {
                var regionAdjustItem = RegionItems.Where(regionItem1 => regionItem1.ObjectName == regionItem.ParentSource.ObjectName).Single();

                // Multi-colour items colour each region by its label, while single-colour items
                // use the item's frozen brush.
                regionItem.OutlineBrush = regionAdjustItem.IsMultiColor ? regionBrushTable[regionItem.SourceObject.Label % regionBrushTable.Length] : regionAdjustItem.Brush;
                regionItem.Opacity = regionAdjustItem.Opacity;
                regionItem.IsFill = regionAdjustItem.IsFill;
                regionItem.Visibility = regionAdjustItem.Visibility;
                regionItem.StrokeThickness = regionAdjustItem.StrokeThickness;

            }
        }
    }

    /// <summary>
    /// Wraps one RegionViewSetting. The drawing setters write through to it, raise their own and
    /// dependent PropertyChanged, and call UpdateRegionView so the parent can signal a redraw.
    /// </summary>
    public class RegionAdjustItemViewModel : ViewModelBase
    {
        public Action UpdateRegionView { get; set; }
        private RegionViewSetting source;
        public RegionViewSetting Source { get { return source; } set { source = value; RaisePropertyChanged(() => this.Source); } }
        public string ObjectName { get { return source.Name; } set { source.Name = value; RaisePropertyChanged(() => this.ObjectName); } }
        public string ObjectCaption { get { return source.Caption; } set { source.Caption = value; RaisePropertyChanged(() => this.ObjectCaption); } }
        public bool IsFill
        {
            get { return source.IsFill; }
            set
            {
                source.IsFill = value;
                RaisePropertyChanged(() => this.IsFill);
                RaisePropertyChanged(() => this.NotFill);
                UpdateRegionView();
            }
        }
        public bool NotFill { get { return !IsFill; } }
        public System.Windows.Media.Color Color
        {
            get { return source.SingleColor; }
            set
            {
                source.SingleColor = value;
                RaisePropertyChanged(() => this.Color);
                UpdateBrush();
                UpdateRegionView();
            }
        }

        /// <summary>
        /// Blue only until the constructor rebuilds it from the source colour.
        /// </summary>
        private System.Windows.Media.Brush brush = System.Windows.Media.Brushes.Blue;

        public System.Windows.Media.Brush Brush { get { return brush; } set { brush = value; RaisePropertyChanged(() => this.Brush); } }
        public int StrokeThickness { get { return source.StrokeThickness; } set { source.StrokeThickness = value; RaisePropertyChanged(() => this.StrokeThickness); UpdateRegionView(); } }
        /// <summary>
        /// The range offered for stroke thickness; the StrokeThickness setter does not clamp to it.
        /// </summary>
        public int MinStrokeThickness { get { return 1; } }
        public int MaxStrokeThickness { get { return 3; } }
        public double Opacity { get { return source.Opacity; } set { source.Opacity = value; RaisePropertyChanged(() => this.Opacity); UpdateRegionView(); } }
        /// <summary>
        /// A mode change also refreshes IsMultiColor and IsSingleColor, which SetViewSetting uses
        /// to choose between the colour table and the single brush.
        /// </summary>
        public RegionViewModeType ViewMode { get { return source.ViewMode; } set { source.ViewMode = value; RaisePropertyChanged(() => this.ViewMode); RaisePropertyChanged(() => this.IsMultiColor); RaisePropertyChanged(() => this.IsSingleColor); UpdateRegionView(); } }
        public bool IsMultiColor { get { return source.ViewMode == RegionViewModeType.MultiColor; } }
        public bool IsSingleColor { get { return source.ViewMode == RegionViewModeType.SingleColor; } }
        /// <summary>
        /// IsEye drives Visibility, which SetViewSetting copies to the drawn region.
        /// </summary>
        public bool IsEye { get { return source.IsVisible; } set { source.IsVisible = value; RaisePropertyChanged(() => this.IsEye); RaisePropertyChanged(() => this.Visibility); UpdateRegionView(); } }
        public Visibility Visibility { get { return IsEye ? Visibility.Visible : Visibility.Collapsed; } }

        

        /// <summary>
        /// source is assigned first because UpdateBrush reads Color from it.
        /// </summary>
        public RegionAdjustItemViewModel(RegionViewSetting source, Action updateRegionView)
        {
            this.source = source;
            UpdateBrush();
            this.UpdateRegionView = updateRegionView;
        }

        /// <summary>
        /// Freezing makes the brush unmodifiable, which lets WPF share it across threads.
        /// </summary>
        private void UpdateBrush()
        {
            var color = Color;
            this.Brush = new System.Windows.Media.SolidColorBrush(Color);
            this.Brush.Freeze();
        }

    }

    public partial class MapRestrictedShowLayer : System.Windows.Controls.UserControl
    {
        MapUISizeModel  mUISModel        = null;

        public MapUISizeModel   MUISModel   { get { return mUISModel; } set { mUISModel = value;  } }

        public MapRestrictedShowLayer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// MUISModel must be assigned before this call.
        /// </summary>
        public void Initialize()
        {
            mainGrid.Width  = MUISModel.SCUILenghtX_pixel;
            mainGrid.Height = MUISModel.SCUILenghtY_pixel;
        }
    }
}
