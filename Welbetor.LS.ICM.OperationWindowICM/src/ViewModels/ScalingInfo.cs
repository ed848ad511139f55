/*
 * Holds zoom and range state that several viewers can share by reference: a scale factor starting
 * at 1.0 with fixed bounds of 0.2 and 10.0, a scaling ratio, and three integer min/max pairs. Only
 * the two double values raise change notifications.
 */
using GalaSoft.MvvmLight;
using System;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Info for sharing ZoomRatio
    /// </summary>
    public class ScalingInfo : ViewModelBase
    {
        private double scaleXY = 1.0;
        public double ScaleXY
        {
            get { return this.scaleXY; }
            set { this.scaleXY = value; this.RaisePropertyChanged("ScaleXY"); }
        }

        /// <summary>
        /// Constant bounds exposed for binding; the ScaleXY setter does not apply them.
        /// </summary>
        public double minScale { get { return 0.2; } }
        public double maxScale { get { return 10.0; } }

        private double scalingRatio;
        public double ScalingRatio
        {
            get { return scalingRatio; }
            set
            {
                // Defaults to 0, and notification is raised on every assignment, even when the
                // value is unchanged.
                scalingRatio = value;
                this.RaisePropertyChanged("ScalingRatio");
            }
        }

        /// <summary>
        /// These tuple setters raise no notification, so bound views do not see replacements;
        /// callers must read the values again.
        /// </summary>
        private System.Tuple<int, int> originalMinMax;
        public System.Tuple<int, int> OriginalMinMax
        {
            get { return originalMinMax; }
            set {
                originalMinMax = value;
            }
        }

        private System.Tuple<int, int> floatMinMax;
        public System.Tuple<int, int> FloatMinMax
        {
            get { return floatMinMax; }
            set {
                floatMinMax = value;
            }
        }

        private System.Tuple<int, int> floatValueMinMax;
        public System.Tuple<int, int> FloatValueMinMax
        {
            get { return floatValueMinMax; }
            set {
                floatValueMinMax = value;
            }
        }
    }
}
