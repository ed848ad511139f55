/*
 * Code-behind for an environment settings control. When the data context becomes an
 * EquipmentStatusViewModel, the control stores it and routes its PropertyChanged notifications by
 * property name through a lazily created dictionary of actions. No entries are added to that
 * dictionary in this class, so notifications find no action here. Two dependency properties, a
 * MeasurementContextViewModel and an ImagingProtocol, have static change callbacks that forward to
 * instance methods with empty bodies.
 */
using Welbetor.LS.ICM.Model.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    public partial class EnvironmentSettingControl : UserControl
    {
        /// <summary>
        /// Last EquipmentStatusViewModel received as data context; only the data context handler
        /// sets it.
        /// </summary>
        private ViewModels.EquipmentStatusViewModel equipmentStatusViewModel;

        protected ViewModels.EquipmentStatusViewModel EquipmentStatusViewModel
        {
            get
            {
                return this.equipmentStatusViewModel;
            }
        }

        /// <summary>
        /// Maps a property name to the action run when that property changes. The getter below
        /// creates it on first access, so it is never null when read through the property.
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

        public EnvironmentSettingControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A new context of any other type, including null, leaves the stored view model and its
        /// subscription unchanged.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is ViewModels.EquipmentStatusViewModel viewModels)
            {
                this.equipmentStatusViewModel = viewModels;
                viewModels.PropertyChanged += vm_PropertyChanged;
            }
        }

        /// <summary>
        /// A null property name, which PropertyChanged uses to mean all properties, is ignored, as
        /// are names without an entry.
        /// </summary>
        private void vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != null && this.PropertyChangedNameDic.ContainsKey(e.PropertyName))
            {
                this.PropertyChangedNameDic[e.PropertyName]();
            }
        }
        #region MeasurementContextViewModel
        /// <summary>
        /// No default is given in the metadata, so the default is null. The callback fires only
        /// when the value actually changes.
        /// </summary>
        public static readonly DependencyProperty MeasurementContextViewModelProperty =
            DependencyProperty.Register("MeasurementContextViewModel", typeof(MeasurementContextViewModel),
                typeof(EnvironmentSettingControl), new PropertyMetadata(OnMeasurementContextViewModelsChanged));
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
        /// <summary>
        /// The dependency-property system needs a static callback, so this one casts the owner back
        /// to the control and forwards to the instance handler.
        /// </summary>
        private static void OnMeasurementContextViewModelsChanged(DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            ((obj as EnvironmentSettingControl)).OnMeasurementContextViewModelChanged(args);

        }
        private void OnMeasurementContextViewModelChanged(DependencyPropertyChangedEventArgs args)
        {

        }
        #endregion

        #region MeasurementSettings

        /// <summary>
        /// Holds the ImagingProtocol and forwards changes the same static-to-instance way.
        /// </summary>
        public static readonly DependencyProperty MeasurementSettingProperty =
            DependencyProperty.Register(
       "MeasurementSetting", typeof(ImagingProtocol),
       typeof(EnvironmentSettingControl),
       new PropertyMetadata(OnMeasurementSettingsChanged));

        public ImagingProtocol MeasurementSetting
        {
            get { return (ImagingProtocol)GetValue(MeasurementSettingProperty); }
            set { this.SetValue(MeasurementSettingProperty, value); }
        }

        private static void OnMeasurementSettingsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            (obj as EnvironmentSettingControl).OnMeasurementSettingChanged(args);
        }

        private void OnMeasurementSettingChanged(DependencyPropertyChangedEventArgs args)
        {
        }
        #endregion
    }
}
