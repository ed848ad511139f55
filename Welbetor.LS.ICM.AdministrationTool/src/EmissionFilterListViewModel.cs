/*
 * Builds the emission filter rows for one filter wheel from the equipment configuration, one row
 * per slot up to the machine's maximum. It also keeps a shared catalog of selectable filters in
 * step, flags duplicate filter names, and turns the enabled rows back into a filter list.
 * InitializeEmissionFilter must run first, because it stores the wheel index, slot count, defaults
 * and catalog. SetEmissionFilter, the default reset and the editor dialog all reuse those values.
 * Every rebuild assigns a fresh list through EmissionFilters, whose setter moves the ChangeItem
 * subscriptions and revalidates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 透過フィルタリストのViewModelのクラス
    /// </summary>
    public class EmissionFilterListViewModel : ViewModelBase
    {
        /// <summary>
        /// 透過フィルタ番号
        /// </summary>
        private int filterIndex = 1;
        /// <summary>
        /// 最大作成数
        /// </summary>
        private int maxFilters;
        /// <summary>
        /// デフォルト透過フィルタ
        /// </summary>
        private IEnumerable<EmissionFilter> defaultEmissionFilter;
        #region プロパティ

        /// <summary>
        /// 透過フィルタ一覧
        /// </summary>
        private ObservableCollection<EmissionFilterViewModel> emissionFilters = new ObservableCollection<EmissionFilterViewModel>();

        /// <summary>
        /// 透過フィルタ一覧
        /// </summary>
        public ObservableCollection<EmissionFilterViewModel> EmissionFilters
        {
            get { return emissionFilters; }
            // Validation is detached from the old rows and attached to the new ones, so a row of a
            // discarded list can no longer change IsValid. Only the current rows trigger
            // validation.
            set
            {
                // 変更前の一覧のイベントを解除する
                if (emissionFilters != null)
                {
                    foreach (var item in emissionFilters)
                    {
                        item.ChangeItem -= Validation;
                    }
                }

                emissionFilters = value;

                // 変更後の一覧のイベントを登録する
                if (emissionFilters != null)
                {
                    foreach (var item in emissionFilters)
                    {
                        item.ChangeItem += Validation;
                    }
                }
                // The new list is validated at once, so IsValid and each row's IsValid are correct
                // before the user changes anything.
                Validation();
                RaisePropertyChanged("EmissionFilters");
            }
        }

        /// <summary>
        /// This is the catalog that InitializeEmissionFilter receives and that every row copies its
        /// choices from. It is changed in place by SyncSelectableEmissionFilterList and replaced by
        /// the editor dialog.
        /// </summary>
        private SelectableEmissionFilterList selectableEmissionFilterList;
        /// <summary>
        /// 選択可能透過フィルタリスト
        /// </summary>
        public SelectableEmissionFilterList SelectableEmissionFilterList
        {
            get
            {
                return selectableEmissionFilterList;
            }
            set
            {
                // Unlike the other setters, this one raises no PropertyChanged, so bindings are
                // not told when the catalog object is swapped.
                selectableEmissionFilterList = value;
            }
        }

        private bool isValid;
        /// <summary>
        /// 値が正しいかどうか
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValid;
            }
            set
            {
                isValid = value;
                RaisePropertyChanged("IsValid");
            }
        }

        private bool isMaintenanceMode;
        /// <summary>
        /// メンテナンスモード機能
        /// </summary>
        public bool IsMaintenanceMode
        {
            get
            {
                return isMaintenanceMode;
            }
            set
            {
                isMaintenanceMode = value;
                RaisePropertyChanged("IsMaintenanceMode");
            }
        }
        #endregion
        #region メソッド
        /// <summary>
        /// 機器設定から透過フィルタを初期化する
        /// </summary>
        /// <param name="econfig">機器設定</param>
        /// <param name="filterIndex">透過フィルタ番号</param>
        public void InitializeEmissionFilter(EquipmentConfiguration econfig, int filterIndex, int maxFilters, IEnumerable<EmissionFilter> defaultEmissionFilter, SelectableEmissionFilterList selectableEmissionFilterList)
        {
            // These stored values are reused by every later rebuild, including
            // SetDefaultEmissionFilter and ShowEmissionFilterListEditor. econfig must be non-null.
            this.filterIndex = filterIndex;
            this.maxFilters = maxFilters;
            this.defaultEmissionFilter = defaultEmissionFilter;
            this.selectableEmissionFilterList = selectableEmissionFilterList;
            SetEmissionFilter(econfig.EmissionFilters);
        }

        /// <summary>
        /// 透過フィルタ情報から　Viewmodelの透過フィルタのリストを作成する
        /// 
        /// 透過フィルタ情報から現在の透過フィルタ一覧(この画面にしか表示していない透過フィルタ一覧)を作成する
        /// 
        /// </summary>
        /// <param name="sourceFilter">透過フィルターオブジェクト</param>
        private void SetEmissionFilter(IEnumerable<EmissionFilter> sourceFilter)
        {
            // The catalog is synced before any row is built, because each row copies the catalog
            // into its own list when it is constructed. Afterwards every source filter has an
            // equal catalog entry, so the IndexOf lookup below can find it.
            SyncSelectableEmissionFilterList(sourceFilter);

            var emissionFilters = new ObservableCollection<EmissionFilterViewModel>();
            // Each slot from position 1 to maxFilters starts as a row whose selection is the
            // nothing entry. With maxFilters 0 the list stays empty.
            for (var i = 0; i < maxFilters; i++)
            {
                var emissionFilter = new EmissionFilterViewModel(selectableEmissionFilterList, filterIndex, i + 1);
                emissionFilters.Add(emissionFilter);
            }
            // Only entries for this wheel are placed. With maxFilters 6, an entry at position 7
            // gives index 6, and the check 6 > 6 fails, so it is dropped. If two entries share a
            // position, the later one wins.
            foreach (var item in sourceFilter)
            {
                if (item.FilterWheelIndex == filterIndex)
                {
                    var position = item.FilterWheelPosition - 1;
                    if (emissionFilters.Count > position)
                    {
                        // The equal catalog instance is looked up and selected, rather than a new
                        // object. That instance is the one present in the row's SelectableList, so
                        // the selection matches an item the view can display.
                        var index = selectableEmissionFilterList.EmissionFilterList.IndexOf(EmissionFilterBase.FromEmissionFilter(item));
                        emissionFilters[position].SelectedItem = selectableEmissionFilterList.EmissionFilterList[index];
                    }
                }
            }
            // Assigning through the property, not the field, rewires ChangeItem and runs
            // Validation on the new rows.
            EmissionFilters = emissionFilters;
        }

        /// <summary>
        /// デフォルト透過フィルタを設定する
        /// </summary>
        private void SetDefaultEmissionFilter()
        {
            // The defaults go through the same path as the configuration, so they are also merged
            // into the catalog before the rows are rebuilt.
            SetEmissionFilter(defaultEmissionFilter);
        }

        /// <summary>
        /// 選択可能透過フィルタリストを同期する
        /// </summary>
        /// <param name="emissionFilters">透過フィルタ情報</param>
        private void SyncSelectableEmissionFilterList(IEnumerable<EmissionFilter> emissionFilters)
        {
            foreach (var item in emissionFilters)
            {
                var emissionFilterBase = EmissionFilterBase.FromEmissionFilter(item);
                if (!selectableEmissionFilterList.EmissionFilterList.Contains(emissionFilterBase))
                {
                    selectableEmissionFilterList.EmissionFilterList.Add(emissionFilterBase);
                }
            }
            selectableEmissionFilterList.SortList();
        }

        /// <summary>
        /// Viewmodelの透過フィルタのリストから透過フィルタ情報を作成して返す
        /// </summary>
        public EmissionFilterList GetEmissionFilter()
        {
            // The result holds only enabled rows, in slot order. Each filter is built with its
            // row's wheel number and position. If every row is set to nothing, the result is an
            // empty list.
            var emissionFilters = new EmissionFilterList();

            foreach (var item in EmissionFilters)
            {
                if (item.IsEnable)
                {
                    emissionFilters.Add(item.EmissionFilter);
                }
            }

            return emissionFilters;
        }

        /// <summary>
        /// 透過フィルタを編集するダイアログを表示する
        /// </summary>
        public void ShowEmissionFilterListEditor()
        {
            // The distinct names of the enabled rows go to the editor together with the catalog.
            // ToList evaluates the query before the dialog opens.
            var tempLightSourceNames = from position in EmissionFilters
                                       where position.IsEnable
                                       select position.Name;

            var emissionFilterListEditorViewModel =
                new EmissionFilterListEditorViewModel(selectableEmissionFilterList.EmissionFilterList, tempLightSourceNames.Distinct().ToList());

            var dialog = new EmissionFilterListWindow
            {
                DataContext = emissionFilterListEditorViewModel
            };

            var dialogResult = dialog.ShowDialog();

            // ShowDialog returns a nullable bool, so only an explicit true applies the edits.
            // Cancel or closing the window leaves the catalog and rows unchanged.
            if (dialogResult.HasValue && dialogResult.Value)
            {
                // The edited list replaces the catalog, but the rows still hold the old catalog
                // items until the rebuild below.
                selectableEmissionFilterList.EmissionFilterList = emissionFilterListEditorViewModel.GetEmissionFilterBaseList();

                // 透過フィルタを参照してるものの名前を変更
                foreach (var filter in EmissionFilters.Select(f => new { f.IsEnable, f.Name, f.SelectedItem }).ToList())
                {
                    if (filter.IsEnable)
                    {
                        var editFilter = emissionFilterListEditorViewModel.EmissionFilters.SingleOrDefault(
                            aEditFilter => aEditFilter.Used && aEditFilter.BeforeName == filter.Name);
                        if (editFilter != null)
                        {
                            filter.SelectedItem.Name = editFilter.Name;
                        }
                    }
                }

                // The rows are rebuilt from the renamed selections. For example, if "GFP" at
                // position 2 was renamed "GFP2", GetEmissionFilter yields GFP2 at position 2. That
                // filter is merged into the new catalog if missing, and position 2 then selects it
                // again.
                SetEmissionFilter(GetEmissionFilter());
            }
        }

        /// <summary>
        /// 値の検証
        /// </summary>
        private void Validation()
        {
            // This guard matters because the EmissionFilters setter calls Validation even when
            // null is assigned.
            if (EmissionFilters == null)
            {
                return;
            }
            var result = true;
            // Rows are grouped by displayed name. Any group other than the nothing entry's name
            // that holds more than one row is invalid, and all of its rows are marked invalid. For
            // example, "GFP" at positions 1 and 3 marks both rows invalid and sets IsValid false.
            // Several rows set to nothing stay valid.
            foreach (var groups in EmissionFilters.GroupBy(item => item.Name))
            {
                var sameFilterNumber = groups.Count();
                var singleValidation = true;
                
                // 透過フィルタ名なし以外でかつ一致してるビューが1つ以上ある
                if (groups.Key != SelectableEmissionFilterList.NothingFilter.Name && sameFilterNumber > 1)
                {
                    singleValidation = false;
                }

                foreach (var item in groups)
                {
                    item.IsValid = singleValidation;
                }
                result &= singleValidation;
            }
            IsValid = result;
        }
        #endregion
        #region コマンド

        /// <summary>
        /// デフォルト値の参照ボタン
        /// </summary>
        private RelayCommand setDefaultCommand;


        /// <summary>
        /// デフォルト値の参照
        /// </summary>
        public ICommand SetDefaultCommand
        {
            get
            {
                if(setDefaultCommand == null)
                {
                    // The command is created on first access and the same instance is returned
                    // afterwards. Each run rebuilds the rows from the default filters.
                    setDefaultCommand = new RelayCommand(() =>
                    {
                        SetDefaultEmissionFilter();
                    });
                }
                return setDefaultCommand;
            }
        }

        /// <summary>
        /// 透過フィルタ一覧画面を開く
        /// </summary>
        private RelayCommand viewEditFilterListCommand;


        /// <summary>
        /// 透過フィルタ一覧画面を開く
        /// </summary>
        public ICommand ViewEditFilterListCommand
        {
            get
            {
                if(viewEditFilterListCommand == null)
                {
                    // The command is created once and reused. Each run opens the modal editor,
                    // which may replace the catalog and rebuild the rows.
                    viewEditFilterListCommand = new RelayCommand(() =>
                    {
                        ShowEmissionFilterListEditor();
                    });
                }
                return viewEditFilterListCommand;
            }
        }

        #endregion
    }
}
