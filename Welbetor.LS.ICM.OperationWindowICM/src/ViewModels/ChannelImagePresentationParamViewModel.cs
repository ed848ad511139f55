/*
 * Presents one image channel's display settings for binding: visibility, auto or manual contrast
 * limits, color and a histogram plot. Contrast limits are stored as raw values in the source view
 * setting and are also exposed as fractions of the current histogram range, which in turn become
 * pixel positions across the canvas width. Callers supply histograms through
 * UpdateHistogramPlotPoints and a channel through UpdateSourceChannel, and user edits are reported
 * back through the three Action callbacks. Private suppress flags let the code set a property
 * without the clamp, the callback or the marker notifications it would otherwise trigger. Each
 * helper that sets such a flag clears it again right after its single assignment.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using System;
    using System.Windows.Media;
    using GalaSoft.MvvmLight;
    using Welbetor.LS.ICM.ImageLib.Images;
    using Welbetor.LS.ICM.Model.Models;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using Welbetor.LS.ICM.OperationWindowICM.Controls;

    public class ChannelImagePresentationParamViewModel : ViewModelBase
    {
        /// <summary>
        /// Last histogram supplied; RedrawForManualContrast and the parameterless
        /// UpdateHistogramPlotPoints redraw from it, and when it is null both return without
        /// drawing.
        /// </summary>
        private Histogram histogram;
        /// <summary>
        /// The suppress flags are raised only for the span of one assignment, by the NoEvent
        /// helpers and by UpdateHistogramPlotPoints.
        /// </summary>
        private bool suppressOnUserContrastChanged;
        private bool suppressOnUserIsVisibleChanged;
        private bool suppressOnAutoContrastEnabledChanged;
        private bool suppressContrastRangeCheck;
        private bool suppressContrastUILink;
        private int manualMinSettingMin;
        private int histogramRangeMin;
        private int histogramRangeMax;
        private PointCollection histogramPlotPoints;
        private double uiWidth_pixel;
        private double uiHistogramCanvasHeight_pixel;
        /// <summary>
        /// While true, every accepted ContrastMin or ContrastMax also becomes the matching
        /// histogram range bound; while false, the range only widens when a contrast value falls
        /// outside it.
        /// </summary>
        private bool linkedHistgramRangeFromContrast = true;
        /// <summary>
        /// Upper input bound for the max contrast; it starts at the 16-bit value, is recomputed
        /// from the channel bit depth in UpdateSourceChannel, and is also the fallback divisor in
        /// GetHistoPlotRange.
        /// </summary>
        private int manualMaxSettingMax = 0xFFFF;
        private ColorPickerViewModel colorPickerViewModel;

        public ChannelImagePresentationParamViewModel(ChannelImagePresentationParam source)
        {
            this.Source = source;
        }

        public ChannelImagePresentationParam Source { get; set; }

        public int ChannelNumber
        {
            get
            {
                return this.Source.Channel.Number;
            }
        }

        public bool IsVisible
        {
            get
            {
                return this.Source.ViewSetting.IsVisible;
            }

            set
            {
                this.Source.ViewSetting.IsVisible = value;
                this.RaisePropertyChanged("IsVisible");
                this.Source.Channel.ViewSetting.IsVisible = value; // save for temporary save at retry scanning
                if (!this.suppressOnUserIsVisibleChanged)
                {
                    this.OnUserIsVisibleChanged();
                }
            }
        }

        public bool IsAutoContrastEnabled
        {
            get
            {
                return this.Source.ViewSetting.IsAuto;
            }

            set
            {
                this.Source.ViewSetting.IsAuto = value;
                this.Source.Channel.ViewSetting.IsAuto = value; // save for temporary save at retry scanning

                this.RaisePropertyChanged("IsAutoContrastEnabled");
                // IsManual is derived from this flag, so its notification is raised alongside.
                this.RaisePropertyChanged("IsManual");
                if (!this.suppressOnAutoContrastEnabledChanged)
                {
                    this.OnIsAutoContrastEnabledChanged();
                }
            }
        }

        public bool IsManual
        {
            get
            {
                return !this.IsAutoContrastEnabled;
            }
        }

        public int ContrastMin
        {
            get
            {
                return this.Source.ViewSetting.MinContrast;
            }

            set
            {
                // Unless the range check is suppressed, the value is capped at ManualMinSettingMax
                // so the minimum stays below the maximum: with ContrastMax 1000, a request of 1200
                // is stored as 999.
                int v = this.suppressContrastRangeCheck || value < this.ManualMinSettingMax ? value : this.ManualMinSettingMax;
                this.Source.ViewSetting.MinContrast = v;
                // While linked, or when the new minimum drops below the histogram range, the range
                // follows it and the plot is redrawn from the stored histogram.
                if (this.linkedHistgramRangeFromContrast || v < this.HistogramRangeMin)
                {
                    this.HistogramRangeMin = v;
                    this.RedrawForManualContrast();
                }
                this.RaisePropertyChanged("ContrastMin");
                this.RaisePropertyChanged("ContrastMin_norm");
                // The maximum's lower input bound depends on the minimum, so it is re-raised here.
                this.RaisePropertyChanged("ManualMaxSettingMin");
                // Marker notifications are held back while UpdateHistogramPlotPoints sets the
                // minimum, because its following maximum set raises them.
                if (!this.suppressContrastUILink)
                {
                    this.RaisePropertyChanged("UIContrastMinPos");
                    this.RaisePropertyChanged("UIContrastMaxPos");
                    this.RaisePropertyChanged("UIContrastWidth");
                }
                if (!this.suppressOnUserContrastChanged)
                {
                    this.OnUserContrastChanged();
                }
            }
        }

        public double ContrastMin_norm
        {
            get
            {
                // Fraction of the histogram range at which the minimum sits: ContrastMin 100 with
                // range 0..1000 gives 0.1.
                int plotRange = this.GetHistoPlotRange();
                return (double)(this.ContrastMin - this.HistogramRangeMin) / (double)plotRange;
            }

            set
            {
                int plotRange = this.GetHistoPlotRange();
                // Maps a marker fraction back to a raw value: 0.25 over range 200..1000 gives 200
                // + 200 = 400, truncated toward zero. The result is ignored unless it stays below
                // ContrastMax.
                int v = (int)(value * plotRange) + this.HistogramRangeMin;
                if (this.ContrastMax > v)
                {
                    // Unlinking during the set keeps a dragged marker from resetting the histogram
                    // range to itself; the range only moves if the new value falls outside it.
                    this.linkedHistgramRangeFromContrast = false;
                    this.SetContrastMinNoEvent(v);
                    this.linkedHistgramRangeFromContrast = true;
                    // Dragging a marker switches to manual contrast without the auto-contrast
                    // callback, then reports a single contrast change.
                    this.SetIsAutoContrastEnabledNoEvent(false);
                    this.OnUserContrastChanged();
                }
            }
        }

        public int ContrastMax
        {
            get
            {
                return this.Source.ViewSetting.MaxContrast;
            }

            set
            {
                // Capped from below at ManualMaxSettingMin: with ContrastMin 100, a request of 50
                // is stored as 101.
                int v = this.suppressContrastRangeCheck || value > this.ManualMaxSettingMin ? value : this.ManualMaxSettingMin;
                this.Source.ViewSetting.MaxContrast = v;
                // Mirrors the minimum: the histogram upper bound follows while linked or when the
                // new maximum exceeds it.
                if (this.linkedHistgramRangeFromContrast || v > this.HistogramRangeMax)
                {
                    this.HistogramRangeMax = v;
                    this.RedrawForManualContrast();
                }
                this.RaisePropertyChanged("ContrastMax");
                this.RaisePropertyChanged("ContrastMax_norm");
                this.RaisePropertyChanged("ManualMinSettingMax");
                if (!this.suppressContrastUILink)
                {
                    this.RaisePropertyChanged("UIContrastMinPos");
                    this.RaisePropertyChanged("UIContrastMaxPos");
                    this.RaisePropertyChanged("UIContrastWidth");
                }
                if (!this.suppressOnUserContrastChanged)
                {
                    this.OnUserContrastChanged();
                }
            }
        }

        public double ContrastMax_norm
        {
            get
            {
                int plotRange = this.GetHistoPlotRange();
                return (double)(this.ContrastMax - this.HistogramRangeMin) / (double)plotRange;
            }

            set
            {
                int plotRange = this.GetHistoPlotRange();
                // Applied only while the result stays above ContrastMin; otherwise it works like
                // ContrastMin_norm.
                int v = (int)(value * plotRange) + this.HistogramRangeMin;
                if (this.ContrastMin < v)
                {
                    this.linkedHistgramRangeFromContrast = false;
                    this.SetContrastMaxNoEvent(v);
                    this.linkedHistgramRangeFromContrast = true;
                    this.SetIsAutoContrastEnabledNoEvent(false);
                    this.OnUserContrastChanged();
                }
            }
        }

        public int ManualMinSettingMin
        {
            get
            {
                return this.manualMinSettingMin;
            }

            set
            {
                this.manualMinSettingMin = value;
                this.RaisePropertyChanged("ManualMinSettingMin");
            }
        }

        /// <summary>
        /// Together with ManualMaxSettingMin, keeps at least one step between the limits: the
        /// minimum may reach ContrastMax - 1, and the maximum may go no lower than ContrastMin + 1.
        /// </summary>
        public int ManualMinSettingMax
        {
            get
            {
                return this.ContrastMax - 1;
            }
        }

        public int ManualMaxSettingMin
        {
            get
            {
                return this.ContrastMin + 1;
            }
        }

        public int ManualMaxSettingMax
        {
            get
            {
                return this.manualMaxSettingMax;
            }

            set
            {
                this.manualMaxSettingMax = value;
                this.RaisePropertyChanged("ManualMaxSettingMax");
            }
        }

        public int HistogramRangeMin
        {
            get
            {
                return this.histogramRangeMin;
            }

            set
            {
                this.histogramRangeMin = value;
                this.RaisePropertyChanged("HistogramRangeMin");
            }
        }

        public int HistogramRangeMax
        {
            get
            {
                return this.histogramRangeMax;
            }

            set
            {
                this.histogramRangeMax = value;
                this.RaisePropertyChanged("HistogramRangeMax");
            }
        }

        public PointCollection HistogramPlotPoints
        {
            get
            {
                return this.histogramPlotPoints;
            }

            private set
            {
                this.histogramPlotPoints = value;
                this.RaisePropertyChanged("HistogramPlotPoints");
            }
        }

        public double UIContrastMinPos
        {
            get
            {
                // Pixel x of the minimum marker: fraction 0.1 on a 300-pixel-wide canvas gives 30.
                return this.ContrastMin_norm * this.UIWidth_pixel;
            }
        }

        public double UIContrastMaxPos
        {
            get
            {
                return this.ContrastMax_norm * this.UIWidth_pixel;
            }
        }

        public double UIContrastWidth
        {
            get
            {
                // Width in pixels of the band between the two markers.
                return this.UIContrastMaxPos - this.UIContrastMinPos;
            }
        }

        public double UIWidth_pixel
        {
            get
            {
                return this.uiWidth_pixel;
            }

            set
            {
                this.uiWidth_pixel = value;
                this.RaisePropertyChanged("UIWidth_pixel");
                // All marker positions and the band width are re-raised when the width changes.
                this.RaisePropertyChanged("UIContrastMinPos");
                this.RaisePropertyChanged("UIContrastMaxPos");
                this.RaisePropertyChanged("UIContrastWidth");
            }
        }

        public double UIHistogramCanvasHeight_pixel
        {
            get
            {
                return this.uiHistogramCanvasHeight_pixel;
            }

            set
            {
                this.uiHistogramCanvasHeight_pixel = value;
                this.RaisePropertyChanged("UIHistogramCanvasHeight_pixel");
            }
        }

        public Color DisplayColor
        {
            get
            {
                // Without a channel, the color falls back to white instead of reading the view
                // setting.
                if (this.Source.Channel == null)
                {
                    return Colors.White;
                }

                return this.Source.ViewSetting.Color;
            }

            set
            {
                this.Source.ViewSetting.Color = value;
                // A color change is reported through the contrast callback before the notification
                // is raised.
                this.OnUserContrastChanged();
                this.RaisePropertyChanged("DisplayColor");
            }
        }

        public ColorPickerViewModel ColorPickerViewModel
        {
            get
            {
                // Created on first read; the picker's color changes go through DisplayColor, so
                // they reach the contrast callback too.
                return this.colorPickerViewModel ?? (this.colorPickerViewModel = new ColorPickerViewModel
                {
                    ColorChanged = c => this.DisplayColor = c
                });
            }

            set
            {
                this.colorPickerViewModel = value;
            }
        }

        /// <summary>
        /// Invoked without a null check, so each callback must be assigned before the property
        /// changes that raise it.
        /// </summary>
        public Action OnUserContrastChanged { get; set; }

        public Action OnUserIsVisibleChanged { get; set; }

        public Action OnIsAutoContrastEnabledChanged { get; set; }

        /// <summary>
        /// Switches auto contrast without the auto-contrast callback; the writes to both view
        /// settings and the notifications still happen.
        /// </summary>
        private void SetIsAutoContrastEnabledNoEvent(bool value)
        {
            this.suppressOnAutoContrastEnabledChanged = true;
            this.IsAutoContrastEnabled = value;
            this.suppressOnAutoContrastEnabledChanged = false;
        }

        /// <summary>
        /// This and SetContrastMaxNoEvent set one limit with the clamp and the contrast callback
        /// off; notifications, histogram range updates and redraws still occur.
        /// </summary>
        private void SetContrastMinNoEvent(int value)
        {
            this.suppressContrastRangeCheck = true;
            this.suppressOnUserContrastChanged = true;
            this.ContrastMin = value;
            this.suppressContrastRangeCheck = false;
            this.suppressOnUserContrastChanged = false;
        }

        private void SetContrastMaxNoEvent(int value)
        {
            this.suppressContrastRangeCheck = true;
            this.suppressOnUserContrastChanged = true;
            this.ContrastMax = value;
            this.suppressContrastRangeCheck = false;
            this.suppressOnUserContrastChanged = false;
        }

        private int GetHistoPlotRange()
        {
            // An empty or inverted histogram range would divide by zero, so the manual maximum is
            // used instead: with both bounds at 500 and a 16-bit depth, the divisor is 65535.
            if ((this.HistogramRangeMax - this.HistogramRangeMin) <= 0)
            {
                return this.ManualMaxSettingMax; // avoid divide by zero
            }

            return this.HistogramRangeMax - this.HistogramRangeMin;
        }

        /// <summary>
        /// Redraws from the stored histogram with the current range, without recomputing auto
        /// contrast.
        /// </summary>
        public void RedrawForManualContrast()
        {
            this.UpdateHistogramPlotPoints2(this.histogram);
        }

        /// <summary>
        /// Applies the latest histogram again (after the auto contrast setting changed).
        /// </summary>
        public void UpdateHistogramPlotPoints()
        {
            this.UpdateHistogramPlotPoints(this.histogram);
        }

        public void UpdateHistogramPlotPoints(Histogram histo)
        {
            // The histogram is stored before the null check, so a null argument also clears what
            // later redraws use.
            this.histogram = histo;
            if (this.histogram == null)
            {
                return;
            }

            // In auto mode, the histogram range becomes the histogram's Min and Max. The contrast
            // limits come from Minσ and Maxσ, set with the clamp and callback off and unlinked, so
            // the range is not narrowed to them.
            if (this.IsAutoContrastEnabled)
            {
                this.HistogramRangeMin = histo.Min;
                this.HistogramRangeMax = histo.Max;
                this.linkedHistgramRangeFromContrast = false;
                this.suppressContrastUILink = true;
                this.SetContrastMinNoEvent(histo.Minσ);
                this.suppressContrastUILink = false;
                var max_v = histo.Maxσ;
                // Equal limits would leave no band, so the maximum is raised by one when there is
                // room: Minσ and Maxσ both at 200 give 200..201.
                if (histo.Maxσ == histo.Minσ && max_v < 65535)
                {
                    max_v++;
                }

                this.SetContrastMaxNoEvent(max_v);
                this.linkedHistgramRangeFromContrast = true;
            }

            // The plot is rebuilt in both auto and manual mode.
            this.UpdateHistogramPlotPoints0(histo);
        }

        private void UpdateHistogramPlotPoints2(Histogram histo)
        {
            this.histogram = histo;
            if (this.histogram == null)
            {
                return;
            }

            this.UpdateHistogramPlotPoints0(histo);
        }

        private void UpdateHistogramPlotPoints0(Histogram histo)
        {
            // Canvas size is truncated to whole pixels; the range bounds choose which part of the
            // histogram is spread across the width.
            PointCollection points = ImageLib.Images.ImageHistogramMaker.MakeHistogramPlotPoints(
                histo,
                (int)this.UIWidth_pixel,
                (int)this.UIHistogramCanvasHeight_pixel,
                this.HistogramRangeMin,
                this.HistogramRangeMax);
            this.HistogramPlotPoints = points;
        }

        public void UpdateSourceChannel(Channel ch)
        {
            if (this.Source != null)
            {
                // The incoming channel's own limits are put in order in place: a min of 800 with a
                // max of 300 becomes 300 and 800.
                if (ch.ViewSetting.MinContrast > ch.ViewSetting.MaxContrast)
                {
                    int tmp = ch.ViewSetting.MinContrast;
                    ch.ViewSetting.MinContrast = ch.ViewSetting.MaxContrast;
                    ch.ViewSetting.MaxContrast = tmp;
                }

                // Equal limits are split by one step, preferring to lower the minimum: 300,300
                // becomes 299,300, and 0,0 becomes 0,1.
                if (ch.ViewSetting.MinContrast == ch.ViewSetting.MaxContrast)
                {
                    if (ch.ViewSetting.MinContrast > 0)
                    {
                        ch.ViewSetting.MinContrast--;
                    }
                    else if (ch.ViewSetting.MaxContrast == 0)
                    {
                        ch.ViewSetting.MaxContrast++;
                    }
                    else
                    {
                        ch.ViewSetting.MaxContrast--;
                    }
                }

                this.Source.Channel = ch;
            }

            // Bit depth defaults to 16 when there is no channel or view setting; the manual
            // maximum is 2^bit - 1, so 12 bits give 4095.
            int bit = 16;
            if (this.Source.Channel != null && this.Source.Channel.ViewSetting != null)
            {
                bit = this.Source.Channel.ViewSetting.BitDepth;
            }

            this.ManualMaxSettingMax = (1 << bit) - 1;
            // The histogram range is reset to the current contrast limits.
            this.HistogramRangeMax = this.ContrastMax;
            this.HistogramRangeMin = this.ContrastMin;

            // Every dependent property is re-raised so bindings pick up the new channel's values.
            this.RaisePropertyChanged("IsVisible");
            this.RaisePropertyChanged("IsAutoContrastEnabled");
            this.RaisePropertyChanged("IsManual");
            this.RaisePropertyChanged("ContrastMin");
            this.RaisePropertyChanged("ContrastMax");
            this.RaisePropertyChanged("ContrastMin_norm");
            this.RaisePropertyChanged("ContrastMax_norm");

            this.RaisePropertyChanged("ManualMinSettingMin");
            this.RaisePropertyChanged("ManualMinSettingMax");
            this.RaisePropertyChanged("ManualMaxSettingMin");
            this.RaisePropertyChanged("ManualMaxSettingMax");
            this.RaisePropertyChanged("UIContrastMaxPos");
            this.RaisePropertyChanged("UIContrastMinPos");
            this.RaisePropertyChanged("UIContrastWidth");
        }
    }
}
