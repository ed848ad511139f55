/*
 * Builds a horizontal pseudo-colour gauge for a contrast range and labels it. Initialize samples
 * tempLength (255) evenly spaced values across the range and passes them to
 * PseudoColorConvertor.Convert, whose bytes become a one-row Rgb24 bitmap exposed as Gauge. It
 * then groups neighbouring pixels of identical colour into runs, builds one proportional column
 * per run in valueGrid, and places min, max and centre labels across those columns. The control is
 * its own DataContext and raises PropertyChanged from its setters so bound views refresh. Mouse
 * movement maps the pointer's X position onto the range for ToolTipValue, and nothing is drawn
 * until Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Welbetor.LS.ICM.AdjustmentTool.Model;

namespace Welbetor.LS.ICM.AdjustmentTool.Control
{
    /// <summary>
    /// ColorGaugeControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ColorGaugeControl : UserControl, INotifyPropertyChanged, IDisposable
    {
        #region プロパティ

        /// <summary>表示ゲージ</summary>
        public BitmapSource Gauge
        {
            get
            { return gauge; }
            set
            {
                gauge = value;
                // PropertyChanged starts as an empty delegate, so invoking it without a null check
                // cannot throw even with no subscribers.
                PropertyChanged(this, new PropertyChangedEventArgs("Gauge"));
            }
        }

        /// <summary>ToolTipValue</summary>
        public int ToolTipValue
        {
            get { return this.toolTipValue; }
            set
            {
                toolTipValue = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ToolTipValue"));
            }
        }

        /// <summary>コントラスト最小値</summary>
        public int MinContrast
        {
            get { return minContrast; }
            // Only stores the value: the gauge and labels change only when Initialize runs, and
            // Initialize overwrites this field.
            set { minContrast = value; }
        }
        /// <summary>コントラスト最大値</summary>
        public int MaxContrast
        {
            get { return maxContrast; }
            set { maxContrast = value; }
        }

        /// <summary>Horizon移動時の係数-X</summary>
        public double ImageXSize
        {
            get { return imageXSize; }
            set
            {
                imageXSize = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageXSize"));
                // ImageXRatio is derived from ImageXSize, so its change is raised here as well.
                PropertyChanged(this, new PropertyChangedEventArgs("ImageXRatio"));
            }
        }
        /// <summary>Horizon移動時の係数-Y</summary>
        public double ImageYSize
        {
            get { return imageYSize; }
            set
            {
                imageYSize = value;
                PropertyChanged(this, new PropertyChangedEventArgs("ImageYSize"));
                // ImageYRatio returns ImageYSize, so both changes are raised together.
                PropertyChanged(this, new PropertyChangedEventArgs("ImageYRatio"));
            }
        }

        /// <summary>制御用-X</summary>
        public double ImageXRatio
        {
            // Divides by tempLength (255): the default size of 255 gives 1.0, and a size of 510
            // gives 2.0.
            get { return imageXSize / tempLength; }
        }

        /// <summary>制御用-Y</summary>
        public double ImageYRatio
        {
            // Unlike the X ratio, this returns the Y size unscaled.
            get { return imageYSize; }
        }

        #endregion
        #region メンバ変数

        /// <summary>擬似カラー変換クラス</summary>
        private PseudoColorConvertor con = new PseudoColorConvertor();

        /// <summary>表示イメージ横幅（内部計算用）</summary>
        private int tempLength = 255;
        /// <summary>区切り数（内部計算用）</summary>
        private int hierarchicalCount = 255;

        /// <summary>最小値表示</summary>
        private TextBlock minText;
        /// <summary>最大値表示</summary>
        private TextBlock maxText;
        /// <summary>中央値表示</summary>
        private TextBlock centerText;

        /// <summary>表示イメージ</summary>
        private BitmapSource gauge;

        /// <summary>変換データ（一時利用）</summary>
        private byte[] conertData;

        /// <summary>ToolTipValue</summary>
        private int toolTipValue;

        /// <summary>コントラスト最小値</summary>
        private int minContrast = 0;
        /// <summary>コントラスト最大値</summary>
        private int maxContrast = 1000;
        /// <summary>Horizon移動時の係数-X</summary>
        private double imageXSize = 255;
        /// <summary>Horizon移動時の係数-Y</summary>
        private double imageYSize = 15;
        #endregion

        #region コンストラクタ関連

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ColorGaugeControl()
        {
            InitializeComponent();
            // Pointing DataContext at the control itself lets bindings resolve its own properties.
            this.DataContext = this;
        }

        #endregion

        #region メソッド

        /// <summary>
        /// ゲージの初期化を実施する
        /// </summary>
        /// <param name="minContrast">コントラスト最小値</param>
        /// <param name="maxContrast">コントラスト最大値</param>
        /// <param name="hierarchicalCount">区切り数</param>
        public void Initialize(int minContrast, int maxContrast, int hierarchicalCount)
        {
            // The fields are stored first because the MinContrast and MaxContrast getters used for
            // the label text below read them.
            this.minContrast = minContrast;
            this.maxContrast = maxContrast;
            this.hierarchicalCount = hierarchicalCount;

            // Step between samples. For min 0 and max 1000: 1001 / 255 ≈ 3.9255.
            double width = (double)(maxContrast - minContrast + 1) / (double)tempLength;
            double[,] temp = new double[1, tempLength];

            for (int i = 0; i < tempLength; i++)
            {
                // The product is truncated before the offset is added, so each sample is a whole
                // number. With the example above, i = 0 gives 0 and i = 254 gives (int)997.08 + 0
                // = 997.
                temp[0, i] = (int)(i * width) + minContrast;
            }

            byte[] convRgb = con.Convert(temp, minContrast, maxContrast, hierarchicalCount);
            // A null conversion leaves Gauge null. Otherwise the result is a 255 × 1 image whose
            // stride is 3 bytes per pixel, 765 bytes.
            this.Gauge = convRgb == null ? null : BitmapSource.Create(temp.Length, 1, 96, 96, PixelFormats.Rgb24, null, convRgb, temp.Length * 3);
            this.conertData = convRgb;

            // 同色長取得
            int dataLength = convRgb == null ? 0 : convRgb.GetLength(0);
            // A null or too-short result returns here, before valueGrid is cleared, so the
            // previous labels and columns stay in place.
            if (dataLength < 3)
            {
                return;
            }
            List<int> hierarchyData = new List<int>();
            int tempIndex = 0;
            // Seeding with the first pixel makes the first loop pass count it as a match, which
            // starts the first run at length 1.
            byte?[] tempData = new byte?[] { convRgb[0], convRgb[1], convRgb[2] };
            // Run-length pass over RGB triples. For example, colours A A B B B C give runs 2, 3
            // and 1.
            for (int i = 0; i < dataLength; i += 3)
            {
                if (convRgb[i + 0] == tempData[0] && convRgb[i + 1] == tempData[1] && convRgb[i + 2] == tempData[2])
                {
                    tempIndex++;
                    continue;
                }
                if (tempIndex > 0)
                {
                    hierarchyData.Add(tempIndex);
                }
                tempIndex = 1;
                tempData[0] = convRgb[i + 0];
                tempData[1] = convRgb[i + 1];
                tempData[2] = convRgb[i + 2];
            }
            // Flushes the final run, which the loop never adds because no colour change follows
            // it.
            if (tempIndex > 0)
            {
                hierarchyData.Add(tempIndex);
            }

            // ゲージ再描画
            this.valueGrid.Children.Clear();
            this.valueGrid.ColumnDefinitions.Clear();

            for (int i = 0; i < hierarchyData.Count; i++)
            {
                // Star widths are relative, so dividing by tempLength scales every column equally.
                // Runs of 85, 85 and 85 give three equal thirds.
                this.valueGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength((double)hierarchyData[i] / (double)tempLength, GridUnitType.Star) });
            }

            // Each edge label spans about 20% of the columns, with at least one. For example, 12
            // runs give 2 columns, and 4 runs give 0, which is raised to 1.
            int textLength = (int)(hierarchyData.Count * 0.2);
            if (textLength < 1)
            {
                textLength = 1;
            }
            var color = new SolidColorBrush(Colors.Wheat);

            // Min値
            this.minText = new TextBlock()
            {
                Text = MinContrast.ToString(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Foreground = color
            };
            Viewbox minvb = new Viewbox()
            {
                StretchDirection = StretchDirection.Both,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            minvb.Child = this.minText;

            DockPanel minDockUp = new DockPanel();
            DockPanel.SetDock(minvb, Dock.Left);
            minDockUp.Children.Add(minvb);

            Grid.SetColumn(minDockUp, 0);
            Grid.SetRow(minDockUp, 0);
            // The minimum label covers the first textLength columns.
            Grid.SetColumnSpan(minDockUp, textLength);
            this.valueGrid.Children.Add(minDockUp);


            // Max値
            this.maxText = new TextBlock()
            {
                Text = MaxContrast.ToString(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                Foreground = color
            };
            Viewbox maxvb = new Viewbox()
            {
                StretchDirection = StretchDirection.Both,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            maxvb.Child = maxText;

            DockPanel maxDockUp = new DockPanel();
            DockPanel.SetDock(maxvb, Dock.Right);
            maxDockUp.Children.Add(maxvb);

            // The maximum label covers the last textLength columns. With 12 runs and a textLength
            // of 2, these are columns 10 and 11.
            Grid.SetColumn(maxDockUp, hierarchyData.Count - textLength);
            Grid.SetRow(maxDockUp, 0);
            Grid.SetColumnSpan(maxDockUp, textLength);
            this.valueGrid.Children.Add(maxDockUp);


            // 中央値
            int center = (MaxContrast - MinContrast + 1) / 2 + MinContrast;
            this.centerText = new TextBlock()
            {
                Text = center.ToString(),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Viewbox centervb = new Viewbox()
            {
                StretchDirection = StretchDirection.Both,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            centervb.Child = this.centerText;

            // An odd run count adds one extra column so the centre label stays symmetric.
            int separate = hierarchyData.Count % 2;
            decimal half = (decimal)textLength / 2.0m;
            // Start column = half the run count (integer) minus half the label width, then
            // truncated. With 12 runs and a textLength of 2: 6 − 1 = 5. With 11 runs and a
            // textLength of 2: 5 − 1 = 4.
            Grid.SetColumn(centervb, (int)((decimal)(hierarchyData.Count / 2) - half));
            Grid.SetRow(centervb, 0);
            // Span = the rounded half, doubled, plus the odd column. With 12 runs this gives
            // columns 5–6. With 11 runs it gives columns 4–6, centred on column 5. With 4 runs and
            // a textLength of 1, the half is 0.5, which rounds to 1, so the span is 2 starting at
            // column 1.
            Grid.SetColumnSpan(centervb, (int)(Math.Round(half, MidpointRounding.AwayFromZero) * 2 + separate));
            this.valueGrid.Children.Add(centervb);

            this.DataContext = this;
            // Lays out canvasGage in a rectangle of the current image size, which is 255 × 15 by
            // default.
            this.canvasGage.Arrange(new Rect(0, 0, imageXSize, imageYSize));
        }

        /// <summary>
        /// コントラスト値を更新してゲージを再初期化する
        /// </summary>
        /// <param name="minContrast">コントラスト最小値</param>
        /// <param name="maxContrast">コントラスト最大値</param>
        private void UpdateContrastValue(int minContrast, int maxContrast)
        {
            // Reruns the whole build with new limits, keeping the division count from the last
            // Initialize.
            this.Initialize(minContrast, maxContrast, this.hierarchicalCount);
        }

        /// <summary>
        /// リソース破棄処理
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Any exception while detaching the DataContext is swallowed so that disposal
                // always reaches the final call.
                this.DataContext = null;
            }
            catch (Exception)
            {

            }
            GC.SuppressFinalize(this);
        }
        #endregion
        #region イベントハンドラ
        private void parent_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Scales the pointer's X position by the control's Width into the contrast range. With
            // Width 255, min 0 and max 1000, an X of 127.5 gives 500.
            int v2 = (int)(Mouse.GetPosition(this).X / this.Width * (this.maxContrast - this.minContrast) + this.minContrast);
            this.ToolTipValue = v2;
        }
        #endregion

        #region イベント

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #endregion
    }
}
