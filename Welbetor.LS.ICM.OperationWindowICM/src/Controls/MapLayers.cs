/*
 * Builds the map layers as WPF controls in code and stacks them in two composite maps.
 * MVMapControl and FVMapControl each put four layers into one Grid, where later children are drawn
 * over earlier ones. When a new DataContext arrives, each composite hands every layer its part of
 * the view model. Their property setters forward the shared MapUISizeModel and view models to the
 * layers, so these must be set before Initialize sizes the layers from the map's pixel size. In
 * MVMapControl the map mode decides, through layer backgrounds, which upper layer receives the
 * mouse.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// The bottom layer of a map: the outline of the selected sample container (a circle for a
    /// dish, a rectangle otherwise) over the whole map.
    /// </summary>
    public class MapDishLayer : UserControl
    {
        /// <summary>
        /// Holds only the outline shape, which is cleared on each Initialize so that redrawing
        /// replaces the outline instead of stacking a second one.
        /// </summary>
        private readonly Canvas canvas = new Canvas();

        public MapDishLayer()
        {
            Content = canvas;
            // The outline never takes the mouse, so it cannot catch clicks meant for the map.
            IsHitTestVisible = false;
        }

        public MapUISizeModel MUISModel { get; set; }

        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        /// <summary>
        /// Tells which map owns this layer: the owning control sets MapView or FieldOverView when
        /// it creates the layer.
        /// </summary>
        public MapControlMode MapControlMode { get; set; }

        public void Initialize()
        {
            canvas.Children.Clear();
            // Without a size model the layer stays empty and keeps its last Width and Height.
            if (MUISModel == null)
            {
                return;
            }
            // The layer and its canvas take the map's full pixel size, so the outline spans the
            // whole map.
            Width = canvas.Width = MUISModel.SCUILenghtX_pixel;
            Height = canvas.Height = MUISModel.SCUILenghtY_pixel;
            Shape outline;
            // A missing context, a missing container or any container that is not a Dish gives a
            // rectangle.
            if (MeasurementContextViewModel?.SelectedSampleContainer is Dish)
            {
                outline = new Ellipse();
            }
            else
            {
                outline = new Rectangle();
            }
            // An ellipse as wide and high as the canvas touches all four edges; on an 800x600 map
            // it is an 800x600 oval.
            outline.Width = canvas.Width;
            outline.Height = canvas.Height;
            outline.Stroke = Brushes.Gray;
            outline.StrokeThickness = 2;
            canvas.Children.Add(outline);
        }

        /// <summary> The protocol changed: the container may be another one. </summary>
        public void InitializeProtocolStatusChanged()
        {
            Initialize();
        }
    }

    /// <summary>
    /// The images already taken, laid on the map at their fields (DataContext: CVMapViewModel).
    /// </summary>
    public class CVMapLayer : UserControl
    {
        private readonly ItemsControl items = new ItemsControl();

        public CVMapLayer()
        {
            IsHitTestVisible = false;
            // The item template is built in code: a Canvas panel, so items are placed by
            // coordinates, holding one Image per item. The Image's source is bound to FileName and
            // its size to Width and Height.
            var panel = new FrameworkElementFactory(typeof(Canvas));
            items.ItemsPanel = new ItemsPanelTemplate(panel);
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding(nameof(MapImageViewModel.FileName)));
            image.SetBinding(WidthProperty, new Binding(nameof(MapImageViewModel.Width)));
            image.SetBinding(HeightProperty, new Binding(nameof(MapImageViewModel.Height)));
            items.ItemTemplate = new DataTemplate { VisualTree = image };
            // Canvas.Left and Canvas.Top are set on the ContentPresenter because it, not the
            // Image, is the direct child of the panel's Canvas, and only that child's position is
            // read.
            var style = new Style(typeof(ContentPresenter));
            style.Setters.Add(new Setter(Canvas.LeftProperty, new Binding(nameof(MapImageViewModel.CanvasLeft))));
            style.Setters.Add(new Setter(Canvas.TopProperty, new Binding(nameof(MapImageViewModel.CanvasTop))));
            items.ItemContainerStyle = style;
            // The binding path resolves against this layer's DataContext, so replacing the
            // collection property refreshes the images.
            items.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(CVMapViewModel.CurrentMapImageViewModels)));
            Content = items;
        }

        public MapUISizeModel MUISModel { get; set; }

        public void Initialize()
        {
            // Only the layer is sized here; each image carries its own map position.
            if (MUISModel == null)
            {
                return;
            }
            Width = MUISModel.SCUILenghtX_pixel;
            Height = MUISModel.SCUILenghtY_pixel;
        }
    }

    /// <summary>
    /// The map of the measurement window (DataContext: MapViewModel): the container, the images
    /// taken, the imaging areas and the map acquisition area, one layer over the other.
    /// </summary>
    public class MVMapControl : UserControl
    {
        private MapUISizeModel mUISModel;
        private MeasurementViewModel measurementViewModel;
        private MeasurementContextViewModel measurementContextViewModel;

        public MVMapControl()
        {
            var grid = new Grid();
            // Child order is drawing order, so the dish outline is at the bottom and MapSetLayer
            // is on top.
            grid.Children.Add(MapDishLayer);
            grid.Children.Add(CVMapLayer);
            grid.Children.Add(RecSetLayer);
            grid.Children.Add(MapSetLayer);
            Content = grid;
            // The three data layers get the matching sub-view models; MapDishLayer is not given
            // one, so it inherits the MapViewModel from this control.
            DataContextChanged += (sender, e) =>
            {
                var viewModel = e.NewValue as MapViewModel;
                if (viewModel == null) return;
                RecSetLayer.DataContext = viewModel.RecSetViewModel;
                MapSetLayer.DataContext = viewModel.MapSetViewModel;
                CVMapLayer.DataContext = viewModel.CVMapViewModel;
                // The current mode is applied at once, and the handler applies every later MapMode
                // change.
                ApplyMapMode(viewModel.MapMode);
                viewModel.PropertyChanged += (s, arg) => { if (arg.PropertyName == nameof(MapViewModel.MapMode)) ApplyMapMode(viewModel.MapMode); };
            };
        }

        /// <summary>
        /// The map mode decides which layer takes the mouse: the map acquisition area in Map mode,
        /// the imaging areas in RecSet mode. A layer with no background lets clicks pass.
        /// </summary>
        private void ApplyMapMode(MapMode mode)
        {
            // A transparent background makes a layer hit-testable over its whole area, while a
            // null background lets clicks on empty parts fall through to the layers beneath. In
            // RecSet mode MapSetLayer has no background, so clicks reach RecSetLayer's canvas.
            MapSetLayer.Background = mode == MapMode.Map ? Brushes.Transparent : null;
            RecSetLayer.mainCanvas.Background = mode == MapMode.RecSet ? Brushes.Transparent : null;
        }

        public MapDishLayer MapDishLayer { get; } = new MapDishLayer { MapControlMode = MapControlMode.MapView };

        public CVMapLayer CVMapLayer { get; } = new CVMapLayer();

        public RecSetLayer RecSetLayer { get; } = new RecSetLayer();

        public MapSetLayer MapSetLayer { get; } = new MapSetLayer();

        public MapUISizeModel MUISModel
        {
            get => mUISModel;
            set
            {
                // The setter only forwards the model; the layers are resized when Initialize is
                // called.
                mUISModel = value;
                MapDishLayer.MUISModel = value;
                CVMapLayer.MUISModel = value;
                RecSetLayer.MUISModel = value;
                MapSetLayer.MUISModel = value;
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get => measurementContextViewModel;
            set
            {
                measurementContextViewModel = value;
                MapDishLayer.MeasurementContextViewModel = value;
                // A null context gives MapSetLayer null preview data.
                MapSetLayer.MeasurementPrevirewData = value?.MeasurementPrevirewData;
            }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get => measurementViewModel;
            set
            {
                measurementViewModel = value;
                RecSetLayer.MeasurementViewModel = value;
                // MapSetLayer receives the measurement view model only when it already has preview
                // data, so MeasurementContextViewModel must be set before this property.
                if (MapSetLayer.MeasurementPrevirewData != null)
                {
                    MapSetLayer.MeasurementViewModel = value;
                }
            }
        }

        /// <summary> Sizes the layers for the map and draws the container. </summary>
        public void Initialize()
        {
            // The dish outline is redrawn and the other layers are resized; the dish and image
            // layers do nothing when no size model is set.
            MapDishLayer.Initialize();
            CVMapLayer.Initialize();
            RecSetLayer.Initialize();
        }
    }

    /// <summary>
    /// The field overview map (DataContext: FieldOverViewModel): the container, the restricted
    /// part of the well, the imaging areas, and the click layer that moves the stage.
    /// </summary>
    public class FVMapControl : UserControl
    {
        private MapUISizeModel mUISModel;
        private MeasurementViewModel measurementViewModel;
        private MeasurementContextViewModel measurementContextViewModel;

        public FVMapControl()
        {
            var grid = new Grid();
            // MapClickLayer is added last, so it lies over the other layers and takes the clicks.
            grid.Children.Add(MapDishLayer);
            grid.Children.Add(MapRestrictedShowLayer);
            grid.Children.Add(RecSetLayer);
            grid.Children.Add(MapClickLayer);
            Content = grid;
            DataContextChanged += (sender, e) =>
            {
                var viewModel = e.NewValue as FieldOverViewModel;
                if (viewModel == null) return;
                // Here every layer, the dish layer included, gets its own view model, and no map
                // mode switches the mouse between layers.
                MapDishLayer.DataContext = viewModel.MapDishViewModel;
                MapRestrictedShowLayer.DataContext = viewModel.MapRestrictedShowModel;
                RecSetLayer.DataContext = viewModel.RecSetViewModel;
                MapClickLayer.DataContext = viewModel.MapClickViewModel;
            };
        }

        public MapDishLayer MapDishLayer { get; } = new MapDishLayer { MapControlMode = MapControlMode.FieldOverView };

        public MapRestrictedShowLayer MapRestrictedShowLayer { get; } = new MapRestrictedShowLayer();

        public RecSetLayer RecSetLayer { get; } = new RecSetLayer();

        public MapClickLayer MapClickLayer { get; } = new MapClickLayer();

        public MapUISizeModel MUISModel
        {
            get => mUISModel;
            set
            {
                mUISModel = value;
                MapDishLayer.MUISModel = value;
                MapRestrictedShowLayer.MUISModel = value;
                RecSetLayer.MUISModel = value;
                MapClickLayer.MUISModel = value;
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get => measurementContextViewModel;
            set
            {
                measurementContextViewModel = value;
                MapDishLayer.MeasurementContextViewModel = value;
                // The click layer needs both the context view model and the measurement view
                // model, so both setters forward to it.
                MapClickLayer.MeasurementContextViewModel = value;
            }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get => measurementViewModel;
            set
            {
                measurementViewModel = value;
                RecSetLayer.MeasurementViewModel = value;
                MapClickLayer.MeasurementViewModel = value;
            }
        }
    }
}
