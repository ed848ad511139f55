/*
 * Shows a list of region display settings and keeps them in step with the regions that are drawn.
 * RegionAdjustViewModel builds one item view model for each region view setting from the assigned
 * analysis protocol provider. It also exposes the shared text settings. Each item writes its edits
 * straight into its RegionViewSetting and then calls back into the parent's UpdateRegion, which
 * raises RegionItemChanged. SetViewSetting then copies the item settings onto the drawn regions,
 * matching them by object name.
 */
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;
using System.Windows;
using System.Windows.Media;
using System.Windows.Forms.Integration;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using System.Windows.Controls;


namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// RegionAdjustControl.xaml の相互作用ロジック
    /// </summary>
    public partial class RegionAdjustControl : UserControl
    {
        public RegionAdjustControl()
        {
            InitializeComponent();
        }
    }

    public class RegionAdjustViewModel : ViewModelBase
    {
        /// <summary>
        /// Palette of eight brushes for multi-colour mode, where a region's label is reduced modulo
        /// the length to pick one.
        /// </summary>
        public static readonly Brush[] RegionColorTable = new[]
        {
            Brushes.RosyBrown, Brushes.Blue, Brushes.Green, Brushes.Gold,
            Brushes.Red, Brushes.Purple, Brushes.Brown, Brushes.Aquamarine
        };

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event EventHandler RegionItemChanged = (sender, arg) => { };
        private List<RegionAdjustItemViewModel> regionItems = new List<RegionAdjustItemViewModel>();
        private bool suspendUpdateEvent = false;
        private Model.Models.AnalysisProtocolProvider analysisProtocolProvider;
        private RegionViewCommonSetting viewCommonSetting;

        /// <summary>
        /// Assigning a provider rebuilds the item list at once.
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

        /// <summary>
        /// The setter swaps in a new list and notifies the UI. Adding to or removing from the list
        /// in place raises no notification.
        /// </summary>
        public List<RegionAdjustItemViewModel> RegionItems
        {
            get { return regionItems; }
            set
            {
                regionItems = value;
                RaisePropertyChanged("RegionItems");
            }
        }

        public event EventHandler RegionDetailChanged = (sender, arg) => { };

        public RegionViewCommonSetting ViewCommonSetting
        {
            get { return viewCommonSetting; }
            set
            {
                viewCommonSetting = value;
                RaisePropertyChanged("ViewCommonSetting");
                RaisePropertyChanged("ShowObjectID");
                RaisePropertyChanged("MaxShowCount");
            }
        }
        
        /// <summary>
        /// Without a common setting this reads false and ignores writes.
        /// </summary>
        public bool ShowObjectID
        {
            get { return ViewCommonSetting == null ? false : ViewCommonSetting.ShowText; }
            set
            {
                if (ViewCommonSetting != null)
                {
                    ViewCommonSetting.ShowText = value;
                    RaisePropertyChanged("ShowObjectID");
                    if (!suspendUpdateEvent) RegionDetailChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Without a common setting this reads 100 and ignores writes.
        /// </summary>
        public int MaxShowCount
        {
            get { return ViewCommonSetting == null ? 100 : ViewCommonSetting.MaxShowTextCount; }
            set
            {
                if (ViewCommonSetting != null)
                {
                    ViewCommonSetting.MaxShowTextCount = value;
                    RaisePropertyChanged("MaxShowCount");
                    if (!suspendUpdateEvent) RegionDetailChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Rebuilds all items from the provider's region view settings and raises
        /// RegionDetailChanged once at the end.
        /// </summary>
        private void SetRegionItem()
        {
            // The flag stops the ShowObjectID and MaxShowCount setters from raising
            // RegionDetailChanged during the rebuild.
            suspendUpdateEvent = true;
            foreach (var item in RegionItems)
            {
                // Old items get a no-op callback, so edits through bindings still attached to them
                // no longer raise RegionItemChanged.
                item.UpdateRegionView = () => { };
            }
            RegionItems.Clear();
            var regionitems = new List<RegionAdjustItemViewModel>();
            // Without a provider or protocol the list ends up empty and ViewCommonSetting keeps
            // its previous value.
            if (AnalysisProtocolProvider != null && AnalysisProtocolProvider.AnalysisProtocol != null)
            {
                foreach (var regionviewsetting in AnalysisProtocolProvider.GetRegionViewSettingList())
                {
                    var newitem = new RegionAdjustItemViewModel(regionviewsetting, UpdateRegion);
                    regionitems.Add(newitem);
                }
                ViewCommonSetting = AnalysisProtocolProvider.AnalysisProtocol.ViewSetting.CommonSetting;
            }
            suspendUpdateEvent = false;
            // RegionItems is replaced only after the flag is cleared, so the UI sees the finished
            // list in one notification.
            RegionItems = regionitems;
            RegionDetailChanged(this, EventArgs.Empty);
        }

        public void UpdateRegion()
        {
            RegionItemChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each region must match exactly one item by object name, because Single throws when there
        /// are none or several.
        /// </summary>
        public void SetViewSetting(ref RegionsViewModel regions)
        {
            if (regions == null) return;
            var colorTable = RegionColorTable;
            foreach (var item in regions)
            {
                var regionItem = RegionItems.Where((regionitem) => { return regionitem.ObjectName == item.ParentSource.ObjectName; }).Single<RegionAdjustItemViewModel>();
                // In multi-colour mode the outline comes from the palette by label, so label 10
                // gives index 10 % 8 = 2 (Green). In any other mode it uses the item's
                // single-colour brush.
                item.OutlineBrush = regionItem.IsMultiColor == true ? colorTable[item.SourceObject.Label % colorTable.Length] : regionItem.Brush;
                item.Opacity = regionItem.Opacity;
                item.IsFill = regionItem.IsFill;
                item.Visibility = regionItem.Visibility;
                item.StrokeThickness = regionItem.StrokeThickness;
            }
        }
    }


    /// <summary>
    /// Wraps one RegionViewSetting for editing. Each setter writes into the shared source object,
    /// raises change notices for the property and for any values derived from it, and then calls
    /// UpdateRegionView so the parent can redraw.
    /// </summary>
    public class RegionAdjustItemViewModel : ViewModelBase
    {
        private RegionViewSetting source;
        /// <summary>
        /// The parent sets this to its UpdateRegion method, and the parent's rebuild replaces it
        /// with a no-op.
        /// </summary>
        public System.Action UpdateRegionView { get; set; }
        private Brush brush = Brushes.Blue;
        /// <summary>
        /// UpdateBrush runs first so the brush matches the stored colour before any binding reads
        /// it.
        /// </summary>
        public RegionAdjustItemViewModel (RegionViewSetting source,System.Action updateRegionView)
        {
            this.source = source;
            UpdateBrush();
            this.UpdateRegionView = updateRegionView;
        }

        public RegionViewSetting Source
        {
            get { return source; }
            set
            {
                source = value;
                RaisePropertyChanged("Source");
            }
        }

        public string ObjectName
        {
            get { return source.Name; }
            set
            {
                source.Name = value;
                RaisePropertyChanged("ObjectName");
            }
        }

        public string ObjectCaption
        {
            get { return source.Caption; }
            set
            {
                source.Caption = value;
                RaisePropertyChanged("ObjectCaption");
            }
        }

        public bool IsFill
        {
            get { return source.IsFill;}
            set
            {
                source.IsFill = value;
                RaisePropertyChanged("IsFill");
                RaisePropertyChanged("NotFill");
                UpdateRegionView();
            }
        }

        public bool NotFill
        {
            get { return IsFill ? false : true; }
        }

        public System.Windows.Media.Color Color
        {
            get { return source.SingleColor;}
            set
            {
                source.SingleColor = value;
                RaisePropertyChanged("Color");
                UpdateBrush();
                UpdateRegionView();
            }
        }

        /// <summary>
        /// This is kept separately from Color. It is rebuilt only through the Color setter or the
        /// constructor.
        /// </summary>
        public System.Windows.Media.Brush Brush
        {
            get { return brush; }
            set
            {
                brush = value; 
                RaisePropertyChanged("Brush");
            }
        }

        public int StrokeThickness
        {
            get { return source.StrokeThickness; }
            set
            {
                source.StrokeThickness = value;
                RaisePropertyChanged("StrokeThickness");
                UpdateRegionView();
            }
        }

        /// <summary>
        /// These are the bounds offered to the UI. The StrokeThickness setter itself accepts any
        /// value.
        /// </summary>
        public int MinStrokeThickness { get { return 1; } }
        public int MaxStrokeThickness { get { return 3; } }

        public double Opacity
        {
            get { return source.Opacity; }
            set
            {
                source.Opacity = value;
                RaisePropertyChanged("Opacity");
                UpdateRegionView();
            }
        }

        public RegionViewModeType ViewMode
        {
            get { return source.ViewMode; }
            set
            {
                source.ViewMode = value;
                RaisePropertyChanged("ViewMode");
                RaisePropertyChanged("IsMultiColor");
                RaisePropertyChanged("IsSingleColor");
                UpdateRegionView();
            }
        }

        /// <summary>
        /// Both flags depend on ViewMode. A mode other than Auto or SingleColor makes both of them
        /// false.
        /// </summary>
        public bool IsMultiColor { get { return (source.ViewMode == RegionViewModeType.Auto) ? true : false; } }
        public bool IsSingleColor { get { return (source.ViewMode == RegionViewModeType.SingleColor) ? true : false; } }

        public bool IsEye
        {
            get
            {
                return source.IsVisible;
            }
            set
            {
                source.IsVisible = value;
                RaisePropertyChanged("IsEye");
                RaisePropertyChanged("Visibility");
                UpdateRegionView();
            }
        }

        /// <summary>
        /// A hidden region is collapsed, not just made invisible.
        /// </summary>
        public Visibility Visibility
        {
            get
            {
                return IsEye ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Freezing makes the brush read-only, which lets WPF share it without tracking changes.
        /// </summary>
        private void UpdateBrush()
        {
            Brush = new SolidColorBrush(Color);
            Brush.Freeze();
        }
    }
}
