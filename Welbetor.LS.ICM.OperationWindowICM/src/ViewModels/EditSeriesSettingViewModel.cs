using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Commands;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Series Data
    /// - Used in Editing Form
    /// </summary>
    public class EditSeriesSettingViewModel : GalaSoft.MvvmLight.ViewModelBase, IDisposable
    {
        #region Member Variables. --------------------------------------------
        /// <summary>
        /// Defaults to the application's main window when the instance is created, so construction
        /// must happen on the UI thread after Application.Current exists.
        /// </summary>
        private Window owner = System.Windows.Application.Current.MainWindow;

        /// <summary>
        /// sampling type.
        /// </summary>
        public enum SeriesSamplintType
        {
            /// <summary>
            /// Skip Sampling.
            /// </summary>
            Skip = 0,

            /// <summary>
            /// Total sampling.
            /// </summary>
            Total = 1,
        }

        /// <summary>
        /// Total Count
        /// </summary>
        private int totalCount = 0;

        /// <summary>
        /// First Value for IteratorRange
        /// </summary>
        private int firstValue;

        /// <summary>
        /// Last Value for IteratorRange
        /// </summary>
        private int lastValue;

        /// <summary>
        /// command for fiting range from first vlaute to last value.
        /// </summary>
        private DelegateCommand fitRangeFirstToLast;

        /// <summary>
        /// "Skip" of Sampling
        /// </summary>
        private int skipValue = 1;

        /// <summary>
        /// "Total" of Sampling
        /// </summary>
        private int totalSampledValue = 1;

        /// <summary>
        /// enable to use skip sampling. 
        /// </summary>
        private bool isSkipEnabled;

        /// <summary>
        /// manage using sampling or not.
        /// </summary>
        private bool isUsingSampling = false;

        /// <summary>
        /// enable to use total sampling.
        /// </summary>
        private bool isTotalEnalbed;

        /// <summary>
        /// using transfer or not.
        /// </summary>
        private bool isUsingSelectionDetail = false;

        /// <summary>
        /// current sampling type.
        /// </summary>
        private SeriesSamplintType samplingType;

        /// <summary>
        /// manage valid settings.
        /// </summary>
        private bool isValidSetting = false;

        /// <summary>
        /// count of un selected item.
        /// </summary>
        private int unSelectedCount;

        /// <summary>
        /// count of selected item.
        /// </summary>
        private int selectedCount;

        /// <summary>
        /// un selected list. 
        /// </summary>
        private ObservableCollection<SeriesListData> unSelectedList = new ObservableCollection<SeriesListData>();

        /// <summary>
        /// selected list.
        /// </summary>
        private ObservableCollection<SeriesListData> selectedList = new ObservableCollection<SeriesListData>();

        private DelegateCommand apply;
        private DelegateCommand add;
        private DelegateCommand remove;
        #endregion

        #region Constructor. -------------------------------------------------
        /// <summary>
        /// constructor.
        /// </summary>
        public EditSeriesSettingViewModel()
        {
            // The lists start empty, so the dialog opens with IsValidSetting false until something
            // is applied.
            CheckValidSetting();
        }
        #endregion

        #region Properties. --------------------------------------------------
        /// <summary>
        /// owner of this dialog.
        /// </summary>
        internal Window Owner { 
            get
            {
                return this.owner;
            }
            set
            {
                this.owner = value;
            }
        }

        /// <summary>
        /// coutn of series.
        /// </summary>
        public int TotalCount { 
            get
            {
                return this.totalCount;
            }
            set
            {
                this.totalCount = value;
                this.RaisePropertyChanged("TotalCount");
            }
        }

        /// <summary>
        /// first value for selecting range.
        /// </summary>
        public int FirstValue 
        { 
            get
            {
                return this.firstValue;
            }
            set
            {
                this.firstValue = value;
                this.RaisePropertyChanged("FirstValue");
            }
        }

        /// <summary>
        /// last value for selecting range.
        /// </summary>
        public int LastValue {        
            get
            {
                return this.lastValue;
            }
            set
            {
                this.lastValue = value;
                this.RaisePropertyChanged("LastValue");
            }
        }

        /// <summary>
        /// Fit the selecting range to first value and last value.
        /// </summary>
        public ICommand FitRangeFirstToLast
        {
            get
            {
                if (this.fitRangeFirstToLast == null)
                {
                    this.fitRangeFirstToLast = new DelegateCommand(
                        () => { this.FirstValue = 1; this.LastValue = this.TotalCount; },
                        () => true
                    );
                }
                return this.fitRangeFirstToLast;
            }
        }

        /// <summary>
        /// "Skip" of Sampling
        /// </summary>
        public int SkipValue
        {
            get
            {
                return this.skipValue;
            }
            set
            {
                this.skipValue = value;
                this.RaisePropertyChanged("SkipValue");
            }
        }

        /// <summary>
        /// "Total" of Sampling
        /// </summary>
        public int TotalSampledValue
        {
            get
            {
                return this.totalSampledValue;
            }
            set
            {
                this.totalSampledValue = value;
                this.RaisePropertyChanged("TotalSampledValue");
            }
        }

        /// <summary>
        /// enable to use skip sampling. 
        /// </summary>
        public bool IsSkipEnabled
        {
            get
            {
                return this.isSkipEnabled;
            }
            set
            {
                this.isSkipEnabled = value;
                this.RaisePropertyChanged("IsSkipEnabled");
            }
        }

        /// <summary>
        /// manage using sampling or not.
        /// </summary>
        public bool IsUsingSampling 
        { 
            get
            {
                return this.isUsingSampling;
            }
            set
            {
                this.isUsingSampling = value;
                this.RaisePropertyChanged("IsUsingSampling");
            }
        }

        /// <summary>
        /// enable to use total sampling.
        /// </summary>
        public bool IsTotalEnabled
        {
            get
            {
                return this.isTotalEnalbed;
            }
            set
            {
                this.isTotalEnalbed = value;
                this.RaisePropertyChanged("IsTotalEnabled");
            }
        }

        /// <summary>
        /// using transfer or not.
        /// </summary>
        public bool IsUsingSelectionDetail
        {
            get
            {
                return this.isUsingSelectionDetail;
            }
            set
            {
                this.isUsingSelectionDetail = value;
                this.RaisePropertyChanged("IsUsingSelectionDetail");
            }
        }

        /// <summary>
        /// current sampling type.
        /// </summary>
        public SeriesSamplintType SamplingType 
        { 
            get
            {
                return this.samplingType;
            }
            set
            {
                this.samplingType = value;
                this.RaisePropertyChanged("SamplingType");
            }
        }

        /// <summary>
        /// manage valid settings.
        /// </summary>
        public bool IsValidSetting 
        {
            get
            {
                return this.isValidSetting;
            }
            set
            {
                this.isValidSetting = value;
                this.RaisePropertyChanged("IsValidSetting");
            }
        }

        /// <summary>
        /// count of un selected item.
        /// </summary>
        public int UnSelectedCount 
        {
            get
            {
                return this.unSelectedCount;
            }
            set
            {
                this.unSelectedCount = value;
                this.RaisePropertyChanged("UnSelectedCount");
            }
        }

        /// <summary>
        /// count of selected item.
        /// </summary>
        public int SelectedCount 
        { 
            get
            {
                return this.selectedCount;
            }
            set
            {
                this.selectedCount = value;
                this.RaisePropertyChanged("SelectedCount");
            }
        }

        /// <summary>
        /// un selected list. 
        /// </summary>
        public ObservableCollection<SeriesListData> UnSelectedList { 
            get
            {
                return this.unSelectedList; 
            }
            set
            {
                // No change notification is raised here, so a replaced list does not reach
                // existing bindings.
                this.unSelectedList = value;
            }
                
        }

        /// <summary>
        /// selected list.
        /// </summary>
        public ObservableCollection<SeriesListData> SelectedList 
        { 
            get
            {
                return this.selectedList; 
            }
            set
            {
                this.selectedList = value;
            }
        }

        /// <summary>
        /// (Object for other component) selected data. 
        /// </summary>
        public int[] SelectedData
        {
            get
            {
                // Values are returned in SelectedList order, ascending after Apply or a move. The
                // array is a new one on each read.
                int[] selected = new int[this.SelectedList.Count()];
                for (int i = 0; i < selected.Length; i++)
                {
                    selected[i] = this.SelectedList[i].Value;
                }
                return selected;
            }
        }
        #endregion

        #region Methods. -----------------------------------------------------
        /// <summary>
        /// Apply setting from UI.
        /// </summary>
        public void ApplyFromCode()
        {
            // This runs the same path as the Apply command, using the current range and sampling
            // settings.
            this.Apply_Exec();
        }

        /// <summary>
        /// Command for 'Apply' setting.
        /// </summary>
        public ICommand Apply
        {
            get
            {
                if (this.apply == null)
                {
                    this.apply = new DelegateCommand(
                        this.Apply_Exec,
                        this.Apply_CanExecute
                    );
                }
                return this.apply;
            }
        }

        /// <summary>
        /// flag of can execute for 'Apply'.
        /// </summary>
        /// <returns>flag</returns>
        private bool Apply_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Range of iteration.
        /// </summary>
        private int Range { get => Math.Max(0, this.LastValue - this.FirstValue + 1); }

        /// <summary>
        /// Iterator.
        /// </summary>
        private IEnumerable<int> Iteration { get => Enumerable.Range(this.FirstValue, this.Range); }

        /// <summary>
        /// Apply setting from code
        /// </summary>
        /// <param name="selection">object selection</param>
        public void ApplyFromCode(IEnumerable<int> selection)
        {
            // Values in selection that are outside the current range still go into SelectedList,
            // because only iteration.Except(selection) is filtered against the range.
            this.UpdateSelectedList(this.Iteration, selection);
            this.UpdateListCount();
            this.CheckValidSetting();
        }

        /// <summary>
        /// command for apply setting.
        /// </summary>
        private void Apply_Exec()
        {
            // Without sampling, every value in the range is selected and UnSelectedList ends up
            // empty.
            IEnumerable<int> iteration = this.Iteration;
            IEnumerable<int> selection = iteration;
            if (this.IsUsingSampling) {
                List<int> tmpSelection = new List<int>();

                // Difference between LastValue and FirstValue. If it is below 1 (the range holds
                // one value or is empty), sampling produces only FirstValue, and the intersect
                // below drops FirstValue again when the range is empty.
                int lastSubValue = this.LastValue - this.FirstValue;
                if (lastSubValue < 1)
                {
                    // - LastValue < FirstValue
                    //  - no matter
                    tmpSelection.Add(this.FirstValue);
                }
                else
                {
                    switch (this.samplingType)
                    {
                        case SeriesSamplintType.Skip:
                            // A skip of N keeps one value and then passes over N values. Example:
                            // skip 2 from 1 to 10 gives 1, 4, 7, 10. A SkipValue of -1 or below
                            // is treated as a skip of 0, so the step is never below 1.
                            int skipStep = Math.Max(1, this.SkipValue + 1);
                            // The bound is inclusive, so LastValue is taken only when it falls on
                            // a step.
                            for (int i = this.FirstValue; i <= this.LastValue; i += skipStep)
                            {
                                tmpSelection.Add(i);
                            }
                            break;
                        case SeriesSamplintType.Total:
                            // max value < last_value -> last value , Check range of last sub value
                            int totalSampledCount = this.TotalSampledValue <= lastSubValue + 1 ? this.TotalSampledValue : lastSubValue + 1;
                            // The divisor is count - 1, so the first sample lands on FirstValue
                            // and the last on LastValue. A count of 0 or 1 uses divisor 1, which
                            // avoids dividing by zero. Example: 1..10 with 4 samples gives step 3,
                            // which yields 1, 4, 7, 10.
                            int divisor = totalSampledCount < 2 ? 1 : totalSampledCount - 1;
                            // The step is fractional when the span does not divide evenly.
                            // Example: 1..10 with 3 samples gives step 4.5, which yields 1, 5.5
                            // and 10, and 5.5 rounds to 6.
                            double step = (double)lastSubValue / divisor;
                            for (int i = 0; i < totalSampledCount; i++)
                            {
                                // round off without -0.
                                double resultValue = Math.Round(this.FirstValue + (step * i), 0, MidpointRounding.AwayFromZero);
                                // Clamping keeps rounded values inside FirstValue..LastValue, so
                                // no value is added that the range does not hold.
                                if (resultValue < this.FirstValue)
                                {
                                    resultValue = this.FirstValue;
                                } else if (resultValue > this.LastValue)
                                {
                                    resultValue = this.LastValue;
                                }
                                tmpSelection.Add((int)resultValue);

                            }
                            break;
                    }
                }

                // Intersect removes duplicates from tmpSelection and keeps the order of the
                // iteration. It also drops anything outside the range, such as FirstValue when
                // LastValue < FirstValue.
                selection = iteration.Intersect(tmpSelection);
            }

            this.UpdateSelectedList(iteration, selection);
            this.UpdateListCount();
            this.CheckValidSetting();
        }
        
        /// <summary>
        /// Update selected list.
        /// </summary>
        /// <param name="iteration">iterator to display.</param>
        /// <param name="selection">object selection.</param>
        private void UpdateSelectedList(IEnumerable<int> iteration, IEnumerable<int> selection)
        {
            // The same collection instances are cleared and refilled rather than replaced, because
            // the list setters raise no change notification and a bound view only sees changes
            // made through the collection.
            this.UnSelectedList.Clear();
            this.SelectedList.Clear();
            // Except returns distinct values not present in selection. It is enumerated after both
            // lists are cleared, with selection read again at that point.
            IEnumerable<int> newUnSelectedValue = iteration.Except(selection);
            // Duplicate values in selection become duplicate entries, because the items are added
            // as given and are not made distinct.
            foreach (int value in selection)
            {
                // Entries always start unchecked. Focusable follows IsUsingSelectionDetail at
                // build time, so changing that flag later does not update existing entries.
                SeriesListData selected = new SeriesListData()
                {
                    Value = value,
                    IsSelected = false,
                    Focusable = this.IsUsingSelectionDetail
                };
                this.SelectedList.Add(selected);
            }
            foreach (int value in newUnSelectedValue)
            {
                SeriesListData unSelected = new SeriesListData()
                {
                    Value = value,
                    IsSelected = false,
                    Focusable = this.IsUsingSelectionDetail
                };
                this.UnSelectedList.Add(unSelected);
            }
        }

        /// <summary>
        /// Update item count.
        /// </summary>
        private void UpdateListCount()
        {
            this.UnSelectedCount = this.UnSelectedList.Count();
            this.SelectedCount = this.SelectedList.Count();
        }
        
        /// <summary>
        /// Check valid setting.
        /// </summary>
        private void CheckValidSetting()
        {
            // The setting is valid only when at least one series is selected.
            this.IsValidSetting = (this.SelectedList.Count() > 0);
        }

        /// <summary>
        /// Command for 'adding'.
        /// </summary>
        public ICommand Add 
        { 
            get
            {
                if (this.add == null)
                {
                    this.add = new DelegateCommand(
                        this.Add_Exec,
                        this.Add_CanExecute
                    );
                }
                return this.add;
            }
        }

        /// <summary>
        /// flag of can execute for 'Add'.
        /// </summary>
        /// <returns>flag</returns>
        private bool Add_CanExecute()
        {
            // Moving single entries is allowed only when detail selection is on. CanExecute is not
            // re-queried when the flag changes, so it depends on how DelegateCommand requery is
            // raised.
            return this.IsUsingSelectionDetail;
        }

        /// <summary>
        /// command for add.
        /// </summary>
        private void Add_Exec()
        {
            this.MoveItem(this.UnSelectedList, this.SelectedList);
        }

        /// <summary>
        /// Command for 'removing'.
        /// </summary>
        public ICommand Remove
        { 
            get
            {
                if (this.remove == null)
                {
                    this.remove = new DelegateCommand(
                        this.Remove_Exec,
                        this.Remove_CanExecute
                    );
                }
                return this.remove;
            }
        }

        /// <summary>
        /// flag of can execute for 'Remove'.
        /// </summary>
        /// <returns>flag</returns>
        private bool Remove_CanExecute()
        {
            return this.IsUsingSelectionDetail;
        }

        /// <summary>
        /// command for remove.
        /// </summary>
        private void Remove_Exec()
        {
            this.MoveItem(this.SelectedList, this.UnSelectedList);
        }
        
        /// <summary>
        /// Move item from one collection to another.
        /// </summary>
        /// <param name="src">source collection</param>
        /// <param name="dst">destination collection</param>
        private void MoveItem(ObservableCollection<SeriesListData> src, ObservableCollection<SeriesListData> dst)
        {
            // Both lists are rebuilt from plain values, so the checked flags are reset and both
            // sides end up in ascending order.
            List<int> srcOrg = src.Select(a => a.Value).ToList();
            List<int> dstOrg = dst.Select(a => a.Value).ToList();
            // Only entries whose IsSelected is true move. Entries that are null or false stay in
            // the source list.
            List<int> moveValues = src.Where(a => a.IsSelected.HasValue && a.IsSelected.Value).Select(a => a.Value).ToList();
            // Except also collapses duplicate values within the source, while AddRange below keeps
            // any duplicates it adds to the destination.
            var newSrcValue = srcOrg.Except(moveValues).OrderBy(a => a);
            dstOrg.AddRange(moveValues);
            var newDstValue = dstOrg.OrderBy(a => a);
            // Both lists are cleared only after newSrcValue and newDstValue are built from the
            // copied lists. Those queries are lazy, so they must not read src or dst after the
            // clear.
            src.Clear();
            dst.Clear();
            foreach (int value in newSrcValue)
            {
                SeriesListData unSelected = new SeriesListData()
                {
                    Value = value,
                    IsSelected = false,
                    Focusable = this.IsUsingSelectionDetail
                };
                src.Add(unSelected);
            }
            foreach (int value in newDstValue)
            {
                SeriesListData unSelected = new SeriesListData()
                {
                    Value = value,
                    IsSelected = false,
                    Focusable = this.IsUsingSelectionDetail
                };
                dst.Add(unSelected);
            }
            // Counts and validity are refreshed here because moving entries can empty
            // SelectedList.
            this.UpdateListCount();
            this.CheckValidSetting();
        }

        #endregion

        #region Dispose logic. -----------------------------------------------
        public void Dispose()
        {
            // Only the owner reference is released. The lists and commands are kept as they are.
            this.owner = null;
        }
        #endregion
    }

    /// <summary>
    /// Data for CheckBox List
    /// </summary>
    public class SeriesListData
    {
        /// <summary>
        /// value of series.
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// flag of selected or not.
        /// </summary>
        public bool? IsSelected { get; set; }

        /// <summary>
        /// flag whether to Focus or Not.
        /// </summary>
        public bool? Focusable { get; set; }
    }
}
