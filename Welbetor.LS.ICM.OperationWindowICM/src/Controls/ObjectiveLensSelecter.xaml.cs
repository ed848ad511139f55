/*
 * Gives the objective lens selector a MeasurementViewModel dependency property that XAML can bind
 * to, and fills it from the data context when that context is a MainViewModel. Each change to the
 * property goes through the static callback registered with it, which hands the change to the
 * instance handler.
 */
using System.Windows;

using System.Windows.Controls;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Utility;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
using Welbetor.LS.ICM.IRobotService;
namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class ObjectiveLensSelecter
    {
        // Using a DependencyProperty as the backing store for measurementViewModel.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty MeasurementViewModelProperty =
            DependencyProperty.Register("MeasurementViewModel", typeof(MeasurementViewModel), typeof(ObjectiveLensSelecter), new PropertyMetadata(OnMeasurementViewModelChanged));

        /// <summary>
        /// WPF change callbacks are static, so the owning control is recovered by casting the
        /// dependency object passed in.
        /// </summary>
        static void OnMeasurementViewModelChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as ObjectiveLensSelecter).OnMeasurementViewModelChanged(args);
        }

        void OnMeasurementViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
            MeasurementViewModel measurementViewModel = args.NewValue as MeasurementViewModel;
        }

        public MeasurementViewModel MeasurementViewModel
        {
            // Reads go through the dependency property system, so a bound, styled or locally set
            // value is returned.
            get { return (MeasurementViewModel)GetValue(MeasurementViewModelProperty); }
            set { SetValue(MeasurementViewModelProperty, value); }
        }

        public ObjectiveLensSelecter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only a MainViewModel data context sets the measurement view model; other contexts leave
        /// the current value unchanged.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null && e.NewValue is MainViewModel)
            {
                MainViewModel mainViewModel = (e.NewValue as MainViewModel);
                    // The change callback above runs only when this assignment actually changes
                    // the property's value.
                    MeasurementViewModel = mainViewModel.MeasurementViewModel;
            }
        }
    }
}
