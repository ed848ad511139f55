/*
 * Builds and lays out a grid of small chart view models and the caption labels around them. There
 * is one component per well key in the lattice and stack modes, or a single component otherwise.
 * IntializeParameter stores the wells, size callbacks, axis settings and shared actions, then
 * MakeViewModels creates the components and Calc_Position gives each a 1-based Col and Row. Resize
 * turns the control size into a square cell size, axis strips, pixel positions and captions, then
 * reports the total area through the SetSize callback. SetMinMax and SetMinMaxHistogramYAxis later
 * push axis ranges into the existing components.
 */
using Infragistics.Controls.Charts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Analysis.DBManager;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// Bindings are notified through RaisePropertyChanged from the MVVM Light base for
    /// ThumbnailMode, IsShowCaption and the chart area sizes; the two collection properties raise
    /// nothing when replaced.
    /// </summary>
    public class ChartThumbnailVM : GalaSoft.MvvmLight.ViewModelBase
    {
        #region field
        /// <summary>
        /// Well keys from IntializeParameter, kept by reference; their Row and Column values decide
        /// component creation and the lattice ranking.
        /// </summary>
        private List<WellKey> listWellkey;
        private ThumbnailMode thumbnailMode;
        private double chartAreaWidth;
        private double chartAreaHeight;
        /// <summary>
        /// Number of components per line before wrapping in the stack layouts: with 5, the sixth
        /// component starts a new row (horizontal) or column (vertical). Zero makes
        /// Calc_Position_Stack throw DivideByZeroException.
        /// </summary>
        private int tileCount = 5;
        /// <summary>
        /// Starts true, so caption space is reserved and captions are drawn unless this is turned
        /// off.
        /// </summary>
        private bool isShowCaption = true;
        /// <summary>
        /// Components in creation order; Calc_Position_Stack places them in this order.
        /// </summary>
        private ObservableCollection<ChartConponentViewModel> chartConponentVMs = new ObservableCollection<ChartConponentViewModel>();
        /// <summary>
        /// Cleared by every Resize and refilled only when there are components and captions are
        /// shown.
        /// </summary>
        private ObservableCollection<ChartLabelViewModel> captionVMs = new ObservableCollection<ChartLabelViewModel>();
        #endregion field

        #region constructor
        public ChartThumbnailVM() { }
        #endregion constructor


        #region count  actions
        /// <summary>
        /// These three delegates are handed unchanged to every component that MakeViewModels
        /// creates.
        /// </summary>
        private Action<List<FieldIndexCounter>> Act { get; set; }                   // show well list only
        private Action<List<WellIndexCounter>> Act2 { get; set; }                   // show well list only     // count of view point when apply merge mode
        private Func<bool> Act3 { get; set; }

        /// <summary>
        /// Receives ChartAreaWidth and ChartAreaHeight at the end of each Resize that has
        /// components; it is only set by IntializeParameter, so Resize needs that call first.
        /// </summary>
        private Action<double, double> SetSizeChart { get; set; }
        #endregion count actions

        #region public properties
        /// <summary>
        /// Read by Calc_Position_Stack only; setting it neither notifies nor re-lays out, so
        /// Calc_Position and Resize must run again for a new value to show.
        /// </summary>
        public int TileCount
        {
            get { return this.tileCount; }
            set { this.tileCount = value; }
        }

        /// <summary>
        /// Axis strip sizes that ResizeSetAxesViewWidth adds to the view size of first-column and
        /// last-row components.
        /// </summary>
        private double AxeWidth { get; set; }
        private double AxeHeight { get; set; }
        private double LabelWidth { get; set; }
        private double LabelHeight { get; set; }

        /// <summary>
        /// Axis range copied into each component at creation and again by SetMinMax; changing these
        /// alone leaves existing components unchanged.
        /// </summary>
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// Decide the tickmark collection type when components are built; SetMinMax casts to that
        /// type, so the flags must still match when it runs.
        /// </summary>
        public bool IsLogScaleX { get; set; }
        public bool IsLogScaleY { get; set; }

        /// <summary>
        /// Only read by SetMinMax and SetMinMaxHistogramYAxis, and only for linear axes, where they
        /// go to CustomTickmarkValues.SetValues.
        /// </summary>
        public bool IsAutoIntervalX { get; set; }
        public bool IsAutoIntervalY { get; set; }
        public double IntervalX { get; set; }
        public double IntervalY { get; set; }

        /// <summary>
        /// Copied into each component at creation.
        /// </summary>
        private int NumberOfSeries { get; set; }

        /// <summary>
        /// Set by IntializeParameter: Lattice, VerticalStack and HorizontalStack make one component
        /// per well, any other value a single component.
        /// </summary>
        private ShowMode ShowMode { get; set; }
        /// <summary>
        /// Only read by Resize and ResizeSetAxesViewWidth, where Pie removes the legend offset and
        /// the axis strips; changing it does not re-lay out by itself.
        /// </summary>
        public ThumbnailMode ThumbnailMode
        {
            get { return this.thumbnailMode; }
            set
            {
                this.thumbnailMode = value;
                RaisePropertyChanged(() => ThumbnailMode);
            }
        }

        /// <summary>
        /// The setter lays out again before notifying, by invoking GetControlSize, which throws if
        /// that delegate has not been assigned.
        /// </summary>
        public bool IsShowCaption
        {
            get { return this.isShowCaption; }
            set
            {
                this.isShowCaption = value;
                Resize(this.GetControlSize());
                RaisePropertyChanged(() => IsShowCaption);
            }
        }

        /// <summary>
        /// Written by Resize as the reserved margins plus the grid of square cells, then passed to
        /// the SetSize callback.
        /// </summary>
        public double ChartAreaWidth
        {
            get { return this.chartAreaWidth; }
            set
            {
                this.chartAreaWidth = value;
                RaisePropertyChanged(() => ChartAreaWidth);
            }
        }

        public double ChartAreaHeight
        {
            get { return this.chartAreaHeight; }
            set
            {
                this.chartAreaHeight = value;
                RaisePropertyChanged(() => ChartAreaHeight);
            }
        }
        #endregion public properties

        #region View  Items
        /// <summary>
        /// The setter raises no change notification; all layout methods work on whatever instance
        /// is current.
        /// </summary>
        public ObservableCollection<ChartConponentViewModel> ChartConponentVMs
        {
            get { return chartConponentVMs; }
            set { chartConponentVMs = value; }
        }

        public ObservableCollection<ChartLabelViewModel> CaptionVMs
        {
            get { return this.captionVMs; }
            set { this.captionVMs = value; }
        }

        #endregion View Items

        #region public method
        /// <summary>
        /// Must run before Resize, Calc_Position or a change of IsShowCaption, since it supplies
        /// the well list, size callbacks and ShowMode. It appends to ChartConponentVMs without
        /// clearing, so Clear should come first when reinitialising. GetSize is invoked at the end
        /// through MakeViewModels, unless wellKeys is empty.
        /// </summary>
        public void IntializeParameter(List<WellKey> wellKeys, Func<Size> GetSize, Action<double, double> SetSize,
                ShowMode showMode, int tileCount, double awidth, double aheight, double lwidth, double lheight,
                double minX, double maxX, double minY, double maxY, bool isLogScaleX, bool isLogScaleY, int numberOfSeries,
                Action<List<FieldIndexCounter>> act, 
                Action<List<WellIndexCounter>> act2, 
                Func<bool> act3
            )
        {
            this.listWellkey = wellKeys;
            this.GetControlSize = GetSize;
            this.SetSizeChart = SetSize;
            this.ShowMode = showMode;

            this.AxeWidth = awidth;
            this.AxeHeight = aheight;
            this.LabelWidth = lwidth;
            this.LabelHeight = lheight;

            this.MinX = minX;
            this.MinY = minY;
            this.MaxX = maxX;
            this.MaxY = maxY;
            this.IsLogScaleX = isLogScaleX;
            this.IsLogScaleY = isLogScaleY;
            this.NumberOfSeries = numberOfSeries;

            Act = act;
            Act2 = act2;
            Act3 = act3;

            // Builds, places and sizes the components right away with the values stored above.
            MakeViewModels();
        }

        /// <summary>
        /// Empties both collections so a following IntializeParameter starts fresh; the chart area
        /// sizes and the callbacks stay as they were.
        /// </summary>
        public void Clear()
        {
            ChartConponentVMs.Clear();
            CaptionVMs.Clear();
        }

        /// <summary>
        /// Supplies the current control size that MakeViewModels and the IsShowCaption setter pass
        /// to Resize.
        /// </summary>
        public Func<Size> GetControlSize { get; set; }

        #endregion public method

        #region private method

        /// <summary>
        /// Creates the components and runs the first layout. An empty key list returns before
        /// anything is added or sized.
        /// </summary>
        private void MakeViewModels()
        {
            System.Collections.Generic.List<WellKey> keys = this.listWellkey;
            if (keys.Count == 0)
                return;
            // Grid modes: one component per well key, numbered from 1 in list order, each given
            // the shared range, series count, actions and scale modes.
            if (this.ShowMode == ShowMode.Lattice || this.ShowMode == ShowMode.VerticalStack || this.ShowMode == ShowMode.HorizontalStack)
            {
                int i = 1;
                foreach (WellKey item in keys)
                {
                    // Gets the key's Column, Row and running number; Calc_Position_Lattice later
                    // compares the component's RealCol and RealRow with the keys' Column and Row
                    // values.
                    ChartConponentViewModel chartConponentViewModel
                        = new ChartConponentViewModel(item.Column, item.Row, i);
                    ChartConponentVMs.Add(chartConponentViewModel);

                    chartConponentViewModel.MinAxesX = MinX;
                    chartConponentViewModel.MinAxesY = MinY;
                    chartConponentViewModel.MaxAxesX = MaxX;
                    chartConponentViewModel.MaxAxesY = MaxY;

                    chartConponentViewModel.NumberOfSeries = NumberOfSeries;
                    chartConponentViewModel.ShowMultiCellSelectedInfomationPerWell = Act;   // show well list only
                    chartConponentViewModel.ShowMultiCellSelectedInfomationWells = Act2;    // show well list only  // count of view point when apply merge mode
                    chartConponentViewModel.GetMergeModeStatus = Act3;

                    if (IsLogScaleX)
                    {
                        chartConponentViewModel.ScaleModeX = NumericScaleMode.Logarithmic;
                        chartConponentViewModel.XTickmarkCollection = new CustomLogTickmarkValues();
                    }
                    else
                    {
                        chartConponentViewModel.ScaleModeX = NumericScaleMode.Linear;
                        chartConponentViewModel.XTickmarkCollection = new CustomTickmarkValues();
                    }

                    if (IsLogScaleY)
                    {
                        chartConponentViewModel.ScaleModeY = NumericScaleMode.Logarithmic;
                        chartConponentViewModel.YTickmarkCollection = new CustomLogTickmarkValues();
                    }
                    else
                    {
                        chartConponentViewModel.ScaleModeY = NumericScaleMode.Linear;
                        chartConponentViewModel.YTickmarkCollection = new CustomTickmarkValues();
                    }
                    i = i + 1;
                }
            }
            else
            {
                // Any other mode gets one component with Index 1, however many wells were given;
                // Calc_Position_Stack then puts it at Col 1, Row 1.
                ChartConponentViewModel chartConponentViewModel
                        = new ChartConponentViewModel();
                ChartConponentVMs.Add(chartConponentViewModel);

                chartConponentViewModel.MinAxesX = MinX;
                chartConponentViewModel.MinAxesY = MinY;
                chartConponentViewModel.MaxAxesX = MaxX;
                chartConponentViewModel.MaxAxesY = MaxY;
                chartConponentViewModel.Index = 1;
                chartConponentViewModel.NumberOfSeries = this.NumberOfSeries;
                chartConponentViewModel.ShowMultiCellSelectedInfomationPerWell = Act;
                chartConponentViewModel.ShowMultiCellSelectedInfomationWells = Act2;    // count of view point when apply merge mode
                chartConponentViewModel.GetMergeModeStatus = Act3;
            }

            // Applies the scale mode and a matching tickmark collection to every component, so the
            // single component of the non-grid modes gets them too; grid components get fresh
            // collections again here.
            foreach (ChartConponentViewModel item in ChartConponentVMs)
            {
                if (IsLogScaleX)
                {
                    item.ScaleModeX = NumericScaleMode.Logarithmic;
                    item.XTickmarkCollection = new CustomLogTickmarkValues();
                }
                else
                {
                    item.ScaleModeX = NumericScaleMode.Linear;
                    item.XTickmarkCollection = new CustomTickmarkValues();
                }

                if (IsLogScaleY)
                {
                    item.ScaleModeY = NumericScaleMode.Logarithmic;
                    item.YTickmarkCollection = new CustomLogTickmarkValues();
                }
                else
                {
                    item.ScaleModeY = NumericScaleMode.Linear;
                    item.YTickmarkCollection = new CustomTickmarkValues();
                }
            }

            // Positions must exist before Resize, which takes the largest Col and Row as the grid
            // size.
            Calc_Position();
            Resize(GetControlSize.Invoke());

        }

        /// <summary>
        /// VerticalStack is the only vertical case, so HorizontalStack and every non-grid mode use
        /// the horizontal stack.
        /// </summary>
        public void Calc_Position()
        {
            if (ShowMode == ShowMode.Lattice)
                Calc_Position_Lattice();
            else if (ShowMode == ShowMode.VerticalStack)
                Calc_Position_Stack(true);
            else
                Calc_Position_Stack(false);
        }

        /// <summary>
        /// Turns real row and column numbers into dense 1-based grid positions, so gaps in the
        /// numbering collapse. Example: key columns 3, 7 and 12 give RealCol 7 the Col 2, and key
        /// rows 2 and 5 give RealRow 5 the Row 2. A value not found among the keys ends at the
        /// count plus one.
        /// </summary>
        private void Calc_Position_Lattice()
        {
            List<WellKey> wellkeys = this.listWellkey;

            List<int> rows = wellkeys.Select(item => item.Row).Distinct().ToList();//行
            List<int> cols = wellkeys.Select(item => item.Column).Distinct().ToList();//列


            // Sorting after Distinct makes the list index follow ascending real numbers.
            rows.Sort();
            cols.Sort();

            foreach (ChartConponentViewModel item in ChartConponentVMs)
            {
                int col = 1;
                for (int i = 0; i < cols.Count(); i++)
                {
                    if (item.RealCol == cols[i])
                        break;
                    col++;
                }

                int row = 1;
                for (int i = 0; i < rows.Count(); i++)
                {
                    if (item.RealRow == rows[i])
                        break;
                    row++;
                }

                item.Col = col;
                item.Row = row;
            }

        }

        /// <summary>
        /// Fills the grid in list order, wrapping every tileCount items. With tileCount 5, index 7
        /// gives col 3, row 2; horizontal keeps that, while vertical swaps it to Col 2, Row 3, so
        /// items run down a column first.
        /// </summary>
        private void Calc_Position_Stack(bool isVertical)
        {
            var colCount = 0;

            colCount = this.tileCount;

            for (int i = 0; i < ChartConponentVMs.Count(); i++)
            {
                int col = i % colCount + 1;
                int row = i / colCount + 1;
                if (isVertical)
                {
                    ChartConponentVMs[i].Col = row;
                    ChartConponentVMs[i].Row = col;
                }
                else
                {
                    ChartConponentVMs[i].Col = col;
                    ChartConponentVMs[i].Row = row;
                }
            }
        }

        /// <summary>
        /// Fits square cells into the given size after subtracting caption and legend gutters, then
        /// sets axes, positions and captions and reports the total area. Example: Lattice with
        /// captions, not Pie, size 600x400, maxCol 3, maxRow 2: width 600-4*5-70 = 510, height
        /// 400-3*5-70 = 315, cells 170 and 157.5, so the side is 157.5; ChartAreaWidth 90+472.5 =
        /// 562.5, ChartAreaHeight 85+315 = 400.
        /// </summary>
        public void Resize(Size size)
        {
            // Captions are cleared even when there is nothing to lay out; SetSizeChart is not
            // called in that case.
            CaptionVMs.Clear();
            if (ChartConponentVMs.Count == 0)
                return;

            double labelWidth = 20;  // 縦軸ラベル幅
            double labelHeight = 5;  // 横軸ラベル高さ
            double offset = this.ThumbnailMode == ThumbnailMode.Pie ? 0 : 50;  // 凡例のためのオフセット

            // The grid size is the largest assigned position, so Calc_Position must have run.
            int maxCol = ChartConponentVMs.Max(item => item.Col);
            int maxRow = ChartConponentVMs.Max(item => item.Row);
            double width = size.Width;
            double height = size.Height;

            // Lattice reserves a 5 gap per cell plus one, plus 20 and the offset on both axes;
            // HorizontalStack reserves 25 per row plus one vertically; VerticalStack 20 per column
            // plus one horizontally; the remaining cases, including captions off, reserve 5 per
            // cell plus one and the offset.
            if (isShowCaption && this.ShowMode == ShowMode.Lattice)
            {
                width = width - (maxCol + 1) * labelHeight - (labelWidth + offset);
                height = height - (maxRow + 1) * labelHeight - (labelWidth + offset);
            }
            else if (IsShowCaption && this.ShowMode == ShowMode.HorizontalStack)
            {
                width = width - (maxCol + 1) * labelHeight - offset;
                height = height - (maxRow + 1) * (labelWidth + labelHeight) - offset;
            }
            else if (IsShowCaption && this.ShowMode == ShowMode.VerticalStack)
            {
                width = width - (maxCol + 1) * labelWidth - offset;
                height = height - (maxRow + 1) * labelHeight - offset;
            }
            else
            {
                width = width - (maxCol + 1) * labelHeight - offset;
                height = height - (maxRow + 1) * labelHeight - offset;
            }

            double w;
            double h;
            // Uses the smaller per-cell size on both axes, so cells stay square and the grid fits
            // both dimensions.
            if ((width / maxCol) < (height / maxRow))
            {
                w = (width / maxCol);
                h = w;
            }
            else
            {
                h = (height / maxRow);
                w = h;
            }
            // Keeps the reserved gutters and adds the cells actually used; slack on the longer
            // axis is dropped.
            this.ChartAreaWidth = size.Width - width + maxCol * w;
            this.ChartAreaHeight = size.Height - height + maxRow * h;
            // All three helpers use the square cell size; captions are rebuilt from scratch
            // because Resize cleared them above.
            ResizeSetAxesViewWidth(maxRow, w, h);
            ResizeSetPosition(labelWidth, labelHeight, offset, maxRow, w, h);
            ResizeSetCaption(labelWidth, labelHeight, offset, w, h);

            SetSizeChart(this.ChartAreaWidth, this.ChartAreaHeight);
        }

        /// <summary>
        /// Caption bands are labelWidth thick and one cell long. Lattice labels each column once
        /// along the top with its RealCol number and each row once down the right side, rotated 90,
        /// with letters from GetColumnName. Stack modes label each component with its row letter
        /// and column number; for example, RealRow 2 with RealCol 5 gives B5.
        /// </summary>
        private void ResizeSetCaption(double labelWidth, double labelHeight, double offset, double chartWidth, double chartHeight)
        {
            if (isShowCaption && this.ShowMode == ShowMode.Lattice)
            {
                // Ascending order, so caption i lines up with grid column or row i + 1.
                List<int> cols = ChartConponentVMs.Select(item => item.RealCol).Distinct().ToList();//列
                List<int> rows = ChartConponentVMs.Select(item => item.RealRow).Distinct().ToList();//行
                cols.Sort();
                rows.Sort();

                for (int i = 0; i < cols.Count(); i++)
                {
                    // Column caption i starts i cells and i gaps after the offset, on the top
                    // edge.
                    ChartLabelViewModel chartLabelViewModel = new ChartLabelViewModel()
                        {
                            ViewHeight = labelWidth,
                            ViewWidth = chartWidth,
                            PositionX = i * chartWidth + i * labelHeight + offset,
                            PositionY = 0,
                            Moji = (cols[i]).ToString(),
                        };
                    CaptionVMs.Add(chartLabelViewModel);
                }

                for (int j = 0; j < rows.Count(); j++)
                {
                    // Rotated row caption: ViewWidth is the cell height so it spans the row; X
                    // lies past the last column and its gaps, and Y skips the top caption band.
                    // rows[j]-1 makes real row 1 read A.
                    ChartLabelViewModel chartLabelViewModel = new ChartLabelViewModel()
                        {
                            ViewWidth = chartHeight,
                            ViewHeight = labelWidth,
                            PositionX = cols.Count * chartWidth + (cols.Count - 1) * labelHeight + offset + labelWidth,
                            PositionY = j * chartHeight + labelWidth + j * labelHeight,
                            Moji = GetColumnName(rows[j] - 1),
                            Rotation = 90
                        };
                    CaptionVMs.Add(chartLabelViewModel);
                }
            }
            else if (isShowCaption && this.ShowMode == ShowMode.HorizontalStack)
            {
                // One caption above each component; Y counts a labelWidth band for each earlier
                // row, matching the per-row bands that ResizeSetPosition leaves.
                foreach (ChartConponentViewModel item in ChartConponentVMs)
                {
                    ChartLabelViewModel chartLabelViewModel = new ChartLabelViewModel()
                    {
                        ViewWidth = chartWidth,
                        ViewHeight = labelWidth,
                        PositionX = chartWidth * (item.Col - 1) + labelHeight * (item.Col - 1) + offset,
                        PositionY = chartHeight * (item.Row - 1) + labelHeight * (item.Row - 1) + labelWidth * (item.Row - 1),
                        Moji = GetColumnName(item.RealRow - 1) + item.RealCol,
                        Rotation = 0
                    };
                    CaptionVMs.Add(chartLabelViewModel);
                }
            }
            else if (isShowCaption && this.ShowMode == ShowMode.VerticalStack)
            {
                // Rotated caption placed to the right of each component, in the labelWidth strips
                // that ResizeSetPosition leaves between columns.
                foreach (ChartConponentViewModel item in ChartConponentVMs)
                {
                    ChartLabelViewModel chartLabelViewModel = new ChartLabelViewModel()
                    {
                        ViewWidth = chartWidth,
                        ViewHeight = labelWidth,
                        PositionX = chartWidth * item.Col + labelHeight * (item.Col - 1) + offset + labelWidth * item.Col,
                        PositionY = chartHeight * (item.Row - 1) + labelHeight * (item.Row - 1),
                        Moji = GetColumnName(item.RealRow - 1) + item.RealCol,
                        Rotation = 90
                    };
                    CaptionVMs.Add(chartLabelViewModel);
                }
            }
            else if (ShowMode != ShowMode.Lattice && IsShowCaption)
            {
                // Reached only for non-grid modes with captions on, since both stack modes are
                // handled above; it labels by grid Row and Col rather than the real numbers and
                // adds no offset.
                foreach (ChartConponentViewModel item in ChartConponentVMs)
                {
                    ChartLabelViewModel chartLabelViewModel = new ChartLabelViewModel()
                    {
                        ViewWidth = chartWidth,
                        ViewHeight = labelWidth,
                        PositionX = (item.Col - 1) * chartWidth + item.Col * labelHeight,
                        PositionY = (item.Col - 1) * chartHeight + (item.Row - 1) * labelWidth,
                        Moji = GetColumnName(item.Row - 1) + item.Col,
                    };
                    CaptionVMs.Add(chartLabelViewModel);
                }
            }
        }

        /// <summary>
        /// Places each component in pixels. The first column sits at X 0 and later columns start
        /// after (Col-1) cells and gaps plus the offset. In the last row the rowCount terms equal
        /// the Row terms, so the four branches differ only in X for column 1. Example: Lattice,
        /// 157.5 cells, Col 2, Row 2 gives X 157.5+5+50 = 212.5 and Y 157.5+5+20 = 182.5.
        /// </summary>
        private void ResizeSetPosition(double labelWidth, double labelHeight, double offset, int rowCount, double chartWidth, double chartHeight)
        {
            // Lattice: every row moves down by one labelWidth for the column captions at the top.
            if (isShowCaption && this.ShowMode == ShowMode.Lattice)
            {
                foreach (ChartConponentViewModel chart in ChartConponentVMs)
                {
                    if (chart.Col == 1 && chart.Row != rowCount)
                    {
                        chart.PositionX = 0;
                        chart.PositionY = (chart.Row - 1) * chartHeight + ((chart.Row - 1) * labelHeight) + labelWidth;
                    }
                    else if (chart.Row == rowCount && chart.Col != 1)
                    {
                        chart.PositionX = (chart.Col - 1) * chartWidth + (chart.Col - 1) * labelHeight + offset;
                        chart.PositionY = (rowCount - 1) * chartHeight + ((chart.Row - 1) * labelHeight) + labelWidth;
                    }
                    else if (chart.Row == rowCount && chart.Col == 1)
                    {
                        chart.PositionX = 0;
                        chart.PositionY = (rowCount - 1) * chartHeight + ((chart.Row - 1) * labelHeight) + labelWidth;
                    }
                    else
                    {
                        chart.PositionX = (chart.Col - 1) * chartWidth + (chart.Col - 1) * labelHeight + offset;
                        chart.PositionY = (chart.Row - 1) * chartHeight + ((chart.Row - 1) * labelHeight) + labelWidth;
                    }
                }
            }
            else if (IsShowCaption && this.ShowMode == ShowMode.HorizontalStack)
            {
                // HorizontalStack: each row adds its own labelWidth band, so Row 2 starts below
                // two caption bands.
                foreach (ChartConponentViewModel chart in ChartConponentVMs)
                {
                    if (chart.Col == 1 && chart.Row != rowCount)
                    {
                        chart.PositionX = 0;
                        chart.PositionY = (chart.Row - 1) * chartHeight + ((chart.Row - 1) * labelHeight) + (chart.Row) * labelWidth;
                    }
                    else if (chart.Row == rowCount && chart.Col != 1)
                    {
                        chart.PositionX = (chart.Col - 1) * chartWidth + (chart.Col - 1) * labelHeight + offset;
                        chart.PositionY = (rowCount - 1) * chartHeight + ((rowCount - 1) * labelHeight) + (rowCount) * labelWidth;
                    }
                    else if (chart.Row == rowCount && chart.Col == 1)
                    {
                        chart.PositionX = 0;
                        chart.PositionY = (rowCount - 1) * chartHeight + ((rowCount - 1) * labelHeight) + (rowCount) * labelWidth;
                    }
                    else
                    {
                        chart.PositionX = (chart.Col - 1) * chartWidth + (chart.Col - 1) * labelHeight + offset;
                        chart.PositionY = (chart.Row - 1) * chartHeight + ((chart.Row - 1) * labelHeight) + (chart.Row) * labelWidth;
                    }
                }
            }
            else if (IsShowCaption && this.ShowMode == ShowMode.VerticalStack)
            {
                // VerticalStack: each earlier column adds a labelWidth strip for its rotated
                // caption.
                foreach (ChartConponentViewModel chart in ChartConponentVMs)
                {
                    if (chart.Col == 1 && chart.Row != rowCount)
                    {
                        chart.PositionX = 0;
                        chart.PositionY = (chart.Row - 1) * chartHeight + ((chart.Row - 1) * labelHeight);
                    }
                    else if (chart.Row == rowCount && chart.Col != 1)
                    {
                        chart.PositionX = (chart.Col - 1) * chartWidth + (chart.Col - 1) * labelHeight + offset + (chart.Col - 1) * labelWidth;
                        chart.PositionY = (rowCount - 1) * chartHeight + ((rowCount - 1) * labelHeight);
                    }
                    else if (chart.Row == rowCount && chart.Col == 1)
                    {
                        chart.PositionX = 0;
                        chart.PositionY = (rowCount - 1) * chartHeight + ((rowCount - 1) * labelHeight);
                    }
                    else
                    {
                        chart.PositionX = (chart.Col - 1) * chartWidth + (chart.Col - 1) * labelHeight + offset + (chart.Col - 1) * labelWidth;
                        chart.PositionY = (chart.Row - 1) * chartHeight + ((chart.Row - 1) * labelHeight);
                    }
                }

            }
            else
            {
                // Captions off or non-grid modes: only gaps and the offset.
                foreach (ChartConponentViewModel chart in ChartConponentVMs)
                {
                    if (chart.Col == 1 && chart.Row != rowCount)
                    {
                        chart.PositionX = 0;
                        chart.PositionY = (chart.Row - 1) * chartHeight + ((chart.Row - 1) * labelHeight);
                    }
                    else if (chart.Row == rowCount && chart.Col != 1)
                    {
                        chart.PositionX = (chart.Col - 1) * chartWidth + (chart.Col - 1) * labelHeight + offset;
                        chart.PositionY = (rowCount - 1) * chartHeight + ((rowCount - 1) * labelHeight);
                    }
                    else if (chart.Row == rowCount && chart.Col == 1)
                    {
                        chart.PositionX = 0;
                        chart.PositionY = (rowCount - 1) * chartHeight + ((rowCount - 1) * labelHeight);
                    }
                    else
                    {
                        chart.PositionX = (chart.Col - 1) * chartWidth + (chart.Col - 1) * labelHeight + offset;
                        chart.PositionY = (chart.Row - 1) * chartHeight + ((chart.Row - 1) * labelHeight);
                    }
                }
            }
        }

        /// <summary>
        /// Gives axis strips only to outer components: the first column gets AxeWidth, the last row
        /// AxeHeight, the bottom-left corner both, and Pie none. The view size is the square cell
        /// plus these strips, so outer components are larger than inner ones.
        /// </summary>
        private void ResizeSetAxesViewWidth(int rowCount, double chartWidth, double chartHeight)
        {
            foreach (ChartConponentViewModel chart in ChartConponentVMs)
            {
                if (this.ThumbnailMode == ThumbnailMode.Pie)
                {
                    chart.AxesWidth = 0;
                    chart.AxesHeight = 0;
                }
                else if (chart.Col == 1 && chart.Row != rowCount)
                {
                    chart.AxesWidth = AxeWidth;
                    chart.AxesHeight = 0;
                }
                else if (chart.Row == rowCount && chart.Col != 1)
                {
                    chart.AxesWidth = 0;
                    chart.AxesHeight = AxeHeight;
                }
                else if (chart.Row == rowCount && chart.Col == 1)
                {
                    chart.AxesWidth = AxeWidth;
                    chart.AxesHeight = AxeHeight;
                }
                else
                {
                    chart.AxesWidth = 0;
                    chart.AxesHeight = 0;
                }
                chart.ViewWidth = chartWidth + chart.AxesWidth;
                chart.ViewHeight = chartHeight + chart.AxesHeight;
            }
        }

        /// <summary>
        /// Pushes the current range into every component and resets its tickmarks. The as-casts
        /// assume each collection was created for the current IsLogScaleX and IsLogScaleY; if a
        /// flag changed after MakeViewModels, the cast gives null and SetValues throws. Log
        /// tickmarks take only the range, while linear ones also take the auto-interval flag and
        /// interval.
        /// </summary>
        public void SetMinMax()
        {
            
            foreach (ChartConponentViewModel vm in ChartConponentVMs)
            {
                vm.MinAxesX = MinX;
                vm.MinAxesY = MinY;
                vm.MaxAxesX = MaxX;
                vm.MaxAxesY = MaxY;
            }
            if (IsLogScaleX)
            {
                foreach (ChartConponentViewModel vm in ChartConponentVMs)
                {
                    (vm.XTickmarkCollection as CustomLogTickmarkValues).SetValues(MinX, MaxX);
                }
            }
            else
            {
                foreach (ChartConponentViewModel vm in ChartConponentVMs)
                {
                    (vm.XTickmarkCollection as CustomTickmarkValues).SetValues(MinX, MaxX, IsAutoIntervalX, IntervalX);
                }
            }
            if (IsLogScaleY)
            {
                foreach (ChartConponentViewModel vm in ChartConponentVMs)
                {
                    (vm.YTickmarkCollection as CustomLogTickmarkValues).SetValues(MinY, MaxY);
                }
            }
            else
            {
                foreach (ChartConponentViewModel vm in ChartConponentVMs)
                {
                    (vm.YTickmarkCollection as CustomTickmarkValues).SetValues(MinY, MaxY, IsAutoIntervalY, IntervalY);
                }
            }

        }

        /// <summary>
        /// For histograms the Y axis range is forced to 0..maxCount after the tickmarks are set
        /// from MinY and MaxY; the X axis is left as it was.
        /// </summary>
        public void SetMinMaxHistogramYAxis(int maxCount)
        {
            foreach (ChartConponentViewModel vm in ChartConponentVMs)
            {
                if(IsLogScaleY)
                    (vm.YTickmarkCollection as CustomLogTickmarkValues).SetValues(MinY, MaxY);
                else
                    (vm.YTickmarkCollection as CustomTickmarkValues).SetValues(MinY, MaxY, IsAutoIntervalY, IntervalY);

                vm.MaxAxesY = maxCount;
                vm.MinAxesY = 0;
            }
        }

        /// <summary>
        /// Only empties CaptionVMs; the labels come back on the next Resize.
        /// </summary>
        private void SetCaption()
        {
            CaptionVMs.Clear();
        }

        /// <summary>
        /// Spreadsheet-style letters from a 0-based index: 0 is A, 25 is Z, 26 is AA. Trace for 27:
        /// 27 % 26 = 1 gives B, index becomes 27/26-1 = 0, which puts A before it, then 0/26-1 = -1
        /// ends the loop, giving AB.
        /// </summary>
        private string GetColumnName(int index)
        {
            string columnName = "";
            do
            {
                columnName = Convert.ToChar(index % 26 + 65) + columnName;
                index = index / 26 - 1;
            } while (index != -1);
            return columnName;
        }
        #endregion private method
    }
}
