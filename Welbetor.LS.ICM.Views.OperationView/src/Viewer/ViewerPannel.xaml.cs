/*
 * Opens a docked viewer for a requested ViewerType, creating one only when myDockManager has none
 * under that type's name. When the panel's DataContext becomes a ViewerPannelViewModel, the panel
 * stores its own ViewerShow method in the view model's delegate. The view model's LayoutChanged
 * handler then calls that delegate. ViewerShow uses the enum name as the key in myDockManager: if
 * nothing is registered under it, the matching control is built with one of the child view models
 * as its DataContext and handed to MakeViewer. The child view models are built once in the
 * ViewerPannelViewModel constructor, so a viewer created again later gets the same instance unless
 * a setter replaces it.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Views.OperationView.Views.Layout;
using Welbetor.LS.ICM.Views.OperationView.Views.Viewer;
using Welbetor.LS.ICM.Views.InfragisticsView.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
namespace Welbetor.LS.ICM.Views.OperationView.Views.Viewer
{
    /// <summary>
    /// ViewerPannel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ViewerPannel : UserControl
    {
        ContentControl contentControl;
        public ViewerPannel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands this panel's ViewerShow to the new view model so LayoutChanged events can open
        /// viewers here. A DataContext that is null or of another type is left alone.
        /// </summary>
        private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {
            ViewerPannelViewModel viewModel = e.NewValue as ViewerPannelViewModel;
            if (viewModel != null)
                viewModel.ViewerShow = ViewerShow;

        }

        public ViewerPannelViewModel ViewerPannelViewModel
        {
            get
            {
                // Null when DataContext is missing or of another type; ViewerShow dereferences it
                // without a check, so it needs a ViewerPannelViewModel as DataContext.
                return DataContext as ViewerPannelViewModel;
            }
        }
        public void ViewerShow(ViewerType type)
        {
            // The enum name is the dock key, e.g. ViewerType.Z gives "Z"; a value with no named
            // member, such as 0, gives its digits.
            string typeName = type.ToString();
            // A viewer already registered under this name stops any creation, so repeated requests
            // make no second copy.
            if (!HasViewr(typeName))
            {
                // Each branch pairs a control with one child view model from
                // ViewerPannelViewModel; a type with no branch creates nothing.
                if (type == ViewerType.Simple)
                {
                    MakeViewer(typeName,
                               new LiveViewerControl()
                               {
                                   DataContext = ViewerPannelViewModel.SimpleViewerViewModel
                               });
                }
                else if (type == ViewerType.Z)
                {
                    MakeViewer(typeName,
                               new ZStackViewerControl()
                               {
                                   DataContext = ViewerPannelViewModel.ZViewerViewModel
                               });
                }
                else if (type == ViewerType.Channel)
                {
                    MakeViewer(typeName,
                               new ChannelViewerControl()
                               {
                                   DataContext = ViewerPannelViewModel.ChannelViewerViewModel
                               });
                }
                else if (type == ViewerType.Area)
                {
                    MakeViewer(typeName,
                               new AreaViewerControl()
                               {
                                   DataContext = ViewerPannelViewModel.AreaViewerViewModel
                               });
                }

                else if (type == ViewerType.Thumbnail)
                {
                    MakeViewer(typeName,
                               new ThumbnailViewer()
                               {
                                   DataContext = ViewerPannelViewModel.ThumbnailViewerViewModel
                               });
                }

                else if (type == ViewerType.Scatter ||
                         type == ViewerType.Histogram ||
                         type == ViewerType.Pie)
                {
                }
                else if (type == ViewerType.Line)
                {
                    MakeViewer(typeName,
                               new ChannelViewerControl()
                               {
                                   DataContext = ViewerPannelViewModel.SimpleViewerViewModel
                               });
                }

                else if (type == ViewerType.Table)
                {
                    MakeViewer(typeName,
                               new ChannelViewerControl()
                               {
                                   DataContext = ViewerPannelViewModel.SimpleViewerViewModel
                               });
                }

                else if (type == ViewerType.Map)
                {
                    MakeViewer(typeName,
                               new MapViewer()
                               {
                                   DataContext = ViewerPannelViewModel.MapViewerViewModel
                               });
                }

                else if (type == ViewerType.Property)
                {
                    MakeViewer(typeName,
                               new PropertyViewer()
                               {
                                   DataContext = ViewerPannelViewModel.PropertyViewerViewModel
                               });
                }
            }
        }
        /// <summary>
        /// Check and create both take the same enum-name string, so the key tested in ViewerShow is
        /// the key that gets registered.
        /// </summary>
        bool HasViewr(string type)
        {
            return myDockManager.HasViewr(type);
        }
        void MakeViewer(string type, FrameworkElement element)
        {
            myDockManager.MakeViewer(type, element);

        }
    }
    public class ViewerPannelViewModel
    {
        /// <summary>
        /// Null until the panel's DataContextChanged handler assigns it; invoking it before then
        /// throws NullReferenceException.
        /// </summary>
        public System.Action<ViewerType> ViewerShow { get; set; }
        public LiveViewerViewModel SimpleViewerViewModel { get; set; }
        public ZViewerViewModel ZViewerViewModel { get; set; }
        public ChannelViewerViewModel ChannelViewerViewModel { get; set; }
        public AreaViewerViewModel AreaViewerViewModel { get; set; }
        public ThumbnailViewerViewModel ThumbnailViewerViewModel { get; set; }
        public MapViewModel MapViewerViewModel { get; set; }
        public PropertyViewerViewModel PropertyViewerViewModel { get; set; }

        /// <summary>
        /// Each child view model is created once here and stays until a setter replaces it.
        /// </summary>
        public ViewerPannelViewModel()
        {
            SimpleViewerViewModel = new LiveViewerViewModel();
            ZViewerViewModel = new ZViewerViewModel();
            ChannelViewerViewModel = new ChannelViewerViewModel();
            AreaViewerViewModel = new AreaViewerViewModel();
            ThumbnailViewerViewModel = new ThumbnailViewerViewModel();
            MapViewerViewModel = new MapViewModel();
            PropertyViewerViewModel = new PropertyViewerViewModel();
        }
        /// <summary>
        /// Signature matches LayoutPannelViewModel.LayoutChanged; it forwards the requested type to
        /// ViewerShow.
        /// </summary>
        public void LayoutPannelControl_LayoutChnaged(object sender, LayoutShowEventArg e)
        {
            ViewerShow(e.ViewerType);
        }

    }
    /// <summary>
    /// Has no members; it serves as the DataContext for the thumbnail viewer.
    /// </summary>
    public class ThumbnailViewerViewModel
    {

    }
    /// <summary>
    /// Has no members; it serves as the DataContext for the Z stack viewer.
    /// </summary>
    public class ZViewerViewModel
    {

    }
}
