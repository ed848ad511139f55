/*
 * Holds the state behind the gate scatter chart: selectable X and Y columns read from a feature
 * database, binding paths for the plotted values, dot size and heat colors, and the quad gate kept
 * in the measurement protocol's gate analysis protocol. Selecting a column or a different parent
 * gate calls DataBaseAccess, which clears the chart components, fetches well keys and then invokes
 * the AddPoint callback registered by the view. The view calls CheakAndAddQuadGate and
 * SetValueToQuadScatterGateSetting as the gate crosshair is placed or dragged. Two events tell
 * listeners when the gate list or its values change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Analysis;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// ゲート用チャート
    /// </summary>
    public class GateChartScatterViewModel : ViewModelBase
    {
        private List<ColumnInfo> xColumnsList = new List<ColumnInfo>();
        private List<ColumnInfo> yColumnsList = new List<ColumnInfo>();
        private ColumnInfo selectedXColumnInfo;
        private ColumnInfo selectedYColumnInfo;

        public MeasurementProtocol MeasurementProtocol { get; set; }
        /// <summary>
        /// Null while MeasurementProtocol is unset, which in turn makes GateSettingNameList null.
        /// </summary>
        public GateAnalysisProtocol GateAnalysisProtocol
        {
            get
            {
                if (MeasurementProtocol == null)
                {
                    return null;
                }
                else
                {
                    return MeasurementProtocol.GateAnalysisProtocol;
                }
            }
        }
        /// <summary>
        /// Gives the same List instance to both axes. Without a FeatureDataBase both lists stay as
        /// they are.
        /// </summary>
        public void InitializeColumnList()
        {
            if (FeatureDataBase != null)
            {
                var tmpList = FeatureDataBase.GetColumnInfo("CellObjectData", true);
                XColumnsList = tmpList;
                YColumnsList = tmpList;
            }
        }

        public List<ColumnInfo> XColumnsList
        {
            get
            {
                return xColumnsList;
            }
            set
            {
                xColumnsList = value;
                RaisePropertyChanged("XColumnsList");
            }
        }
        public List<ColumnInfo> YColumnsList
        {
            get
            {
                return yColumnsList;
            }
            set
            {
                yColumnsList = value;
                RaisePropertyChanged("YColumnsList");
            }
        }

        public ColumnInfo SelectedXColumnInfo
        {
            get
            {
                return selectedXColumnInfo;
            }
            set
            {
                selectedXColumnInfo = value;
                // Builds an indexer path, for example DataDic[Area] for a column named Area, which
                // the series bindings use as a member path. Assigning null throws
                // NullReferenceException after the field has already been set.
                XValuePath = @"DataDic[" + value.Name + "]";
                // Every selection change runs a full DataBaseAccess, so GetWellKeysFunc and
                // AddPoint must already be set.
                DataBaseAccess();
                RaisePropertyChanged("SelectedXColumnInfo");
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
                YValuePath = @"DataDic[" + value.Name + "]";
                DataBaseAccess();
                RaisePropertyChanged("SelectedYColumnInfo");
            }
        }


        /// <summary>
        /// Set by the view when it receives this object as DataContext; DataBaseAccess calls it to
        /// rebuild the chart series.
        /// </summary>
        public Action<GateChartScatterViewModel> AddPoint
        {
            get; set;
        }
        /// <summary>
        /// AxeSizeを保持(X軸)
        /// </summary>
        public double AxeWidth
        {
            get; set;
        }
        /// <summary>
        /// AxeSizeを保持(Y軸)
        /// </summary>
        public double AxeHeight
        {
            get; set;
        }
        /// <summary>
        /// LabelSizeを保持(X軸)
        /// </summary>
        public double LabelWidth
        {
            get; set;
        }
        /// <summary>
        /// Label数値を保持(Y軸)
        /// </summary>
        public double LabelHeight
        {
            get; set;
        }
        public double MinX
        {
            get; set;
        }
        public double MinY
        {
            get; set;
        }
        public double MaxX
        {
            get; set;
        }
        public double MaxY
        {
            get; set;
        }

        /// <summary>
        /// Default path used until a column is selected; the view overwrites it from the first
        /// chart component whenever series are rebuilt.
        /// </summary>
        string xValuePath = "DataDic[NucleiMeanIntensityCH2]";

        /// <summary>
        /// Graphデータのバインド(X軸用)
        /// </summary>
        public string XValuePath
        {
            get { return xValuePath; }
            set
            {
                xValuePath = value;
                RaisePropertyChanged("XValuePath");

            }
        }

        string yValuePath = "DataDic[CytoMeanIntensityCH2]";

        /// <summary>
        /// Graphデータのバインド(Y軸用)
        /// </summary>
        public string YValuePath
        {
            get { return yValuePath; }
            set
            {
                yValuePath = value;
                RaisePropertyChanged("YValuePath");

            }
        }

        /// <summary>
        /// 描画dotサイズを保持
        /// </summary>
        int dotSize = 3;
        /// <summary>
        /// 描画dotサイズの設定
        /// </summary>
        public int DotSize
        {
            get { return dotSize; }
            set
            {
                dotSize = value;
                RaisePropertyChanged("DotSize");
            }
        }

        /// <summary>
        /// Minカラーを保持
        /// </summary>
        Color minColor = Colors.Black;

        /// <summary>
        /// Minカラーの設定
        /// </summary>
        public Color MinColor
        {
            get { return minColor; }
            set
            {
                minColor = value;
                RaisePropertyChanged("MinColor");
            }
        }
        /// <summary>
        /// Maxカラーを保持
        /// </summary>
        Color maxColor = Colors.Blue;
        /// <summary>
        /// Maxカラーの設定
        /// </summary>
        public Color MaxColor
        {
            get { return maxColor; }
            set
            {
                maxColor = value;
                RaisePropertyChanged("MaxColor");
            }
        }

        public FeatureDB FeatureDataBase
        {
            get; set;
        }
        public Func<List<WellKey>> GetWellKeysFunc { get; set; }
        /// <summary>
        /// The view reads these components in AddPoist to create one series each. Replacing the
        /// collection through the setter raises no change notification.
        /// </summary>
        ObservableCollection<ChartConponentViewModel> chartConponentVMs = new ObservableCollection<ChartConponentViewModel>();
        /// <summary>
        /// Palette filled in the constructor with eight colors whose alpha is 255.
        /// </summary>
        List<Color> minColorDic;
        public List<Color> MinColorDic
        {
            get
            {
                return minColorDic;
            }
            set
            {
                minColorDic = value;
            }
        }

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check even
        /// when nothing has subscribed.
        /// </summary>
        public event EventHandler GateTableChanged = (sender, arg) => { };
        public event EventHandler GateTableValueChanged = (sender, arg) => { };

        public GateChartScatterViewModel()
        {
            minColorDic = new List<Color>();
            minColorDic.Add(new Color() { A = 255, B = 70, G = 150, R = 247 });
            minColorDic.Add(new Color() { A = 255, B = 198, G = 172, R = 75 });
            minColorDic.Add(new Color() { A = 255, B = 162, G = 100, R = 128 });
            minColorDic.Add(new Color() { A = 255, B = 89, G = 187, R = 155 });
            minColorDic.Add(new Color() { A = 255, B = 77, G = 80, R = 192 });
            minColorDic.Add(new Color() { A = 255, B = 189, G = 138, R = 79 });
            minColorDic.Add(new Color() { A = 255, B = 70, G = 150, R = 247 });
            minColorDic.Add(new Color() { A = 255, B = 72, G = 128, R = 127 });
        }

        public ObservableCollection<ChartConponentViewModel> ChartConponentVMs
        {
            get
            {
                return chartConponentVMs;
            }
            set
            {
                chartConponentVMs = value;
            }
        }
        /// <summary>
        /// ComboBoxのbinding用
        /// </summary>
        public List<string> GateSettingNameList
        {
            get
            {
                if (GateAnalysisProtocol == null)
                {
                    return null;
                }
                else
                {
                    return GateAnalysisProtocol.GetGateNameList();
                }
            }
        }

        string selectedParentGateName;
        /// <summary>
        /// ゲートゲートの親の名前(ComboBox)
        /// </summary>
        public string SelectedParentGateName
        {
            get
            {
                return selectedParentGateName;
            }

            set
            {
                // Only a different name reloads data, so reselecting the same gate does not
                // rebuild the chart.
                if (selectedParentGateName != value)
                {
                    selectedParentGateName = value;
                    DataBaseAccess();
                    RaisePropertyChanged("SelectedParentGateName");
                }
            }
        }

        public QuadScatterGateSetting CurrentQuadScatterGateSetting { get; set; }

        /// <summary>
        /// Clears the components before fetching well keys, so the callback sees only components
        /// added after the clear. Calling it while GetWellKeysFunc or AddPoint is unset throws
        /// NullReferenceException.
        /// </summary>
        public void DataBaseAccess()
        {
            this.ChartConponentVMs.Clear();
            var rows = GetWellKeysFunc();
            foreach (var item in rows)
            {

            }
            AddPoint(this);
        }


        /// <summary>
        /// Looks for a quad gate whose input is ALL. If none exists, it creates one named A with
        /// outputs A1 to A4, makes it current, adds it to the protocol, and raises GateTableChanged
        /// and a GateSettingNameList refresh. It returns true only when a gate was added and
        /// otherwise leaves CurrentQuadScatterGateSetting as it was. SingleOrDefault throws if more
        /// than one such gate exists.
        /// </summary>
        public bool CheakAndAddQuadGate()
        {
            bool retval = false;
            var parentName = "ALL";

            if (GateAnalysisProtocol.GateSettingList.Where(item => item.InputName == parentName && item is QuadScatterGateSetting).SingleOrDefault() == null)
            {
                CurrentQuadScatterGateSetting = new QuadScatterGateSetting { Name = "A", InputName = "ALL", OutputNames = new List<string> { "A1", "A2", "A3", "A4" } };
                GateAnalysisProtocol.GateSettingList.Add(CurrentQuadScatterGateSetting);
                retval = true;

                GateTableChanged(this, EventArgs.Empty);
                RaisePropertyChanged("GateSettingNameList");
            }

            return retval;
        }

        /// <summary>
        /// Requires CurrentQuadScatterGateSetting to be set; CheakAndAddQuadGate does that on first
        /// use. Only xValue and yValue are stored before GateTableValueChanged is raised.
        /// </summary>
        public void SetValueToQuadScatterGateSetting(string xAxis, string yAxis, decimal xValue, decimal yValue)
        {
            CurrentQuadScatterGateSetting.XValue = xValue;
            CurrentQuadScatterGateSetting.YValue = yValue;

            GateTableValueChanged(this, EventArgs.Empty);
        }

        public void AddRectangleGate()
        {

        }

    }
}
