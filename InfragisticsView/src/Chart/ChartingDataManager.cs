/*
 * Holds data for charts: histogram bins with axis and range bounds plus grouped ObjectData lists,
 * pie slices with a label, a count and attached objects, and per-field and per-well counters.
 * FeatureDBInWellDataManaeger caches one well's ObjectData per column, row and source name for a
 * single time point, and it reads from FeatureDB only when the cache has no entry. Its cache is
 * dropped whenever a call names a different time point than the last one, so alternating between
 * two time points refetches every time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using Welbetor.LS.ICM.Analysis.DBManager;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// ヒストグラムチャート用データ
    /// </summary>
    public class HistFeature : ViewModelBase
    {
        private double axisMax;

        /// <summary>
        /// The HistFeature setters only assign and raise no notification, so a caller that changes
        /// a bound value must call OnPropertyChanged itself.
        /// </summary>
        public double AxisMax
        {
            get { return axisMax; }
            set { axisMax = value; }
        }

        private double axisMin;

        public double AxisMin
        {
            get { return axisMin; }
            set { axisMin = value; }
        }

        private double rangeMiddle;

        public double RangeMiddle
        {
            get { return rangeMiddle; }
            set { rangeMiddle = value; }
        }
        private double rangeMin;

        public double RangeMin
        {
            get { return rangeMin; }
            set { rangeMin = value; }
        }
        private double rangeMax;

        public double RangeMax
        {
            get { return rangeMax; }
            set { rangeMax = value; }
        }
        private int count;

        public int Count
        {
            get { return count; }
            set { count = value; }
        }

        private string xCaptionName;

        public string XCaptionName
        {
            get { return xCaptionName; }
            set { xCaptionName = value; }
        }

        #region IDB_ObjectData_1124_ADD_START
        private System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List <ObjectData>> data = new System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List<ObjectData>>();
        public System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.List<ObjectData>> Data
        {
            get { return data; }
            set { data = value; }
        }
        #endregion IDB_ObjectData_1124_ADD_END

        #region OVERRIDE_PUBLIC_METHOD
        public override string ToString()
        {
            // For RangeMiddle 2.5 and Count 3 this gives "RangeMiddle=2.5,Count=3"; the double is
            // formatted with the current culture, so some cultures write "2,5".
            return "RangeMiddle=" + RangeMiddle + "," + "Count=" + Count;
        }
        #endregion OVERRIDE_PUBLIC_METHOD

        #region PUBLIC_METHOD
        /// <summary>
        /// Background threads hand the notification to the UI dispatcher and wait until it has run.
        /// The UI thread, other foreground threads and code running with no WPF Application raise
        /// it directly on the calling thread.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if ((System.Windows.Application.Current != null) && (System.Threading.Thread.CurrentThread.IsBackground))
            {
                Action doAction = delegate () { RaisePropertyChanged(name); };
                System.Windows.Application.Current.Dispatcher.Invoke(doAction);
            }
            else
            {
                RaisePropertyChanged(name);
            }
        }

        #endregion
    }

    /// <summary>
    /// 円グラフ用クラス
    /// </summary>
    public class PieFeature
    {
        private string label;
        public string Label
        {
            get { return label; }
            set { label = value; }
        }
        private int count;
        public int Count
        {
            get { return count; }
            set { count = value; }
        }
        /// <summary>
        /// Datas starts as an empty list, so a slice never holds a null list unless a caller
        /// assigns one.
        /// </summary>
        private List<object> datas = new List<object>();
        public List<object> Datas
        {
            get { return datas; }
            set { datas = value; }
        }
    }

    #region InWellDataManeger
    public class FieldIndexCounter : ViewModelBase
    {
        #region CONTRUCTOR
        public FieldIndexCounter()
        {
            // Objectdatas starts as an empty list so that callers can add to it at once.
            Objectdatas = new List<ObjectData>();
        }
        #endregion

        #region PROPERRTY

        /// <summary>
        /// WellInfo and Objectdatas raise no change notification when replaced.
        /// </summary>
        private WellInfo wellInfo;
        public WellInfo WellInfo
        {
            get { return wellInfo; }
            set { wellInfo = value; }
        }
        private int fIndex;
        public int FIndex
        {
            get { return fIndex; }
            // FIndex and Count notify on the calling thread, with no dispatcher marshalling,
            // unlike HistFeature.OnPropertyChanged.
            set { fIndex = value; RaisePropertyChanged("FIndex"); }
        }
        private int count;
        public int Count
        {
            get { return count; }
            set { count = value; RaisePropertyChanged("Count"); }
        }
        private List<ObjectData> objectdata;
        public List<ObjectData> Objectdatas
        {
            get { return objectdata; }
            set { objectdata = value; }
        }
        #endregion
    }
    public class WellIndexCounter : ViewModelBase
    {
        #region CONTRUCTOR
        public WellIndexCounter()
        {
            Objectdatas = new List<ObjectData>();
        }
        #endregion

        #region PROPERRTY

        private WellInfo wellInfo;
        public WellInfo WellInfo
        {
            get { return wellInfo; }
            set { wellInfo = value; }
        }

        private string wellNumber;
        public string WellNumber
        {
            get { return wellNumber; }
            set { wellNumber = value; RaisePropertyChanged("WellNumber"); }
        }
        private int count;
        public int Count
        {
            get { return count; }
            set { count = value; RaisePropertyChanged("Count"); }
        }
        private List<ObjectData> objectdata;
        public List<ObjectData> Objectdatas
        {
            get { return objectdata; }
            set { objectdata = value; }
        }
        #endregion
    }
    #endregion

    #region Chartì¸észTBLÉwÉbÉ_ÅAFEATUREDBÉXÉLÉÑÉbÉVÉÖäËóp
    /// <summary>
    /// Ç†ÇÈÉEÉFÉãÇÃFeatureDBÉfÅ[É^ÇïîÇ≈éÊìæÇ∑ÇÈ
    /// </summary>
    public class FeatureDBInWellDataManaeger
    {
        private Dictionary<Tuple<int, int, string>, List<ObjectData>> datasDic = new Dictionary<Tuple<int, int, string>, List<ObjectData>>();
        /// <summary>
        /// This starts at 0 while the dictionary starts empty, so a first Clear(0) that skips the
        /// reset loses nothing.
        /// </summary>
        private int timePoint;
        public void Clear()
        {
            // Setting -1 makes the next Clear(t) for any other t reset the stored time point.
            timePoint = -1;
            datasDic.Clear();
        }
        public void Clear(int t)
        {

            // The cache is kept only while the same time point is requested; any new t empties it.
            if (t != timePoint)
            {
                timePoint = t;
                datasDic.Clear();
            }
        }

        /// <summary>
        /// îÕàÕìÃé˚ÇﬂÇÈCellÇÃì‡óeÇéÊìæ
        /// Dictionary<Tuple<int, int, string>, List<ObjectData>>ÇÃFeatureDBAccessÇç°å„Ç…å∏ÇÁÇ∑ÅB
        /// ÇÕÇ∂ÇﬂÇ…TimePointÇí La âîÕàÕÇ©ÇÁTimePointÇï™ó£ÇµÇΩÇ™ÇªÇ±ÇÕìÒìxÇ∆íÀÇÍÇ»Ç¢Ç±Ç∆Ç…Ç∑ÇÈÅB
        /// </summary>
        public List<ObjectData> GetObjectDataInWell(FeatureDB fDB, TableInfo tbInfo, int row, int col, int t)
        {
            // This runs first, so that a hit can only return data fetched for time point t.
            Clear(t);
            // Tuple compares by value, with the column first: row 2, column 5 and source "A" give
            // the key (5, 2, "A").
            Tuple<int, int, string> key = new Tuple<int, int, string>(col, row, tbInfo.SourceName);
            if ((datasDic.ContainsKey(key)) && (datasDic[key] != null))
            {
                return datasDic[key];
            }
            // On a miss the database is queried with the column before the row, the same order as
            // the key.
            List<ObjectData> datas = fDB.SelectObjectInWell(tbInfo.SourceName, 1, col, row, t);
            if (datas == null)
            {
                // A null result is not cached, so the next request for the same well queries the
                // database again.
                return null;
            }

            // Only non-null lists are stored, so reaching this line means the key is absent and
            // Add cannot throw on a duplicate.
            datasDic.Add(key, datas);
            // The cached list itself is returned, so changes a caller makes to it appear in later
            // calls for the same well and time point.
            return datasDic[key];
        }
    }

    #endregion
}
