/*
 * Lets the user pick, for each lens position up to a maximum count, either one lens from a shared
 * selectable list or the nothing entry, and flags positions that repeat a lens.
 * InitializeObjectiveLens stores the count, defaults and list, then SetObjectiveLens rebuilds the
 * position rows. Each row's ChangeItem event is wired to Validation, which marks duplicates. After
 * the editor dialog changes the selectable list, the current choices take any new names and are
 * placed again. GetObjectiveLensList returns clones of the chosen lenses in position order.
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
    /// 対物レンズ一覧の ViewModel(透過フィルタ一覧と同じ形: 位置ごとに選択可能なレンズから選ぶ)
    /// </summary>
    public class ObjectiveLensListViewModel : ViewModelBase
    {
        private int maxCount;
        private IEnumerable<ObjectiveLens> defaultObjectiveLenses;
        private ObservableCollection<ObjectiveLensViewModel> objectiveLenses = new ObservableCollection<ObjectiveLensViewModel>();
        private bool isValid;
        private bool isMaintenanceMode;

        /// <summary>
        /// 位置ごとの対物レンズ
        /// </summary>
        public ObservableCollection<ObjectiveLensViewModel> ObjectiveLenses
        {
            get { return objectiveLenses; }
            set
            {
                // Unhooking the old rows stops them from calling Validation after they are
                // replaced.
                foreach (var item in objectiveLenses)
                {
                    item.ChangeItem -= Validation;
                }
                objectiveLenses = value;
                foreach (var item in objectiveLenses)
                {
                    item.ChangeItem += Validation;
                }
                // Validation runs here because each row's first selection was made in its
                // constructor, before this handler was attached.
                Validation();
                RaisePropertyChanged("ObjectiveLenses");
            }
        }

        /// <summary>
        /// 選択可能な対物レンズ
        /// </summary>
        public SelectableObjectiveLensList SelectableObjectiveLensList { get; set; }

        /// <summary>
        /// 同じレンズが2か所に選ばれていなければ true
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
        /// メンテナンスモード
        /// </summary>
        public bool IsMaintenanceMode
        {
            get { return isMaintenanceMode; }
            set
            {
                isMaintenanceMode = value;
                RaisePropertyChanged("IsMaintenanceMode");
            }
        }

        /// <summary>
        /// 機器設定から対物レンズの一覧を作る
        /// </summary>
        public void InitializeObjectiveLens(EquipmentConfiguration econfig, int maxCount, IEnumerable<ObjectiveLens> defaultObjectiveLenses, SelectableObjectiveLensList selectableObjectiveLensList)
        {
            this.maxCount = maxCount;
            this.defaultObjectiveLenses = defaultObjectiveLenses;
            SelectableObjectiveLensList = selectableObjectiveLensList;
            SetObjectiveLens(econfig.ObjectiveLenses);
        }

        /// <summary>
        /// 搭載順に位置を割り当てる。選択可能な一覧に無いレンズは一覧に加える。
        /// </summary>
        private void SetObjectiveLens(IEnumerable<ObjectiveLens> source)
        {
            // Lenses the configuration holds but the selectable list lacks are added, so every
            // lens placed below can be found by name.
            foreach (var lens in source)
            {
                if (Find(lens.ProductInformation.Name) == null)
                {
                    SelectableObjectiveLensList.ObjectiveLensList.Add(lens);
                }
            }

            var lenses = new ObservableCollection<ObjectiveLensViewModel>();
            // Each row copies the selectable list into its own collection, so the rows must be
            // rebuilt whenever that list changes.
            for (var i = 0; i < maxCount; i++)
            {
                lenses.Add(new ObjectiveLensViewModel(SelectableObjectiveLensList, i + 1));
            }
            var position = 0;
            // Lenses beyond maxCount are ignored, and positions without a lens stay at nothing.
            // Example: maxCount 4 and two lenses fill positions 1 and 2 and leave 3 and 4 empty.
            // The selected object is the list entry with the same name.
            foreach (var lens in source.Take(maxCount))
            {
                lenses[position++].SelectedItem = Find(lens.ProductInformation.Name);
            }
            ObjectiveLenses = lenses;
        }

        private ObjectiveLens Find(string name)
        {
            // Matches by product name only and returns the first match or null.
            return SelectableObjectiveLensList.ObjectiveLensList.FirstOrDefault(item => item.ProductInformation.Name == name);
        }

        /// <summary>
        /// 選ばれた対物レンズ(位置の順)
        /// </summary>
        public List<ObjectiveLens> GetObjectiveLensList()
        {
            // Positions set to nothing are skipped, so the result can be shorter than the position
            // count. The clones keep callers from changing the selectable list's lenses.
            return ObjectiveLenses.Where(item => item.IsEnable).Select(item => (ObjectiveLens)item.SelectedItem.Clone()).ToList();
        }

        /// <summary>
        /// 選択可能な対物レンズを編集するダイアログを表示する
        /// </summary>
        public void ShowObjectiveLensListEditor()
        {
            // Names of lenses placed at some position mark the editor rows that cannot be deleted.
            var used = ObjectiveLenses.Where(item => item.IsEnable).Select(item => item.Name).Distinct().ToList();
            var editor = new ObjectiveLensListEditorViewModel(SelectableObjectiveLensList.ObjectiveLensList, used);
            var dialog = new ObjectiveLensListWindow { DataContext = editor };
            var result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                // The current choices are taken before the list is replaced, because they must be
                // placed again against the new list.
                var current = GetObjectiveLensList();
                SelectableObjectiveLensList.ObjectiveLensList = editor.GetObjectiveLensList();
                // 名前を変えた使用中のレンズは新しい名前で選び直す
                foreach (var lens in current)
                {
                    // Only used rows can match, and those cannot be deleted, so a placed lens
                    // whose row was renamed takes the new name. The clones from
                    // GetObjectiveLensList are changed, not the list items.
                    var edited = editor.ObjectiveLenses.FirstOrDefault(item => item.Used && item.BeforeName == lens.ProductInformation.Name);
                    if (edited != null)
                    {
                        lens.ProductInformation.Name = edited.Name;
                    }
                }
                // Placement is by name, so a renamed lens is found under its new name in the new
                // list.
                SetObjectiveLens(current);
            }
        }

        private void Validation()
        {
            var result = true;
            foreach (var group in ObjectiveLenses.GroupBy(item => item.Name))
            {
                // The nothing entry may appear at any number of positions, but any other name must
                // occur exactly once. Example: A, nothing, A, nothing marks both A rows invalid
                // and sets IsValid false.
                var valid = group.Key == SelectableObjectiveLensList.NothingLens.ProductInformation.Name || group.Count() == 1;
                foreach (var item in group)
                {
                    item.IsValid = valid;
                }
                result &= valid;
            }
            IsValid = result;
        }

        private RelayCommand setDefaultCommand;

        /// <summary>
        /// 既定の対物レンズに戻す
        /// </summary>
        public ICommand SetDefaultCommand
        {
            // The command is created on first read and reused. It places the defaults stored by
            // InitializeObjectiveLens, so that method has to run first.
            get { return setDefaultCommand ?? (setDefaultCommand = new RelayCommand(() => SetObjectiveLens(defaultObjectiveLenses))); }
        }

        private RelayCommand viewEditLensListCommand;

        /// <summary>
        /// 対物レンズ一覧画面を開く
        /// </summary>
        public ICommand ViewEditLensListCommand
        {
            get { return viewEditLensListCommand ?? (viewEditLensListCommand = new RelayCommand(ShowObjectiveLensListEditor)); }
        }
    }

    /// <summary>
    /// 対物レンズの位置1つ
    /// </summary>
    public class ObjectiveLensViewModel : ViewModelBase
    {
        private ObjectiveLens selectedItem;
        private bool isValid;

        /// <summary>
        /// Starts with an empty handler, so invoking it needs no null check.
        /// </summary>
        public event Action ChangeItem = () => { };

        public ObjectiveLensViewModel(SelectableObjectiveLensList selectableList, int position)
        {
            Position = position;
            // The nothing entry always comes first, and the constructor selects it.
            SelectableList.Add(SelectableObjectiveLensList.NothingLens);
            foreach (var item in selectableList.ObjectiveLensList)
            {
                SelectableList.Add(item);
            }
            SelectedItem = SelectableList[0];
        }

        /// <summary>位置(1から)</summary>
        public int Position { get; }

        public ObservableCollection<ObjectiveLens> SelectableList { get; } = new ObservableCollection<ObjectiveLens>();

        public ObjectiveLens SelectedItem
        {
            get { return selectedItem; }
            set
            {
                // Null is stored as the nothing entry, so Name and IsEnable never see null.
                // ChangeItem fires before the property notifications.
                selectedItem = value ?? SelectableObjectiveLensList.NothingLens;
                ChangeItem();
                RaisePropertyChanged("SelectedItem");
                RaisePropertyChanged("IsEnable");
                RaisePropertyChanged("Name");
            }
        }

        public bool IsEnable
        {
            // Compares by reference, so only the shared nothing object counts as empty.
            get { return !ReferenceEquals(SelectedItem, SelectableObjectiveLensList.NothingLens); }
        }

        public string Name
        {
            get { return SelectedItem.ProductInformation.Name; }
        }

        public bool IsValid
        {
            get { return isValid; }
            set
            {
                isValid = value;
                RaisePropertyChanged("IsValid");
            }
        }
    }
}
