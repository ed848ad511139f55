/*
 * Holds an editable copy of a chart's axis settings for a settings dialog. Initialize copies
 * bounds, log-scale flags and interval options from a ThumbnailChartViewModel and stores a close
 * callback. The user then edits these values through bound properties, and OK or OKCommand writes
 * them back, calls DataBaseAccess on that view model and closes the window. Setters keep each axis
 * consistent: a minimum is clamped to at most its maximum and at least DoubleMinX/DoubleMinY, and
 * a maximum to at least its minimum and at most DoubleMax. Initialize must run before OK or
 * IsEnabledExceptHistogram, since both dereference the stored view model.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Windows.Input;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    /// <summary>
    /// グラフの設定を操作するViewModelクラス
    /// </summary>
    public class ChartSettingViewModel : ViewModelBase
    {
        //----------------------------------
        #region ローカル変数
        //----------------------------------
        RelayCommand okCommand;


        /// <summary>
        /// Lower bound both axes take in log scale, returned by DoubleMinX/DoubleMinY then; a
        /// minimum equal to it is reset to 0 when log scale is turned off.
        /// </summary>
        double para = 0.01;

        #endregion

        //----------------------------------
        #region コンストラクタ
        //----------------------------------
        public ChartSettingViewModel()
        {
        }

        #endregion

        //----------------------------------
        #region 変数

        /// <summary>
        /// グラフ設定画面を閉じるためのデリゲート
        /// </summary>
        Action WindowClose { get; set; }

        /// <summary>
        /// サムネイルグラフのビューモデル
        /// </summary>
        ThumbnailChartViewModel ThumbnailChartViewModel { get; set; }
     
        /// <summary>
        /// X軸の最小値
        /// </summary>
        double minX;
        public double MinX
        {
            get
            {
                return this.minX;
            }
            set
            {
                // The maximum check comes first, so with MaxX 50 a value of 80 becomes 50; with
                // log scale on and MaxX 50, a value of 0 becomes 0.01 through DoubleMinX.
                this.minX = (value > this.MaxX) ?
                    this.MaxX :
                    (value < this.DoubleMinX) ?
                    this.DoubleMinX : value;
                this.RaisePropertyChanged("MinX");
            }
        }

        /// <summary>
        /// X軸の最大値
        /// </summary>
        double maxX;
        public double MaxX
        {
            get
            {
                return this.maxX;
            }
            set
            {
                // Mirror of MinX: with MinX 10, setting 5 yields 10, and anything above 1e12 is
                // cut to DoubleMax. Both fields start at 0, so a negative maximum is held at 0
                // until MinX has been lowered.
                this.maxX = (value < this.MinX) ? this.MinX :
                    (value > this.DoubleMax) ? this.DoubleMax : value;
                this.RaisePropertyChanged("MaxX");
            }
        }


        /// <summary>
        /// Y軸の最小値
        /// </summary>
        double minY;
        public double MinY
        {
            get
            {
                return this.minY;
            }
            set
            {
                // Same clamping as MinX, against MaxY and DoubleMinY.
                this.minY = (value > this.MaxY) ? this.MaxY : (value < this.DoubleMinY) ?
                    this.DoubleMinY : value;
                this.RaisePropertyChanged("MinY");
            }
        }

        /// <summary>
        /// Y軸の最大値
        /// </summary>
        double maxY;
        public double MaxY
        {
            get
            {
                return this.maxY;
            }
            set
            {
                // Same clamping as MaxX, against MinY and DoubleMax.
                this.maxY = (value < this.MinY) ? this.MinY :
                   (value > this.DoubleMax) ? this.DoubleMax : value;
                this.RaisePropertyChanged("MaxY");
            }
        }

        /// <summary>
        /// X軸のインターバル
        /// </summary>
        double intervalX;
        public double IntervalX
        {
            get
            {
                return this.intervalX;
            }
            set
            {
                this.intervalX = value;
                // Any value under 0.01, negatives included, is stored as 0: 0.005 and -3 both
                // become 0, while 0.01 is kept.
                if (this.intervalX < 0.01)
                {
                    this.intervalX = 0;
                }
                this.RaisePropertyChanged("IntervalX");
            }
        }

        /// <summary>
        /// Y軸のインターバル
        /// </summary>
        double intervalY;
        public double IntervalY
        {
            get
            {
                return this.intervalY;
            }
            set
            {
                this.intervalY = value;
                // Same rule as IntervalX: values below 0.01 collapse to 0.
                if (this.intervalY < 0.01)
                {
                    this.intervalY = 0;
                }
                this.RaisePropertyChanged("IntervalY");
            }
        }

        /// <summary>
        /// X軸の対数表示フラグ
        /// </summary>
        bool isLogScaleX;
        public bool IsLogScaleX
        {
            get
            {
                return this.isLogScaleX;
            }
            set
            {
                this.isLogScaleX = value;
                // Writes the fields directly, bypassing the MinX/MaxX setters, so the lift to 0.01
                // is not clamped against the old maximum; with MinX 0 and MaxX 0 both end up 0.01,
                // and MaxX is raised only when it would fall below the new minimum.
                if (this.isLogScaleX && this.MinX <= para)
                {
                    this.minX = para;
                    if (this.minX > this.MaxX)
                    {
                        this.maxX = this.minX;
                    }
                    this.RaisePropertyChanged("MinX");
                    this.RaisePropertyChanged("MaxX");
                }
                // Undoes the lift when log scale is switched off; the setter now sees DoubleMinX
                // as -1e12, so 0 is accepted. A minimum the user set to exactly 0.01 is also reset
                // to 0.
                if (!this.isLogScaleX && this.MinX == para)
                {
                    this.MinX = 0;
                }
                // Log scale forces automatic interval; IsEnabledIntervalX and
                // IsEnabledAutoIntervalX both report false while it is on.
                if (this.IsLogScaleX)
                {
                    this.IsAutoIntervalX = true;
                }
                // DoubleMinX and the enabled states derive from the log flag and have no setters,
                // so they are announced here for bound controls to re-read.
                this.RaisePropertyChanged("IsLogScaleX");
                this.RaisePropertyChanged("IsEnabledIntervalX");
                this.RaisePropertyChanged("IsAutoIntervalX");
                this.RaisePropertyChanged("IsEnabledAutoIntervalX");
                this.RaisePropertyChanged("DoubleMinX");
            }
        }

        /// <summary>
        /// Y軸の対数表示フラグ
        /// </summary>
        bool isLogScaleY;
        public bool IsLogScaleY
        {
            get
            {
                return this.isLogScaleY;
            }
            set
            {
                this.isLogScaleY = value;
                // Same sequence as IsLogScaleX, applied to the Y bounds and Y interval flags.
                if (this.isLogScaleY && this.MinY <= para)
                {
                    this.minY = para;
                    if (this.minY > MaxY)
                    {
                        this.maxY = this.minY;
                    }
                    this.RaisePropertyChanged("MinY");
                    this.RaisePropertyChanged("MaxY");
                }
                if (!this.isLogScaleY && this.MinY == para)
                {
                    this.MinY = 0;
                }
                if (this.IsLogScaleY)
                {
                    this.IsAutoIntervalY = true;
                }
                this.RaisePropertyChanged("IsLogScaleY");
                this.RaisePropertyChanged("IsEnabledIntervalY");
                this.RaisePropertyChanged("IsAutoIntervalY");
                this.RaisePropertyChanged("IsEnabledAutoIntervalY");
                this.RaisePropertyChanged("DoubleMinY");
            }
        }

        /// <summary>
        /// X軸のインターバルの入力可能状態
        /// </summary>
        public bool IsEnabledIntervalX
        {
            get
            {
                // Manual interval entry needs both auto interval off and log scale off.
                return !this.IsAutoIntervalX && !this.IsLogScaleX;
            }
        }

        /// <summary>
        /// Y軸のインターバルの入力可能状態
        /// </summary>
        public bool IsEnabledIntervalY
        {
            get
            {
                return !this.IsAutoIntervalY && !this.IsLogScaleY;
            }
        }

        /// <summary>
        /// X軸のAuto Intervalチェックボックスのチェック状態
        /// </summary>
        bool isAutoIntervalX;
        public bool IsAutoIntervalX
        {
            get
            {
                return this.isAutoIntervalX;
            }
            set
            {
                this.isAutoIntervalX = value;
                this.RaisePropertyChanged("IsAutoIntervalX");
                // IsEnabledIntervalX depends on this flag, so its change is raised together with
                // it.
                this.RaisePropertyChanged("IsEnabledIntervalX");
            }
        }

        /// <summary>
        /// Y軸のAuto Intervalチェックボックスのチェック状態
        /// </summary>
        bool isAutoIntervalY;
        public bool IsAutoIntervalY
        {
            get
            {
                return this.isAutoIntervalY;
            }
            set
            {
                this.isAutoIntervalY = value;
                this.RaisePropertyChanged("IsAutoIntervalY");
                // Raises IsEnabledIntervalY for the same reason as the X setter.
                this.RaisePropertyChanged("IsEnabledIntervalY");
            }
        }
        /// <summary>
        /// X軸のAuto Intervalチェックボックスの入力可能状態
        /// </summary>
        public bool IsEnabledAutoIntervalX
        {
            get
            {
                // Auto interval is locked while log scale is on, since IsLogScaleX forces it to
                // true.
                return !this.IsLogScaleX;
            }
        }

        /// <summary>
        /// Y軸のAuto Intervalチェックボックスの入力可能状態
        /// </summary>
        public bool IsEnabledAutoIntervalY
        {
            get
            {
                return !this.IsLogScaleY;
            }
        }

        /// <summary>
        /// ヒストグラム以外の入力可能状態
        /// </summary>
        public bool IsEnabledExceptHistogram
        {
            get
            {
                // Reads the view model stored by Initialize, so it is only valid after that call;
                // Initialize raises this property at its end so bindings re-read it once the
                // parent is set.
                return this.ThumbnailChartViewModel.ThumbnailMode != ThumbnailMode.Histogram;
            }
        }

        /// <summary>
        /// X軸のダブル型の入力可能な最小値
        /// </summary>
        public double DoubleMinX
        {
            get
            {
                // Returns -1e12 normally and 0.01 in log scale; the MinX setter uses it as its
                // floor.
                return !this.IsLogScaleX ? this.doubleMin : this.para;
            }
        }

        /// <summary>
        /// Y軸のダブル型の入力可能な最小値
        /// </summary>
        public double DoubleMinY
        {
            get
            {
                return !this.IsLogScaleY ? this.doubleMin : this.para;
            }
        }

        /// <summary>
        /// ダブル型の入力可能な上限値
        /// </summary>
        double doubleMax = 1e12;
        /// <summary>
        /// Shared ceiling of 1e12 for MaxX and MaxY; doubleMin below is the matching floor used by
        /// DoubleMinX/DoubleMinY outside log scale.
        /// </summary>
        public double DoubleMax
        {
            get
            {
                return this.doubleMax;
            }
        }

        /// <summary>
        /// ダブル型の入力可能な下限値
        /// </summary>
        double doubleMin = -1e12;

        #endregion

        //----------------------------------
        #region メソッド
        //----------------------------------

        //------ -----------------------------
        /// <summary>
        /// 初期化処理
        /// スケールの表示を代入する
        /// </summary>
        public void Initialize(ThumbnailChartViewModel parentVM, Action windowClose)
        {
            // Stores the parent view model and close callback that OK uses later.
            this.ThumbnailChartViewModel = parentVM;
            this.WindowClose = windowClose;

            // Bounds are loaded before the log flags so that turning log scale on can lift a
            // loaded minimum of 0.01 or below.
            // The maximum goes first too, so a minimum above the old maximum is not clamped.
            this.MaxX = this.ThumbnailChartViewModel.MaxX;
            this.MaxY = this.ThumbnailChartViewModel.MaxY;
            this.MinX = this.ThumbnailChartViewModel.MinX;
            this.MinY = this.ThumbnailChartViewModel.MinY;
            // Applying the maxima a second time covers a maximum below the starting 0: with MaxX
            // -5 and MinX -10, the first pass clamps MaxX to 0, MinX then takes -10, and this pass
            // sets MaxX to -5.
            this.MaxX = this.ThumbnailChartViewModel.MaxX;
            this.MaxY = this.ThumbnailChartViewModel.MaxY;

            this.IsLogScaleX = this.ThumbnailChartViewModel.IsLogScaleX;
            this.IsLogScaleY = this.ThumbnailChartViewModel.IsLogScaleY;

            // Auto interval flags are loaded after the log flags, so the parent's values replace
            // the true that log scale forced.
            this.IsAutoIntervalX = this.ThumbnailChartViewModel.IsAutoIntervalX;
            this.IsAutoIntervalY = this.ThumbnailChartViewModel.IsAutoIntervalY;
            // Intervals pass through the 0.01 cutoff, so a stored interval below it loads as 0.
            this.IntervalX = this.ThumbnailChartViewModel.IntervalX;
            this.IntervalY = this.ThumbnailChartViewModel.IntervalY;

            this.RaisePropertyChanged("IsEnabledExceptHistogram");
        }

        /// <summary>
        /// OKボタンを押したときのハンドラ
        /// </summary>
        public void OK()
        {
            // Every edited value is pushed into the parent before DataBaseAccess is called on it,
            // and the window is closed last.
            this.ThumbnailChartViewModel.MinX = this.MinX;
            this.ThumbnailChartViewModel.MinY = this.MinY;
            this.ThumbnailChartViewModel.MaxX = this.MaxX;
            this.ThumbnailChartViewModel.MaxY = this.MaxY;

            this.ThumbnailChartViewModel.IsLogScaleX = this.IsLogScaleX;
            this.ThumbnailChartViewModel.IsLogScaleY = this.IsLogScaleY;

            this.ThumbnailChartViewModel.IsAutoIntervalX = this.IsAutoIntervalX;
            this.ThumbnailChartViewModel.IsAutoIntervalY = this.IsAutoIntervalY;
            this.ThumbnailChartViewModel.IntervalX = this.IntervalX;
            this.ThumbnailChartViewModel.IntervalY = this.IntervalY;
            this.ThumbnailChartViewModel.DataBaseAccess();
            // WindowClose is the callback passed to Initialize; without that call it is null and
            // invoking it throws.
            WindowClose();
        }

        /// <summary>
        /// グラフ設定する
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                // Created on first access and cached in okCommand; its can-execute check always
                // returns true, so the command never disables the button.
                return this.okCommand ??
                 (this.okCommand = new RelayCommand(
                       () => { this.OK(); },
                       () => { return true; }));
            }
        }
        #endregion
    }
}
