/*
 * Pairs a number with a display label as one selectable item, and builds an observable list of
 * such items from a number-to-label table.
 */
using GalaSoft.MvvmLight;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Welbetor.LS.ICM.Model.Models.R104
{
    /// <summary>
    /// 選択肢の一項目(番号と表示名). ゲインやビニングの選択に使う.
    /// </summary>
    public class TypeSelectorViewModel : ViewModelBase
    {
        public TypeSelectorViewModel(int index, string label)
        {
            this.Index = index;
            this.Label = label;
        }

        public int Index { get; }

        public string Label { get; }

        /// <summary>
        /// Returning Label lets a list display the item with no item template.
        /// </summary>
        public override string ToString()
        {
            return this.Label;
        }

        /// <summary>
        /// 番号と表示名の表から、番号順に選択肢を作る.
        /// </summary>
        public static ObservableCollection<TypeSelectorViewModel> CreateObservableCollection(IDictionary<int, string> types)
        {
            var ret = new ObservableCollection<TypeSelectorViewModel>();
            // Copying into a SortedDictionary orders the items by key whatever the input order, so
            // {4:"x", 1:"y"} yields 1 and then 4.
            foreach (var pair in new SortedDictionary<int, string>(types))
            {
                ret.Add(new TypeSelectorViewModel(pair.Key, pair.Value));
            }
            return ret;
        }
    }
}
