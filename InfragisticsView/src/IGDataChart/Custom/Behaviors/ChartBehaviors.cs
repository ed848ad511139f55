/*
 * Keeps a lazily created list of strip behaviors on any dependency object; each behavior added to
 * that list gets the owner as its chart, or null if the owner is not a XamDataChart. A behavior
 * holds rectangles given in data coordinates with a fill, and RefreshStrips asks its chart to
 * redraw after they change. A separate helper walks a visual tree lazily.
 */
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

        /// <summary>
        /// Registered without metadata, so the default value is null, which GetBehaviors uses to
        /// detect the first read.
        /// </summary>
        public static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "Behaviors", typeof(ObservableCollection<ChartInfoStripsBehavior>), typeof(ChartBehaviors));

        /// <summary>
        /// チャートのビヘイビア一覧を取得します(初回に作成し、追加されたビヘイビアにチャートを設定します)。
        /// </summary>
        public static ObservableCollection<ChartInfoStripsBehavior> GetBehaviors(DependencyObject chart)
        {
            var behaviors = (ObservableCollection<ChartInfoStripsBehavior>)chart.GetValue(BehaviorsProperty);
            // Only the first call for a given object finds null; later calls return the same
            // stored instance.
            if (behaviors == null)
            {
                behaviors = new ObservableCollection<ChartInfoStripsBehavior>();
                behaviors.CollectionChanged += (sender, e) =>
                {
                    // NewItems is null for Remove and Reset, so the empty array keeps the loop
                    // from throwing; items that are removed keep whatever Chart they had.
                    foreach (ChartInfoStripsBehavior behavior in e.NewItems ?? new ChartInfoStripsBehavior[0])
                    {
                        // The cast with as gives null when the owner is not a XamDataChart, and
                        // the behavior then has no chart.
                        behavior.Chart = chart as XamDataChart;
                    }
                };
                // Storing the list before returning lets later calls reuse it together with its
                // handler.
                chart.SetValue(BehaviorsProperty, behaviors);
            }

            return behaviors;
        }
    }

    /// <summary>
    /// チャートに帯(X、Yの範囲を塗る矩形)を表示するビヘイビアです。
    /// </summary>
    public class ChartInfoStripsBehavior
    {
        /// <summary>対象のチャート</summary>
        public XamDataChart Chart { get; set; }

        /// <summary>表示する帯</summary>
        public InfoStripCollection InfoStrips { get; } = new InfoStripCollection();

        /// <summary>
        /// 帯の範囲や色を変えた後に呼び、チャートを描き直させます。
        /// </summary>
        public void RefreshStrips()
        {
            // If no chart has been set, the null-conditional call does nothing.
            this.Chart?.InvalidateVisual();
        }
    }

    /// <summary>
    /// チャート上の帯(データ座標のX、Yの範囲と塗り)
    /// </summary>
    public class InfoStrip
    {
        public double StartX { get; set; }

        public double EndX { get; set; }

        public double StartY { get; set; }

        public double EndY { get; set; }

        public Brush Fill { get; set; }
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
            // The child count is read again on each pass, so the walk follows the tree as it is
            // during enumeration.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                // Each level of the tree adds one level of nested iterators.
                foreach (var item in child.VisualDescendants())
                    yield return item;
            }
        }
    }
    /// <summary>
    /// Gives the strip list its own named type without adding any behavior.
    /// </summary>
    public class InfoStripCollection : ObservableCollection<InfoStrip> { }
}
