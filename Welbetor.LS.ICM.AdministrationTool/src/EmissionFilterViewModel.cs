/*
 * Represents one slot on an emission filter wheel. It holds its own list of choices: the shared
 * nothing entry first, then the catalog entries present when the row was constructed. From the
 * current selection it derives the enabled state, the display values, and a configuration filter
 * tagged with the row's wheel number and position. Changing the selection raises ChangeItem for
 * the owning list and then notifies every derived property.
 */
using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 透過フィルタのViewModel
    /// </summary>
    public class EmissionFilterViewModel : ViewModelBase
    {
        /// <summary>
        /// 選択したインスタンス
        /// </summary>
        private EmissionFilterBase selectedItem;

        /// <summary>
        /// 透過フィルタ　フィルタwheelの番号
        /// </summary>
        private int filterWheelNumber;

        /// <summary>
        /// 透過フィルタ　フィルタwheelのポジション
        /// </summary>
        private int filterWheelPosition;
        /// <summary>
        /// 設定したフィルタ値が正しいかどうか
        /// </summary>
        private bool isValid;

        /// <summary>
        /// 選択可能リスト
        /// </summary>
        private ObservableCollection<EmissionFilterBase> selectableList = new ObservableCollection<EmissionFilterBase>();
        /// <summary>
        /// 選択可能リスト
        /// </summary>
        public ObservableCollection<EmissionFilterBase> SelectableList
        {
            // The list is a copy taken at construction, so entries added to the catalog later only
            // appear in rows built after that.
            get { return selectableList; }
            set
            {
                selectableList = value;
                RaisePropertyChanged("SelectableList");
            }
        }

        /// <summary>
        /// 選択したインスタンス
        /// </summary>
        public EmissionFilterBase SelectedItem
        {
            get
            {
                return selectedItem;
            }
            set
            {
                // The field is assigned before ChangeItem is raised, so a handler such as the
                // owner's Validation reads the new Name.
                selectedItem = value;
                // ChangeItem starts as an empty delegate, so raising it is safe even with no
                // subscribers, as is the case inside the constructor.
                ChangeItem();
                RaisePropertyChanged("SelectedItem");
                RaisePropertyChanged("IsEnable");
                RaisePropertyChanged("EmissionFilter");
                RaisePropertyChanged("Name");
                RaisePropertyChanged("WaveLength_nm");
                RaisePropertyChanged("CharacteristicChartFileName");
            }
        }

        /// <summary>
        /// 値が変更したイベント
        /// </summary>
        public event Action ChangeItem = () => { return; };

        /// <summary>
        /// 有効か
        /// </summary>
        public bool IsEnable
        {
            // The comparison is by reference. Only the shared NothingFilter object counts as "not
            // set", and any other object counts as enabled even if it looks identical.
            get { return SelectedItem != null && !ReferenceEquals(SelectedItem, SelectableEmissionFilterList.NothingFilter); }
        }

        /// <summary>
        /// 透過フィルタ
        /// </summary>
        public EmissionFilter EmissionFilter
        {
            get
            {
                if (!IsEnable)
                {
                    return null;
                }
                // A fresh configuration filter is built from the selection, combined with this
                // row's wheel number and position. When the row is disabled, null is returned
                // instead, which GetEmissionFilter skips by checking IsEnable first.
                return SelectedItem.ToEmissionFilter(FilterWheelNumber, FilterWheelPosition);
            }
        }

        /// <summary>
        /// 透過フィルタ　フィルタwheelの番号
        /// </summary>
        public int FilterWheelNumber
        {
            get
            {
                return filterWheelNumber;
            }

            set
            {
                filterWheelNumber = value;
                RaisePropertyChanged("FilterWheelNumber");
            }
        }

        /// <summary>
        /// 透過フィルタ　フィルタwheelのポジション
        /// </summary>
        public int FilterWheelPosition
        {
            get
            {
                return filterWheelPosition;
            }

            set
            {
                filterWheelPosition = value;
                RaisePropertyChanged("FilterWheelPosition");
            }
        }

        /// <summary>
        /// 名前
        /// 
        /// Viewで表示するときに使う
        /// </summary>
        public string Name
        {
            get
            {
                if (SelectedItem == null)
                {
                    // With no selection, the display properties return an empty string instead of
                    // throwing.
                    return "";
                }
                return SelectedItem.Name;
            }
        }

        /// <summary>
        /// 波長
        /// 
        /// Viewで表示するときに使う
        /// </summary>
        public string WaveLength_nm
        {
            get
            {
                if (SelectedItem == null)
                {
                    return "";
                }
                // The wavelength is converted to text here for display only.
                return SelectedItem.WaveLength.ToString();
            }
        }

        /// <summary>
        /// 透過率特性グラフファイル名
        /// 
        /// Viewで表示するときに使う
        /// </summary>
        public string CharacteristicChartFileName
        {
            get
            {
                if (SelectedItem == null)
                {
                    return "";
                }
                return SelectedItem.CharacteristicChartFileName;
            }
        }
        /// <summary>
        /// 設定したフィルタ値が正しいかどうか
        /// </summary>
        public bool IsValid
        {
            get { return isValid; }
            set
            {
                isValid = value;
                RaisePropertyChanged("IsValid");
            }
        }

        /// <summary>
        /// 引数1 : 選択可能な透過フィルタ　Viewmodel
        /// 
        /// 引数2 : フィルタホイール番号
        /// 
        /// 引数3 : フィルタホイールの場所
        /// </summary>
        public EmissionFilterViewModel(SelectableEmissionFilterList selectedList, int filterWheelNumber, int position)
        {
            //最初は何も選択しないインスタンスを一番目のづれうに入れる
            FilterWheelNumber = filterWheelNumber;
            // Wheel number and position are fixed at construction. They are stamped onto every
            // filter that EmissionFilter returns.
            FilterWheelPosition = position;

            // The nothing entry is always at index 0, ahead of the catalog entries, so a new row
            // starts with no filter chosen.
            SelectableList.Add(SelectableEmissionFilterList.NothingFilter);

            foreach (var item in selectedList.EmissionFilterList)
            {
                SelectableList.Add(item);
            }
            // This selection raises ChangeItem before any owner has subscribed, so construction
            // does not trigger validation.
            SelectedItem = SelectableList[0];
        }
    }
}
