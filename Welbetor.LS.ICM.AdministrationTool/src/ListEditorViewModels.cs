/*
 * Backs dialogs that add, delete and rename entries in a list of selectable items. Each row wraps
 * a clone of one item together with its name before editing and whether the equipment settings use
 * it. The generic base holds the rows, checks the names and numbers new rows. The two subclasses
 * supply how an item is created and how its name is read and written back. Callers read the edited
 * items through the subclass's Get method, which first copies each row's name into its item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 一覧を編集するダイアログの1行(名前を変えられる。使用中の行は削除できない)
    /// </summary>
    public class ListEditorItemViewModel<T> : AdminToolViewModelBase
    {
        private string name;

        /// <summary>
        /// The given name is both the starting editable name and BeforeName, which later lets
        /// callers match a renamed row to its old name; new rows pass null.
        /// </summary>
        public ListEditorItemViewModel(T item, string name, bool used)
        {
            Item = item;
            BeforeName = name;
            this.name = name;
            Used = used;
        }

        /// <summary>編集している要素(複製)</summary>
        public T Item { get; }

        /// <summary>編集前の名前(新しい行は null)</summary>
        public string BeforeName { get; }

        /// <summary>装置設定で使われているか</summary>
        public bool Used { get; }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                OnPropertyChanged("Name");
            }
        }
    }

    /// <summary>
    /// 一覧を編集するダイアログの ViewModel(追加・削除・名前の変更)
    /// </summary>
    public abstract class ListEditorViewModel<T> : AdminToolViewModelBaseForEdit
    {
        protected ListEditorViewModel(IEnumerable<ListEditorItemViewModel<T>> items)
        {
            Items = new ObservableCollection<ListEditorItemViewModel<T>>(items);
        }

        protected ObservableCollection<ListEditorItemViewModel<T>> Items { get; }

        /// <summary>選択している行</summary>
        public ListEditorItemViewModel<T> SelectedItem { get; set; }

        /// <summary>名前が空でなく、重ならなければ true</summary>
        public bool IsValid
        {
            // Fails when any name is null or empty, or when two rows share a name, because
            // Distinct then yields fewer names than there are rows. Example: names A, B, A give 2
            // distinct names against 3 rows, so the result is false. An empty list is valid.
            get { return Items.All(item => !string.IsNullOrEmpty(item.Name)) && Items.Select(item => item.Name).Distinct().Count() == Items.Count; }
        }

        /// <summary>新しい要素を作る</summary>
        protected abstract T CreateItem(string name);

        /// <summary>
        /// Picks the lowest unused name of the form New1, New2 and so on. Example: with rows New1
        /// and New3, index 1 is taken, index 2 is free, so New2 is added.
        /// </summary>
        public override void Add()
        {
            var index = 1;
            while (Items.Any(item => item.Name == "New" + index))
            {
                index++;
            }
            // New rows have no BeforeName and are not in use, so they can be deleted again.
            Items.Add(new ListEditorItemViewModel<T>(CreateItem("New" + index), null, false));
        }

        public override void Delete()
        {
            // A selected row that is in use is left in place with no message.
            if (SelectedItem != null && !SelectedItem.Used)
            {
                Items.Remove(SelectedItem);
            }
        }
    }

    /// <summary>
    /// 選択可能な透過フィルタを編集するダイアログの ViewModel
    /// </summary>
    public class EmissionFilterListEditorViewModel : ListEditorViewModel<EmissionFilterBase>
    {
        /// <summary>
        /// Each filter is cloned before wrapping, so dialog edits don't touch the caller's list
        /// until the result is read. Usage is matched by name.
        /// </summary>
        public EmissionFilterListEditorViewModel(IEnumerable<EmissionFilterBase> filters, List<string> usedNames)
            : base(filters.Select(filter => new ListEditorItemViewModel<EmissionFilterBase>((EmissionFilterBase)filter.Clone(), filter.Name, usedNames.Contains(filter.Name))))
        {
        }

        /// <summary>フィルタの行</summary>
        public ObservableCollection<ListEditorItemViewModel<EmissionFilterBase>> EmissionFilters
        {
            get { return Items; }
        }

        protected override EmissionFilterBase CreateItem(string name)
        {
            return new EmissionFilterBase { Name = name };
        }

        /// <summary>編集後のフィルタ(名前を反映したもの)</summary>
        public List<EmissionFilterBase> GetEmissionFilterBaseList()
        {
            // Writes each row's edited name into its cloned item in place and returns the items in
            // row order.
            return Items.Select(item =>
            {
                item.Item.Name = item.Name;
                return item.Item;
            }).ToList();
        }
    }

    /// <summary>
    /// 選択可能な対物レンズを編集するダイアログの ViewModel
    /// </summary>
    public class ObjectiveLensListEditorViewModel : ListEditorViewModel<ObjectiveLens>
    {
        public ObjectiveLensListEditorViewModel(IEnumerable<ObjectiveLens> lenses, List<string> usedNames)
            : base(lenses.Select(lens => new ListEditorItemViewModel<ObjectiveLens>((ObjectiveLens)lens.Clone(), lens.ProductInformation.Name, usedNames.Contains(lens.ProductInformation.Name))))
        {
        }

        /// <summary>対物レンズの行</summary>
        public ObservableCollection<ListEditorItemViewModel<ObjectiveLens>> ObjectiveLenses
        {
            get { return Items; }
        }

        protected override ObjectiveLens CreateItem(string name)
        {
            // A new lens gets an ID equal to its first name and a 10x magnification. The ID does
            // not follow later renames.
            return new ObjectiveLens { ProductInformation = new ProductInformation { Name = name }, ID = name, Magnification = 10M };
        }

        /// <summary>編集後の対物レンズ(名前を反映したもの)</summary>
        public List<ObjectiveLens> GetObjectiveLensList()
        {
            return Items.Select(item =>
            {
                // Only ProductInformation.Name is rewritten.
                item.Item.ProductInformation.Name = item.Name;
                return item.Item;
            }).ToList();
        }
    }
}
