/*
 * Shows the equipment and interlock states and colors the current CO2 concentration, chamber
 * temperature and camera temperature readings against their settings. Two sources feed it: the
 * MeasurementContextViewModel dependency property, whose status objects raise SatusChanged events,
 * and the DataContext, which raises PropertyChanged when it is an EquipmentStatusViewModel. Status
 * events are marshalled to the UI thread before the text blocks are rewritten. Property changes
 * are routed by name through a lazily built table to the matching color update, and those updates
 * rely on the DataContext view model having been captured first.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// EquipmentStatusControl.xaml の相互作用ロジック
    /// </summary>
    public partial class EquipmentStatusControl : UserControl
    { 
        /// <summary>
        /// 現在機器状態
        /// </summary>
        public static readonly DependencyProperty MeasurementContextViewModelProperty = DependencyProperty.Register(
            "MeasurementContextViewModel", typeof(MeasurementContextViewModel), typeof(EquipmentStatusControl), new PropertyMetadata(OnMeasurementContextViewModelChanged));

        /// <summary>
        /// Half-width of the band around the CO2 setting, in the same percent units, inside which
        /// the current reading is shown as normal; for a setting of 5.0 the band is 4.7 to 5.3
        /// inclusive.
        /// </summary>
        private decimal cutoff = 0.3M;

        /// <summary>
        /// Static callback required by the dependency property registration; it forwards to the
        /// instance handler of the control whose value changed.
        /// </summary>
        private static void OnMeasurementContextViewModelChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as EquipmentStatusControl).OnMeasurementContextViewModelChanged(args);
        }
        private void OnMeasurementContextViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
            // A null new value is ignored, so clearing the property leaves the displayed status as
            // it was.
            if(args.NewValue != null)
            {
                Initialize2();
            }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return (MeasurementContextViewModel)GetValue(MeasurementContextViewModelProperty); }
            set { SetValue(MeasurementContextViewModelProperty, value); }
        }

        public EquipmentStatusControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Draws both statuses immediately so the display is correct before any change event
        /// arrives, then subscribes to the status objects of the current
        /// MeasurementContextViewModel.
        /// </summary>
        public void Initialize2()
        {
            UpdateEquipmentStatus();
            UpdateInterlockStatus();

            MeasurementContextViewModel.EcquipmentStatus.SatusChanged += EquipmentStatus_Changed;
            MeasurementContextViewModel.InterlockStatus.SatusChanged += InterlockStatus_Changed;
        }

        private void EquipmentStatus_Changed(object sender, SatusChangedEventArg<EEcquipmentStatus> e)
        {
            // SatusChanged can be raised off the UI thread, and WPF elements may only be touched
            // from the thread that owns them, so the update runs through Dispatcher.Invoke, which
            // waits until the UI thread has applied it.
            if (Thread.CurrentThread != Dispatcher.Thread)
            {
                Action action = UpdateEquipmentStatus;
                Dispatcher.Invoke(action);
            }
            else
            {
                UpdateEquipmentStatus();
            }

        }

        private void InterlockStatus_Changed(object sender, SatusChangedEventArg<EInterlockStatus> e)
        {
            // Same thread handling as for the equipment status.
            if (Thread.CurrentThread != Dispatcher.Thread)
            {
                Action action = UpdateInterlockStatus;
                Dispatcher.Invoke(action);
            }
            else
            {
                UpdateInterlockStatus();
            }

        }

        /// <summary>
        /// Runs when CurrentCO2Concentration_percent changes; it highlights the caption while the
        /// booster runs and the reading when it leaves the cutoff band.
        /// </summary>
        private void UpdateCO2Concentration()
        {
            if (EquipmentStatusViewModel.Co2ConcentrationBooster.IsBoostRunning)
            {
                CO2Caption.Background = Brushes.Lime;
                CO2Caption.Foreground = Brushes.Black;
            }
            else
            {
                CO2Caption.Background = Brushes.Transparent;
                CO2Caption.Foreground = Brushes.Black;
            }

            // With no reading, or with CO2 control disabled, the reading is shown neutral and the
            // band check is skipped.
            if (!EquipmentStatusViewModel.CurrentCO2Concentration_percent.HasValue ||
                 !EquipmentStatusViewModel.IsCO2ControlEnabled.Value)
            {
                CO2Current.Background = Brushes.Transparent;
                CO2Current.Foreground = Brushes.Black;
                return;
            }

            decimal current = EquipmentStatusViewModel.CurrentCO2Concentration_percent.Value;
            decimal setting = EquipmentStatusViewModel.CO2Concentration_percent.Value;

            // Both bounds are inclusive: with setting 5.0, a current value of 5.3 stays neutral,
            // while 5.31 or 4.69 turns red with white text.
            if( (setting - cutoff <= current) &&
                 (setting + cutoff >= current)  )
            {
                CO2Current.Background = Brushes.Transparent;
                CO2Current.Foreground = Brushes.Black;
            }
            else
            {
                CO2Current.Background = Brushes.Red;
                CO2Current.Foreground = Brushes.White;
            }
        }

        /// <summary>
        /// Maintenance is displayed the same as offline; any other status clears the text and the
        /// background.
        /// </summary>
        private void UpdateEquipmentStatus()
        {
            switch (MeasurementContextViewModel.EcquipmentStatus.Status)
            {
                case EEcquipmentStatus.IsOFFLINE:
                case EEcquipmentStatus.IsMaintenance:
                    measurementSite.Text = "OFFLINE";
                    measurementSite.Background = Brushes.Cyan;
                    measurementSite.Foreground = Brushes.Black;
                    break;
                case EEcquipmentStatus.IsONLINE:
                    measurementSite.Text = "ONLINE";
                    measurementSite.Background = Brushes.Transparent;
                    measurementSite.Foreground = Brushes.Black;
                    break;
                default:
                    measurementSite.Text = "";
                    measurementSite.Background = Brushes.Transparent;
                    break;
            }
        }

        /// <summary>
        /// Locked is shown as red LOCKED, released as ON, and anything else clears the text.
        /// </summary>
        private void UpdateInterlockStatus()
        {
            switch (MeasurementContextViewModel.InterlockStatus.Status)
            {
                case EInterlockStatus.IsLocked:
                    interlockStatus.Text = "LOCKED";
                    interlockStatus.Background = Brushes.Red;
                    interlockStatus.Foreground = Brushes.White;
                    break;
                case EInterlockStatus.IsReleased:
                    interlockStatus.Text = "ON";
                    interlockStatus.Background = Brushes.Transparent;
                    interlockStatus.Foreground = Brushes.Black;
                    break;
                default:
                    interlockStatus.Text = "";
                    interlockStatus.Background = Brushes.Transparent;
                    interlockStatus.Foreground = Brushes.Black;
                    break;
            }
        }

        /// <summary>
        /// Runs when CurrentChamberTemperature_degree changes; it compares the reading to the
        /// setting, using ChamberTemperatureStability_deg as the tolerance.
        /// </summary>
        private void UpdateChamberTemperatureColor()
        {
            decimal stable = EquipmentStatusViewModel.ChamberTemperatureStability_deg;

            if (!EquipmentStatusViewModel.CurrentChamberTemperature_degree.HasValue
                 || !EquipmentStatusViewModel.IsTemperatureControlEnabled.Value)
            {
                TempCurrent.Background = Brushes.Transparent;
                TempCurrent.Foreground = Brushes.Black;
                return;
            }

            decimal current = EquipmentStatusViewModel.CurrentChamberTemperature_degree.Value;
           
            decimal setting = EquipmentStatusViewModel.ChamberTemperature_degree.Value;
            // Above the band is red and below is sky blue; with setting 37.0 and stability 0.5, a
            // reading of 37.6 is red, 36.4 is sky blue, and 37.5 stays neutral because the bounds
            // are inclusive.
            if (current > setting + stable)
            {
                TempCurrent.Background = Brushes.Red;
                TempCurrent.Foreground = Brushes.White;
            }
            else if (current < setting - stable)
            {
                TempCurrent.Background = Brushes.SkyBlue;
                TempCurrent.Foreground = Brushes.Black;
            }
            else
            {
                TempCurrent.Background = Brushes.Transparent;
                TempCurrent.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Same coloring as the chamber temperature, using the camera setting and
        /// CameraTemperatureStability_deg, but with no enabled check.
        /// </summary>
        private void UpdateCameraTemperatureColor()
        {
            
            decimal stable = EquipmentStatusViewModel.CameraTemperatureStability_deg;

            if (!EquipmentStatusViewModel.CurrentCameraTemperature_degree.HasValue)
            {
                TempCurrentCamera.Background = Brushes.Transparent;
                TempCurrentCamera.Foreground = Brushes.Black;
                return;
            }

            // Without a setting there is nothing to compare against, so the colors from the
            // previous update are left as they are.
            if (!EquipmentStatusViewModel.SettingCameraTemperature_degree.HasValue)
            {
                return;
            }

            decimal current = EquipmentStatusViewModel.CurrentCameraTemperature_degree.Value;

            decimal setting = EquipmentStatusViewModel.SettingCameraTemperature_degree.Value;
            if (current > setting + stable)
            {
                TempCurrentCamera.Background = Brushes.Red;
                TempCurrentCamera.Foreground = Brushes.White;
            }
            else if (current < setting - stable)
            {
                TempCurrentCamera.Background = Brushes.SkyBlue;
                TempCurrentCamera.Foreground = Brushes.Black;
            }
            else
            {
                TempCurrentCamera.Background = Brushes.Transparent;
                TempCurrentCamera.Foreground = Brushes.Black;
            }
            

        }

        /// <summary>
        /// Captures the view model only when the new DataContext is an EquipmentStatusViewModel;
        /// any other value leaves the earlier one and its subscription in place. The reading
        /// updates read this field and only run from its PropertyChanged events, so it is set
        /// before they are called.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is EquipmentStatusViewModel viewModel)
            {
                equipmentStatusViewModel = viewModel;
                viewModel.PropertyChanged += vm_PropertyChanged;
               
            }
        }

        protected EquipmentStatusViewModel EquipmentStatusViewModel
        {
            get { return this.equipmentStatusViewModel; }
        }

        private EquipmentStatusViewModel equipmentStatusViewModel;

        /// <summary>
        /// Maps view model property names to the update for that reading; it is built on first use
        /// so the delegates bind to this instance.
        /// </summary>
        protected Dictionary<string, Action> PropertyChangedNameDic
        {
            get
            {
                if (this.propertyChangedNameDic == null)
                {
                    this.propertyChangedNameDic = new Dictionary<string, Action>
                    {
                        { nameof(EquipmentStatusViewModel.CurrentCameraTemperature_degree), this.UpdateCameraTemperatureColor },
                        {nameof(EquipmentStatusViewModel.CurrentChamberTemperature_degree), this.UpdateChamberTemperatureColor },
                        {nameof(EquipmentStatusViewModel.CurrentCO2Concentration_percent),this.UpdateCO2Concentration},
                    };
                }

                return this.propertyChangedNameDic;
            }
        }
        private Dictionary<string, Action> propertyChangedNameDic;

        #region PropertyCanged

        /// <summary>
        /// Properties not in the table, and a null name, are ignored, so only the three readings
        /// trigger recoloring.
        /// </summary>
        private void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != null && this.PropertyChangedNameDic.ContainsKey(e.PropertyName))
            {
                this.PropertyChangedNameDic[e.PropertyName]();
            }
        }
        #endregion
    }
}
