using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// Interaction logic for EquipmentStatusControl.xaml
    /// </summary>
    public partial class EquipmentStatusControl : UserControl
    {
        private ViewModels.EquipmentStatusViewModel equipmentStatusViewModel;

        protected ViewModels.EquipmentStatusViewModel EquipmentStatusViewModel
        {
            get
            {
                return this.equipmentStatusViewModel;
            }
        }

        /// <summary>
        /// Created on first access. It maps a property name to the action run when the equipment
        /// view model reports that property.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Action> propertyChangedNameDic;

        protected System.Collections.Generic.Dictionary<string, Action> PropertyChangedNameDic
        {
            get
            {
                if (this.propertyChangedNameDic == null)
                {
                    this.propertyChangedNameDic = new System.Collections.Generic.Dictionary<string, Action>();
                }
                return this.propertyChangedNameDic;
            }
        }

        public EquipmentStatusControl()
        {
            InitializeComponent();
        }

        #region MeasurementContextViewModel

        public static readonly DependencyProperty MeasurementContextViewModelProperty =
            DependencyProperty.Register("MeasurementContextViewModel", typeof(MeasurementContextViewModel),
                typeof(EquipmentStatusControl), new PropertyMetadata(OnMeasurementContextViewModelChanged));

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return (MeasurementContextViewModel)this.GetValue(MeasurementContextViewModelProperty);
            }
            set
            {
                this.SetValue(MeasurementContextViewModelProperty, value);
            }
        }

        private static void OnMeasurementContextViewModelChanged(DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            (obj as EquipmentStatusControl).OnMeasurementContextViewModelChanged(args);

        }

        /// <summary>
        /// Runs each time a non-null view model is bound. Null leaves the current indicator text
        /// and handlers as they are.
        /// </summary>
        private void OnMeasurementContextViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
            if (args.NewValue != null)
            {
                this.Initialize2();
            }
        }

        #endregion

        #region event

        /// <summary>
        /// Paints both indicators from the current status first, then subscribes. This way the
        /// panel shows the state at once instead of waiting for the next change event.
        /// InterlockStatus and WaterImmersionLensStatus must be non-null.
        /// </summary>
        public void Initialize2()
        {
            var vm = this.MeasurementContextViewModel;

            UpdateInterlockStatus();
            UpdateWaterImmersionLensStatus();

            vm.InterlockStatus.SatusChanged += InterlockStatus_Changed;
            vm.WaterImmersionLensStatus.SatusChanged += WaterImmersionLensStatus_Changed;
        }

        private void InterlockStatus_Changed(object sender, SatusChangedEventArg<EInterlockStatus> e)
        {
            // Status events can arrive on a thread other than the dispatcher's, and the indicator
            // elements may only be touched on the dispatcher thread. Invoke is synchronous, so the
            // raising thread waits until the update is done.
            if (Thread.CurrentThread != this.Dispatcher.Thread)
            {
                Action call = UpdateInterlockStatus;
                this.Dispatcher.Invoke(call);
            }
            else
            {
               this.UpdateInterlockStatus();
            }
        }

        private void WaterImmersionLensStatus_Changed(object sender, SatusChangedEventArg<WILCondition> e)
        {
            // Uses the same dispatcher marshalling as the interlock handler.
            if (Thread.CurrentThread != this.Dispatcher.Thread)
            {
                Action call = UpdateWaterImmersionLensStatus;
                this.Dispatcher.Invoke(call);
            }
            else
            {
                this.UpdateWaterImmersionLensStatus();
            }
        }

        /// <summary>
        /// Locked shows "LOCKED" in white on red, and Cleared shows "ON" in black. Any other value
        /// blanks the text and clears the background.
        /// </summary>
        private void UpdateInterlockStatus()
        {
            switch (this.MeasurementContextViewModel.InterlockStatus.Status)
            {
                case EInterlockStatus.Locked:
                    interlockStatus.Text = "LOCKED";
                    interlockStatus.Background = System.Windows.Media.Brushes.Red;
                    interlockStatus.Foreground = System.Windows.Media.Brushes.White;
                    break;
                case EInterlockStatus.Cleared:
                    interlockStatus.Text = "ON";
                    interlockStatus.Background = System.Windows.Media.Brushes.Transparent;
                    interlockStatus.Foreground = System.Windows.Media.Brushes.Black;
                    break;
                default:
                    interlockStatus.Text = "";
                    interlockStatus.Background = System.Windows.Media.Brushes.Transparent;
                    interlockStatus.Foreground = System.Windows.Media.Brushes.Black;
                    break;
            }
        }

        private void UpdateWaterImmersionLensStatus()
        {
            switch (this.MeasurementContextViewModel.WaterImmersionLensStatus.Status)
            {
                // Unknown, NG and Busy all read as "Not Ready" on orange. Only OK shows "Ready".
                case WILCondition.Unknown:
                case WILCondition.NG:
                case WILCondition.Busy:
                    waterimmersionlens.Text = "Not Ready";
                    waterimmersionlens.Background = System.Windows.Media.Brushes.Orange;
                    waterimmersionlens.Foreground = System.Windows.Media.Brushes.Black;
                    break;
                case WILCondition.OK:
                    waterimmersionlens.Text = "Ready";
                    waterimmersionlens.Background = System.Windows.Media.Brushes.GreenYellow;
                    waterimmersionlens.Foreground = System.Windows.Media.Brushes.Black;
                    break;
                // Foreground is not set here, so it keeps what an earlier update left, and every
                // other branch sets it to black.
                default:
                    waterimmersionlens.Text = "";
                    waterimmersionlens.Background = System.Windows.Media.Brushes.Transparent;
                    break;
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other DataContext type is ignored, and the previous view model reference stays.
            if (e.NewValue is ViewModels.EquipmentStatusViewModel viewModels)
            {
                this.equipmentStatusViewModel = viewModels;
                viewModels.PropertyChanged += vm_PropertyChanged;
            }
        }

        private void vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.PropertyChangedNameDic.ContainsKey(e.PropertyName))
            {
                this.PropertyChangedNameDic[e.PropertyName]();
            }
        }

        #endregion
    }
}
