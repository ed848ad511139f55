/*
 * Two MVVM Light view models used to draw a well table on a canvas. One is for the row and column
 * index labels and one is for each well cell. Each keeps its canvas position, size, font size and
 * label in backing fields whose setters raise PropertyChanged, so bound elements move or redraw.
 * The cell model adds a nullable data value, heat-map and per-well brushes, and flags for
 * selection, ignoring, dragging and per-well use. Most setters notify on every assignment, even of
 * an equal value; IsMouseOver and IsSingleSelected notify only on a real change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using ImageAcquisitionSettings = Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public class WellTableWellIndexViewModel : ViewModelBase
    {
        private string label;
        public string Label
        {
            get { return this.label; }
            set
            {
                this.label = value;
                RaisePropertyChanged("Label");
            }
        }
        private double canvasTop;
        public double CanvasTop
        {
            get { return this.canvasTop; }
            set
            {
                this.canvasTop = value;
                RaisePropertyChanged("CanvasTop");
            }
        }
        private double canvasLeft;
        public double CanvasLeft
        {
            get { return this.canvasLeft; }
            set
            {
                this.canvasLeft = value;
                RaisePropertyChanged("CanvasLeft");
            }
        }
        private double width;
        /// <summary>
        /// ウェル列の幅
        /// 縦方向に並ぶ場合は、水平方向のサイズ
        /// </summary>
        public double Width
        {
            get { return this.width; }
            set
            {
                this.width = value;
                RaisePropertyChanged("Width");
            }
        }
        private double height;
        /// <summary>
        /// ウェル行の高さ
        /// </summary>
        public double Height
        {
            get { return this.height; }
            set
            {
                this.height = value;
                RaisePropertyChanged("Height");
            }
        }
        private int fontSize;
        public int FontSize
        {
            get { return this.fontSize; }
            set
            {
                this.fontSize = value;
                RaisePropertyChanged("FontSize");
            }
        }
        private bool isMouseOver;
        public bool IsMouseOver
        {
            get { return this.isMouseOver; }
            set
            {
                // Repeated hover updates with the same value raise no notification.
                if (value != this.isMouseOver)
                {
                    this.isMouseOver = value;
                    this.RaisePropertyChanged("IsMouseOver");
                }
            }
        }
    }

    public class WellTableWellContentViewModel : ViewModelBase, ICloneable
    {
        /// <summary>
        /// MemberwiseClone makes a shallow copy. Numbers and flags are copied, while the Label
        /// string and both Brush objects are the same instances as in the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Col and Row are auto-properties without change notification, so bound elements do not
        /// update when they are reassigned after binding.
        /// </summary>
        public int Col
        {
            get;
            set;
        }

        public int Row
        {
            get;
            set;
        }

        private int wellNumber;
        public int WellNumber
        {
            get { return this.wellNumber; }
            set
            {
                this.wellNumber = value;
                RaisePropertyChanged("WellNumber");
            }
        }
        private string label;
        public string Label
        {
            get { return this.label; }
            set
            {
                this.label = value;
                RaisePropertyChanged("Label");
            }
        }
        /// <summary>
        /// Nullable, so a cell can exist with no value; setting null also raises the notification.
        /// </summary>
        private decimal? dataValue;
        public decimal? DataValue
        {
            get { return this.dataValue; }
            set
            {
                this.dataValue = value;
                RaisePropertyChanged("DataValue");
            }
        }
        private double canvasTop;
        public double CanvasTop
        {
            get { return this.canvasTop; }
            set
            {
                this.canvasTop = value;
                RaisePropertyChanged("CanvasTop");
            }
        }
        private double canvasLeft;
        public double CanvasLeft
        {
            get { return this.canvasLeft; }
            set
            {
                this.canvasLeft = value;
                RaisePropertyChanged("CanvasLeft");
            }
        }
        private double width;
        /// <summary>
        /// ウェル列の幅
        /// 縦方向に並ぶ場合は、水平方向のサイズ
        /// </summary>
        public double Width
        {
            get { return this.width; }
            set
            {
                this.width = value;
                RaisePropertyChanged("Width");
            }
        }
        private double height;
        /// <summary>
        /// ウェル行の高さ
        /// </summary>
        public double Height
        {
            get { return this.height; }
            set
            {
                this.height = value;
                RaisePropertyChanged("Height");
            }
        }
        private int fontSize;
        public int FontSize
        {
            get { return this.fontSize; }
            set
            {
                this.fontSize = value;
                RaisePropertyChanged("FontSize");
            }
        }
        /// <summary>
        /// Assigning the same Brush instance again still raises a notification, so bound elements
        /// re-read it.
        /// </summary>
        private Brush heatMapBrush;
        public Brush HeatMapBrush
        {
            get { return this.heatMapBrush; }
            set
            {
                this.heatMapBrush = value;
                RaisePropertyChanged("HeatMapBrush");
            }
        }
        private Brush eachWellBrush;
        public Brush EachWellBrush
        {
            get { return this.eachWellBrush; }
            set
            {
                this.eachWellBrush = value;
                RaisePropertyChanged("EachWellBrush");
            }
        }
        private bool isIgnored;
        public bool IsIgnored
        {
            get { return this.isIgnored; }
            set
            {
                this.isIgnored = value;
                RaisePropertyChanged("IsIgnored");
            }
        }
        private bool isSelected;
        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                this.isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }
        private bool isEachWelled;
        public bool IsEachWelled
        {
            get { return this.isEachWelled; }
            set
            {
                this.isEachWelled = value;
                RaisePropertyChanged("IsEachWelled");
            }
        }
        private bool isDragging;
        public bool IsDragging
        {
            get { return this.isDragging; }
            set
            {
                this.isDragging = value;
                RaisePropertyChanged("IsDragging");
            }
        }
        private bool isSingleSelected;
        public bool IsSingleSelected
        {
            get { return this.isSingleSelected; }
            set
            {
                // Only an actual change raises the notification, unlike IsSelected, which notifies
                // on every assignment.
                if (this.isSingleSelected != value)
                {
                    this.isSingleSelected = value;
                    RaisePropertyChanged("IsSingleSelected");
                }
            }
        }
    }
}
