/*
 * Sorts an ObservableCollection in place and keeps the order stable. The target order is built as
 * a separate list first. Then each item is moved into its place with Move, so bound views get move
 * notifications instead of a reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// ObservableCollection の並べ替え
    /// </summary>
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// comparison の順に、同じコレクションの中で項目を移動して並べ替える(項目の移動を通知する)。
        /// 等しい項目は元の順のまま。
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison)
        {
            // Using the original index as a second key keeps equal items in their old order.
            List<T> sorted = collection.Select((item, index) => new { item, index })
                .OrderBy(x => x.item, Comparer<T>.Create(comparison))
                .ThenBy(x => x.index)
                .Select(x => x.item)
                .ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                // The search starts at i because earlier slots already hold sorted items. For
                // [c,a,b] sorted to [a,b,c]: a is found at 1 and moved to 0, giving [a,c,b]; b is
                // found at 2 and moved to 1, giving [a,b,c].
                int current = collection.IndexOf(sorted[i], i);
                if (current != i)
                {
                    collection.Move(current, i);
                }
            }
        }

        private static int IndexOf<T>(this ObservableCollection<T> collection, T item, int start)
        {
            for (int i = start; i < collection.Count; i++)
            {
                // Checking ReferenceEquals first matches the same instance even when Equals is
                // overridden to disagree.
                if (ReferenceEquals(collection[i], item) || EqualityComparer<T>.Default.Equals(collection[i], item))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
