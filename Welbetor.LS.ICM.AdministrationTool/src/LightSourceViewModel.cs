/*
 * Represents one light source slot. It holds its own list of choices: the shared nothing entry
 * first, then the light sources given at construction. The LightSource property produces a copy of
 * the selected item with this slot's index applied. Selecting an item raises ChangeItem before the
 * property change notifications, so an owner that validates on ChangeItem reads the new selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 光源ViewModel　(機器設定画面)
    /// </summary>
    public class LightSourceViewModel : ViewModelBase
    {
        /// <summary>
        /// 選択した要素
        /// </summary>
        private ILightSource selectedItem;
        /// <summary>
        /// ライトソースインデックス
        /// </summary>
        private int lightSourceIndex;

        /// <summary>
        /// リストアイテムが変更されたイベント
        /// </summary>
        public event Action ChangeItem = () => { return; };

        /// <summary>
        /// 選択可能リスト
        /// </summary>
        private ObservableCollection<ILightSource> selectableList = new ObservableCollection<ILightSource>();

        /// <summary>
        /// 選択可能リスト
        /// </summary>
        public ObservableCollection<ILightSource> SelectableList
        {
            get
            {
                return selectableList;
            }
            set
            {
                selectableList = value;
                RaisePropertyChanged("SelectableList");
            }
        }

        /// <summary>
        /// 選択した要素
        /// </summary>
        public ILightSource SelectedItem
        {
            get
            {
                return selectedItem;
            }
            set
            {
                // The field is set before ChangeItem is raised, so handlers see the new Name and
                // IsEnable.
                selectedItem = value;
                //値変更イベント
                ChangeItem();

                RaisePropertyChanged("SelectedItem");
                RaisePropertyChanged("IsEnable");
                RaisePropertyChanged("LightSource");
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// 有効かどうか
        /// </summary>
        public bool IsEnable
        {
            // ILightSource is an interface, so != compares references. Only the shared
            // NothingLightSource object disables the slot.
            get { return SelectedItem != null && SelectedItem != SelectableLightSourceList.NothingLightSource; }
        }

        /// <summary>
        /// ライトソース
        /// 
        /// 使われていない時は、nullを返す
        /// 
        /// </summary>
        public ILightSource LightSource
        {
            get
            {
                if (IsEnable)
                {
                    // The selection is cloned before the index is stamped on it, so the shared
                    // catalog item is not changed. The selected item must implement ICloneable and
                    // return an ILightSource from Clone.
                    var clone = (SelectedItem as ICloneable).Clone() as ILightSource;
                    clone.LightSourceIndex = LightSourceIndex;
                    return clone;
                }
                return null;
            }
        }

        /// <summary>
        /// ライトソースインデックス
        /// </summary>
        public int LightSourceIndex
        {
            get
            {
                return lightSourceIndex;
            }

            set
            {
                lightSourceIndex = value;
                RaisePropertyChanged("LightSourceIndex");
            }
        }

        /// <summary>
        /// ライトソースの名前を返す
        /// </summary>
        public string Name
        {
            get
            {
                if (SelectedItem == null)
                {
                    return "";
                }
                return SelectedItem.Name;
            }
        }

        /// <summary>
        /// 値が正しいかどうか
        /// </summary>
        private bool isValid;

        /// <summary>
        /// 値が正しいかどうか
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
        /// ライトソース情報のコンストラクタ
        /// </summary>
        /// <param name="selectableLightSurce">選択可能ライトソースリスト</param>
        /// <param name="lightSourceIndex">ライトソースインデックス</param>
        public LightSourceViewModel(IEnumerable<ILightSource> selectableLightSurce, int lightSourceIndex)
        {
            //最初は何も選択しないインスタンスを一番目のづれうに入れる
            LightSourceIndex = lightSourceIndex;
            // The nothing entry always sits at index 0, so the slot starts unused. Light sources
            // passed in later are not added to this copied list.
            SelectableList.Add(SelectableLightSourceList.NothingLightSource);

            foreach (var item in selectableLightSurce)
            {
                SelectableList.Add(item);
            }
            // This selection raises ChangeItem before any owner can subscribe, so construction
            // triggers no validation.
            SelectedItem = SelectableList[0];
        }
    }
}
