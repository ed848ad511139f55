using System.Windows;
using System.Windows.Threading;
using Infragistics.Controls.Charts;
using System.Collections.Generic;
using Welbetor.LS.ICM.Views.InfragisticsView.Chart;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace IGDataChart.Custom.Behaviors
{
    /// <summary>
    /// チャートに対する、複数の独自行動拡張機能を提供するクラスです。
    /// </summary>
    public class ChartBehaviors : DependencyObject
    {
        /// <summary>
        /// チャートマウス操作ビヘイビアのインスタンスを生成します。
        /// </summary>
        public ChartBehaviors()
            : base()
        {
        }
    }
    public static class ChartExtension
    {
        /// <summary>
        /// Yields the element itself first, then every descendant depth-first in child order. The
        /// sequence is lazy, so the tree is only walked as far as the caller enumerates.
        /// </summary>
        public static IEnumerable<DependencyObject> VisualDescendants(this DependencyObject current)
        {
            yield return current;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                foreach (var item in child.VisualDescendants())
                    yield return item;
            }
        }
    }
    public class InfoStripCollection : ObservableCollection<InfoStrip> { }
}
