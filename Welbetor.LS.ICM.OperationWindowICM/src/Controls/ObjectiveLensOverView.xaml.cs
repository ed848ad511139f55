/*
 * Shows an objective lens view model in a WPF user control. Setting the ObjectiveLensViewModel
 * dependency property runs a static callback, which passes the change to an instance handler that
 * makes the new value the control's DataContext. The constructor also gives the control itself to
 * a converter held in its resources.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Converters;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Interaction logic for ObjectiveLensOverView.xaml
    /// </summary>
    public partial class ObjectiveLensOverView : UserControl
    {
        public ObjectiveLensOverView()
        {
            // InitializeComponent must run first, because it loads the XAML resources that hold
            // the converter looked up on the next line.
            InitializeComponent();

            (this.Resources["lensNameToImageConverter"] as LensNameToImageConverter).ParentContainer = this;
        }

        private static void OnObjectiveLensViewModelChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as ObjectiveLensOverView).OnObjectiveLensViewModelChanged(args);
        }

        private void OnObjectiveLensViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
            // A new value that is null or not an ObjectiveLensViewModel gives null here, so the
            // DataContext is cleared.
            ObjectiveLensViewModel model = args.NewValue as ObjectiveLensViewModel;
            this.DataContext = model;
        }

        public static readonly DependencyProperty ObjectiveLensViewModelProperty =
            DependencyProperty.Register("ObjectiveLensViewModel", typeof(ObjectiveLensViewModel), typeof(ObjectiveLensOverView),
                                           new PropertyMetadata(new PropertyChangedCallback(OnObjectiveLensViewModelChanged)));

        public ObjectiveLensViewModel ObjectiveLensViewModel
        {
            get { return (ObjectiveLensViewModel)GetValue(ObjectiveLensViewModelProperty); }
            set { SetValue(ObjectiveLensViewModelProperty, value); }
        }
    }
}
