/*
 * Code-behind for a control whose DataContext is an EquipmentStatusViewModel. When such a view
 * model arrives it is stored, and its PropertyChanged events are routed by property name to
 * actions kept in a dictionary that is created on first use. The dictionary is protected, so
 * entries can be added through this type or a subclass, and names with no entry are ignored. The
 * control also exposes two dependency properties, MeasurementContextViewModel and
 * MeasurementSetting, whose static change callbacks forward to instance methods on the owning
 * control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.ComponentModel;
using Welbetor.LS.ICM.Model;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Microsoft.Practices.ServiceLocation;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.CoreEngine;

using Welbetor.LS.ICM.OperationWindowICM.UsersException;
using Welbetor.LS.ICM.Model.Events;






using System.Windows.Threading;
using Welbetor.LS.ICM.Services.Devices;
using Welbetor.LS.ICM.Devices.Schema;
using GalaSoft.MvvmLight.CommandWpf;
using Welbetor.LS.ICM.Utility;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.DBManager;
using System.Windows.Controls.Primitives;
using Welbetor.LS.ICM.OperationWindowICM.Views;


namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// EnvironmentSettingControl.xaml の相互作用ロジック
    /// </summary>
    public partial class EnvironmentSettingControl : UserControl
    {
        /// <summary>
        /// Holds the last EquipmentStatusViewModel seen as DataContext; a later non-matching
        /// DataContext does not clear it.
        /// </summary>
        private EquipmentStatusViewModel equipmentStatusViewModel;
        /// <summary>
        /// Maps a view-model property name to the action run when that property changes; read it
        /// through PropertyChangedNameDic, which creates it.
        /// </summary>
        private Dictionary<string, Action> propertyChangedNameDic;

        /// <summary>
        /// To Initialize This Class
        /// </summary>
        public EnvironmentSettingControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handle the DataContextChanged Evevnt
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null or differently typed new DataContext leaves the stored view model and its
            // subscription as they are.
            var vm = e.NewValue as EquipmentStatusViewModel;
            if (vm != null)
            {
                equipmentStatusViewModel = vm;
                // This handler only adds subscriptions; an earlier view model keeps its handler
                // after the DataContext moves to a new one.
                vm.PropertyChanged += vm_PropertyChanged;
            }
        }

        /// <summary>
        /// Get EquipmentStatus ViewModel
        /// </summary>
        protected EquipmentStatusViewModel EquipmentStatusViewModel
        {
            get { return equipmentStatusViewModel; }
        }

        /// <summary>
        /// Get PropertyChangedNameDic
        /// </summary>
        protected Dictionary<string, Action> PropertyChangedNameDic
        {
            get
            {
                // Lazy creation means the getter never returns null, so callers can add entries
                // without setup.
                if (propertyChangedNameDic == null) {
                    propertyChangedNameDic = new Dictionary<string, Action>();
                }
                return propertyChangedNameDic; }
        }

        /// <summary>
        /// Handle the EquipmentStautsViewModel's PropertyChanged Event
        /// </summary>
        private void vm_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A null PropertyName, which signals that all properties changed, matches no entry;
            // lookup uses the default string comparer, so names must match exactly, case included.
            if (args.PropertyName != null && PropertyChangedNameDic.ContainsKey(args.PropertyName))
            {
                // The action runs synchronously on whatever thread raised PropertyChanged.
                PropertyChangedNameDic[args.PropertyName].Invoke();
            }
        }

        /// <summary>
        /// Measurement Context ViewModels を変更時に呼び出します。
        /// </summary>
        /// <param name="obj">変更を検知したDependencyObjectです。</param>
        /// <param name="args">MeasurementContextViewModels プロパティに変更があったときのイベント引数</param>
        private static void OnMeasurementContextViewModelsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // The callback is registered only for this control type, so obj is the control whose
            // property changed.
            var me = obj as EnvironmentSettingControl;
            me.OnMeasurementContextViewModelChanged(args);
        }

        /// <summary>
        /// MeasurementContextViewModelプロパティが変更されるときに呼び出さるメソッド。
        /// </summary>
        /// <param name="args">プロパティの変更に関する情報を含むイベントデータ</param>
        private void OnMeasurementContextViewModelChanged(DependencyPropertyChangedEventArgs args)
        {
        }



        /// <summary>
        /// Gets or sets MeasurementContextViewModel Object 
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            // Returns null while the property is unset, since its metadata gives no default value.
            get { return GetValue(MeasurementContextViewModelProperty) as MeasurementContextViewModel; }
            set { SetValue(MeasurementContextViewModelProperty, value); }
        }

        /// <summary>
        /// Measurement SettingsViewModels を変更時に呼び出します。
        /// </summary>
        /// <param name="obj">変更を検知したDependencyObjectです。</param>
        /// <param name="args">MeasurementSettings プロパティに変更があったときのイベント引数</param>
        private static void OnMeasurementSettingsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // Registered only on EnvironmentSettingControl, so the cast yields the owning control.
            var me = obj as EnvironmentSettingControl;
            me.OnMeasurementSettingChanged(args);
        }

        /// <summary>
        /// MeasurementSetting プロパティが変更されるときに呼び出さるメソッド。
        /// </summary>
        /// <param name="args">プロパティの変更に関する情報を含むイベントデータ</param>
        private void OnMeasurementSettingChanged(DependencyPropertyChangedEventArgs args)
        {
        }

        /// <summary>
        /// Gets or sets Measurement Setting ViewModel Object
        /// </summary>
        public ImagingProtocol MeasurementSetting
        {
            // Returns null while unset; a value of any type other than ImagingProtocol also reads
            // back as null.
            get { return GetValue(MeasurementSettingProperty) as ImagingProtocol; }
            set { SetValue(MeasurementSettingProperty, value); }
        }


        /// <summary>
        /// Defines the MeasurementContextViewModels dependency property.
        /// </summary>
        public static readonly DependencyProperty MeasurementContextViewModelProperty =
            DependencyProperty.Register("MeasurementContextViewModel", typeof(MeasurementContextViewModel), typeof(EnvironmentSettingControl), new PropertyMetadata(OnMeasurementContextViewModelsChanged));



        /// <summary>
        /// Defines the MeasurementSettingViewModels dependency property.
        /// </summary>
        public static readonly DependencyProperty MeasurementSettingProperty =
            DependencyProperty.Register("MeasurementSetting", typeof(ImagingProtocol), typeof(EnvironmentSettingControl), new PropertyMetadata(OnMeasurementSettingsChanged));
    }
}
