/*
 * Bindable view model for one labelled index cell of a well table. It holds the label text, canvas
 * position, size and font size, and a mouse-over flag. Each setter raises PropertyChanged with its
 * own name, except IsMouseOver, which raises only on a real change.
 */
using Welbetor.LS.ICM.Model;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Unlike WellTableWellContentViewModel, this type has no Clone.
    /// </summary>
    public class WellTableWellIndexViewModel : GalaSoft.MvvmLight.ViewModelBase
    {

        private string label;
        private double canvasTop;
        private double canvasLeft;
        private double width;
        private double height;
        private int fontSize;

        /// <summary>
        /// Starts false, so the first set to false raises no event.
        /// </summary>
        private bool isMouseOver = false;


        public string Label
        {
            get { return label; }
            set
            {
                // Raises on every set, even when the label is unchanged.
                label = value;
                RaisePropertyChanged("Label");
            }
        }
        public double CanvasTop
        {
            get { return canvasTop; }
            set
            {
                canvasTop = value;
                RaisePropertyChanged("CanvasTop");
            }
        }
        public double CanvasLeft
        {
            get { return canvasLeft; }
            set
            {
                canvasLeft = value;
                RaisePropertyChanged("CanvasLeft");
            }
        }
        public double Width
        {
            get { return width; }
            set
            {
                width = value;
                RaisePropertyChanged("Width");
            }
        }
        public double Height
        {
            get { return height; }
            set
            {
                height = value;
                RaisePropertyChanged("Height");
            }
        }
        public int FontSize
        {
            get { return fontSize; }
            set
            {
                fontSize = value;
                RaisePropertyChanged("FontSize");
            }
        }
        public bool IsMouseOver
        {
            get { return isMouseOver; }
            set
            {
                // Compares first, so repeated mouse events with the same state raise no
                // notification.
                if (value != isMouseOver)
                {
                    isMouseOver = value;
                    RaisePropertyChanged("IsMouseOver");
                }
            }
        }
    }
}
