/*
 * Draws a histogram as one-pixel-wide grey bars on HistoCanvas, with one bar per pixel of canvas
 * width, each bar summing a fixed block of histogram entries. It then overlays a line on
 * LineCanvas that runs from the minimum setting at the bottom edge to the maximum setting at the
 * top edge. Initialize stores the contrast range, buckets the data, scales the bars so the tallest
 * fills the canvas height, and then calls InitializeLine. InitializeLine can be called again on
 * its own to move the line, using the range saved by the last Initialize.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.AdjustmentTool.Control
{
    /// <summary>
    /// ContrastControl.xaml の相互作用ロジック
    /// </summary>
    public partial class HistogramControl : UserControl
    {
        /// <summary>
        /// Range kept from the last Initialize so that InitializeLine can place the line. Both
        /// values are zero until Initialize runs.
        /// </summary>
        private int minContrast;
        private int maxContrast;
        public HistogramControl()
        {
            // The clip set below takes HistoCanvas's size as it stands after InitializeComponent,
            // so anything drawn on LineCanvas is cut to that rectangle.
            InitializeComponent();

            //移動用Rectを越えそうな場合はStopするグラフィックオブジェクト
            this.LineCanvas.Clip = new RectangleGeometry(new Rect()
            {
                X = 0,
                Y = 0,
                Width = this.HistoCanvas.Width,
                Height = this.HistoCanvas.Height
            });
        }

        /// <summary>
        /// ヒストグラムの初期化を行う
        /// ※ラベル文字列は呼び出し側で設定するものとする
        /// </summary>
        /// <param name="histogram">ヒストグラムデータ</param>
        public void Initialize(int minContrastValue, int maxContrastValue, int minContrast, int maxContrast, Histogram histogram)
        {
            this.minContrast = minContrast;
            this.maxContrast = maxContrast;

            int width = (int)this.HistoCanvas.Width;
            int height = (int)this.HistoCanvas.Height;
            // Integer division gives entries per bar. For min 0, max 1000 and width 200, this is
            // 5, so bar i sums entries 5i to 5i + 4.
            int range = (maxContrast - minContrast) / width;
            int[] histo = new int[width];
            for (int i = 0; i < width; i++)
            {
                int total = 0;
                for (int j = 0; j < range; j++)
                {
                    int pos = i * range + j + minContrast;
                    total += histogram.Data[pos];
                }
                histo[i] = total;
            }
            //配列上、最後に1か所中途半端に入るのを回避
            int lastCnt = 0;
            // The last column takes all data from width * range + minContrast to the end,
            // adding it to its regular sum.
            for (int i = (width * range) + minContrast; i < histogram.Data.Count(); i++)
            {
                // Entries beyond width × range + minContrast, which integer division left out of
                // the blocks, are collected here. In the example this is entry 1000 onward.
                lastCnt += histogram.Data[i];
            }
            // The leftover entries are added to the last bar, not drawn as a bar of their own.
            histo[width - 1] += lastCnt;
            double maxValue = histo.Max();
            // Scale so that the largest bar fills the height. For example, a height of 100 and a
            // maximum of 400 give 0.25.
            double ratio = height / maxValue;
            this.HistoCanvas.Children.Clear();
            for (int i = 0; i < width; i++)
            {
                Rectangle r = new Rectangle();
                r.Fill = Brushes.Gray;
                r.Width = 1;
                r.Height = ratio * histo[i];
                Canvas.SetLeft(r, i);
                // The top is offset by the bar's height so that bars grow upward from the bottom
                // edge.
                Canvas.SetTop(r, height - r.Height);
                HistoCanvas.Children.Add(r);
            }
            InitializeLine(minContrastValue, maxContrastValue);
        }

        /// <summary>
        /// 線の初期化を行う
        /// </summary>
        /// <param name="minContrastValue">コントラスト最小設定値</param>
        /// <param name="maxContrastValue">コントラスト最大設定値</param>
        public void InitializeLine(int minContrastValue, int maxContrastValue)
        {
            // コントラスト値を求める
            double x1 = 0;
            double x2 = 0;

            if (maxContrast > minContrast)
            {
                // Converts a setting to a pixel position in proportion to the range. For 0 to 1000
                // on a 200-pixel canvas, a value of 250 gives 50.
                x1 = ((double)(minContrastValue - minContrast) / (double)(maxContrast - minContrast)) * HistoCanvas.Width;
                x2 = ((double)(maxContrastValue - minContrast) / (double)(maxContrast - minContrast)) * HistoCanvas.Width;
            }

            if (double.IsNaN(x1))
            {
                x1 = minContrast / 65535 * (int)HistoCanvas.Width;
                x2 = x1;
            }

            // 線分を再描画
            LineCanvas.Children.Clear();
            Line l = new Line();
            l.Stroke = Brushes.Black;
            l.StrokeThickness = 1;
            l.X1 = x1;
            l.X2 = x2;
            // Y1 is at the bottom and Y2 at the top, so the line slopes from the minimum position
            // up to the maximum position.
            l.Y1 = HistoCanvas.Height;
            l.Y2 = 0.0;
            LineCanvas.Children.Add(l);

            MaxTB.Text = maxContrastValue.ToString();
            MinTB.Text = minContrastValue.ToString();
        }
    }
}
