/*
 * Shows an objective lens view model that is passed in through a dependency property. Whenever
 * that property changes, the control makes the new value its own DataContext, so the XAML bindings
 * follow the assigned view model rather than an inherited one. The constructor also gives the
 * image converter resource a reference back to this control.
 */
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Services;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ObjectiveLensOverView.xaml の相互作用ロジック
    /// </summary>
    public partial class ObjectiveLensOverView : UserControl
    {
        /// <summary>
        /// Registering a change callback is what keeps DataContext in step with this property,
        /// including when it is set through a binding.
        /// </summary>
        public static readonly DependencyProperty ObjectiveLensViewModelProperty =
            DependencyProperty.Register("ObjectiveLensViewModel",
                typeof(ObjectiveLensViewModel),
                typeof(ObjectiveLensOverView),
                new PropertyMetadata(OnObjectiveLensViewModelChanged)
            );

        public ObjectiveLensOverView()
        {
            // The resources exist only after InitializeComponent, so the converter can be looked
            // up and given this control as its parent only after this call.
            InitializeComponent();
            (Resources["lensNameToImageConverter"] as Converters.LensNameToImageConverter).ParentContainer = this;
        }

        private static void OnObjectiveLensViewModelChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as ObjectiveLensOverView).OnObjectiveLensViewModelChanged(args);
        }

        private void OnObjectiveLensViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
            // The as-cast gives null when the property is cleared or holds another type, and that
            // null then clears DataContext.
            ObjectiveLensViewModel OvVM = args.NewValue as ObjectiveLensViewModel;
            DataContext = OvVM;
        }

        public ObjectiveLensViewModel ObjectiveLensViewModel
        {
            get { return (ObjectiveLensViewModel)GetValue(ObjectiveLensViewModelProperty); }
            set { SetValue(ObjectiveLensViewModelProperty, value); }
        }
    }
}
