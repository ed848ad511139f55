using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The map of the measurement window: the imaging areas (RecSetViewModel), the map acquisition
    /// area (MapSetViewModel), the images already taken on the map (CVMapViewModel), the special
    /// settings, and the zoom.
    /// </summary>
    public class MapViewModel : ViewModelBase
    {
        private double scaleX = 1d;
        private double scaleY = 1d;
        private MapMode mapMode = MapMode.RecSet;

        public MapViewModel()
        {
            RecSetViewModel = new RecSetViewModel(MapControlMode.MapView);
            MapSetViewModel = new MapSetViewModel();
            CVMapViewModel = new CVMapViewModel(MapControlMode.MapView);
            RemoveAllAreaCommand = new RelayCommand(() => RecSetViewModel.DeleteAllWellAllArea());
            RemoveAreaCommand = new RelayCommand(() => RecSetViewModel.DeleteArea());
            ChangeMapModeCommand = new RelayCommand<MapMode>(mode => MapMode = mode);
        }

        public RecSetViewModel RecSetViewModel { get; private set; }

        public MapSetViewModel MapSetViewModel { get; private set; }

        public CVMapViewModel CVMapViewModel { get; private set; }

        /// <summary> The special settings; entry 0 is the blank one. </summary>
        public ObservableCollection<SubItemViewModel> SubItemViewModels { get; } = new ObservableCollection<SubItemViewModel> { new SubItemViewModel() };

        public ICommand RemoveAllAreaCommand { get; private set; }

        /// <summary> Removes the current area of the current well. </summary>
        public ICommand RemoveAreaCommand { get; private set; }

        /// <summary> The map mode buttons: the parameter is the mode to show. </summary>
        public ICommand ChangeMapModeCommand { get; private set; }

        public Welbetor.LS.ICM.OperationWindowICM.Commands.MainCommands MainCommands => MainViewModel.Current.MainCommands;

        public double ScaleX { get => scaleX; set { scaleX = value; RaisePropertyChanged(nameof(ScaleX)); } }

        public double ScaleY { get => scaleY; set { scaleY = value; RaisePropertyChanged(nameof(ScaleY)); } }

        public MapMode MapMode { get => mapMode; set { mapMode = value; RaisePropertyChanged(nameof(MapMode)); } }

        private static MapUISizeModel MUISModel => MainViewModel.Current?.MapUISizeModel;

        /// <summary>
        /// The camera field has no size on the map (no lens, camera or sample container), so no
        /// field can be placed.
        /// </summary>
        public bool HasFieldSizeError => MUISModel == null || !(MUISModel.CameraUIXsize_pixel > 0) || !(MUISModel.CameraUIYsize_pixel > 0);

        /// <summary>
        /// Sizes the map for the sample container and lens again and redraws the areas of the
        /// protocol; the map acquisition area is cleared when the stitching changed.
        /// </summary>
        public void Initialize(bool isPastMap, bool isStitchChanged)
        {
            if (MUISModel != null)
            {
                if (isPastMap)
                {
                    MUISModel.Calc_SCUILength_PastMap();
                }
                else
                {
                    MUISModel.Calc_SCUILength();
                }
                MUISModel.Calc_CameraUILength();
            }
            if (isStitchChanged)
            {
                MapSetViewModel.Initialize();
            }
            RecSetViewModel.MeasuremetnSettingLoadedIinitialize();
            RaisePropertyChanged(nameof(HasFieldSizeError));
        }

        /// <summary>
        /// The imaging field changed size (lens, camera, binning): the areas take the new field size.
        /// </summary>
        public void UpdateImagingArea()
        {
            MUISModel?.Calc_CameraUILength();
            RecSetViewModel.ReDefineAreaBYObjetiveLensChange();
            RaisePropertyChanged(nameof(HasFieldSizeError));
        }

        public void DecodePixelChange()
        {
            CVMapViewModel.DecodePixelChange(ScaleX);
        }
    }

    /// <summary>
    /// The map acquisition area: a rectangle dragged on the map, filled with camera fields.
    /// </summary>
    public class MapSetViewModel : ViewModelBase
    {
        private Rect mapArea_pixel = Rect.Empty;
        private bool isDragging;

        /// <summary> The dragged rectangle on the map, set by the map layer. </summary>
        public Rect MapArea_pixel { get => mapArea_pixel; set { mapArea_pixel = value; RaisePropertyChanged(nameof(MapArea_pixel)); } }

        public bool IsDragging { get => isDragging; private set { isDragging = value; RaisePropertyChanged(nameof(IsDragging)); } }

        /// <summary> The fields of the map area, in row order. </summary>
        public List<Field> MapFields { get; private set; } = new List<Field>();

        public int Column { get; private set; }

        public int Row { get; private set; }

        private static MapUISizeModel MUISModel => MainViewModel.Current?.MapUISizeModel;

        public void Initialize()
        {
            MapArea_pixel = Rect.Empty;
            MapFields = new List<Field>();
            Column = 0;
            Row = 0;
            RaisePropertyChanged(nameof(MapFields));
        }

        public void ClickProcess_MouseDown()
        {
            IsDragging = true;
        }

        public void DrawingDraggedMapArea()
        {
            RaisePropertyChanged(nameof(MapArea_pixel));
        }

        public void DrawingBaseMapArea()
        {
            RaisePropertyChanged(nameof(MapArea_pixel));
        }

        /// <summary>
        /// Fills the dragged rectangle with camera fields: every field the rectangle touches.
        /// </summary>
        public void SetMapArea()
        {
            var ui = MUISModel;
            if (ui == null || MapArea_pixel.IsEmpty || !(ui.CameraUIXsize_pixel > 0) || !(ui.CameraUIYsize_pixel > 0))
            {
                return;
            }
            Column = Math.Max(1, (int)Math.Ceiling(MapArea_pixel.Width / ui.CameraUIXsize_pixel));
            Row = Math.Max(1, (int)Math.Ceiling(MapArea_pixel.Height / ui.CameraUIYsize_pixel));
            var fields = new List<Field>();
            for (int j = 0; j < Row; j++)
            {
                for (int i = 0; i < Column; i++)
                {
                    var field = new Field();
                    ui.Calc_UI_To_um(ref field, new Point(MapArea_pixel.X + i * ui.CameraUIXsize_pixel, MapArea_pixel.Y + j * ui.CameraUIYsize_pixel));
                    ui.Calc_Index(ref field, i, j);
                    fields.Add(field);
                }
            }
            MapFields = fields;
            RaisePropertyChanged(nameof(MapFields));
        }

        public void ClickProcess_MouseUp()
        {
            IsDragging = false;
        }

        /// <summary>
        /// The fields of the map area within the first colLimit columns and rowLimit rows (null: no limit).
        /// </summary>
        public List<Field> GetMapbasedFields(int? colLimit, int? rowLimit)
        {
            var result = new List<Field>();
            for (int index = 0; index < MapFields.Count; index++)
            {
                if ((colLimit == null || index % Column < colLimit) && (rowLimit == null || index / Column < rowLimit))
                {
                    result.Add(MapFields[index]);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// The sample container outline under the map.
    /// </summary>
    public class MapDishViewModel : ViewModelBase
    {
    }

    /// <summary>
    /// One image already taken, shown on the map at the place of its field.
    /// </summary>
    public class MapImageViewModel : ViewModelBase
    {
        public double CanvasLeft { get; set; }

        public double CanvasTop { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        private int decodePixelWidth;

        public int DecodePixelWidth { get => decodePixelWidth; set { decodePixelWidth = value; RaisePropertyChanged(nameof(DecodePixelWidth)); } }

        /// <summary> The image file of the field. </summary>
        public string FileName { get; set; }
    }

    /// <summary>
    /// The images already taken in the current well, placed on the map at their fields.
    /// </summary>
    public class CVMapViewModel : ViewModelBase
    {
        private ObservableCollection<MapImageViewModel> currentMapImageViewModels = new ObservableCollection<MapImageViewModel>();
        private Rect viewPoint = Rect.Empty;

        public CVMapViewModel(MapControlMode mapControlMode)
        {
            MapControlMode = mapControlMode;
        }

        public MapControlMode MapControlMode { get; private set; }

        public MapUISizeModel MUISModel { get; set; }

        /// <summary> Sizes the map of a past measurement, with its own lens. </summary>
        public MapUISizeModel TemporaryMUISModel { get; set; } = new MapUISizeModel();

        public ImagingProtocol MeasurementSetting { get; set; }

        public ObservableCollection<MapImageViewModel> CurrentMapImageViewModels
        {
            get => currentMapImageViewModels;
            set { currentMapImageViewModels = value; RaisePropertyChanged(nameof(CurrentMapImageViewModels)); }
        }

        /// <summary> The part of the map in view, in map pixels. </summary>
        public Rect ViewPoint { get => viewPoint; private set { viewPoint = value; RaisePropertyChanged(nameof(ViewPoint)); } }

        public void Calc_ViewPoint(double horizontalOffset, double verticalOffset, double viewportWidth, double viewportHeight, double scale)
        {
            if (!(scale > 0)) return;
            ViewPoint = new Rect(horizontalOffset / scale, verticalOffset / scale, viewportWidth / scale, viewportHeight / scale);
        }

        /// <summary>
        /// Images are decoded at the size they are shown at the zoom scale.
        /// </summary>
        public void DecodePixelChange(double scale)
        {
            if (CurrentMapImageViewModels == null) return;
            foreach (var item in CurrentMapImageViewModels)
            {
                item.DecodePixelWidth = Math.Max(1, (int)(item.Width * scale));
            }
        }

        /// <summary>
        /// Shows the imaged fields of the well (1 = first well).
        /// </summary>
        public void PastViewerCurrentWellChanged(int wellNumber)
        {
            var images = new ObservableCollection<MapImageViewModel>();
            var well = MeasurementSetting?.Wells.FirstOrDefault(item => item.Number == wellNumber);
            var ui = MUISModel;
            if (well != null && ui != null)
            {
                foreach (var field in well.Areas.SelectMany(area => area.Fields))
                {
                    var mesh = field.GetMesh();
                    if (!mesh.ImagedOn || string.IsNullOrEmpty(mesh.FileName)) continue;
                    var point = ui.Calc_um_To_UI(field.X, field.Y);
                    images.Add(new MapImageViewModel
                    {
                        CanvasLeft = point.X,
                        CanvasTop = point.Y,
                        Width = ui.CameraUIXsize_pixel,
                        Height = ui.CameraUIYsize_pixel,
                        FileName = mesh.FileName,
                    });
                }
            }
            CurrentMapImageViewModels = images;
        }

        public void CloseingViewerWindow()
        {
            CurrentMapImageViewModels?.Clear();
        }
    }

    /// <summary>
    /// The part of the current well that the stage may not image, drawn over the field overview.
    /// </summary>
    public class MapRestrictedShowModel : ViewModelBase
    {
        private MapRestricted mapRestricted;

        public MapRestrictedModel MapRestrictedModel { get; set; }

        public MapUISizeModel MapUISizeModel { get; set; }

        public MeasurementViewModel MeasurementViewModel { get; set; }

        public MapRestricted MapRestricted { get => mapRestricted; private set { mapRestricted = value; RaisePropertyChanged(nameof(MapRestricted)); } }

        public void SetMapRestricted()
        {
            MapRestricted = MapRestrictedModel?.GetRestrictOfCurrentWell();
        }
    }
}
