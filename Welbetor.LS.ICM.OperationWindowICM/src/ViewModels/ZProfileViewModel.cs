/*
 * Backs a Z-profile panel: it turns an intensity profile of Z position against contrast into
 * canvas coordinates for a plot and a stack of Z rows, then picks a center, top and bottom from
 * the profile's peak and range. Redraw must be called after IntensityProfire is filled. It
 * rescales both axes to the canvas size and enables the center and range buttons only when the
 * peak and range fall inside ZeroPositionUnderMarginFromObsOrg, ZTopLimit_um and RangeMax_um. The
 * searching range and slice count live in the imaging protocol of the assigned
 * MeasurementViewModel, so that must be set before they are read or written. Rejected values are
 * reported through IDataErrorInfo, and SetRangeCommand hands the chosen range to the SetNewRange
 * callback supplied from outside.
 */
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Model.Primitive;
using System.Collections.Generic;
using System.Windows.Input;
using Commands = Welbetor.LS.ICM.OperationWindowICM.Commands.MainCommands;
using DelegateCommand = Welbetor.LS.ICM.Model.Commands.DelegateCommand;
using Position = Welbetor.LS.ICM.Models.ModelData.Primitive.Position;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ZProfileViewModel : GalaSoft.MvvmLight.ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        private MeasurementViewModel measurementViewModel;

        /// <summary>
        /// リバース型：画像観察の検出マージンZのほぼ極値。設定する原点は、より上寄りにあり0またはその近傍。
        /// </summary>
        private Position zeroPositionUnderMarginFromObsOrg;

        /// <summary>
        /// 焦点最適観察の検出レンジ上限は2/3を観察する
        /// ランジ拡張によりobsOrgに対してMarginZは-510/-2990を検出レンジとしている
        /// </summary>
        private decimal zTopLimit_um = 2999m;
        /// <summary>
        /// 1/3にはじめて焦点のあるスタックを中心にしたレンジが (300/3) / 2
        /// </summary>
        private decimal rangeMax_um = 150m * 2;

        /// <summary>
        /// Both callbacks start as no-ops, so invoking one before the owner assigns it does
        /// nothing.
        /// </summary>
        private System.Action<decimal> setNewCenter = (decimal c) => { };
        private System.Action<decimal> setNewRange = (decimal r) => { };

        /// <summary>
        /// These default canvas sizes are the targets Redraw scales contrast (width) and Z (height)
        /// into.
        /// </summary>
        private double plotCanvasWidth = 64;
        private double plotCanvasHeight = 192;
        
        /// <summary>
        /// Bounds checked by the SearchingRange and SearchingSlices setters; a value outside them
        /// is refused and recorded as an error.
        /// </summary>
        private decimal minSearchingRange = 10;
        private decimal maxSearchingRange = 2000;

        private decimal minSearchingSlices = 10;
        private decimal maxSearchingSlices = 1001;

        private decimal searchingStep = 10;

        /// <summary>
        /// Outline of the profile in canvas coordinates, rebuilt by every Redraw.
        /// </summary>
        private ObservableCollection<Point> plotPoints = new ObservableCollection<Point>();
        public ObservableCollection<Point> PlotPoints
        {
            get { return plotPoints; }
            set { plotPoints = value; }
        }
        
        public ObservableCollection<ZPosInfo> zStackPositions = new ObservableCollection<ZPosInfo>();
        public ObservableCollection<ZPosInfo> ZStackPositions
        {
            get { return zStackPositions; }
            set { zStackPositions = value; }
        }

        /// <summary>
        /// Each point's X is used as a Z position in micrometres and its Y as a contrast value.
        /// </summary>
        public IntensityProfire IntensityProfire { get; set; } = new IntensityProfire();

        private ZSearchSettingViewModel zSearchSettingViewModel;
        /// <summary>
        /// The range, slices and acquisition parameters the sample Z search uses. Made on first
        /// use, once the main view model exists.
        /// </summary>
        public ZSearchSettingViewModel ZSearchSettingViewModel
        {
            get { return zSearchSettingViewModel ?? (zSearchSettingViewModel = new ZSearchSettingViewModel()); }
        }
        
        public MeasurementViewModel MeasurementViewModel
        {
            get
            {
                return measurementViewModel;
            }
            set
            {
                measurementViewModel = value;
                // Each assignment subscribes to the new instance's reload event, so bindings
                // refresh when its settings are reloaded.
                measurementViewModel.MeasurementSettingReloaded += measurementViewModel_MeasurementSettingReloaded;
            }
        }
         
        private void measurementViewModel_MeasurementSettingReloaded(object sender, System.EventArgs e)
        {
            // The three values are read straight from the settings object, so they are
            // re-announced whenever the settings are reloaded.
            RaisePropertyChanged(nameof(SearchingRange));
            RaisePropertyChanged(nameof(SearchingSlices));
            RaisePropertyChanged(nameof(SearchingStep));
        }

        public Welbetor.LS.ICM.Models.ModelData.Schema.ImagingProtocol mes
        {
            // Every Searching* property goes through this chain, so it needs MeasurementViewModel
            // and its target settings to be present.
            get { return measurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol; }
        }

        public Position ZeroPositionUnderMarginFromObsOrg
        {
            get { return zeroPositionUnderMarginFromObsOrg; }
            set { zeroPositionUnderMarginFromObsOrg = value; }
        }

        public decimal ZTopLimit_um
        {
            get { return zTopLimit_um; }
            set { zTopLimit_um = value; }
        }

        public decimal RangeMax_um
        {
            get { return rangeMax_um; }
            set { rangeMax_um = value; }
        }
        public System.Action<decimal> SetNewCenter
        {
            get { return setNewCenter; }
            set { setNewCenter = value; }
        }
        public System.Action<decimal> SetNewRange
        {
            get { return setNewRange; }
            set { setNewRange = value; }
        }

        public double PlotCanvasWidth
        {
            get { return plotCanvasWidth; }
            set { plotCanvasWidth = value; }
        }
        public double PlotCanvasHeight
        {
            get { return plotCanvasHeight; }
            set { plotCanvasHeight = value; }
        }
        
        public decimal SearchingRange
        {
            get
            {
                return mes.FocusSetting.ImageFocusRange;
            }
            set
            {
                // An out-of-range value is not stored and no change is raised; only the error
                // under this key is set, which the indexer then reports to the binding.
                const string key = nameof(SearchingRange);
                if (value < MinSearchingRange)
                {
                    errors[key] = "Range not enough.";
                    return;
                }
                if (value > MaxSearchingRange)
                {
                    errors[key] = "Range over.";
                    return;
                }
                // The key is kept with a null message rather than removed.
                errors[key] = null;

                mes.FocusSetting.ImageFocusRange = value;
                RaisePropertyChanged(nameof(SearchingRange));
                // SearchingStep is derived from this value, so it is announced too.
                RaisePropertyChanged(nameof(SearchingStep));
            }
        }
        public decimal MinSearchingRange
        {
            get { return minSearchingRange; }
            set { minSearchingRange = value; }
        }
        public decimal MaxSearchingRange
        {
            get { return maxSearchingRange; }
            set { maxSearchingRange = value; }
        }

        public int SearchingSlices
        {
            get
            {
                return mes.FocusSetting.ImageFocusSlices;
            }
            set
            {
                const string key = nameof(SearchingSlices);
                // The int value is compared against decimal bounds, so the defaults allow 10 to
                // 1001 slices.
                if (value < MinSearchingSlices)
                {
                    errors[key] = "Slices not enough.";
                    return;
                }
                if (value > MaxSearchingSlices)
                {
                    errors[key] = "Slices over.";
                    return;
                }
                errors[key] = null;

                mes.FocusSetting.ImageFocusSlices = value;
                RaisePropertyChanged(nameof(SearchingSlices));
                RaisePropertyChanged(nameof(SearchingStep));
            }
        }
        public decimal MinSearchingSlices
        {
            get { return minSearchingSlices; }
            set { minSearchingSlices = value; }
        }
        public decimal MaxSearchingSlices
        {
            get { return maxSearchingSlices; }
            set { maxSearchingSlices = value; }
        }

        public decimal SearchingStep
        {
            get
            {
                // Step is range divided by the gaps between slices, rounded to one decimal with
                // banker's rounding: 100 over 20 slices gives 100/19 = 5.263…, shown as 5.3; 2000
                // over 1001 slices gives 2.0.
                return decimal.Round(SearchingRange / (SearchingSlices - 1), 1);
            }
        }

        private ZPosInfo zTop;
        public ZPosInfo ZTop
        {
            get
            {
                return zTop;
            }
            set
            {
                zTop = value;
                RaisePropertyChanged(nameof(ZTop));
                // The knob for this level is moved by using the row's canvas Y as its top margin;
                // the same pattern holds for ZCenter and ZBottom.
                TopNobMargin = new Thickness(0, zTop.GuiPosY, 0, 0);
            }
        }

        private ZPosInfo zCenter;
        public ZPosInfo ZCenter
        {
            get
            {
                return zCenter;
            }
            set
            {
                zCenter = value;
                RaisePropertyChanged(nameof(ZCenter));
                CenterNobMargin = new Thickness(0, zCenter.GuiPosY, 0, 0);
            }
        }

        private ZPosInfo zBottom;
        public ZPosInfo ZBottom
        {
            get
            {
                return zBottom;
            }
            set
            {
                zBottom = value;
                RaisePropertyChanged(nameof(ZBottom));
                BottomNobMargin = new Thickness(0, zBottom.GuiPosY, 0, 0);
            }
        }

        private double zRange;
        public double ZRange
        {
            get
            {
                return zRange;
            }
            set
            {
                zRange = value;
                RaisePropertyChanged(nameof(ZRange));
            }
        }

        private Thickness centerNobMargin;
        public Thickness CenterNobMargin
        {
            get
            {
                return centerNobMargin;
            }
            set
            {
                centerNobMargin = value;
                RaisePropertyChanged(nameof(CenterNobMargin));
            }
        }

        private Thickness topNobMargin;
        public Thickness TopNobMargin
        {
            get
            {
                return topNobMargin;
            }
            set
            {
                topNobMargin = value;
                RaisePropertyChanged(nameof(TopNobMargin));
            }
        }

        private Thickness bottomNobMargin;
        public Thickness BottomNobMargin
        {
            get
            {
                return bottomNobMargin;
            }
            set
            {
                bottomNobMargin = value;
                RaisePropertyChanged(nameof(BottomNobMargin));
            }
        }
        
        private bool isPlotDataEnabled;
        public bool IsPlotDataEnabled
        {
            get
            {
                return isPlotDataEnabled;
            }
            set
            {
                isPlotDataEnabled = value;
                RaisePropertyChanged(nameof(IsPlotDataEnabled));
            }
        }

        private bool isCenterSetButtonEnabled;
        public bool IsCenterSetButtonEnabled
        {
            get
            {
                return isCenterSetButtonEnabled;
            }
            set
            {
                isCenterSetButtonEnabled = value;
                RaisePropertyChanged(nameof(IsCenterSetButtonEnabled));
            }
        }

        private bool isRangeSetButtonEnabled;
        public bool IsRangeSetButtonEnabled
        {
            get
            {
                return isRangeSetButtonEnabled;
            }
            set
            {
                isRangeSetButtonEnabled = value;
                RaisePropertyChanged(nameof(IsRangeSetButtonEnabled));
            }
        }

        /// <summary>
        /// Forwarded from the application-wide main view model.
        /// </summary>
        public Commands.MainCommands MainCommands => MainViewModel.Current.MainCommands;

        private DelegateCommand setRangeCommand;
        public ICommand SetRangeCommand
        {
            get
            {
                if (setRangeCommand == null)
                {
                    setRangeCommand = new DelegateCommand
                    (
                        () =>
                        {
                            // The range chosen by the last successful Redraw is passed on as
                            // micrometres.
                            SetNewRange((decimal)ZRange);
                            // ZTopLimit_umは設定しない
                        },
                        () =>
                        {
                            // The button is available exactly when the sample Z search command
                            // could run.
                            return 
                                MainViewModel.Current.MainCommands.SampleZSearchCommand.CanExecute(null);
                        }
                        
                    );
                }
                // The status-change handler attached here re-queries CanExecute so the button
                // follows the measurement state.
                MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged += (sender, arg)
                    => setRangeCommand.RaiseCanExecuteChanged();
                
                return setRangeCommand;
            }
        }

        public void Redraw()
        {
            // Both collections are emptied first, so an empty profile leaves a blank plot.
            PlotPoints.Clear();
            ZStackPositions.Clear();

            if (IntensityProfire.Count < 1)
            {
                return;
            }

            double maxC = IntensityProfire.Max(p => p.Y);
            double minC = IntensityProfire.Min(p => p.Y);

            double maxZ = IntensityProfire.Max(p => p.X);
            double minZ = IntensityProfire.Min(p => p.X);

            double width = PlotCanvasWidth;
            double height = PlotCanvasHeight;

            // Scale factors map the contrast span onto the canvas width and the Z span onto its
            // height.
            double aI = width / (maxC - minC);
            double aZ = height / (maxZ - minZ);

            // The first and last outline points are pinned to x = 0 at the first and last Z, so
            // the plotted curve is anchored to the left edge at both ends.
            Point first = FitToGUISize(aI, minC, aZ, minZ, IntensityProfire.First(), height);
            first.X = 0.0;
            PlotPoints.Add(first);

            double w = width;
            // Each stack row gets an equal share of the canvas height, e.g. 192 / 64 samples = 3
            // units.
            double h = height / IntensityProfire.Count;

            foreach (var fire in IntensityProfire)
            {
                Point p = FitToGUISize(aI, minC, aZ, minZ, fire, height);
                PlotPoints.Add(p);

                ZPosInfo pos =
                    new ZPosInfo
                {
                    ZPosition_um = fire.X,
                    Contrast_pct = fire.Y,
                    GuiPosY = p.Y,
                    GuiPosWidth = w,
                    GuiPosHeight = h,
                };

                // Inserting at the front stores the rows in reverse of the profile's order.
                ZStackPositions.Insert(0, pos);
            }

            Point last = IntensityProfire.Last();
            Point last2 = FitToGUISize(aI, minC, aZ, minZ, last, height);
            last2.X = 0.0;
            PlotPoints.Add(last2);

            RaisePropertyChanged(nameof(PlotPoints));
            RaisePropertyChanged(nameof(ZStackPositions));

            IsPlotDataEnabled = true;

            // Set ZCenter, ZRange, ZTop and ZBottom from the profile.
            #region Preview provisional implementation
            double range;
            // The peak point and its range come from the profile itself; NaN in either means no
            // usable result.
            Point max = IntensityProfire.GetMaxAndRange(out range);
            double MinimumZ = -(double)ZeroPositionUnderMarginFromObsOrg.Micron;
            double MaximumZ = (double)ZTopLimit_um;
            double MaximumRange = (double)RangeMax_um;

            // A rejected peak returns early, so ZCenter, ZRange, ZTop, ZBottom and the range
            // button keep whatever the previous Redraw set.
            if (double.IsNaN(max.X) || double.IsNaN(max.Y) || max.X <= MinimumZ || max.X > MaximumZ)
            {
                IsCenterSetButtonEnabled = false;
                return;
            }

            Point centerP = FitToGUISize(aI, minC, aZ, minZ, max, height);
            // The center row keeps the peak's Z and contrast but has no row width or height.
            ZCenter =
                new ZPosInfo
                {
                    ZPosition_um = max.X,
                    Contrast_pct = max.Y,
                    GuiPosY = centerP.Y
                };

            IsCenterSetButtonEnabled = true;
            
            // A range below 1 micrometre or wider than RangeMax_um clears ZRange and disables only
            // the range button; the center stays enabled.
            if (double.IsNaN(range) || range< 1 || range > MaximumRange)
            {
                ZRange = 0;
                IsRangeSetButtonEnabled = false;
                return;
            }

            ZRange = range;

            Point tmp = max;
            // Top and bottom sit half the range either side of the peak: a peak at 1200 with range
            // 200 gives 1300 and 1100; both keep the peak's contrast.
            tmp.X += range / 2;
            Point topP = FitToGUISize(aI, minC, aZ, minZ, tmp, height);
            ZTop =
                new ZPosInfo
                {
                    ZPosition_um = tmp.X,
                    Contrast_pct = tmp.Y,
                    GuiPosY = topP.Y
                };

            Point tmp2 = max;
            tmp2.X -= range / 2;
            Point bottomP = FitToGUISize(aI, minC, aZ, minZ, tmp2, height);
            ZBottom =
                new ZPosInfo
                {
                    ZPosition_um = tmp2.X,
                    Contrast_pct = tmp2.Y,
                    GuiPosY = bottomP.Y
                };

            IsRangeSetButtonEnabled = true;
            #endregion // Preview provisional implementation
        }

        /// <summary>
        /// Maps a (Z, contrast) point to canvas coordinates: contrast grows rightward from minI,
        /// and Z grows upward from the bottom edge because screen Y runs downward.
        /// </summary>
        private static Point FitToGUISize(double aI, double minI, double aZ, double minZ, Point zi, double height)
        {
            double x = (zi.Y - minI) * aI;
            // With height 192, minZ 0 and maxZ 100 (aZ = 1.92), Z = 50 gives y = 96 and Z = 100
            // gives 0.
            double y = height - (zi.X - minZ) * aZ;
            y = y < 0 ? 0 : y;
            // Y is clamped to 0 through height − 1, so Z = minZ, which would give y = height,
            // lands on the last row (191 in the example above).
            y = y >= height ? height - 1 : y;

            return new Point(x, y);
        }

        /// <summary>
        /// Maps a property name to its latest validation message, or to null once a valid value has
        /// been accepted.
        /// </summary>
        private Dictionary<string, string> errors = new Dictionary<string, string>();
        public string Error
        {
            get
            {
                // Reports the message stored under the first key in the dictionary, or null when
                // no property has been validated yet.
                return (errors.Count > 0) ? 
                    (System.Linq.Enumerable.First<System.Collections.Generic.KeyValuePair<string, string>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>>)errors)
                   .Value) : null;
            }
        }
        public string this[string columnName]
        {
            get
            {
                string result_error = null;
                // TryGetValue leaves the result null for a name that was never validated.
                errors.TryGetValue(columnName, out result_error);
                return result_error;
            }
        }
    }

    /// <summary>
    /// Being a struct, each ZPosInfo assigned to ZTop, ZCenter or ZBottom is a separate copy of its
    /// values.
    /// </summary>
    public struct ZPosInfo
    {
        public double GuiPosY { get; set; }
        public double GuiPosWidth { get; set; }
        /// <summary>
        /// Row width and height are filled only for stack rows made in Redraw; the center, top and
        /// bottom entries leave them at zero.
        /// </summary>
        public double GuiPosHeight { get; set; }
        public double ZPosition_um { get; set; }
        public double Contrast_pct { get; set; }
    }
}
