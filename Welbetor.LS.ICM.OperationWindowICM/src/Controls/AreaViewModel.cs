using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// One imaging area drawn on the map: a grid of Column x Row camera fields whose top-left
    /// corner is StartPoint_pixel on the map canvas, and the protocol Area those fields make up.
    /// Map pixels and stage micrometres are converted through MUISModel.
    /// </summary>
    public class AreaViewModel : ViewModelBase
    {
        private Area area;
        private AreaMode areaMode = AreaMode.MapView;
        private double canvasLeft;
        private double canvasTop;
        private int column;
        private int row;
        private double rectangleWidth;
        private double rectangleHeight;
        private double dragWidth;
        private double dragHeight;
        private bool isDragged;
        private bool isSelect;
        private Point startPoint_pixel;
        private Point endPoint_pixel;
        private int startNumber = 1;
        private double fontSize = 12;
        private Brush selectedBrush = Brushes.Orange;
        private Brush nonSelectedBrush = Brushes.White;
        private Visibility visibility = Visibility.Visible;
        private Visibility visibility_SameArea = Visibility.Visible;
        private Visibility visibility_SubItem = Visibility.Collapsed;
        private SubItemViewModel subItemViewModel;
        private bool isPopupOpen;
        private double popupScale = 1d;

        public Area Area { get => area; set { area = value; RaisePropertyChanged(nameof(Area)); } }

        public AreaMode AreaMode { get => areaMode; set { areaMode = value; RaisePropertyChanged(nameof(AreaMode)); } }

        public MapUISizeModel MUISModel { get; set; }

        public ChannelAcquisitionSettingViewModel ChannelAcquisitionSettingViewModel { get; set; }

        /// <summary>
        /// Set by the area control so that the memo command can put the focus in its memo box.
        /// </summary>
        public Action TextBlockFocus { get; set; }

        public double CanvasLeft { get => canvasLeft; set { canvasLeft = value; RaisePropertyChanged(nameof(CanvasLeft)); } }

        public double CanvasTop { get => canvasTop; set { canvasTop = value; RaisePropertyChanged(nameof(CanvasTop)); } }

        public int Column { get => column; set { column = value; RaisePropertyChanged(nameof(Column)); } }

        public int Row { get => row; set { row = value; RaisePropertyChanged(nameof(Row)); } }

        public double RectangleWidth { get => rectangleWidth; set { rectangleWidth = value; RaisePropertyChanged(nameof(RectangleWidth)); } }

        public double RectangleHeight { get => rectangleHeight; set { rectangleHeight = value; RaisePropertyChanged(nameof(RectangleHeight)); } }

        public double DragWidth { get => dragWidth; set { dragWidth = value; RaisePropertyChanged(nameof(DragWidth)); } }

        public double DragHeight { get => dragHeight; set { dragHeight = value; RaisePropertyChanged(nameof(DragHeight)); } }

        public bool IsDragged { get => isDragged; set { isDragged = value; RaisePropertyChanged(nameof(IsDragged)); } }

        public bool IsSelect
        {
            get => isSelect;
            set
            {
                isSelect = value;
                RaisePropertyChanged(nameof(IsSelect));
                RaisePropertyChanged(nameof(CurrentBrush));
            }
        }

        public Point StartPoint_pixel { get => startPoint_pixel; set { startPoint_pixel = value; RaisePropertyChanged(nameof(StartPoint_pixel)); } }

        public Point EndPoint_pixel { get => endPoint_pixel; set { endPoint_pixel = value; RaisePropertyChanged(nameof(EndPoint_pixel)); } }

        /// <summary> The number shown on the first field; the others follow in row order. </summary>
        public int StartNumber { get => startNumber; set { startNumber = value; RaisePropertyChanged(nameof(StartNumber)); } }

        public double FontSize { get => fontSize; set { fontSize = value; RaisePropertyChanged(nameof(FontSize)); } }

        public Brush SelectedBrush { get => selectedBrush; set { selectedBrush = value; RaisePropertyChanged(nameof(SelectedBrush)); RaisePropertyChanged(nameof(CurrentBrush)); } }

        public Brush NonSelectedBrush { get => nonSelectedBrush; set { nonSelectedBrush = value; RaisePropertyChanged(nameof(NonSelectedBrush)); RaisePropertyChanged(nameof(CurrentBrush)); } }

        public Brush CurrentBrush => IsSelect ? SelectedBrush : NonSelectedBrush;

        public Visibility Visibility { get => visibility; set { visibility = value; RaisePropertyChanged(nameof(Visibility)); } }

        /// <summary> Collapsed when every well uses the same areas. </summary>
        public Visibility Visibility_SameArea { get => visibility_SameArea; set { visibility_SameArea = value; RaisePropertyChanged(nameof(Visibility_SameArea)); } }

        /// <summary> Visible when the area has its own special setting. </summary>
        public Visibility Visibility_SubItem { get => visibility_SubItem; set { visibility_SubItem = value; RaisePropertyChanged(nameof(Visibility_SubItem)); } }

        public SubItemViewModel SubItemViewModel { get => subItemViewModel; set { subItemViewModel = value; RaisePropertyChanged(nameof(SubItemViewModel)); } }

        /// <summary> The area's pop-up (its memo and setting) is shown on the map. </summary>
        public bool IsPopupOpen { get => isPopupOpen; set { isPopupOpen = value; RaisePropertyChanged(nameof(IsPopupOpen)); } }

        public double PopupScale { get => popupScale; set { popupScale = value; RaisePropertyChanged(nameof(PopupScale)); } }

        /// <summary> The field numbers drawn on the area, one per field. </summary>
        public ObservableCollection<FieldNumberViewModel> FieldNumberViewModels { get; } = new ObservableCollection<FieldNumberViewModel>();

        private double FieldWidth => MUISModel?.CameraUIXsize_pixel ?? 0;

        private double FieldHeight => MUISModel?.CameraUIYsize_pixel ?? 0;

        /// <summary>
        /// Starts a new area to be drawn with the mouse: no fields yet, and hidden until dragged.
        /// </summary>
        public void Initialize()
        {
            Area = new Area();
            Column = 0;
            Row = 0;
            RectangleWidth = 0;
            RectangleHeight = 0;
            IsDragged = false;
            IsSelect = false;
            Visibility = Visibility.Collapsed;
            FieldNumberViewModels.Clear();
        }

        /// <summary>
        /// Resizing by the corner handle: the nearest whole number of fields to the dragged size,
        /// one at least.
        /// </summary>
        public void ChangeColRowDrawNumber(double width, double height)
        {
            DragWidth = width;
            DragHeight = height;
            SetColumnRow(Math.Max(1, (int)Math.Round(width / FieldWidth)), Math.Max(1, (int)Math.Round(height / FieldHeight)));
        }

        /// <summary>
        /// A new area dragged out on the map covers every field the rectangle touches.
        /// </summary>
        public void ChangeColRowDrawNumberByDefineNewArea(double width, double height)
        {
            DragWidth = width;
            DragHeight = height;
            SetColumnRow(Math.Max(1, (int)Math.Ceiling(width / FieldWidth)), Math.Max(1, (int)Math.Ceiling(height / FieldHeight)));
        }

        /// <summary>
        /// After an objective lens change the fields have another size: the area keeps its span
        /// on the map and takes the nearest whole number of the new fields.
        /// </summary>
        public void ChangeColRowDrawNumberByObjLensChanged(double width, double height)
        {
            SetColumnRow(Math.Max(1, (int)Math.Round(width / FieldWidth)), Math.Max(1, (int)Math.Round(height / FieldHeight)));
        }

        private void SetColumnRow(int newColumn, int newRow)
        {
            Column = newColumn;
            Row = newRow;
            RectangleWidth = FieldWidth * Column;
            RectangleHeight = FieldHeight * Row;
            EndPoint_pixel = new Point(StartPoint_pixel.X + RectangleWidth, StartPoint_pixel.Y + RectangleHeight);
            DrawingMoji();
        }

        /// <summary>
        /// Places a Column x Row area (one field when nothing is set yet) with its top-left corner at
        /// the given map point. drawingMode tells what drew it: 1 for one area, 2 for a grid of areas.
        /// </summary>
        public void OneFieldDrawing(Point point, int drawingMode)
        {
            if (Column <= 0) Column = 1;
            if (Row <= 0) Row = 1;
            StartPoint_pixel = point;
            RectangleWidth = FieldWidth * Column;
            RectangleHeight = FieldHeight * Row;
            EndPoint_pixel = new Point(point.X + RectangleWidth, point.Y + RectangleHeight);
            CanvasLeft = point.X;
            CanvasTop = point.Y;
            DrawingMoji();
        }

        /// <summary>
        /// Writes the drawn grid into Area: one field per cell in row order, each at the stage
        /// position of its cell.
        /// </summary>
        public void SetArea()
        {
            if (Area == null) Area = new Area();
            if (MUISModel == null) return;
            var fields = new List<Field>();
            for (int j = 0; j < Row; j++)
            {
                for (int i = 0; i < Column; i++)
                {
                    var field = new Field();
                    MUISModel.Calc_UI_To_um(ref field, new Point(StartPoint_pixel.X + i * FieldWidth, StartPoint_pixel.Y + j * FieldHeight));
                    MUISModel.Calc_Index(ref field, i, j);
                    fields.Add(field);
                }
            }
            Area.Fields = fields;
            RectangleWidth = FieldWidth * Column;
            RectangleHeight = FieldHeight * Row;
            EndPoint_pixel = new Point(StartPoint_pixel.X + RectangleWidth, StartPoint_pixel.Y + RectangleHeight);
            DrawingMoji();
        }

        /// <summary>
        /// Moves the area on the map by the distance from prePoint to newPoint, fields included.
        /// </summary>
        public void Move(Point prePoint, Point newPoint)
        {
            var dx = newPoint.X - prePoint.X;
            var dy = newPoint.Y - prePoint.Y;
            StartPoint_pixel = new Point(StartPoint_pixel.X + dx, StartPoint_pixel.Y + dy);
            EndPoint_pixel = new Point(EndPoint_pixel.X + dx, EndPoint_pixel.Y + dy);
            CanvasLeft = StartPoint_pixel.X;
            CanvasTop = StartPoint_pixel.Y;
            if (Area != null && MUISModel != null)
            {
                foreach (var item in Area.Fields.ToList())
                {
                    var field = item;
                    var mesh = field.GetMesh();
                    MUISModel.Calc_UI_To_um(ref field, new Point(mesh.X + dx, mesh.Y + dy));
                }
            }
            DrawingMoji();
        }

        /// <summary>
        /// Lays out the field numbers: StartNumber on the first field, then one more per field in
        /// row order.
        /// </summary>
        public void DrawingMoji()
        {
            FieldNumberViewModels.Clear();
            if (MUISModel != null && MUISModel.Fontsize > 0)
            {
                FontSize = MUISModel.Fontsize;
            }
            for (int j = 0; j < Row; j++)
            {
                for (int i = 0; i < Column; i++)
                {
                    FieldNumberViewModels.Add(new FieldNumberViewModel
                    {
                        Number = StartNumber + j * Column + i,
                        CanvasLeft = i * FieldWidth,
                        CanvasTop = j * FieldHeight,
                    });
                }
            }
        }

        /// <summary>
        /// Redraws after the map scale changed.
        /// </summary>
        public void RefreshAreaDrawing()
        {
            RectangleWidth = FieldWidth * Column;
            RectangleHeight = FieldHeight * Row;
            DragWidth = RectangleWidth;
            DragHeight = RectangleHeight;
            CanvasLeft = StartPoint_pixel.X;
            CanvasTop = StartPoint_pixel.Y;
            DrawingMoji();
            RaisePropertyChanged(nameof(CurrentBrush));
        }

        /// <summary>
        /// Copies this area into target: the drawing, and a copy of the Area with its own fields.
        /// </summary>
        public void getCopyItem(ref AreaViewModel target)
        {
            target.MUISModel = MUISModel;
            target.ChannelAcquisitionSettingViewModel = ChannelAcquisitionSettingViewModel;
            target.AreaMode = AreaMode;
            target.Column = Column;
            target.Row = Row;
            target.RectangleWidth = RectangleWidth;
            target.RectangleHeight = RectangleHeight;
            target.DragWidth = RectangleWidth;
            target.DragHeight = RectangleHeight;
            target.StartPoint_pixel = StartPoint_pixel;
            target.EndPoint_pixel = EndPoint_pixel;
            target.CanvasLeft = CanvasLeft;
            target.CanvasTop = CanvasTop;
            target.StartNumber = StartNumber;
            target.FontSize = FontSize;
            target.SelectedBrush = SelectedBrush;
            target.NonSelectedBrush = NonSelectedBrush;
            target.Visibility = Visibility.Visible;
            target.Visibility_SameArea = Visibility_SameArea;
            target.Visibility_SubItem = Visibility_SubItem;
            target.SubItemViewModel = SubItemViewModel;
            target.Area = (Area)(Area ?? new Area()).Clone();
            if (MUISModel != null)
            {
                foreach (var item in target.Area.Fields.ToList())
                {
                    var field = item;
                    MUISModel.Calc_um_To_UI(ref field, new Point((double)field.X, (double)field.Y));
                }
            }
            target.DrawingMoji();
        }
    }

    /// <summary>
    /// The number drawn on one field of an area, placed relative to the area's top-left corner.
    /// </summary>
    public class FieldNumberViewModel : ViewModelBase
    {
        private int number;

        public int Number { get => number; set { number = value; RaisePropertyChanged(nameof(Number)); } }

        public double CanvasLeft { get; set; }

        public double CanvasTop { get; set; }
    }

    /// <summary>
    /// The areas one map layer draws.
    /// </summary>
    public class AreaViewModels : ObservableCollection<AreaViewModel>
    {
    }
}
