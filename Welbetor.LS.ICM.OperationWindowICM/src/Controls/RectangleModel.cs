/*
 * Holds a rectangle's top-left corner and size as bindable values, and derives its inclusive
 * bottom-right corner from them. Each setter stores its field, then raises change notifications
 * through the MVVM Light base class, including for the derived corner, so bound views re-read it
 * whenever an input it depends on changes. The derived corner has no field and is recomputed on
 * every read.
 */
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// 矩形バインディング用
    /// </summary>
    public class RectangleModel : ViewModelBase
    {
        private double topLeftX;
        private double topLeftY;
        private double width;
        private double height;

        /// <summary>
        /// All four values stay at zero, which makes the bottom-right corner -1, -1.
        /// </summary>
        public RectangleModel()
        {
        }

        /// <summary>
        /// Fields are written directly, so construction raises no notifications; bindings read
        /// these values when they attach.
        /// </summary>
        public RectangleModel(double x, double y, double width, double height)
        {
            topLeftX = x;
            topLeftY = y;
            this.width = width;
            this.height = height;
        }

        public double TopLeftX
        {
            get
            {
                return topLeftX;
            }

            set
            {
                // BottomRightX depends on TopLeftX and is raised here, while Width is raised
                // even though it does not change.
                topLeftX = value;
                RaisePropertyChanged("TopLeftX");
                RaisePropertyChanged("Width");
                RaisePropertyChanged("BottomRightX");
            }
        }

        public double TopLeftY
        {
            get
            {
                return topLeftY;
            }

            set
            {
                // BottomRightY depends on TopLeftY and is raised here, while Height is raised.
                topLeftY = value;
                RaisePropertyChanged("TopLeftY");
                RaisePropertyChanged("Height");
                RaisePropertyChanged("BottomRightY");
            }
        }

        public double Width
        {
            get
            {
                return width;
            }

            set
            {
                // As in every setter here, there is no equality check, so assigning the current
                // value still raises notifications.
                width = value;
                RaisePropertyChanged("Width");
                RaisePropertyChanged("BottomRightX");
            }
        }

        public double Height
        {
            get
            {
                return height;
            }

            set
            {
                height = value;
                RaisePropertyChanged("Height");
                RaisePropertyChanged("BottomRightY");
            }
        }

        public double BottomRightX
        {
            get
            {
                // Inclusive right edge: a width of 10 starting at x 0 ends at pixel 9.
                return width + topLeftX - 1;
            }
        }

        public double BottomRightY
        {
            get
            {
                // Same inclusive rule vertically: y 5 with height 3 gives 5 + 3 - 1 = 7.
                return height + topLeftY - 1;
            }
        }
    }
}
