/*
 * Holds the bindable state of one chart cell in a grid of charts: axis ranges, scale modes, zoom
 * flags, label settings, colours, scatter points, histogram bins and the highlight state for a
 * selected object. Scatter data enters through DataInWell. SetScatterData copies its per-well
 * lists into Data, and UpdateScatter flattens Data into AllData. Histogram bins are built into
 * TmpHistFeatures by SetHistogramViewModel and published to HistFeatures by UpdateHistogram. The
 * OutstandChart methods take the scatter path when AllData has items and the histogram path
 * otherwise, and they report selections through delegates the owner assigns beforehand.
 */
using GalaSoft.MvvmLight;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Menus;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Welbetor.LS.ICM.Analysis.DBManager;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// Most setters call RaisePropertyChanged with the property name as a string literal, so
    /// renaming a property means renaming the literal too, or bound views stop updating.
    /// DataWellInfo, DataInWell, Data, StackedSeriesCollection, TmpHistFeatures, Color and the two
    /// index properties raise nothing when replaced. A view bound to one of them notices a new
    /// instance only if it rereads the property, although ObservableCollection instances still
    /// report their own adds and clears.
    /// </summary>
    public class ChartConponentViewModel : ViewModelBase
    {
        /// <summary>
        /// View横幅
        /// </summary>
        private double viewWidth;
        /// <summary>
        /// View縦幅
        /// </summary>
        private double viewHeight;
        /// <summary>
        /// View位置X
        /// </summary>
        private double positionX;
        /// <summary>
        /// View位置Y
        /// </summary>
        private double positionY;
        /// <summary>
        /// Axes横幅
        /// </summary>
        private double axesWidth;
        /// <summary>
        /// Axes縦幅
        /// </summary>
        private double axesHeight;
        /// <summary>
        /// X軸最小値
        /// </summary>
        private double minAxesX;
        /// <summary>
        /// X軸最大値
        /// </summary>
        private double maxAxesX;
        /// <summary>
        /// Y軸最小値
        /// </summary>
        private double minAxesY;
        /// <summary>
        /// Y軸最大値
        /// </summary>
        private double maxAxesY;
        /// <summary>
        /// X軸目盛りのモード
        /// </summary>
        private NumericScaleMode scaleModeX;
        /// <summary>
        /// Y軸目盛りのモード
        /// </summary>
        private NumericScaleMode scaleModeY;
        /// <summary>
        /// 横方向ズーム
        /// </summary>
        private bool isHorizontalZoom;
        /// <summary>
        /// 縦方向ズーム
        /// </summary>
        private bool isVerticalZoom;
        /// <summary>
        /// X軸大小値ハイライト
        /// </summary>
        private double highlightValueX;
        /// <summary>
        /// Y軸大小値ハイライト
        /// </summary>
        private double highlightValueY;
        /// <summary>
        /// ラベルどくじせってい
        /// </summary>
        AxisLabelSettings axisLabelSettingsX = new AxisLabelSettings();
        /// <summary>
        /// Label settings for the Y axis. AxesWidth writes this object's Extent, while AxesHeight
        /// writes the Extent of the X settings above, so the Y label band follows AxesWidth and the
        /// X label band follows AxesHeight.
        /// </summary>
        AxisLabelSettings axisLabelSettingsY = new AxisLabelSettings();
        /// <summary>
        /// A third label settings object, placed inside the top of the chart from the start.
        /// Nothing in this class changes it except its own setter.
        /// </summary>
        AxisLabelSettings axisLabelSettingsS = new AxisLabelSettings() { Location = AxisLabelsLocation.InsideTop };
        /// <summary>
        /// X軸のScatterパスネーム
        /// </summary>
        private string xMemberPath = "X";
        /// <summary>
        /// Y軸のScatterパスネーム
        /// </summary>
        private string yMemberPath = "Y";
        /// <summary>
        /// X軸のデータベースで使われているネーム
        /// </summary>
        private string xMemberName = "X";
        /// <summary>
        /// Y軸のデータベースで使われているネーム
        /// </summary>
        private string yMemberName = "Y";
        /// <summary>
        /// X軸のキャプション
        /// </summary>
        private string xCaptionName = "X";
        /// <summary>
        /// Y軸のキャプション
        /// </summary>
        private string yCaptionName = "Y";


        //ハイライト用参照線目盛り線Visibility
        private Visibility highlightVisibilityX = Visibility.Collapsed;
        /// <summary>
        /// Both highlight reference lines start hidden. OutstandChart shows them, and a failed
        /// lookup or NotOutstandChart hides them again.
        /// </summary>
        private Visibility highlightVisibilityY = Visibility.Collapsed;

        /// <summary>
        /// -1 means no histogram bin has been located yet. The histogram branch of OutstandChart
        /// stores the matched bin's position in HistFeatures here and the well's position in
        /// DataWellInfo in the next field. NotOutstandChart resets neither, so both keep the last
        /// positions found after the highlight is cleared.
        /// </summary>
        private int indexHistFeatureData = -1;
        private int indexWellInfo = -1;


        /// <summary>
        /// Well情報
        /// </summary>
        private List<WellInfo> dataWellInfo = new List<WellInfo>();
        /// <summary>
        /// チャートに表示されるウエルの情報
        /// </summary>
        private List<List<ObjectData>> dataInWell = new List<List<ObjectData>>();
        /// <summary>
        /// チャートに表示されるウエルの情報(表示用)
        /// </summary>
        private ObservableCollection<List<ObjectData>> data = new ObservableCollection<List<ObjectData>>();
        /// <summary>
        /// チャートに表示されるウエルの全情報(ハイライト用)
        /// </summary>
        private ObservableCollection<ObjectData> allData = new ObservableCollection<ObjectData>();
        /// <summary>
        /// 全座標情報StackedSeriesCollection
        /// </summary>
        private StackedSeriesCollection stackedSeriesCollection = new StackedSeriesCollection();
        /// <summary>
        /// チャートに表示されるヒストグラムの情報(作成用)
        /// </summary>
        private List<HistFeature> tmphistFeatures = new List<HistFeature>();
        /// <summary>
        /// チャートに表示されるヒストグラムの情報(表示用)
        /// </summary>
        private ObservableCollection<HistFeature> histFeatures = new ObservableCollection<HistFeature>();
        /// <summary>
        /// ドットの大きさ
        /// </summary>
        private int dotSize = 1;

        /// <summary>
        /// Blushes単色クラス
        /// </summary>
        private ObservableCollection<Color> color = new ObservableCollection<Color>();
        /// <summary>
        /// MergeModeの色
        /// </summary>
        private Color maxColor = Colors.Blue;
        /// <summary>
        /// ChartConponentView(GridView)単色クラス
        /// </summary>
        private Brush brush = Brushes.Blue;
        /// <summary>
        /// Histogram　Tickmarkつまみ(X)
        /// </summary>
        private TickmarkValues xtickmarkCollection = new CustomTickmarkValues();
        /// <summary>
        /// Histogram　TickmarkつまみY
        /// </summary>
        private TickmarkValues ytickmarkCollection = new CustomTickmarkValues();
        /// <summary>
        /// Histogram　DataPoint間隔(Xaxis用)
        /// </summary>
        private double intervalHistogramXAxis;

        /// <summary>
        /// <see cref="ChartConponentViewModel"/>クラスの新しいインスタンスを初期化します。
        /// </summary>
        public ChartConponentViewModel()
        {
        }
        /// <summary>
        /// <see cref="ChartConponentViewModel"/>クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="realCol">Col値を決めます(Cell情報重要)</param>
        /// <param name="realRow">Row値</param>
        /// <param name="index">index値</param>
        public ChartConponentViewModel(int realCol, int realRow, int index)
        {
            // Only RealCol, RealRow and Index are set here; Col, Row and NumberOfSeries stay 0
            // until the caller assigns them.
            RealCol = realCol;
            RealRow = realRow;
            Index = index;
        }
        /// <summary>
        /// ChartConponentのインデックスを表す値を再セットで取得を行う。
        /// </summary>
        public int Index
        {
            get;
            set;
        }
        /// <summary>
        /// ChartConponentの表示位置のインデックスを表すLeftIndexから取得する値を再セットで取得を行う。
        /// </summary>
        public int Col
        {
            get;
            set;
        }

        /// <summary>
        /// ChartConponentの表示位置のインデックスを表すTopIndexから取得する値を再セットで取得を行う。
        /// </summary>
        public int Row
        {
            get;
            set;
        }

        /// <summary>
        /// ChartConponentの列の数を表す値を再セットで取得を行う。
        /// </summary>
        public int RealCol
        {
            get;
            set;
        }

        /// <summary>
        /// ChartConponentの行の数を表す値を再セットで取得を行う。
        /// </summary>
        public int RealRow
        {
            get;
            set;
        }

        /// <summary>
        /// ChartConponentのSeriesの数を表す値を再セットで取得を行う。
        /// </summary>
        public int NumberOfSeries
        {
            get;
            set;
        }

        //Labelの設定クラス
        public AxisLabelSettings AxisLabelSettingsX
        {
            get
            {
                return axisLabelSettingsX;
            }
            set
            {
                axisLabelSettingsX = value;
                RaisePropertyChanged("AxisLabelSettingsX");
            }
        }
        public AxisLabelSettings AxisLabelSettingsY
        {
            get
            {
                return axisLabelSettingsY;
            }
            set
            {
                axisLabelSettingsY = value;
                RaisePropertyChanged("AxisLabelSettingsY");
            }
        }
        public AxisLabelSettings AxisLabelSettingsS
        {
            get
            {
                return axisLabelSettingsS;
            }
            set
            {
                axisLabelSettingsS = value;
                RaisePropertyChanged("AxisLabelSettingsS");
            }
        }

        /// <summary>
        /// View横幅
        /// </summary>
        public double ViewWidth
        {
            get
            {
                return viewWidth;
            }
            set
            {
                viewWidth = value;
                RaisePropertyChanged("ViewWidth");
            }
        }
        /// <summary>
        /// View縦幅
        /// </summary>
        public double ViewHeight
        {
            get
            {
                return viewHeight;
            }
            set
            {
                viewHeight = value;
                RaisePropertyChanged("ViewHeight");
            }
        }
        /// <summary>
        /// View位置X
        /// </summary>
        public double PositionX
        {
            get
            {
                return positionX;
            }
            set
            {
                positionX = value;
                RaisePropertyChanged("PositionX");
            }
        }
        /// <summary>
        /// View位置Y
        /// </summary>
        public double PositionY
        {
            get
            {
                return positionY;
            }
            set
            {
                positionY = value;
                RaisePropertyChanged("PositionY");
            }
        }

        /// <summary>
        /// X軸のパスネーム
        /// </summary>
        public string XMemberPath
        {
            get
            {
                return xMemberPath;
            }
            set
            {
                // No method in this class reads XMemberPath. The DataDic lookups use XMemberName
                // instead, so the two strings can differ without affecting the highlight.
                xMemberPath = value;
                RaisePropertyChanged("XMemberPath");
            }
        }

        /// <summary>
        /// Y軸のパスネーム
        /// </summary>
        public string YMemberPath
        {
            get
            {
                return yMemberPath;
            }
            set
            {
                yMemberPath = value;
                RaisePropertyChanged("YMemberPath");
            }
        }
        /// <summary>
        /// X軸のデータベースで使われているネーム
        /// </summary>
        public string XMemberName
        {
            get
            {
                return xMemberName;
            }
            set
            {
                // OutstandChart uses this value as the key into ObjectData.DataDic to read the
                // highlighted point's X value, so it has to match a key present in the plotted
                // points' dictionaries.
                xMemberName = value;
                RaisePropertyChanged("XMemberName");
            }
        }

        /// <summary>
        /// Y軸のデータベースで使われているネーム
        /// </summary>
        public string YMemberName
        {
            get
            {
                return yMemberName;
            }
            set
            {
                // Used the same way as XMemberName, but for the highlighted point's Y value.
                yMemberName = value;
                RaisePropertyChanged("YMemberName");
            }
        }

        /// <summary>
        /// X軸のキャプション
        /// </summary>
        public string XCaptionName
        {
            get
            {
                return xCaptionName;
            }
            set
            {
                xCaptionName = value;
                RaisePropertyChanged("XCaptionName");
            }
        }

        /// <summary>
        /// Y軸のキャプション
        /// </summary>
        public string YCaptionName
        {
            get
            {
                return yCaptionName;
            }
            set
            {
                yCaptionName = value;
                RaisePropertyChanged("YCaptionName");
            }
        }

        /// <summary>
        /// Axes横幅
        /// </summary>
        public double AxesWidth
        {
            get
            {
                return axesWidth;
            }
            set
            {
                axesWidth = value;
                // The new width becomes the extent of the Y label band. The notification names
                // AxisLabelSettingsY rather than AxesWidth, so the view rereads the label settings
                // whose Extent just changed, and a binding to AxesWidth itself gets no
                // notification from this setter.
                axisLabelSettingsY.Extent = value;
                RaisePropertyChanged("AxisLabelSettingsY");
            }
        }
        /// <summary>
        /// Axes縦幅
        /// </summary>
        public double AxesHeight
        {
            get
            {
                return axesHeight;
            }
            set
            {
                axesHeight = value;
                // Mirror of AxesWidth: the height becomes the X label band's extent, and the
                // notification goes out under AxisLabelSettingsX, not AxesHeight.
                axisLabelSettingsX.Extent = value;
                RaisePropertyChanged("AxisLabelSettingsX");
            }
        }
        /// <summary>
        /// X軸最小値
        /// </summary>
        public double MinAxesX
        {
            get
            {
                return minAxesX;
            }
            set
            {
                minAxesX = value;
                RaisePropertyChanged("MinAxesX");
            }
        }
        /// <summary>
        /// X軸最大値
        /// </summary>
        public double MaxAxesX
        {
            get
            {
                return maxAxesX;
            }
            set
            {
                maxAxesX = value;
                RaisePropertyChanged("MaxAxesX");
            }
        }
        /// <summary>
        /// Y軸最小値
        /// </summary>
        public double MinAxesY
        {
            get
            {
                return minAxesY;
            }
            set
            {
                minAxesY = value;
                RaisePropertyChanged("MinAxesY");
            }
        }
        /// <summary>
        /// Y軸最大値
        /// </summary>
        public double MaxAxesY
        {
            get
            {
                return maxAxesY;
            }
            set
            {
                maxAxesY = value;
                RaisePropertyChanged("MaxAxesY");
            }
        }
        /// <summary>
        /// X軸目盛りのモード
        /// </summary>
        public NumericScaleMode ScaleModeX
        {
            get
            {
                return scaleModeX;
            }
            set
            {
                // ScaleModeX also picks the bin layout in SetHistogramViewModel, so it has to be
                // set before the bins are built. Changing it afterwards leaves the existing bins
                // in the old layout.
                scaleModeX = value;
                RaisePropertyChanged("ScaleModeX");
            }
        }
        /// <summary>
        /// Y軸目盛りのモード
        /// </summary>
        public NumericScaleMode ScaleModeY
        {
            get
            {
                return scaleModeY;
            }
            set
            {
                scaleModeY = value;
                RaisePropertyChanged("ScaleModeY");
            }
        }
        /// <summary>
        /// 横方向ズーム
        /// </summary>
        public bool IsHorizontalZoom
        {
            get
            {
                return isHorizontalZoom;
            }
            set
            {
                isHorizontalZoom = value;
                RaisePropertyChanged("IsHorizontalZoom");
            }
        }
        /// <summary>
        /// 縦方向ズーム
        /// </summary>
        public bool IsVerticalZoom
        {
            get
            {
                return isVerticalZoom;
            }
            set
            {
                isVerticalZoom = value;
                RaisePropertyChanged("IsVerticalZoom");
            }
        }

        /// <summary>
        /// X軸大小値ハイライト
        /// </summary>
        public double HighlightValueX
        {
            get
            {
                return highlightValueX;
            }
            set
            {
                // Holds the selected point's X value, read from its DataDic by OutstandChart; it
                // matters together with HistogramVisibilityX being Visible.
                highlightValueX = value;
                RaisePropertyChanged("HighlightValueX");
            }
        }
        public double HighlightValueY
        {
            get
            {
                return highlightValueY;
            }
            set
            {
                highlightValueY = value;
                RaisePropertyChanged("HighlightValueY");
            }
        }

        public Visibility HighlightVisibilityX
        {
            get
            {
                return highlightVisibilityX;
            }
            set
            {
                highlightVisibilityX = value;
                RaisePropertyChanged("HighlightVisibilityX");
            }
        }

        public Visibility HighlightVisibilityY
        {
            get
            {
                return highlightVisibilityY;
            }
            set
            {
                highlightVisibilityY = value;
                RaisePropertyChanged("HighlightVisibilityY");
            }
        }

        public int IndexHistFeatureData
        {
            get { return indexHistFeatureData; }
            set { indexHistFeatureData = value; }
        }
        public int IndexWellInfo
        {
            get { return indexWellInfo; }
            set { indexWellInfo = value; }
        }

        /// <summary>
        /// Well情報
        /// </summary>
        public List<WellInfo> DataWellInfo
        {
            get
            {
                return dataWellInfo;
            }
            // Order matters here. The histogram highlight uses a well's position in this list as
            // the index into each HistFeature.Data, so this list and those per-bin lists must
            // follow the same well order.
            set
            {
                dataWellInfo = value;
            }
        }

        /// <summary>
        /// チャートに表示されるウエルの情報
        /// </summary>
        public List<List<ObjectData>> DataInWell
        {
            get
            {
                return dataInWell;
            }
            set
            {
                // One inner list of points per well. SetScatterData copies these list references
                // into Data.
                dataInWell = value;
            }
        }
        /// <summary>
        /// チャートに表示されるウエルの情報
        /// </summary>
        public ObservableCollection<List<ObjectData>> Data
        {
            get
            {
                return data;
            }
            set
            {
                // Rebuilt by SetScatterData and read through its backing field by UpdateScatter.
                data = value;
            }
        }
        /// <summary>
        /// チャートに表示されるウエルの情報(ハイライト用)
        /// </summary>
        public ObservableCollection<ObjectData> AllData
        {
            get
            {
                return allData;
            }
            set
            {
                // Normally cleared and refilled in place by UpdateScatter rather than replaced.
                // Its Count decides whether the OutstandChart methods treat this chart as a
                // scatter.
                allData = value;
                RaisePropertyChanged("AllData");
            }
        }
        /// <summary>
        /// StackedSeriesCollection
        /// </summary>
        public StackedSeriesCollection StackedSeriesCollection
        {
            get
            {
                return stackedSeriesCollection;
            }
            set
            {
                stackedSeriesCollection = value;
            }
        }

        /// <summary>
        /// StackedSeriesCollection作り版
        /// </summary>
        public List<HistFeature> TmpHistFeatures
        {
            get
            {
                return tmphistFeatures;
            }
            set
            {
                // Staging list for histogram bins. It is filled by SetHistogramViewModel and
                // copied into HistFeatures only when UpdateHistogram runs.
                tmphistFeatures = value;
            }
        }

        /// <summary>
        /// チャートに表示されるヒストグラムの情報
        /// </summary>
        public ObservableCollection<HistFeature> HistFeatures
        {
            get
            {
                return histFeatures;
            }
            set
            {

                // Published histogram bins. A non-empty HistFeatures with an empty AllData selects
                // the histogram path in OutstandChart.
                histFeatures = value;
                RaisePropertyChanged("HistFeatures");
            }
        }
        /// <summary>
        /// 目盛り線の大きさ調整する
        /// </summary>
        public double IntervalHistogramXAxis
        {
            get
            {
                return intervalHistogramXAxis;
            }
            set
            {
                // Derived from the bin count by integer division in SetHistogramViewModel: 50 bins
                // give 12, and 200 bins give 50.
                intervalHistogramXAxis = value;
                RaisePropertyChanged("IntervalHistogramXAxis");
            }
        }

        /// <summary>
        /// ドットの大きさ
        /// </summary>
        public int DotSize
        {
            get
            {
                return dotSize;
            }
            set
            {
                dotSize = value;
                RaisePropertyChanged("DotSize");
            }
        }
        //ウエルによって分けられている色
        public ObservableCollection<Color> Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
            }
        }
        //ウエルによって分けられている色を配列ヒストグラム等の色指定に使われる色
        public Color MaxColor
        {
            get
            {
                return maxColor;
            }
            set
            {
                maxColor = value;
                RaisePropertyChanged("MaxColor");
            }
        }
        //ChartConponentView(GridView)単色クラス
        public Brush Brush
        {
            get
            {
                return brush;
            }
            set
            {
                brush = value;
                RaisePropertyChanged("Brush");
            }
        }

        /// <summary>
        /// Histogram　Tickmarkつまみ(X)
        /// </summary>
        public TickmarkValues XTickmarkCollection
        {
            get
            {
                return xtickmarkCollection;
            }
            set
            {
                xtickmarkCollection = value;
                RaisePropertyChanged("XTickmarkCollection");
            }
        }
        /// <summary>
        /// Histogram　TickmarkつまみY
        /// </summary>
        public TickmarkValues YTickmarkCollection
        {
            get
            {
                return ytickmarkCollection;
            }
            set
            {
                ytickmarkCollection = value;
                RaisePropertyChanged("YTickmarkCollection");
            }
        }

        /// <summary>
        /// Columnに使われる。
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For Col 2, Row 1, RealCol 4 and RealRow 3 this returns
            // "Col=2,Row=1,RealCol=4,RealRow=3".
            return "Col=" + this.Col + ",Row=" + this.Row + ",RealCol=" + this.RealCol + ",RealRow=" + this.RealRow;
        }


        public void SetScatterData()
        {
            // Clearing first makes this a full replacement. The inner lists are added by
            // reference, so later edits to a DataInWell list show through Data, and each Add
            // raises its own collection-changed event. UpdateScatter has to follow for AllData to
            // match.
            Data.Clear();
            foreach (List<ObjectData> list in DataInWell)
            {
                Data.Add(list);
            }
        }

        public void SetHistogramViewModel(double minX, double maxX, int resolution)
        {

            // Any mode other than Linear takes the log path. That path needs minX and maxX above
            // zero, because Math.Log returns negative infinity for 0 and NaN for negative input.
            if (ScaleModeX == NumericScaleMode.Linear)
                SetHistogramViewModelLinear(minX, maxX, resolution);
            else
                SetHistogramViewModelLog(minX, maxX, resolution);
        }

        /// <summary>
        /// 指数でのデータを表示
        /// </summary>
        /// <param name="minX"></param>
        /// <param name="maxX"></param>
        /// <param name="resolution"></param>
        private void SetHistogramViewModelLog(double minX, double maxX, int resolution)
        {

            // The bin count is 200 / 2^resolution in integer division. Resolution 0 gives 200
            // bins, 2 gives 50, 3 gives 25, 4 gives 12 (200/16 truncated) and 7 gives 1, while 8
            // or more gives 0 bins and leaves both lists empty.
            int barNumber = (int)System.Math.Pow(2, resolution);
            // Bins have equal width in natural-log space. For minX 1, maxX 1000 and resolution 2
            // (50 bins), ratio is ln 1000 / 50 ≈ 0.138, so bin 0 runs from 1 to about 1.148. Its
            // middle is e^0.069 ≈ 1.072, the geometric centre of the bin, not the arithmetic one.
            double ratio = (double)(System.Math.Log(maxX) - System.Math.Log(minX)) / (200 / barNumber);
            // Integer arithmetic throughout, so 50 bins give an interval of 12, not 12.5.
            IntervalHistogramXAxis = ((200 / barNumber) / 4);

            // Both lists are cleared, but only TmpHistFeatures is refilled. HistFeatures stays
            // empty until UpdateHistogram copies the new bins over, so the histogram highlight
            // path finds no bins in between.
            TmpHistFeatures.Clear();
            HistFeatures.Clear();

            for (int i = 0; i < 200 / barNumber; i++)
            {
                HistFeature histFeature = new HistFeature()
                {
                    RangeMiddle = System.Math.Pow(System.Math.E, (System.Math.Log(minX) + ratio * (i + 0.5))),
                    RangeMin = System.Math.Pow(System.Math.E, (System.Math.Log(minX) + ratio * i)),
                    RangeMax = System.Math.Pow(System.Math.E, (System.Math.Log(minX) + ratio * (i + 1))),
                    AxisMax = maxX,
                    AxisMin = minX,
                    XCaptionName = XCaptionName
                };
                // AxisMin, AxisMax and XCaptionName are copied into each bin when it is built, so
                // changing XCaptionName later does not alter bins that already exist.
                TmpHistFeatures.Add(histFeature);
            }
        }

        /// <summary>
        /// 線形でのデータを表示
        /// </summary>
        /// <param name="minX"></param>
        /// <param name="maxX"></param>
        /// <param name="resolution"></param>
        private void SetHistogramViewModelLinear(double minX, double maxX, int resolution)
        {

            int barNumber = (int)System.Math.Pow(2, resolution);
            // Linear bins have equal width. For minX 0, maxX 100 and resolution 2 there are 50
            // bins of width 2: bin 0 spans 0 to 2 with middle 1, and bin 49 spans 98 to 100.
            double ratio = (double)(maxX - minX) / (200 / barNumber);
            IntervalHistogramXAxis = ((200 / barNumber) / 4);

            TmpHistFeatures.Clear();
            HistFeatures.Clear();

            for (int i = 0; i < 200 / barNumber; i++)
            {
                HistFeature histFeature = new HistFeature()
                {
                    RangeMiddle = minX + ratio * (i + 0.5),
                    RangeMin = minX + ratio * i,
                    RangeMax = minX + ratio * (i + 1),
                    AxisMax = maxX,
                    AxisMin = minX,
                    XCaptionName = XCaptionName
                };
                TmpHistFeatures.Add(histFeature);
            }
        }

        public void SetHistogramData(TableInfo selectedXColumnInfo)
        {
        }

        public void UpdateScatter()
        {
            // Rebuilds AllData as one flat list of every point from every well list in Data, in
            // well order.
            AllData.Clear();
            foreach (List<ObjectData> objectdatas in data)
            {
                foreach (ObjectData objectData in objectdatas)
                {
                    AllData.Add(objectData);
                }
            }
        }

        public void UpdateHistogram()
        {
            // Appends without clearing, so it relies on SetHistogramViewModel having emptied
            // HistFeatures. Calling it twice without a rebuild lists each bin twice.
            foreach (HistFeature Histfeature in TmpHistFeatures)
            {
                HistFeatures.Add(Histfeature);
            }
        }

        public void OutstandChart(int t, int col, int row, long uniqID)
        {
            // Looks the well up by its Column and Row in DataWellInfo and forwards its ID to the
            // overload below. A well has to exist at that position for its ID to be read.
            WellInfo wellInfo = DataWellInfo.Find(i => (i.Column == col) && (i.Row == row));
            OutstandChart(t, wellInfo.ID, uniqID);

        }

        public void OutstandChart(int t, int wellID, long uniqID)
        {
            // The lines are shown up front and hidden again only when a lookup below fails. When
            // both AllData and HistFeatures are empty, neither branch runs and the lines stay
            // Visible.
            HighlightVisibilityX = Visibility.Visible;
            HighlightVisibilityY = Visibility.Visible;
            // The scatter path is taken whenever AllData has points, whatever HistFeatures holds.
            if (AllData.Count != 0)
            {
                WellInfo wellInfo = this.DataWellInfo.Find(i => i.ID == wellID);
                // AllData is copied into a List so that List.Find can be used. A match needs both
                // the object ID (uniqID narrowed to int by the cast) and the well's ID.
                List<ObjectData> wellData = new List<ObjectData>();
                foreach (ObjectData item in AllData)
                    wellData.Add(item);
                var tmp = wellData.Find(i => i.ID == (int)uniqID && i.WellID == wellInfo.ID);

                // List.Find returns default(ObjectData) when nothing matches, so equality with
                // that value means the object is not plotted here. In that case the lines are
                // hidden and no highlight value changes.
                if (tmp.Equals(default(ObjectData)))
                {
                    HighlightVisibilityX = Visibility.Collapsed;
                    HighlightVisibilityY = Visibility.Collapsed;
                    return;
                }
                // Each stored value is cast to IConvertible before conversion, so the DataDic
                // entries under XMemberName and YMemberName must be of a type that implements it,
                // such as a numeric type or a string.
                HighlightValueX = ((IConvertible)tmp.DataDic[XMemberName]).ToDouble(null);
                HighlightValueY = ((IConvertible)tmp.DataDic[YMemberName]).ToDouble(null);
            }
            else if (HistFeatures.Count != 0)
            {
                // On the histogram path, the well's position in DataWellInfo selects the matching
                // per-well list inside each bin's Data. Only that well's objects are searched.
                int wellInfoIndex = DataWellInfo.FindIndex(i => (i.ID == wellID));
                WellInfo wellInfo = DataWellInfo.Find(i => (i.ID == wellID));
                List<HistFeature> Histfeatures = new List<HistFeature>();
                foreach (HistFeature item in HistFeatures)
                    Histfeatures.Add(item);
                // If no bin contains the cell, tmp is null and nothing is highlighted.
                var tmp = Histfeatures.Find(i => i.Data[wellInfoIndex].Exists(ii => ii.ID == (int)uniqID));
                if (tmp == null)
                {
                    HighlightVisibilityX = Visibility.Collapsed;
                    HighlightVisibilityY = Visibility.Collapsed;
                    return;
                }
                // The same search is repeated to get the bin's position, which is stored together
                // with the well position.
                IndexHistFeatureData = Histfeatures.FindIndex(i => i.Data[wellInfoIndex].Exists(ii => ii.ID == (int)uniqID));
                IndexWellInfo = wellInfoIndex;
                // 情報を作る
                MakeFieldIndex(tmp.Data[IndexWellInfo], wellInfo);
                // The matched bin's objects for this well are summarised by field index and sent
                // to ShowMultiCellSelectedInfomationPerWell. Strip 0 is then moved to span exactly
                // the bin, from RangeMin to RangeMax, and filled gray before the owner redraws it.
                // A null strip still leaves the summary sent.
                IGDataChart.Custom.Behaviors.InfoStrip info = GetInfoStrip(0);
                if (info != null)
                {
                    info.StartX = tmp.RangeMin;
                    info.EndX = tmp.RangeMax;
                    info.Fill = Brushes.Gray;
                    UpdateInfoStrip();
                }
            }
        }
        /// <summary>
        /// 視覚化
        /// </summary>
        /// <param name="t">表示方法</param>
        /// <param name="wellID">ウエルID</param>
        /// <param name="datas">選択されたデータ</param>
        public void OutstandChartScatter(int t, int? wellID, List<ObjectData> datas)
        {
            // Nothing happens unless the chart holds scatter points. In merge mode the selection
            // is grouped by well; otherwise it is grouped by field index within the single well
            // whose ID is wellID.
            if (AllData.Count != 0)
            {
                if (datas != null)
                {
                    if (GetMergeModeStatus())
                    {
                        MakeWellIndex(datas);
                    }
                    else
                    {
                        WellInfo wellInfo = DataWellInfo.Find(i => (i.ID == wellID));

                        // 情報を作る
                        MakeFieldIndex(datas, wellInfo);
                    }
                }
                else
                {
                    // With a null selection, an empty list goes to whichever summary callback
                    // matches the current mode.
                    if (GetMergeModeStatus())
                    {
                        ShowMultiCellSelectedInfomationWells(new List<WellIndexCounter>());
                    }
                    else
                    {
                        ShowMultiCellSelectedInfomationPerWell(new List<FieldIndexCounter>());
                    }
                }
            }
        }
        /// <summary>
        /// 視覚化
        /// </summary>
        /// <param name="t">表示方法</param>
        /// <param name="wellID">ウエルID</param>
        /// <param name="datas">選択されたデータ</param> 
        public void OutstandChartHistogram(int t, int? wellID, List<ObjectData> datas)
        {
            // Unlike OutstandChartScatter, this method takes the empty-summary branch when the
            // chart has no histogram bins, not when datas is null. With bins present, datas is
            // grouped exactly as passed.
            if (HistFeatures.Count != 0)
            {
                if (GetMergeModeStatus())
                {
                    MakeWellIndex(datas);
                }
                else
                {
                    WellInfo wellInfo = DataWellInfo.Find(i => (i.ID == wellID));

                    // 情報を作る
                    MakeFieldIndex(datas, wellInfo);
                }
            }
            else
            {
                if (GetMergeModeStatus())
                {
                    ShowMultiCellSelectedInfomationWells(new List<WellIndexCounter>());
                }
                else
                {
                    ShowMultiCellSelectedInfomationPerWell(new List<FieldIndexCounter>());
                }
            }
        }

        /// <summary>
        /// Receives the per-field summaries for one well. MakeFieldIndex and the selection methods
        /// invoke it directly, so it must be assigned before any of them reach that call.
        /// </summary>
        public Action<List<FieldIndexCounter>> ShowMultiCellSelectedInfomationPerWell { get; set; }

        /// <summary>
        /// Chooses between per-well grouping (merge mode) and per-field grouping within one well.
        /// It is queried on every scatter or histogram selection call, so it must be assigned
        /// beforehand.
        /// </summary>
        public Func<bool> GetMergeModeStatus { get; set; }

        /// <summary>
        /// Receives the per-well summaries built by MakeWellIndex, or an empty list when there is
        /// no selection.
        /// </summary>
        public Action<List<WellIndexCounter>> ShowMultiCellSelectedInfomationWells { get; set; }

        /// <summary>
        /// Hides both reference lines and makes strip 0 transparent rather than moving it. Unlike
        /// OutstandChart, this checks GetInfoStrip for null, so the lines can be hidden before the
        /// owner wires up the strip delegates.
        /// </summary>
        public void NotOutstandChart()
        {
            HighlightVisibilityX = System.Windows.Visibility.Collapsed;
            HighlightVisibilityY = System.Windows.Visibility.Collapsed;

            if (GetInfoStrip != null)
            {
                IGDataChart.Custom.Behaviors.InfoStrip info = GetInfoStrip(0);
                if (info != null)
                {
                    info.Fill = Brushes.Transparent;
                    UpdateInfoStrip();
                }

            }
        }
        /// <summary>
        /// Invoked after strip 0 has been changed, so the owner can redraw it.
        /// </summary>
        public Action UpdateInfoStrip { get; set; }
        /// <summary>
        /// Returns the info strip for an index. This class only ever asks for index 0, and a null
        /// result skips the strip changes.
        /// </summary>
        public Func<int, IGDataChart.Custom.Behaviors.InfoStrip> GetInfoStrip { get; set; }


        /// <summary>
        /// シングルセル用
        /// </summary>
        /// <param name="ojbectdatas"></param>
        /// <param name="wellInfo"></param>
        private void MakeFieldIndex(List<ObjectData> ojbectdatas, WellInfo wellInfo)
        {
            // Groups the selected objects by FieldIndex into one FieldIndexCounter per distinct
            // index, each holding its objects, their count and the shared well. For field indexes
            // 1, 1, 3 this yields two counters: index 1 with 2 objects and index 3 with 1. An
            // empty selection yields an empty list, which is still passed on.
            List<int> list = ojbectdatas.Select(item => item.FieldIndex).ToList();
            List<int> indexChecker = ojbectdatas.Select(item => item.FieldIndex).Distinct().ToList();

            List<FieldIndexCounter> counter = new List<FieldIndexCounter>();
            foreach (var item in indexChecker)
            {
                FieldIndexCounter check = new FieldIndexCounter();
                check.FIndex = item;
                check.Objectdatas = ojbectdatas.Where(item2 => item2.FieldIndex == item).ToList();
                // Counted from the parallel list of indexes, so for the same group it always
                // equals Objectdatas.Count.
                check.Count = list.Where(item2 => item2 == item).ToList().Count;
                check.WellInfo = wellInfo;
                counter.Add(check);
            }
            ShowMultiCellSelectedInfomationPerWell(counter);


        }
        /// <summary>
        /// マージモード用
        /// </summary>
        /// <param name="ojbectdatas"></param>
        private void MakeWellIndex(List<ObjectData> ojbectdatas)
        {


            // Same grouping as MakeFieldIndex, but keyed by WellID, with each well's Caption
            // copied into WellNumber.
            List<WellIndexCounter> counter = new List<WellIndexCounter>();
            //WellID検索グループ
            List<int> list = ojbectdatas.Select(item => item.WellID).ToList();
            //<重複分削除>WellID検索グループ
            List<int> indexChecker = ojbectdatas.Select(item => item.WellID).Distinct().ToList();

            foreach (var item in indexChecker)
            {
                WellIndexCounter check = new WellIndexCounter();
                // Single throws unless exactly one entry in DataWellInfo has this ID, so every
                // selected object's WellID must belong to exactly one listed well.
                WellInfo tmpWellinfo = DataWellInfo.Single(item2 => item2.ID == item);
                check.WellNumber = tmpWellinfo.Caption;

                check.WellInfo = tmpWellinfo;
                check.Objectdatas = ojbectdatas.Where(item2 => item2.WellID == item).ToList();
                check.Count = list.Where(item2 => item2 == item).ToList().Count;
                counter.Add(check);
            }
            ShowMultiCellSelectedInfomationWells(counter);
        }
    }
}
