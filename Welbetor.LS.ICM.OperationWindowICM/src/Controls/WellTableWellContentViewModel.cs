/*
 * Per-well view model for a well table. It carries the well's number, label and optional decimal
 * value, its canvas position, size and font size, two brushes, and selection, ignore and drag
 * flags, all for binding. Every property except Col and Row raises PropertyChanged with its own
 * name on each set. IsSingleSelected raises only when its value actually changes. Clone copies the
 * object shallowly.
 */
using System;
using System.Windows.Media;
using Welbetor.LS.ICM.Model;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Derives from the MvvmLight ViewModelBase for RaisePropertyChanged, and implements ICloneable
    /// so a well can be copied.
    /// </summary>
    public class WellTableWellContentViewModel : GalaSoft.MvvmLight.ViewModelBase, ICloneable
    {
        private int wellNumber;
        private string label;
        /// <summary>
        /// Nullable, so a well can hold no value; null is stored and raised like any other value.
        /// </summary>
        private decimal? dataValue;
        private double canvasTop;
        private double canvasLeft;
        private double width;
        private double height;
        private int fontSize;
        /// <summary>
        /// Brushes are stored by reference, so a brush shared between wells stays shared.
        /// </summary>
        private Brush heatMapBrush;
        private Brush eachWellBrush;

        private bool isIgnored;
        private bool isSelected;
        private bool isEachWelled;
        private bool isDragging;
        private bool isSingleSelected;
        public object Clone()
        {
            // MemberwiseClone copies every field, including inherited ones; value fields are
            // copied, while Label and both brushes are shared with the source object.
            WellTableWellContentViewModel newobj = (WellTableWellContentViewModel)MemberwiseClone();
            return newobj;
        }

        /// <summary>
        /// Auto-properties with no notification, so a binding will not see later changes to Col or
        /// Row.
        /// </summary>
        public int Col { get; set; }
        public int Row { get; set; }

        public int WellNumber
        {
            get { return wellNumber; }
            set
            {
                // Raises even when the new number equals the old one; the other setters in this
                // class do the same, except IsSingleSelected.
                wellNumber = value;
                RaisePropertyChanged("WellNumber");
            }
        }


        public string Label
        {
            get { return label; }
            set
            {
                label = value;
                RaisePropertyChanged("Label");
            }
        }
        public decimal? DataValue
        {
            get { return dataValue; }
            set
            {
                dataValue = value;
                RaisePropertyChanged("DataValue");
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

        public Brush HeatMapBrush
        {
            get { return heatMapBrush; }
            set
            {
                heatMapBrush = value;
                RaisePropertyChanged("HeatMapBrush");
            }
        }

        public Brush EachWellBrush
        {
            get { return eachWellBrush; }
            set
            {
                eachWellBrush = value;
                RaisePropertyChanged("EachWellBrush");
            }
        }

        public bool IsIgnored
        {
            get { return isIgnored; }
            set
            {
                isIgnored = value;
                RaisePropertyChanged("IsIgnored");
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }
        public bool IsEachWelled
        {
            get { return isEachWelled; }
            set
            {
                isEachWelled = value;
                RaisePropertyChanged("IsEachWelled");
            }
        }
        public bool IsDragging
        {
            get { return isDragging; }
            set
            {
                isDragging = value;
                RaisePropertyChanged("IsDragging");
            }
        }

        public bool IsSingleSelected
        {
            get { return isSingleSelected; }
            set
            {
                // Compares first, so setting the same value again raises no event.
                if (isSingleSelected != value)
                {

                    isSingleSelected = value;
                    RaisePropertyChanged("IsSingleSelected");
                }
            }

        }
    }
}
