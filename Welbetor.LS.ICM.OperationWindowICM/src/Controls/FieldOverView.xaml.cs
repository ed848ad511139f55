/*
 * Code-behind for a user control that passes the models it receives on to its child map control,
 * FVMapControl. Each of the three property setters stores the value and then assigns it to the
 * matching property of FVMapControl. Those properties must therefore be set after
 * InitializeComponent has created the child. A change of the ratio input makes the two acquisition
 * commands on the shared MainViewModel check again whether they can run.
 */
using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xaml;
    
    using Welbetor.LS.ICM.Model.ViewModels;
    using Welbetor.LS.ICM.Model.Models;
    using Welbetor.LS.ICM.Model.Commands;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using Welbetor.LS.ICM.OperationWindowICM.Controls;
    using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
    using Welbetor.LS.ICM.Utility;
    using Welbetor.LS.ICM.Utility.WpfControlLibrary;
namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class FieldOverView : UserControl
    {
        MapUISizeModel mapUISizeModel;

        MeasurementContextViewModel measurementContextViewModel;
        MeasurementViewModel measurementViewModel;

        public FieldOverView()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Returns null when the DataContext is not a FieldOverViewModel.
        /// </summary>
        public FieldOverViewModel FieldOverViewModel { get { return this.DataContext as FieldOverViewModel; } }

        public MapUISizeModel MUISModel
        {
            get { return mapUISizeModel; }
            set
            {
                mapUISizeModel = value;
                FVMapControl.MUISModel = mapUISizeModel;
            }
        }
        
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set
            {
                measurementContextViewModel = value;
                FVMapControl.MeasurementContextViewModel = measurementContextViewModel;

                // The value must not be null, because this subscription dereferences it. The
                // lambda adapts the two-argument SampleContainerSelected event to the
                // EventArgs-style handler, passing the context as sender.
                measurementContextViewModel.SampleContainerSelected += (context, container) => measurementContextViewModel_SampleContainerSelected(context, EventArgs.Empty);

                
            }
        }

        void measurementContextViewModel_SampleContainerSelected(object sender, EventArgs e)
        {

        }

        public MeasurementViewModel MeasurementViewModel 
        {
            get { return measurementViewModel; }
            set
            {
                measurementViewModel = value;
                FVMapControl.MeasurementViewModel = measurementViewModel;
            }
        }

        private void numericUpDownRatio_ValueChanged(object sender, EventArgs e)
        {
                // Raising CanExecuteChanged makes bound buttons call each command's CanExecute
                // again, now with the new ratio in place.
                MainViewModel.Current.MainCommands.StartOneClickAcquision.RaiseCanExecuteChanged();
                MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.RaiseCanExecuteChanged();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
