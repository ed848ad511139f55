/*
 * A WPF view model that draws per-object features from a measurement's feature database as a grid
 * of thumbnail charts, either scatter or histogram, with one chart per well or one merged chart.
 * Choosing a table or X/Y column, or changing the thumbnail, color or show mode, leads to
 * DataBaseAcessAxisChange. That method resets the axis bounds and calls DataBaseAccess, which lets
 * only one asynchronous load run at a time and restarts a cancelled load with the latest settings.
 * A load takes axis bounds from well statistics and has ChartThumbnailVM lay out the charts. It
 * then reads each well's objects on a worker thread and builds points and series on the
 * dispatcher. Dot size, resolution and colors change the charts already built without reading the
 * database again. The host assigns GetMainGridSize, GetWellKeysFunc and CheckWellTableFunc, which
 * a load calls without null checks.
 */
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.Models;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Media;
using System;
using System.Windows;
using System.Threading;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Analysis.DBManager;
using Infragistics.Controls.Charts;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// Derives from MVVM Light's ViewModelBase. Every bindable setter raises PropertyChanged with a
    /// literal string, so renaming a property means renaming its string too.
    /// </summary>
    public class ThumbnailChartViewModel : ViewModelBase
    {
        #region variables
        /// <summary>
        /// Palette for EachColor mode, filled in the constructor. Wells take entries by index
        /// modulo the list length, so a list of any length works.
        /// </summary>
        public List<Color> minColorList = new List<Color>();
        private MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// Reads the objects of one well for GetObjectdata. UpdateColumnList clears it when the
        /// database changes.
        /// </summary>
        private FeatureDBInWellDataManaeger featureDBInWellDataManaeger = new FeatureDBInWellDataManaeger();
        /// <summary>
        /// Has no initializer, so it starts at the enum's default value until ThumbnailMode is set.
        /// </summary>
        private ThumbnailMode thumbnailMode;
        private ShowMode showMode = ShowMode.Lattice;
        private ColorMode colorMode = ColorMode.EachColor;

        /// <summary>
        /// Each On/Out pair below is set independently through its property. Nothing in this class
        /// keeps the two flags of a pair opposite.
        /// </summary>
        private bool isOnMouseObjectGrid;
        private bool isOutMouseObjectGrid = true;
        private bool isOnMouseXAxisGrid;
        private bool isOutMouseXAxistGrid = true;
        private bool isOnMouseYAxisGrid;
        private bool isOutMouseYAxistGrid = true;

        /// <summary>
        /// Host callbacks stored behind GetWellKeysFunc and CheckWellTableFunc. DataBaseAccessBase
        /// invokes both without a null check.
        /// </summary>
        Func<List<WellKey>> getWellKeysFunc;
        Func<bool> checkWellTableFunc;

        ChartThumbnailVM chartThumbnailVM = new ChartThumbnailVM();
        ChartSettingViewModel chartSettingViewModel = new ChartSettingViewModel();
        /// <summary>
        /// The path, name and caption fields start on fixed feature names until a column is chosen.
        /// A path is always "DataDic[" + name + "]", and SetCommonViewModelScatter hands it to the
        /// chart as its member path.
        /// </summary>
        private string xValuePath = "DataDic[NucleiMeanIntensityCH2]";
        private string yValuePath = "DataDic[CytoMeanIntensityCH2]";
        private string xValueName = "NucleiMeanIntensityCH2";
        private string yValueName = "CytoMeanIntensityCH2";
        private string xCaptionName = "NucleiMeanIntensityCH2";
        private string yCaptionName = "CytoMeanIntensityCH2";
        private List<TableInfo> tableList = new List<TableInfo>();
        private List<ColumnInfo> xColumnsList = new List<ColumnInfo>();
        private List<ColumnInfo> yColumnsList = new List<ColumnInfo>();
        /// <summary>
        /// Scratch storage for the previous X and Y feature types. Only the SelectedTableInfo
        /// setter writes and reads them.
        /// </summary>
        string s1,s2;

        /// <summary>
        /// Backing fields of the table and column selections. The SelectedTableInfo setter writes
        /// the column fields directly, so that one table change leads to a single reload.
        /// </summary>
        TableInfo selectedTableInfo;
        ColumnInfo selectedXColumnInfo;
        ColumnInfo selectedYColumnInfo;

        /// <summary>
        /// Both start at 1. Their setters act only on a real change, so setting the current value
        /// does nothing.
        /// </summary>
        int dotSize = 1;
        int resolution = 1;

        /// <summary>
        /// MinColor's setter keeps minBrush in step with minColor. These two start on the same
        /// color, so the brush matches before any color is set.
        /// </summary>
        Color minColor = Colors.Blue;
        Color maxColor = Colors.Black;
        System.Windows.Media.Brush minBrush = Brushes.Blue;
        /// <summary>
        /// Goes to ChartThumbnailVM.TileCount only when TileNumber is set. Until then this value is
        /// not forwarded.
        /// </summary>
        int tileNumber = 5;

        /// <summary>
        /// Axis bounds mirrored into ChartThumbnailVM by their setters. NaN marks bounds that the
        /// next load must compute from statistics.
        /// </summary>
        double minX;
        double maxX;
        double minY;
        double maxY;

        double intervalX;
        double intervalY;

        /// <summary>
        /// Log-scale flags. DataBaseAccessBase reads them to clamp the automatic minimum to 0.1,
        /// and DataBaseAcessAxisChange forces the Y flag off for histograms.
        /// </summary>
        bool isLogScaleX;
        bool isLogScaleY;

        bool isAutoIntervalX;
        bool isAutoIntervalY;

        /// <summary>
        /// Returns the space available for the chart grid. The TileNumber setter and each load call
        /// it directly, so it must be assigned before either runs.
        /// </summary>
        public Func<Size> GetMainGridSize { get; set; }

        /// <summary>
        /// Passed through to ChartThumbnailVM.IntializeParameter on each load. This class does not
        /// call it itself.
        /// </summary>
        public Action<double, double> SetChartSize { get; set; }

        public Action ChangeWellTableColor { get; set; }

        /// <summary>
        /// Selection summaries shown to the user. The two ShowMultiCellSelected methods fill them
        /// and clear the other collection each time.
        /// </summary>
        ObservableCollection<FieldIndexCounter> fieldIndexCounters = new ObservableCollection<FieldIndexCounter>();

        ObservableCollection<WellIndexCounter> wellIndexCounters = new ObservableCollection<WellIndexCounter>();


        /// <summary>
        /// True from the start of a load until it ends, on success, on an early return or in a
        /// catch. While it is true, DataBaseAccess only cancels.
        /// </summary>
        bool isBusy;

        /// <summary>
        /// Set when the current load computed its bounds from statistics. Histogram loads and
        /// ChangeResolution then replace MaxY with the rounded tallest bin.
        /// </summary>
        bool isChangedMinMax = false;
        /// <summary>
        /// Replaced before each load starts. A load that is still running keeps reading this field,
        /// so the newest source is the one that cancels it.
        /// </summary>
        CancellationTokenSource cts = new CancellationTokenSource();

        private HorizontalLinearScaler scaler = new HorizontalLinearScaler();
        private NumericXAxis axis = new NumericXAxis();

        /// <summary>
        /// Last well keys that GetWellKeysFunc returned while CheckWellTableFunc was true. It is
        /// reused while the well table check fails.
        /// </summary>
        List<WellKey> localKeys;
        #endregion

        /// <summary>
        /// Fills the EachColor palette. The order of these calls decides which color the first,
        /// second and later wells receive.
        /// </summary>
        public ThumbnailChartViewModel()
        {
            minColorList.Add(Color.FromArgb(255, 247, 150, 70));
            minColorList.Add(Color.FromArgb(255, 75, 172, 198));
            minColorList.Add(Color.FromArgb(255, 128, 100, 162));
            minColorList.Add(Color.FromArgb(255, 155, 187, 89));
            minColorList.Add(Color.FromArgb(255, 192, 80, 77));
            minColorList.Add(Color.FromArgb(255, 79, 138, 189));
            minColorList.Add(Color.FromArgb(255, 127, 128, 72));
            minColorList.Add(Color.FromArgb(255, 177, 50, 119));
        }

        #region property
        /// <summary>
        /// Must be set before FeatureDataBase is read, because that getter goes through Measurement
        /// without a null check.
        /// </summary>
        public Measurement Measurement { get; set; }

        public MeasurementContextViewModel MeasurementContextViewModel 
        {
            get { return measurementContextViewModel; }
            // Each assignment subscribes again, and earlier contexts are never unsubscribed.
            set { measurementContextViewModel = value;
                measurementContextViewModel.MeasurementStatus.SatusChanged += MeasurementStatus_SatusChanged; ;
            } 
        }

        /// <summary>
        /// Only re-raises IsIdleOrPause, so bound controls read the new status again.
        /// </summary>
        private void MeasurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            RaisePropertyChanged("IsIdleOrPause");
        }

        /// <summary>
        /// True for Idle or Paused. It reads through measurementContextViewModel, so the context
        /// must be assigned before anything binds to this property.
        /// </summary>
        public bool IsIdleOrPause
        {
            get { return measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle || measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Paused; }
        }

        /// <summary>
        /// Goes through Measurement.RecordingItems each time it is read. Callers such as
        /// UpdateColumnList and DataBaseAccessBase check the result for null.
        /// </summary>
        public FeatureDB FeatureDataBase
        {
            get { return Measurement.RecordingItems.FeatureDataBase; }
        }

        /// <summary>
        /// Acts only on a real change. It pushes the mode into ChartThumbnailVM before the reload,
        /// so the new layout and the new data use the same mode.
        /// </summary>
        public ThumbnailMode ThumbnailMode
        {
            get { return thumbnailMode; }
            set
            {
                if (thumbnailMode != value)
                {
                    thumbnailMode = value;
                    ChartThumbnailVM.ThumbnailMode = thumbnailMode;
                    RaisePropertyChanged("ThumbnailMode");
                    RaisePropertyChanged("MinColorVisibility");
                    DataBaseAcessAxisChange();
                }
            }
        }
        /// <summary>
        /// Changing the layout starts no reload. ShowModeChangeCommand does that separately and
        /// redraws with the new ShowMode.
        /// </summary>
        public ShowMode ShowMode 
        {
            get
            { return showMode; }
            set 
            { 
                showMode = value;
                RaisePropertyChanged("ShowMode");
                RaisePropertyChanged("MinColorVisibility");
                RaisePropertyChanged("FieldIndexVisibility");
            }
        }
        /// <summary>
        /// Reloads on every set, even with the same value, because charts get their colors only
        /// while a load builds them.
        /// </summary>
        public ColorMode ColorMode 
        {
            get
            { return colorMode; }
            set 
            { 
                colorMode = value;
                DataBaseAcessAxisChange();
                RaisePropertyChanged("ColorMode");
                RaisePropertyChanged("MinColorVisibility");
            }
        }

        /// <summary>
        /// Handed to ChartThumbnailVM.IntializeParameter as a callback, so it reads ShowMode when
        /// it is called rather than when it was passed.
        /// </summary>
        public bool IsMargeMode()
        {
            return ShowMode == ShowMode.Marge;
        }

        /// <summary>
        /// Visible only for scatter or histogram charts, and not for Lattice with per-well colors.
        /// Example: Lattice with EachColor gives Collapsed. The merged layout with EachColor in
        /// Scatter gives Visible.
        /// </summary>
        public Visibility MinColorVisibility
        {
            get
            {
                // The first half hides the single-color picker when Lattice charts already color
                // each well from the palette.
                if ((ShowMode == ShowMode.Lattice && ColorMode != ColorMode.SameColor) || (ThumbnailMode != ThumbnailMode.Scatter && ThumbnailMode != ThumbnailMode.Histogram))
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Field counters matter only when a chart holds several wells, so Lattice hides them.
        /// </summary>
        public Visibility FieldIndexVisibility
        {
            get
            {
                if (ShowMode == ShowMode.Lattice)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public bool IsOnMouseObjectGrid 
        {
            get { return isOnMouseObjectGrid; }
            set { 
                isOnMouseObjectGrid = value;
                RaisePropertyChanged("IsOnMouseObjectGrid");
            }
        }
        public bool IsOutMouseObjectGrid
        {
            get { return isOutMouseObjectGrid; }
            set
            {
                isOutMouseObjectGrid = value;
                RaisePropertyChanged("IsOutMouseObjectGrid");
            }
        }

        public bool IsOnMouseXAxisGrid 
        {
            get { return isOnMouseXAxisGrid; }
            set { 
                isOnMouseXAxisGrid = value;
                RaisePropertyChanged("IsOnMouseXAxisGrid");
            }
        }
        public bool IsOutMouseXAxisGrid
        {
            get { return isOutMouseXAxistGrid; }
            set
            {
                isOutMouseXAxistGrid = value;
                RaisePropertyChanged("IsOutMouseXAxisGrid");
            }
        }

        public bool IsOnMouseYAxisGrid 
        {
            get { return isOnMouseYAxisGrid; }
            set { 
                isOnMouseYAxisGrid = value;
                RaisePropertyChanged("IsOnMouseYAxisGrid");
            }
        }
        public bool IsOutMouseYAxisGrid
        {
            get { return isOutMouseYAxistGrid; }
            set
            {
                isOutMouseYAxistGrid = value;
                RaisePropertyChanged("IsOutMouseYAxisGrid");
            }
        }

        /// <summary>
        /// Setting this raises no notification. The load and every setter that forwards values use
        /// whatever instance the field holds at that time.
        /// </summary>
        public ChartThumbnailVM ChartThumbnailVM 
        {
            get { return chartThumbnailVM; }
            set { chartThumbnailVM = value; }
        }

        /// <summary> The range of the chart's values of the cells taken for sampling </summary>
        public ExtractionToolViewModel ExtractionToolViewModel { get; } = new ExtractionToolViewModel();

        public ChartSettingViewModel ChartSettingViewModel
        {
            get { return chartSettingViewModel; }
            set{ chartSettingViewModel = value; }
        }

        /// <summary>
        /// Supplies the wells to chart. It is called only when CheckWellTableFunc returns true.
        /// </summary>
        public Func<List<WellKey>> GetWellKeysFunc      
        {
            get { return getWellKeysFunc; }
            set { getWellKeysFunc = value; }
        } 

        public Func<bool> CheckWellTableFunc
        {
            get { return checkWellTableFunc; }
            set { checkWellTableFunc = value; }
        } 

        /// <summary>
        /// Every set resets the bounds and reloads before notifying. SelectedXColumnInfo reaches
        /// this setter, so choosing a column redraws the charts.
        /// </summary>
        public string XValuePath 
        {
            get { return xValuePath; }
            set
            {
                xValuePath = value;
                DataBaseAcessAxisChange();
                RaisePropertyChanged("XValuePath");
            }
        }
        public string YValuePath
        {
            get { return yValuePath; }
            set 
            {
                yValuePath = value;
                DataBaseAcessAxisChange();
                RaisePropertyChanged("YValuePath");  
            }
        }

        /// <summary>
        /// Names and captions only notify. The chart receives them on the next load through
        /// SetCommonViewModelScatter and SetCommonViewModelHistogram.
        /// </summary>
        public string XValueName
        {
            get { return xValueName; }
            set
            {
                xValueName = value;
                RaisePropertyChanged("XValueName");
            }
        }
        public string YValueName
        {
            get { return yValueName; }
            set
            {
                yValueName = value;
                RaisePropertyChanged("YValueName");
            }
        }

        public string XCaptionName 
        {
            get { return xCaptionName; }
            set
            {
                xCaptionName = value;
                RaisePropertyChanged("XCaptionName");
            }
        }
        public string YCaptionName 
        {
            get { return yCaptionName; }
            set
            {
                yCaptionName = value;
                RaisePropertyChanged("YCaptionName");
            }
        }


        public List<TableInfo> TableList 
        {
            get { return tableList; }
            set { 
                // The new list is published before the selection is cleared, so bindings see the
                // new items first.
                tableList = value;
                RaisePropertyChanged("TableList");
                // A new list clears the selection. Callers choose a table afterwards.
                SelectedTableInfo = null;
            }
        }
        public List<ColumnInfo> XColumnsList 
        {
            get { return xColumnsList; }
            set
            {
                xColumnsList = value;
                RaisePropertyChanged("XColumnsList");
            }
        }
        public List<ColumnInfo> YColumnsList 
        {
            get { return yColumnsList; }
            set
            {
                yColumnsList = value;
                RaisePropertyChanged("YColumnsList");
            }
        }

        /// <summary>
        /// Reloads the column lists for the new table and tries to keep the X/Y features by
        /// matching FeatureType. It then starts a single reload. A null value only raises
        /// notifications.
        /// </summary>
        public TableInfo SelectedTableInfo 
        {
            get
            {
                return selectedTableInfo;
            }
            set 
            { 
                selectedTableInfo = value;
                if (value != null)
                {
                    // Remembers the feature types of the current X/Y columns so the same features
                    // can be reselected after switching tables.
                    s1 = selectedXColumnInfo == null ? "" :selectedXColumnInfo.FeatureType;
                    s2 = selectedYColumnInfo == null ? "" :selectedYColumnInfo.FeatureType;
                    // Two separate GetColumnInfo calls give the X and Y lists their own instances.
                    XColumnsList = FeatureDataBase.GetColumnInfo(value.Name, true);
                    YColumnsList = FeatureDataBase.GetColumnInfo(value.Name, true);

                    // An empty feature type, from no previous X column, leaves the X selection
                    // field untouched.
                    if (s1 != "")
                    {
                        // If the new table has no column with that feature type, the field becomes
                        // null, while the old name and path stay in place.
                        selectedXColumnInfo = XColumnsList.Where(item => { return item.FeatureType == s1; })
                            .FirstOrDefault();
                        if (selectedXColumnInfo != null)
                        {
                            // The backing fields are set directly to avoid a reload per column.
                            // One DataBaseAcessAxisChange runs afterwards.
                            xValueName = selectedXColumnInfo != null ? selectedXColumnInfo.Name : "";
                            xValuePath = selectedXColumnInfo != null ? "DataDic[" + selectedXColumnInfo.Name + "]" : "";
                        }
                        RaisePropertyChanged("XValueName");
                        RaisePropertyChanged("XValuePath");
                        RaisePropertyChanged("SelectedXColumnInfo");
                    }
                    if (s2 != "")
                    {
                        selectedYColumnInfo = YColumnsList.Where(item => { return item.FeatureType == s2; })
                            .FirstOrDefault();
                        if (selectedYColumnInfo != null)
                        {
                            yValueName = selectedYColumnInfo != null ? selectedYColumnInfo.Name : "";
                            yValuePath = selectedYColumnInfo != null ? "DataDic[" + selectedYColumnInfo.Name + "]" : "";
                        }
                        RaisePropertyChanged("YValueName");
                        RaisePropertyChanged("YValuePath");
                        RaisePropertyChanged("SelectedYColumnInfo");
                    }
                    // Runs once for both axes, after the new column fields and paths are in place.
                    DataBaseAcessAxisChange();
                }
                // These notifications are raised even for a null table, so the captions fall back
                // to empty strings.
                RaisePropertyChanged("SelectedTableInfo");
                RaisePropertyChanged("SelectedTableInfoCaption");
                RaisePropertyChanged("SelectedXColumnInfoCaption");
                RaisePropertyChanged("SelectedYColumnInfoCaption");
            }
        }

        /// <summary>
        /// Empty when no table is selected.
        /// </summary>
        public string SelectedTableInfoCaption
        {
            get { return SelectedTableInfo == null ? "" : SelectedTableInfo.Caption; }
        }

        /// <summary>
        /// Setting caption and name before the path matters, because the XValuePath setter starts
        /// the reload. Null only notifies and keeps the previous path.
        /// </summary>
        public ColumnInfo SelectedXColumnInfo 
        { 
            get
            {
                return selectedXColumnInfo;
            }
            set 
            { 
                selectedXColumnInfo = value;
                if (value != null)
                {
                    XCaptionName = value.Caption;
                    XValueName = value.Name;
                    XValuePath = "DataDic[" + value.Name + "]";
                }

                RaisePropertyChanged("SelectedXColumnInfo");
                RaisePropertyChanged("SelectedXColumnInfoCaption");
            }
        }

        /// <summary>
        /// Adds a space after the caption and another before the unit, and removes carets from the
        /// unit. Example: caption "Area" with unit "um^2" gives "Area  [um2]".
        /// </summary>
        public string SelectedXColumnInfoCaption
        {
            get
            {
                string caption ="";
                if (SelectedXColumnInfo != null) 
                {
                    caption = SelectedXColumnInfo.Caption +" ";
                    if (SelectedXColumnInfo.Unit != null)
                    {
                        caption = caption + " [" + SelectedXColumnInfo.Unit.Replace("^", "") + "]";
                    }
                }

                return caption;
            }
        }

        public ColumnInfo SelectedYColumnInfo
        {
            get
            {
                return selectedYColumnInfo;
            }
            set 
            { 
                selectedYColumnInfo = value;
                if (value != null)
                {
                    YCaptionName = value.Caption;
                    YValueName = value.Name;
                    YValuePath = "DataDic[" + value.Name + "]";
                }

                RaisePropertyChanged("SelectedYColumnInfo");
                RaisePropertyChanged("SelectedYColumnInfoCaption");
            }
        }

        public string SelectedYColumnInfoCaption
        {
            get
            {
                string caption ="";
                if (SelectedYColumnInfo != null) 
                {
                    caption = SelectedYColumnInfo.Caption + " ";
                    if (SelectedYColumnInfo.Unit != null)
                    {
                        caption = caption + " [" + SelectedYColumnInfo.Unit.Replace("^", "") + "]";
                    }
                }

                return caption;
            }
        }

        /// <summary>
        /// Pushes the size to every existing chart without a reload. SetCommonViewModelScatter
        /// applies it again to charts built later.
        /// </summary>
        public int DotSize 
        {
            get
            { return dotSize; }
            set
            {
                if (dotSize != value)
                {
                    dotSize = value;
                    ChageDotSize(value);
                    RaisePropertyChanged("DotSize");
                }
            }
        }

        /// <summary>
        /// Rebins the histograms already loaded on a real change. ChangeResolution does nothing in
        /// scatter mode.
        /// </summary>
        public int Resolution 
        {
            get
            { return resolution; }
            set
            {
                if (resolution != value)
                {
                    resolution = value;
                    ChangeResolution();
                    RaisePropertyChanged("Resolution");
                }
            }
        }

        /// <summary>
        /// The brush is rebuilt before ChangeMinColor runs, because that method gives MinBrush to
        /// the histogram series.
        /// </summary>
        public Color MinColor
        {
            get { return minColor; }
            set
            {
                minColor = value;
                MinBrush = new SolidColorBrush(value);
                ChangeMinColor();
                RaisePropertyChanged("MinColor");
            }
        }

        /// <summary>
        /// Only scatter charts pick up a new maximum color right away. Histograms get it at the
        /// next load through SetColorThumbnail or SetColorMarge.
        /// </summary>
        public Color MaxColor
        {
            get { return maxColor; }
            set
            {
                maxColor = value;
                ChangeMaxColor();
                RaisePropertyChanged("MaxColor");
            }
        }

        /// <summary>
        /// Replaced only through MinColor, and raises no notification of its own.
        /// </summary>
        public System.Windows.Media.Brush MinBrush
        {
            get { return minBrush; }
            set { minBrush = value; }
        }

        public int TileNumber
        {
            get
            { return tileNumber; }
            set
            {
                tileNumber = value;
                // GetMainGridSize must be assigned before TileNumber is set.
                Size size = GetMainGridSize();
                ChartThumbnailVM.TileCount = value;
                // Positions are computed for the new tile count before the charts are resized to
                // the grid.
                ChartThumbnailVM.Calc_Position();
                ChartThumbnailVM.Resize(size);
                RaisePropertyChanged("TileNumber");
            }
        }

        /// <summary>
        /// Each bound setter forwards to ChartThumbnailVM at once. Setting NaN therefore reaches it
        /// as well, as DataBaseAcessAxisChange does.
        /// </summary>
        public double MinX
        {
            get { return minX; }
            set
            {
                minX = value;
                ChartThumbnailVM.MinX = value;
                RaisePropertyChanged("MinX");
            }
        }
        public double MaxX
        {
            get { return maxX; }
            set
            {
                maxX = value;
                ChartThumbnailVM.MaxX = value;
                RaisePropertyChanged("MaxX");
            }
        }
        public double MinY
        {
            get { return minY; }
            set
            {
                minY = value;
                ChartThumbnailVM.MinY = value;
                RaisePropertyChanged("MinY");
            }
        }
        public double MaxY
        {
            get { return maxY; }
            set
            {
                maxY = value;
                ChartThumbnailVM.MaxY = value;
                RaisePropertyChanged("MaxY");
            }
        }

        /// <summary>
        /// Forwarded as they are. DataBaseAcessAxisChange turns the auto-interval flags on, so
        /// these values may not be used after a reload.
        /// </summary>
        public double IntervalX
        {
            get { return intervalX; }
            set
            {
                intervalX = value;
                ChartThumbnailVM.IntervalX = value;
                RaisePropertyChanged("IntervalX");
            }
        }
        public double IntervalY
        {
            get { return intervalY; }
            set
            {
                intervalY = value;
                ChartThumbnailVM.IntervalY = value;
                RaisePropertyChanged("IntervalY");
            }
        }

        /// <summary>
        /// Starts no reload. The new scale matters for the 0.1 clamp only when a later load
        /// computes the bounds again.
        /// </summary>
        public bool IsLogScaleX
        {
            get { return isLogScaleX; }
            set
            {
                isLogScaleX = value;
                ChartThumbnailVM.IsLogScaleX = value;
                RaisePropertyChanged("IsLogScaleX");
            }
        }
        public bool IsLogScaleY
        {
            get { return isLogScaleY; }
            set
            {
                // The notification is raised even when the value is unchanged.
                if (isLogScaleY != value)
                {
                    isLogScaleY = value;
                    ChartThumbnailVM.IsLogScaleY = value;
                }
                RaisePropertyChanged("IsLogScaleY");
            }
        }

        /// <summary>
        /// Forwarded to ChartThumbnailVM. DataBaseAcessAxisChange sets both to true before each
        /// reload.
        /// </summary>
        public bool IsAutoIntervalX
        {
            get { return isAutoIntervalX; }
            set
            {
                isAutoIntervalX = value;
                ChartThumbnailVM.IsAutoIntervalX = value;
                RaisePropertyChanged("IsAutoIntervalX");
            }
        }

        public bool IsAutoIntervalY
        {
            get { return isAutoIntervalY; }
            set
            {
                isAutoIntervalY = value;
                ChartThumbnailVM.IsAutoIntervalY = value;
                RaisePropertyChanged("IsAutoIntervalY");
            }
        }
        /// <summary>
        /// Replacing either collection raises no notification, so bindings keep the old instance.
        /// The methods below only clear and refill them.
        /// </summary>
        public ObservableCollection<FieldIndexCounter> FieldIndexCounters
        {
            get { return fieldIndexCounters; }
            set { fieldIndexCounters = value; }
        }
        public ObservableCollection<WellIndexCounter> WellIndexCounters
        {
            get { return wellIndexCounters; }
            set { wellIndexCounters = value; }
        }
        #endregion

        /// <summary>
        /// True only for EachColor, where each well takes its own palette color.
        /// </summary>
        public bool GetEachColorSelected()
        {
            return ColorMode == ColorMode.EachColor;
        }

        #region public method
        /// <summary>
        /// Clears all charts and cached data, then selects the first measured-object table and its
        /// columns. The table selection starts a reload, and any column selection that follows
        /// starts further reloads, which the DataBaseAccess gate merges into one.
        /// </summary>
        public void UpdateColumnList()
        {
            ChartThumbnailVM.Clear();
            featureDBInWellDataManaeger.Clear();
            FieldIndexCounters.Clear();

            if (FeatureDataBase == null)  return;
            // Only tables whose original type is MeasuredObject can be charted.
            var searchObject = FeatureDataBase.GetTableInfo().Where(item => { return item.OriginalType == EOriginalTableType.MeasuredObject;});
            List<TableInfo> tmpList = searchObject.ToList();
            TableList = tmpList;
            // A database without a measured-object table leaves the lists empty.
            if (tmpList.Count == 0)
            {
                ClearColumnList();
                return;
            }
            // This starts the first reload, with the X/Y features kept from the previous table
            // where they match.
            SelectedTableInfo = tmpList.First();
            // Contains returns false for a null selection, so the first column is chosen. First()
            // throws if the table has no columns.
            if (!XColumnsList.Contains(SelectedXColumnInfo))
            {
                SelectedXColumnInfo = XColumnsList.First();
            }
            if (!YColumnsList.Contains(SelectedYColumnInfo))
            {
                SelectedYColumnInfo = YColumnsList.First();            
            }
        }

        /// <summary> What the chart shows, as the cell sampling protocol keeps it </summary>
        public ChartViewParameter GetChartViewParameter()
        {
            // The null-conditional operators leave the names null when nothing is selected.
            // SetChartViewParameter then finds no match and keeps the current choice.
            return new ChartViewParameter
            {
                ThumbnailMode = ThumbnailMode.ToString(),
                TableName = SelectedTableInfo?.Name,
                XColumnName = SelectedXColumnInfo?.Name,
                YColumnName = SelectedYColumnInfo?.Name,
                IsLogScaleX = IsLogScaleX,
                IsLogScaleY = IsLogScaleY,
            };
        }

        /// <summary>
        /// Shows what a cell sampling protocol kept: the table and columns are taken from the
        /// current database's lists (UpdateColumnList first); a name the lists lack, or none,
        /// leaves the current choice.
        /// </summary>
        public void SetChartViewParameter(ChartViewParameter parameter)
        {
            // The mode is set first, so the reloads started by the table and column setters
            // already use it. A null or unknown name leaves the mode unchanged.
            if (Enum.TryParse(parameter.ThumbnailMode, out ThumbnailMode mode))
            {
                ThumbnailMode = mode;
            }
            // The table must be chosen before the columns, because SelectedTableInfo replaces
            // XColumnsList and YColumnsList.
            TableInfo table = TableList.FirstOrDefault(item => item.Name == parameter.TableName);
            if (table != null)
            {
                SelectedTableInfo = table;
            }
            ColumnInfo xColumn = XColumnsList.FirstOrDefault(item => item.Name == parameter.XColumnName);
            if (xColumn != null)
            {
                SelectedXColumnInfo = xColumn;
            }
            ColumnInfo yColumn = YColumnsList.FirstOrDefault(item => item.Name == parameter.YColumnName);
            if (yColumn != null)
            {
                SelectedYColumnInfo = yColumn;
            }
            // Set last. Neither setter starts a reload, so the flags are forwarded to
            // ChartThumbnailVM and used on the next load.
            IsLogScaleX = parameter.IsLogScaleX;
            IsLogScaleY = parameter.IsLogScaleY;
        }

        /// <summary>
        /// Empties the charts and all selection lists. Null columns only notify, so no reload
        /// starts.
        /// </summary>
        public void ClearColumnList()
        {
            ChartThumbnailVM.Clear();
            FieldIndexCounters.Clear();
            // Clearing the old instances first also empties them for any other holder of the
            // references, before the setters publish fresh lists.
            TableList.Clear();
            TableList = new List<TableInfo>();
            XColumnsList.Clear();
            XColumnsList = new List<ColumnInfo>();
            YColumnsList.Clear();
            YColumnsList = new List<ColumnInfo>();
            SelectedXColumnInfo = null;
            SelectedYColumnInfo = null;
        }

        /// <summary>
        /// Raises no notification. ShowModeChangeCommand reads it in its can-execute check.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set { isBusy = value; }
        }

        /// <summary>
        /// Resets the axis to automatic. NaN bounds tell DataBaseAccessBase to recompute min/max
        /// from statistics. Histograms force a linear Y axis before reloading.
        /// </summary>
        public void DataBaseAcessAxisChange()
        {
            // These go through the property setters, so ChartThumbnailVM also receives NaN until
            // the load computes the real bounds.
            MinX = double.NaN;
            MaxX = double.NaN;
            MinY = double.NaN;
            MaxY = double.NaN;
            if (ThumbnailMode == ThumbnailMode.Histogram)
            {
                IsLogScaleY = false;
            }
            IsAutoIntervalX = true;
            IsAutoIntervalY = true;
            DataBaseAccess();
        }

        /// <summary>
        /// Re-entrancy gate. A call while a load is running only cancels the current token. The
        /// running load then catches OperationCanceledException, clears IsBusy and calls back here,
        /// which restarts it with a fresh token. Rapid changes therefore collapse into a single
        /// reload using the latest settings.
        /// </summary>
        public void DataBaseAccess()
        {
            if (IsBusy)
            {
                cts.Cancel();
                return;
            }
            else
            {
                // A new token source is needed because a cancelled one stays cancelled.
                cts = new CancellationTokenSource();
                // Set before DataBaseAccessBase runs, because that method can call DataBaseAccess
                // again from its catch.
                IsBusy = true;
                DataBaseAccessBase();
            }
        }

        /// <summary>
        /// async void: exceptions other than cancellation are not observed by a caller. Every early
        /// return must clear IsBusy, or later requests would only cancel and never reload.
        /// </summary>
        public async void DataBaseAccessBase()
        {
            try
            {
                // Old charts are cleared before any check, so a load that returns early leaves the
                // view empty rather than stale.
                ChartThumbnailVM.Clear();
                FieldIndexCounters.Clear();

                if (ThumbnailMode == ThumbnailMode.Scatter)
                {
                    // A scatter needs both columns from the same table, since one object's row
                    // must supply both coordinates.
                    if (SelectedXColumnInfo == null || selectedYColumnInfo == null || SelectedXColumnInfo.TableID != SelectedYColumnInfo.TableID)
                    {
                        IsBusy = false;
                        return;
                    }
                }
                else if (ThumbnailMode == ThumbnailMode.Histogram)
                {
                    if (SelectedXColumnInfo == null)
                    {
                        IsBusy = false;
                        return;
                    }
                }
                if (FeatureDataBase == null)
                {
                    IsBusy = false;
                    return;
                }
                List<WellKey> wellKeys = null;
                // When the well table is unusable, the last keys that were fetched successfully
                // are reused. That list stays null until the first successful fetch.
                if (CheckWellTableFunc())
                {
                    wellKeys = GetWellKeysFunc();
                    localKeys = wellKeys;
                }
                else
                {
                    wellKeys = localKeys;
                }
                if (wellKeys == null)
                {
                    IsBusy = false;
                    return;
                }

                // Lattice and stack layouts draw one well per chart, so each chart gets one field.
                // The merged chart gets one field per well.
                int fieldCount = (ShowMode == ShowMode.Lattice || ShowMode == ShowMode.HorizontalStack || ShowMode == ShowMode.VerticalStack) ? 1 : wellKeys.Count();

                if (wellKeys == null || wellKeys.Count == 0)
                {
                    IsBusy = false;
                    return;
                }

                List<decimal> XVals = null;
                List<decimal> YVals = null;
                List<decimal> XValsHist = null;


                // Reset on every load, so a run with bounds set by hand does not keep the flag
                // from an earlier automatic run.
                isChangedMinMax = false;

                // Runs in scatter mode too, as a cheap check that the selected wells hold objects
                // at all.
                XValsHist = CalcMinMaxYaxisHistogram(wellKeys, SelectedXColumnInfo);
                // All zeros means no selected well holds any object, so nothing is drawn.
                if (XValsHist == null || XValsHist.All(item => { return item == 0; }))
                {
                    IsBusy = false;
                    return;
                }

                if (ThumbnailMode == ThumbnailMode.Scatter)
                {
                    // Each result is {min, max}. In histogram mode YVals is {0, mean object
                    // count}, and after loading it is replaced by the tallest rounded bin.
                    XVals = CalcMinMax(wellKeys, SelectedXColumnInfo);
                    YVals = CalcMinMax(wellKeys, SelectedYColumnInfo);
                }
                else if (ThumbnailMode == ThumbnailMode.Histogram)
                {
                    XVals = CalcMinMax(wellKeys, SelectedXColumnInfo);
                    YVals = CalcMinMaxYaxisHistogram(wellKeys, SelectedXColumnInfo);
                }

                if (ThumbnailMode == ThumbnailMode.Scatter)
                {
                    if (XVals == null || YVals == null)
                    {
                        IsBusy = false;
                        return;
                    }
                }
                else if (ThumbnailMode == ThumbnailMode.Histogram)
                {
                    if (XVals == null)
                    {
                        IsBusy = false;
                        return;
                    }
                }

                #region Axistest
                // NaN MinX means the axis was reset, so all four bounds are taken from statistics.
                // Log scales cannot show values at or below 0, so the minimum is clamped to 0.1.
                if (double.IsNaN(MinX))
                {
                    // First and Last of the two-element lists are the minimum and the maximum.
                    MinX = (double)XVals.First();
                    if (MinX <= 0 && IsLogScaleX)
                    {
                        MinX = 0.1;
                    }
                    MaxX = (double)XVals.Last();
                    MinY = (double)YVals.First();
                    if (MinY <= 0 && IsLogScaleY)
                    {
                        MinY = 0.1;
                    }
                    MaxY = (double)YVals.Last();
                    // Records that the bounds were automatic, so histogram Y max may be recomputed
                    // from the actual bin counts later.
                    isChangedMinMax = true;
                }

                // Positional numeric layout arguments go to ChartThumbnailVM. The per-well and
                // all-wells selection callbacks are passed as method groups.
                ChartThumbnailVM.IntializeParameter(wellKeys, GetMainGridSize, SetChartSize, ShowMode, 5,
                    50, 50, 20, 20, MinX, MaxX, MinY, MaxY, IsLogScaleX, IsLogScaleY, fieldCount,
                    ShowMultiCellSelectedInfomationPerWell, ShowMultiCellSelectedInfomationWells, IsMargeMode);
                // Runs after IntializeParameter, which receives the bounds that SetMinMax then
                // applies.
                ChartThumbnailVM.SetMinMax();


                // The grid size is read again after initialization, so the new chart layout fits
                // the current space.
                Size size = GetMainGridSize();
                ChartThumbnailVM.Resize(size);

                if (ShowMode == ShowMode.Lattice || ShowMode == ShowMode.HorizontalStack || ShowMode == ShowMode.VerticalStack)
                {
                    // The first pass sets up every chart on the UI thread before the worker starts
                    // reading data.
                    foreach (WellKey wellkey in wellKeys)
                    {
                        // Single() requires exactly one chart per well position. Duplicate or
                        // absent positions throw.
                        var scatterComponentVM = chartThumbnailVM.ChartConponentVMs.Where(item => { return item.RealCol == wellkey.Column && item.RealRow == wellkey.Row; }).Single();
                        SetCommonViewModel(scatterComponentVM,MinX,MaxX);
                    }

                    // Colors go onto the per-well charts before any points exist. ChangeMinColor
                    // later relies on each chart holding exactly one color.
                    SetColorThumbnail(wellKeys.Count);

                    // Database reads run off the UI thread. Each chart's points and series are
                    // built on the dispatcher, because they feed bound WPF objects.
                    // ConfigureAwait(true) resumes on the UI thread for the code after the await.
                    await Task.Run(() =>
                    {
                        foreach (WellKey wellkey in wellKeys)
                        {
                            var scatterComponentVM = chartThumbnailVM.ChartConponentVMs.Where(item => { return item.RealCol == wellkey.Column && item.RealRow == wellkey.Row; }).Single();

                            // The database read runs on the worker thread, and only the chart
                            // building below goes to the dispatcher.
                            GetObjectdata(wellkey, scatterComponentVM);

                            Action<ChartConponentViewModel> action = vm => 
                            {
                                SetPoint(vm);
                                UpdateChart(vm);
                            };
                            // Invoke blocks the worker until the dispatcher has built this chart,
                            // so charts fill in one by one in key order.
                            Application.Current.Dispatcher.Invoke(action, scatterComponentVM);
                        }
                    }, cts.Token).ConfigureAwait(true);
                    // The token passed to Task.Run only stops the task from starting. Cancellation
                    // during the loop surfaces here instead, which sends control to the restart
                    // path in the catch.
                    cts.Token.ThrowIfCancellationRequested();
                }
                else
                {
                    // The merged layout uses the first chart only. Every well's data and color
                    // goes into it.
                    ChartConponentViewModel scatterComponentVM = chartThumbnailVM.ChartConponentVMs[0];

                    SetCommonViewModel(scatterComponentVM,MinX,MaxX);

                    SetColorMarge(wellKeys.Count);

                    await Task.Run(() =>
                    {
                        // Each well appends one more DataInWell list to the same chart. Field
                        // index i then corresponds to the i-th key.
                        foreach (WellKey wellkey in wellKeys)
                        {
                            GetObjectdata(wellkey, scatterComponentVM);
                        }
                    }, cts.Token).ConfigureAwait(true);
                    cts.Token.ThrowIfCancellationRequested();

                    {
                        Action<ChartConponentViewModel> action = vm => 
                        {
                            SetPoint(vm);
                            UpdateChart(vm);
                        };

                        // The await resumed on the UI thread, so this Invoke runs the build
                        // directly, once, for the whole merged chart.
                        Application.Current.Dispatcher.Invoke(action, scatterComponentVM);
                    }
                    
                }
                #endregion

                if (ThumbnailMode == ThumbnailMode.Histogram)
                {
                    if (isChangedMinMax)
                    {
                        // Charts with no bins are skipped so Max() does not run on an empty
                        // sequence. The tallest bin over all charts, rounded with GetMax, becomes
                        // the shared Y maximum.
                        var chartthumnailVM = ChartThumbnailVM.ChartConponentVMs.Where(item => { return item.TmpHistFeatures.Count != 0; });
                        int count = chartthumnailVM.Max(item => { return item.TmpHistFeatures.Max(item2 => { return item2.Count; }); });
                        count = (int)GetMax(count);
                        MaxY = count;
                    }
                    // Runs even when the bounds were set by hand, and then the current MaxY is the
                    // top of the shared count axis.
                    ChartThumbnailVM.SetMinMaxHistogramYAxis((int)MaxY);
                }
                // Cleared only after the histogram axis is set, so a new request during the whole
                // load cancels and restarts it.
                IsBusy = false;
            }
            catch (OperationCanceledException)
            {
                // IsBusy must be cleared before calling back, or DataBaseAccess would only cancel
                // again.
                IsBusy = false;
                DataBaseAccess();
            }
            catch (Exception)
            {
                // Other failures end the load quietly, and the charts keep whatever was built
                // before the exception.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Modes other than Scatter and Histogram leave the chart unconfigured.
        /// </summary>
        private void SetCommonViewModel(ChartConponentViewModel scatterComponentVM, double minx, double maxx)
        {
            if (ThumbnailMode == ThumbnailMode.Scatter)
            {
                SetCommonViewModelScatter(scatterComponentVM);
            }
            else if (ThumbnailMode == ThumbnailMode.Histogram)
            {
                SetCommonViewModelHistogram(scatterComponentVM, minx, maxx);
            }
        }

        /// <summary>
        /// Copies the current paths, names, captions and dot size onto one chart. It returns
        /// without doing so if the two columns come from different tables.
        /// </summary>
        private void SetCommonViewModelScatter(ChartConponentViewModel scatterComponentVM)
        {
            // Single() throws if a column's table is not in TableList.
            TableInfo xColumtable = TableList.Where(item => item.ID == SelectedXColumnInfo.TableID).Single();
            TableInfo yColumtable = TableList.Where(item => item.ID == SelectedYColumnInfo.TableID).Single();

            if (xColumtable.Name != yColumtable.Name)
            {
                return;
            }

            scatterComponentVM.XMemberPath = XValuePath;
            scatterComponentVM.YMemberPath = YValuePath;
            scatterComponentVM.XMemberName = XValueName;
            scatterComponentVM.YMemberName = YValueName;

            scatterComponentVM.XCaptionName = XCaptionName;
            scatterComponentVM.YCaptionName = YCaptionName;

            scatterComponentVM.DotSize = DotSize;
        }

        /// <summary>
        /// SetPointlHistogram afterwards fills the TmpHistFeatures of this chart, using the current
        /// MinBrush and Resolution.
        /// </summary>
        private void SetCommonViewModelHistogram(ChartConponentViewModel chartComponentVM, double minx, double maxx)
        {
            chartComponentVM.Brush = MinBrush;
            chartComponentVM.XCaptionName = XCaptionName;
            chartComponentVM.SetHistogramViewModel(minx, maxx, Resolution);
        }

        /// <summary>
        /// Thumbnail charts map to wells by index, so at least count charts must exist. In
        /// EachColor mode the palette repeats every 8 wells.
        /// </summary>
        private void SetColorThumbnail(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (ColorMode == ColorMode.EachColor)
                {
                    // Example: the well at index 9 takes 9 % 8 = 1, the second palette color, as
                    // long as the list holds eight colors.
                    int n = i % minColorList.Count;
                    Color color = minColorList[n];
                    chartThumbnailVM.ChartConponentVMs[i].Color.Add(color);
                }
                else
                {
                    chartThumbnailVM.ChartConponentVMs[i].Color.Add(MinColor);
                }
                // Every chart gets the same maximum color, whatever the color mode.
                chartThumbnailVM.ChartConponentVMs[i].MaxColor = MaxColor;
            }
        }

        /// <summary>
        /// The merged chart gets one color per well, in key order.
        /// </summary>
        private void SetColorMarge(int count)
        {
            // Example: three wells in EachColor add the first three palette colors to the single
            // chart, one per DataInWell entry.
            for (int i = 0; i < count; i++)
            {
                if (ColorMode == ColorMode.EachColor)
                {
                    int n = i % minColorList.Count;
                    Color color = minColorList[n];
                    chartThumbnailVM.ChartConponentVMs[0].Color.Add(color);
                }
                else
                {
                    chartThumbnailVM.ChartConponentVMs[0].Color.Add(MinColor);
                }
            }
            chartThumbnailVM.ChartConponentVMs[0].MaxColor = MaxColor;
        }

        /// <summary>
        /// Each call appends one well's objects and well info. The merged chart accumulates every
        /// well, while thumbnails hold one each. The first argument of GetWellInfo is fixed at 1.
        /// </summary>
        private void GetObjectdata(WellKey wellKey, ChartConponentViewModel chartComponentVM)
        {
            // The objects come from the X column's table. In scatter mode the Y column is from the
            // same table, as checked earlier in the load.
            TableInfo xtableInfo = TableList.Where(item => { return item.ID == SelectedXColumnInfo.TableID; }).Single();
            // Reads by row, column and time point, so a key for another time point gives a
            // separate set of objects.
            List<ObjectData> datasInWell = featureDBInWellDataManaeger.GetObjectDataInWell(FeatureDataBase, xtableInfo, wellKey.Row, wellKey.Column, wellKey.TimePoint);
            chartComponentVM.DataInWell.Add(datasInWell);
            WellInfo wellInfo = FeatureDataBase.GetWellInfo(1, wellKey.Column, wellKey.Row);
            chartComponentVM.DataWellInfo.Add(wellInfo);
        }

        /// <summary>
        /// Called on the dispatcher after all data for the chart has been loaded.
        /// </summary>
        private void SetPoint(ChartConponentViewModel chartComponentVM)
        {
            if (ThumbnailMode == ThumbnailMode.Scatter)
            {
                chartComponentVM.SetScatterData();
            }
            else if (ThumbnailMode == ThumbnailMode.Histogram)
            {
                TableInfo xtableInfo = TableList.Where(item => { return item.ID == SelectedXColumnInfo.TableID; }).Single();
                SetPointlHistogram(chartComponentVM);
            }
        }

        /// <summary>
        /// Assigns each object to the bin whose range holds its X value, with the lower bound
        /// inclusive and the upper exclusive. Values outside all bins are dropped. EachColor keeps
        /// one list per field so the series stack by well. Otherwise everything goes into list 0.
        /// SingleOrDefault throws if bins overlap.
        /// </summary>
        private void SetPointlHistogram(ChartConponentViewModel chartComponentVM)
        {
            // One DataInWell list per well added to this chart: one for a per-well chart, all keys
            // for the merged chart.
            int fieldCount = chartComponentVM.DataInWell.Count;

            if (ColorMode == ColorMode.EachColor)
            {
                for (int i = 0; i < fieldCount; i++)
                {
                    foreach (HistFeature hisFeature in chartComponentVM.TmpHistFeatures)
                    {
                        // Each bin gets a new list per field, so Data[i] holds field i's objects.
                        // Example: three wells give each bin three lists.
                        hisFeature.Data.Add(new List<ObjectData>());
                    }
                    foreach (ObjectData objectData in chartComponentVM.DataInWell[i])
                    {
                        // The raw value is converted to double. A value in DataDic that cannot be
                        // converted throws and ends the load in the general catch.
                        double value = (double)Convert.ChangeType(objectData.DataDic[SelectedXColumnInfo.Name], typeof(double));
                        // Example: with bins [10,20) and [20,30), the value 20 goes into the
                        // second bin and 9.5 goes into none.
                        HistFeature hisFeature = chartComponentVM.TmpHistFeatures.SingleOrDefault(item2 => { return item2.RangeMax > value && item2.RangeMin <= value; });
                        if (hisFeature != null)
                        {
                            hisFeature.Data[i].Add(objectData);
                        }
                    }
                }
            }
            else
            {
                // Single-color mode adds exactly one list per bin before filling index 0.
                foreach (HistFeature hisFeature in chartComponentVM.TmpHistFeatures)
                {
                    // Only index 0 is filled here, so each bin holds a single series in SameColor
                    // mode.
                    hisFeature.Data.Add(new List<ObjectData>());
                }
                for (int i = 0; i < fieldCount; i++)
                {
                    foreach (ObjectData objectData in chartComponentVM.DataInWell[i])
                    {
                        double value = (double)Convert.ChangeType(objectData.DataDic[SelectedXColumnInfo.Name], typeof(double));
                        HistFeature hisFeature = chartComponentVM.TmpHistFeatures.SingleOrDefault(item2 => { return item2.RangeMax > value && item2.RangeMin <= value; });
                        if (hisFeature != null)
                        {
                            hisFeature.Data[0].Add(objectData);
                        }
                    }
                }
            }
            foreach (HistFeature hisFeature in chartComponentVM.TmpHistFeatures)
            {
                // A bin's count is the total over all of its field lists.
                hisFeature.Count = hisFeature.Data.Sum(item4 => { return item4.Count; });
            }
        }

        /// <summary>
        /// Redraws one chart for the current mode. Other modes leave the chart as it is.
        /// </summary>
        private void UpdateChart(ChartConponentViewModel chartComponentViewModel)
        {
            if (ThumbnailMode == ThumbnailMode.Scatter)
            {
                chartComponentViewModel.UpdateScatter();
            }
            else if (ThumbnailMode == ThumbnailMode.Histogram)
            {
                chartComponentViewModel.UpdateHistogram();
            }
        }

        /// <summary>
        /// Rebins from the objects already held in DataInWell using the current MinX and MaxX, so a
        /// resolution change reads nothing from the database.
        /// </summary>
        private void SetPointHistogramByChangedResolution(ChartConponentViewModel chartComponentVM)
        {
            SetCommonViewModelHistogram(chartComponentVM, MinX, MaxX);

            SetPointlHistogram(chartComponentVM);
            chartComponentVM.UpdateHistogram();
        }

        /// <summary>
        /// Returns {0, mean object count per selected well}. It reads the Count statistic of the
        /// selected table's ID column. The caller treats a null result or all zeros as "nothing to
        /// draw". Statistics are read with the time point of the first key only. Single() throws
        /// unless exactly one ID column and one matching count column exist.
        /// </summary>
        private List<decimal> CalcMinMaxYaxisHistogram(List<WellKey> wellkeys, ColumnInfo selectedColumnInfo)
        {
            if (selectedColumnInfo == null) return null;

            if (wellkeys.Count == 0)
            {
                return null;
            }

            // Uses SelectedTableInfo and not the argument's table. The argument is only checked
            // for null.
            List<ColumnInfo> columnInfoes = FeatureDataBase.GetColumnInfo(SelectedTableInfo.Name, false);
            List<ColumnInfo> staColumnInof = FeatureDataBase.GetColumnInfo("WellTimeDataStatistics", true);
            // The statistic sought counts the ID column of the selected table, so its value per
            // well is the object count.
            ColumnInfo idColumn = columnInfoes.Single(item => item.Name == "ID");
            ColumnInfo objectCountColumn = staColumnInof.Single(item => item.STATargetTableID != null && item.STATargetColumnID != null && item.GroupFunction != null && item.STATargetTableID == SelectedTableInfo.ID && item.STATargetColumnID == idColumn.ID && item.GroupFunction == Models.ModelData.Schema.GroupFunctionType.Count);

            // Counts come from one time point (the first key's) and are filtered to wells present
            // in the key list.
            List<int> datas = FeatureDataBase.SelectTimeSTAData(1, wellkeys.First().TimePoint).Where(item => wellkeys.Exists((item2) => { return item2.Row == item.WellInfo.Row && item2.Column == item.WellInfo.Column; })).Select(item => ((int)(item.DataDic[objectCountColumn.Name]))).ToList();

            if (datas.Count == 0)
            {
                return null;
            }

            // Example: counts 100, 200 and 0 give {0, 100}.
            decimal maxAvg = (decimal)datas.Average();

            return new List<decimal>() { 0, maxAvg };
        }

        /// <summary>
        /// Returns {min, max} as axis bounds for one feature across the given wells, using the
        /// WellTimeDataStatistics columns. It returns null for a null column, no data, or a null
        /// first key.
        /// </summary>
        private List<decimal> CalcMinMax(List<WellKey> wellkeys, ColumnInfo selectedColumnInfo)
        {
            // The Min and Max statistic columns are optional. The average and standard-deviation
            // columns must exist, because their names are used directly below.
            if (selectedColumnInfo == null) return null;
            List<ColumnInfo> staColumnInof = FeatureDataBase.GetColumnInfo("WellTimeDataStatistics", true);
            ColumnInfo selectColumn = selectedColumnInfo;
            var minFunc = staColumnInof.Where(staColmun => { return staColmun.STATargetColumnID == selectColumn.ID && (staColmun.GroupFunction != null && staColmun.GroupFunction == Models.ModelData.Schema.GroupFunctionType.Min); });
            // SingleOrDefault returns null when no such statistic exists and throws when more than
            // one does.
            ColumnInfo minCol = minFunc.SingleOrDefault();
            var maxFunc = staColumnInof.Where(staColmun => { return staColmun.STATargetColumnID == selectColumn.ID && (staColmun.GroupFunction != null && staColmun.GroupFunction == Models.ModelData.Schema.GroupFunctionType.Max); });
            ColumnInfo maxCol = maxFunc.SingleOrDefault();
            var func = staColumnInof.Where(staColmun => { return staColmun.STATargetColumnID == selectColumn.ID && (staColmun.GroupFunction != null && staColmun.GroupFunction == Models.ModelData.Schema.GroupFunctionType.StandardDeviation); });
            ColumnInfo staCol = func.SingleOrDefault();
            var avgFunc = staColumnInof.Where(staColmun => { return staColmun.STATargetColumnID == selectColumn.ID && (staColmun.GroupFunction != null && staColmun.GroupFunction == Models.ModelData.Schema.GroupFunctionType.Average); });
            ColumnInfo avgCol = avgFunc.SingleOrDefault();

            if (wellkeys.First() == null) return null;

            List<TimeSTAData> datas = new List<TimeSTAData>();
            // One statistics query per key. A well can contribute several rows, and all of them
            // count toward the extremes.
            wellkeys.ForEach(wellKey => { datas.AddRange(FeatureDataBase.SelectTimeSTAData(1, wellKey.Column, wellKey.Row, wellKey.TimePoint)); });

            if (datas.Count < 1) return null;

            // Extreme well averages, used for the fallback bounds and for the zero check on the
            // minimum.
            decimal minAvg = (decimal)datas.Min(data => { return (decimal)Convert.ChangeType((data.DataDic[avgCol.Name]), typeof(decimal)); });
            decimal maxAvg = (decimal)datas.Max(data => { return (decimal)Convert.ChangeType((data.DataDic[avgCol.Name]), typeof(decimal)); });
            // The largest stdev across all wells is used, so one noisy well widens the fallback
            // range for every well.
            decimal stdarDeviation = (decimal)datas.Max(data => { return (decimal)Convert.ChangeType((data.DataDic[staCol.Name]), typeof(decimal)); });
            decimal min;
            decimal max;
            // If no Min/Max statistic column exists, the bound falls back to extreme well average
            // ∓ 3 × the largest well stdev. Example: avgs 10..20, max stdev 2 → 4..26.
            min = minCol == null ? (minAvg - 3 * stdarDeviation) : (decimal)datas.Min(data => { return (decimal)Convert.ChangeType((data.DataDic[minCol.Name]), typeof(decimal)); });
            max = maxCol == null ? (maxAvg + 3 * stdarDeviation) : (decimal)datas.Max(data => { return (decimal)Convert.ChangeType((data.DataDic[maxCol.Name]), typeof(decimal)); });
            // Negative maxima are rounded by applying GetMin to the magnitude and negating the
            // result. That keeps the rounding moving away from the data for both signs.
            if (max != 0)
            {
                if (max > 0)
                {
                    // Example: 87 becomes 120, one tidy step above the padded value.
                    max = (decimal)GetMax((double)max);
                }
                else
                {
                    // Example: -87 gives GetMin(87), which is 80, so the result is -80, still
                    // above the data maximum.
                    max = -(decimal)GetMin((double)-max);
                }
            }
            // A positive minimum is floored at 0 when the avg-3σ estimate crosses zero. Example:
            // avg 2, σ 1 gives -1, so min becomes 0 even if the stored Min column is larger.
            if (min != 0)
            {
                if (min > 0)
                {
                    // Example: 3 becomes 2.5, as long as average minus three standard deviations
                    // stays at or above zero.
                    min = (decimal)GetMin((double)min);
                    // This check always uses the avg/stdev estimate, even when a real Min
                    // statistic column exists.
                    if (minAvg - 3 * stdarDeviation < 0)
                    {
                        min = 0;
                    }
                }
                else
                {
                    // Example: -3 gives GetMax(3), which is 3.5, so the result is -3.5, below the
                    // data minimum.
                    min = -(decimal)GetMax((double)-min);
                }
            }
            // A degenerate range such as all-equal values is widened by ±1, so the axis still has
            // a nonzero span.
            if (max == min)
            {
                // Example: min 5 and max 5 become 4 and 6.
                min = min - new decimal(1);
                max = max + new decimal(1);
            }
            return new List<decimal>() { min, max };
        }

        /// <summary>
        /// Rounds a positive upper bound up to a tick step that looks tidy. The value is first
        /// padded by 5%, and the step is 0.2, 0.5 or 1 times the nearest power of ten. Example: 87
        /// → 91.35, power 100, ratio rounds to 1, step 20, round(4.57)+1=6, result 120. Zero or
        /// negative input gives a NaN or infinite log, so callers pass only positive values.
        /// </summary>
        public double GetMax(double d2)
        {
            // 일단 max의 5%스케일만큼 늘림
            double p2 = d2 * 1.05;
            double param = Math.Log10(p2);
            // Rounding the logarithm, not flooring it, picks the nearest power of ten. The ratio
            // below therefore lies between about 0.32 and 3.16.
            double Log = Math.Round(param, 0);
            double Temp = Math.Pow(10, Log);

            double titaCheck = Math.Round(p2 / Temp, 0);
            // The step is a fixed fraction of that power, chosen from the rounded ratio.
            double interval = titaCheck < 2 ? Temp * 0.2 : titaCheck < 5 ? Temp * 0.5 : Temp;
            // Adding one step after rounding puts the result above the padded value in every case
            // but one: when p2/interval rounds up, as with 91.35/20, the sum is one step past the
            // next multiple.
            double titaCheck2 = Math.Round(p2 / interval, 0) + 1;
            return interval * titaCheck2;
        }

        /// <summary>
        /// Mirror of GetMax. It uses the same padding and step, but one step is subtracted instead
        /// of added. Example: 3 → 3.15, power 1, ratio rounds to 3, step 0.5, round(6.3)-1=5,
        /// result 2.5. Because of the 5% padding, the result can sit above or below the input.
        /// </summary>
        public double GetMin(double d2)
        {
            double p2 = d2 * 1.05;
            double param = Math.Log10(p2);
            double Log = Math.Round(param, 0);
            double Temp = Math.Pow(10, Log);

            double titaCheck = Math.Round(p2 / Temp, 0);
            double interval = titaCheck < 2 ? Temp * 0.2 : titaCheck < 5 ? Temp * 0.5 : Temp;
            // Subtracting one step makes the result a tidy value near or below the padded input.
            double titaCheck2 = Math.Round(p2 / interval, 0) - 1;
            return interval * titaCheck2;
        }

        /// <summary>
        /// Chooses a step of 0.2, 0.5 or 1 times the decade of the range, with zero always inside
        /// the range. It then lists tick values outward from zero to one step past each end, with
        /// zero itself excluded. Example: 3..47 → range 47, level 10, step 5, ticks 5..50.
        /// </summary>
        private List<decimal> GetTick(decimal min, decimal max)
        {
            // Pulls the nearer end to zero when both ends share a sign. Example: 3..47 becomes
            // 0..47.
            if (min > 0 && max > 0)
            {
                min = 0;
            }
            else if (min < 0 && max < 0)
            {
                max = 0;
            }
            // After the adjustment above, the ends can be equal only when both are zero. The range
            // then becomes 0.9, which gives a step of 0.1.
            if (min == max)
            {
                max += 0.9m;
            }
            decimal range = max - min;
            decimal level = 1.0m;
            // Brings the range into [1, 10) and tracks the decade. Example: 47 gives range 4.7 and
            // level 10.
            while (range >= 10)
            {
                range /= 10;
                level *= 10;
            }
            while (range < 1.0m)
            {
                range *= 10;
                level /= 10;
            }            
            decimal interval = (range >= 5) ? level : ((range >= 2) ? level * 0.5m : level * 0.2m);
            List<decimal> line = new List<decimal>();
            
            // The cast truncates toward zero, so the last tick is at or past max. Example: 47 with
            // step 5 gives 9 + 1 = 10 ticks, up to 50.
            int i = (int)(max / interval) + 1;
            if (max != 0)
            {
                for (int j =1; j <= i;j++ )
                    line.Add(j * interval);
            }            

            // Example: min -12 with step 5 gives (int)(-2.4) - 1 = -3, so the ticks are -5, -10
            // and -15.
            i = (int)(min / interval) - 1;
            if (min != 0)
            {
                for (int j = -1; j >= i; j--)
                    line.Add(j * interval);
            }
            // Ticks are added positive first and then negative, so sorting puts them in ascending
            // order.
            line.Sort();
            return line;
        }

        /// <summary>
        /// Same step rule as GetTick, returning only the step. Example: -8..-3 → max becomes 0,
        /// range 8, level 1, step 1.
        /// </summary>
        public decimal GetInterval(decimal min, decimal max)
        {
            // Follows GetTick's steps, including the 0.9 range when both ends are zero.
            if (min > 0 && max > 0)
            {
                min = 0;
            }
            else if (min < 0 && max < 0)
            {
                max = 0;
            }
            if (min == max)
            {
                max += 0.9m;
            }
            decimal range = max - min;
            decimal level = 1.0m;
            while (range >= 10)
            {
                range /= 10;
                level *= 10;
            }
            while (range < 1.0m)
            {
                range *= 10;
                level /= 10;
            }
            return (range >= 5) ? level : ((range >= 2) ? level * 0.5m : level * 0.2m);
        }

        /// <summary>
        /// The interval argument is overwritten with 5, so the level is the decade of range/5. The
        /// step scales that level by 1, 2, 2.5 or 3, depending on the range's normalized leading
        /// digit.
        /// </summary>
        private List<decimal> GetTick2(decimal min, decimal max, decimal interval)
        {
            interval = 5;
            decimal range = max - min;
            // The level is the decade of range/5. Example: 0..47 gives 9.4, floor(log10) 0, level
            // 1.
            decimal level = (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)((max - min) / interval))));
            decimal level2 = 1.0m;
            while (range >= 10)
            {
                range /= 10;
                level2 *= 10;
            }
            while (range < 1.0m)
            {
                range *= 10;
                level2 /= 10;
            }

            // The step follows the normalized range. Example: 0..47 normalizes to 4.7, which gives
            // a step of 2.5 times level, so 2.5.
            decimal insterval2 = (range < 2) ? level * 1.0m : (range < 2.5m) ? level * 2 : (range < 5) ? level * 2.5m : level * 3m;
            // Unlike GetTick, zero is always included as a tick.
            List<decimal> line = new List<decimal>() { 0 };
            // Example: 0..47 with step 2.5 gives (int)18.8 + 1 = 19 ticks, up to 47.5. A zero min
            // adds no negative ticks.
            int i = (int)(max / insterval2) + 1;

            if (max != 0)
            {
                for (int j = 1; j <= i; j++)
                    line.Add(j * insterval2);
            }

            i = (int)(min / insterval2) - 1;
            if (min != 0)
            {
                for (int j = -1; j >= i; j--)
                    line.Add(j * insterval2);
            }
            line.Sort();
            return line;
        }
        #endregion

        #region event
        #endregion
        /// <summary>
        /// Sets the size on every chart without a reload. The DotSize setter calls this only after
        /// a real change.
        /// </summary>
        public void ChageDotSize(int value)
        {
            foreach (ChartConponentViewModel chartConponentVM in chartThumbnailVM.ChartConponentVMs)
            {
                chartConponentVM.DotSize = value;
            }
        }

        /// <summary>
        /// Rebins every chart with the current Resolution. The Y max is recomputed only when the
        /// bounds were automatic.
        /// </summary>
        private void ChangeResolution()
        {
            // Histograms only, and only when charts exist, because the rebinning needs the objects
            // a load left in DataInWell.
            if (ChartThumbnailVM.ChartConponentVMs.Count == 0 || ThumbnailMode != ThumbnailMode.Histogram) { return; }

            foreach (ChartConponentViewModel chartComponentVM in ChartThumbnailVM.ChartConponentVMs)
            {
                SetPointHistogramByChangedResolution(chartComponentVM);
            }
            // Bounds set by hand keep their MaxY. Only automatic bounds follow the new bin
            // heights.
            if (isChangedMinMax)
            {
                // Unlike the post-load path, this does not skip charts without bins, so Max()
                // throws on an empty bin list.
                int count = ChartThumbnailVM.ChartConponentVMs.Max(item => { return item.TmpHistFeatures.Max(item2 => { return item2.Count; }); });
                count = (int)GetMax(count);
                MaxY = count;
                ChartThumbnailVM.SetMinMaxHistogramYAxis(count);
            }
        }

        /// <summary>
        /// In per-well layouts where each chart still holds a single color, every chart gets
        /// MinColor directly. Otherwise the merged chart's color list is rebuilt with the same
        /// length.
        /// </summary>
        private void ChangeMinColor()
        {
            // One color on each per-well chart means they were colored in SameColor mode, so
            // MinColor can replace it in place.
            if ((ShowMode == ShowMode.Lattice || ShowMode == ShowMode.HorizontalStack || ShowMode == ShowMode.VerticalStack)
                && ChartThumbnailVM.ChartConponentVMs.All(item => { return item.Color.Count == 1; }))
            {
                foreach (ChartConponentViewModel chartConponentVM in chartThumbnailVM.ChartConponentVMs)
                {
                    if (ThumbnailMode == ThumbnailMode.Scatter)
                    {
                        // Setting the element in place keeps the list's length, which matches that
                        // chart's single field.
                        chartConponentVM.Color[0] = MinColor;
                    }
                    else if (ThumbnailMode == ThumbnailMode.Histogram)
                    {
                        // Histogram series take the brush, which the MinColor setter has already
                        // rebuilt.
                        foreach (StackedFragmentSeries stackedFragmentSeries in chartConponentVM.StackedSeriesCollection)
                        {
                            stackedFragmentSeries.Brush = MinBrush;
                        }
                    }

                }
            }
            else
            {
                if (ThumbnailMode == ThumbnailMode.Scatter)
                {
                    ChartConponentViewModel chartConponentVM = ChartThumbnailVM.ChartConponentVMs[0];
                    // The count is kept so that the rebuilt list still has one color per well of
                    // the merged chart.
                    int count = chartConponentVM.Color.Count;
                    chartConponentVM.Color.Clear();
                    if (ColorMode == ColorMode.SameColor)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            chartConponentVM.Color.Add(minColor);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < count; i++)
                        {
                            int number = i % minColorList.Count;
                            chartConponentVM.Color.Add(minColorList[number]);
                        }
                    }
                }
                else if (ThumbnailMode == ThumbnailMode.Histogram)
                {
                    // In EachColor mode the histogram series keep their palette brushes, and only
                    // SameColor repaints them.
                    if (ColorMode == ColorMode.SameColor)
                    {
                        foreach (StackedFragmentSeries stackedFragment in ChartThumbnailVM.ChartConponentVMs[0].StackedSeriesCollection)
                        {
                            stackedFragment.Brush = MinBrush;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Histogram charts are left alone here, because only scatter charts take MaxColor at once.
        /// </summary>
        private void ChangeMaxColor()
        {
            if (ThumbnailMode == ThumbnailMode.Scatter)
            {
                foreach (ChartConponentViewModel chartConponentVM in chartThumbnailVM.ChartConponentVMs)
                {
                    chartConponentVM.MaxColor = MaxColor;
                }
            }
        }

        /// <summary>
        /// Highlights one object in the chart that shows its well. A per-well layout looks the
        /// chart up by column and row, and the merged layout uses its single chart.
        /// </summary>
        public void CharhighlightFromImageViewer(int t, int col, int row, string tableName, long objID)
        {
            ChartConponentViewModel chartConponentVM = null;
            if (ShowMode == ShowMode.Lattice || ShowMode == ShowMode.HorizontalStack || ShowMode == ShowMode.VerticalStack)
            {
                // Returns null when no chart shows that well, and then nothing is highlighted.
                chartConponentVM = ChartThumbnailVM.ChartConponentVMs.Where(item => item.RealCol == col && item.RealRow == row).SingleOrDefault();
            }
            else
            {
                // The merged layout holds every well in its first chart, so the well position is
                // not needed to find it.
                chartConponentVM = ChartThumbnailVM.ChartConponentVMs.FirstOrDefault();
            }
            // Highlights only when the object belongs to the table currently shown.
            if (chartConponentVM != null && selectedTableInfo.Name == tableName)
            {
                chartConponentVM.OutstandChart(t, col, row, objID);
            }
        }

        /// <summary>
        /// Clears both counter collections, so only the per-field summary is shown after this call.
        /// A null list leaves both empty.
        /// </summary>
        public void ShowMultiCellSelectedInfomationPerWell(List<FieldIndexCounter> list)
        {
            FieldIndexCounters.Clear();
            WellIndexCounters.Clear();
            if (list != null)
            {
                // Sorts by Count descending before publishing.
                list.Sort((FieldIndexCounter a, FieldIndexCounter b) => -(a.Count - b.Count));
                // Adds items one at a time, so each addition raises its own collection
                // notification.
                list.ForEach((FieldIndexCounter item) =>
                {
                    FieldIndexCounters.Add(item);
                });
            }
        }

        /// <summary>
        /// Mirror of ShowMultiCellSelectedInfomationPerWell for well counters. It sorts in place by
        /// Count descending, and only the well summary remains.
        /// </summary>
        public void ShowMultiCellSelectedInfomationWells(List<WellIndexCounter> list)
        {
            WellIndexCounters.Clear();
            FieldIndexCounters.Clear();
            if (list != null)
            {
                list.Sort((WellIndexCounter a, WellIndexCounter b) => -(a.Count - b.Count));
                list.ForEach((WellIndexCounter item) =>
                {
                    WellIndexCounters.Add(item);
                });
            }
        }

        /// <summary>
        /// Empties both summaries.
        /// </summary>
        public void ClearMultiCellSelectedInformation()
        {
            FieldIndexCounters.Clear();
            WellIndexCounters.Clear();
        }

        #region command
        /// <summary>
        /// Created on first access and then reused. It can run only while no load is busy.
        /// </summary>
        public ICommand ShowModeChangeCommand
        {
            get
            {
                if (showModeChangeCommand == null)
                {
                    showModeChangeCommand = new RelayCommand(() => {
                        // Goes through DataBaseAcessAxisChange, so a layout change also recomputes
                        // the axis bounds from statistics.
                        DataBaseAcessAxisChange();
                    },
                    () => { return !IsBusy; }
                    );
                }
                return showModeChangeCommand;
            }
        }
        RelayCommand showModeChangeCommand;

        public ICommand OptionWindowOpenCommand
        {
            get
            {
                if (optionWindowOpenCommand == null)
                {
                    optionWindowOpenCommand = new RelayCommand(() =>
                   {
                       // A new window is built each time, because a closed WPF window cannot be
                       // shown again.
                       chartSettingWindow = new ChartSettingWindow();
                       chartSettingWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                       // The handler drops this view model's reference to the window once it has
                       // closed.
                       chartSettingWindow.Closed += chartSettingWindow_Closed;
                       chartSettingWindow.DataContext = chartSettingViewModel;
                       Action action = new Action(chartSettingWindow.Close);
                       // Passes the close action so the settings view model can close its own
                       // dialog.
                       ChartSettingViewModel.Initialize(this, action);
                       // ShowDialog blocks until the settings window closes, either through the
                       // close action or by the user.
                       chartSettingWindow.ShowDialog();
                   }, () =>
                   {
                       // Runs only while the application has a main window to own the dialog.
                       return Application.Current != null && Application.Current.MainWindow != null;
                   });
                }
                return optionWindowOpenCommand;
            }
        }
        private RelayCommand optionWindowOpenCommand;
        /// <summary>
        /// Built when the view model is constructed, which as a WPF Window needs an STA thread. The
        /// command replaces it on every open.
        /// </summary>
        ChartSettingWindow chartSettingWindow = new ChartSettingWindow();
        /// <summary>
        /// The field stays null until the next open creates a window.
        /// </summary>
        private void chartSettingWindow_Closed(object sender, EventArgs e)
        {
            chartSettingWindow = null;
        }
        #endregion
    }
}
