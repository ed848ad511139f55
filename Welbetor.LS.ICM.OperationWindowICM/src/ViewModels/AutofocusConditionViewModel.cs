/*
 * Keeps an autofocus panel in step with an aliased FocusSetting. Property setters write through to
 * focusSettingArias.Target and raise change notifications, and getters fall back to fixed defaults
 * when no setting is attached. Assigning SourceFocusSettingArias rebuilds the image AF and laser
 * AF choice lists and reselects the entries that match the stored types. Handlers for container
 * selection, setting reload and objective lens change resync those lists and rerun
 * LaserAFModeSelectCommand. For WellVirtual, that command copies the protocol's ignored wells into
 * IgnoreWells and syncs prediction wells with a lazily created PreAFPointsSettingViewModel, which
 * PreAfPointsCommand shows in a dialog before storing its wells back.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class AutofocusConditionViewModel : ViewModelBase
    {
        //■ private
        private AliasObject<FocusSetting> focusSettingArias;
        /// <summary>
        /// Laser AF modes paired with display labels. InitializeLaserAFType rebuilds this list and
        /// leaves WellVirtual out unless it is given a microplate of 96 or more wells.
        /// </summary>
        private ObservableCollection<System.Tuple<LaserAFType, string>> laserAFTypeDic = new ObservableCollection<System.Tuple<LaserAFType, string>>();
        private System.Tuple<LaserAFType, string> selectedLaserAFType;

        /// <summary>
        /// Image AF modes paired with display labels. InitializeAFType rebuilds this list and
        /// leaves use3point out.
        /// </summary>
        private ObservableCollection<System.Tuple<ImageAFType, string>> imageAFTypeDic = new ObservableCollection<System.Tuple<ImageAFType, string>>();
        private System.Tuple<ImageAFType, string> selectedImageAFType;

        private ZSoftwareFocusViewModel zSoftwareFocusViewModel = new ZSoftwareFocusViewModel();

        /// <summary>
        /// Wells flagged IsIgnore in the measurement protocol. They are refilled in the WellVirtual
        /// paths and handed to the pre-AF points view model.
        /// </summary>
        private Models.ModelData.Schema.Wells ignoreWells = new Models.ModelData.Schema.Wells();

        /// <summary>
        /// Starts true, but the setter ANDs every new value with the Z range view model's AF
        /// availability.
        /// </summary>
        private bool laserAFSettingVisibility = true;

        /// <summary>
        /// Created on demand by the PreAFPointsSettingViewModel getter. It is reset to null when a
        /// container is selected, so the next access builds a fresh one.
        /// </summary>
        private PreAFPointsSettingViewModel preAFPointsSettingViewModel = null;
        //■ public
        /// <summary>
        /// AFノズル面捜査無効ウエル
        /// </summary>
        public Models.ModelData.Schema.Wells IgnoreWells
        {
            get
            {
                return this.ignoreWells;
            }
            set
            {
                this.ignoreWells = value;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="focusSettingArias">フォーカス設定</param>
        public AutofocusConditionViewModel(AliasObject<FocusSetting> focusSettingArias)
        {
            // Goes through the property setter so the choice lists are built at once; a null
            // argument leaves them empty.
            this.SourceFocusSettingArias = focusSettingArias;
        }

        ///<summary>
        /// フォーカス設定設定情報
        ///</summary>
        public AliasObject<FocusSetting> SourceFocusSettingArias
        {
            get { return focusSettingArias; }
            set
            {
                focusSettingArias = value;
                // Rebuilding on every assignment keeps both lists and their selections matched to
                // the newly attached setting.
                this.InitializeAFType();
            }
        }

        /// <summary>
        /// AF 利用有無
        /// </summary>
        public bool UseAF
        {
            get
            {
                // With no setting attached, AF reads as on.
                return !(this.focusSettingArias is null) ? this.focusSettingArias.Target.IsUseAF : true;
            }
            set
            {
                if (!(this.focusSettingArias is null))
                {
                    this.focusSettingArias.Target.IsUseAF = value;
                }
                this.RaisePropertyChanged("UseAF");
                // Command properties are re-notified because PreAfPointsCommand's can-execute
                // depends on UseAF.
                this.RaisePropertyChanged("LaserAFModeSelectCommand");
                this.RaisePropertyChanged("PreAfPointsCommand");
            }
        }

        /// <summary>
        /// Auto Focus 有効
        /// </summary>
        public bool IsAutoFocusEnabled
        {
            get
            {
                // Reads true when no setting is attached.
                return (this.SourceFocusSettingArias is null) || this.SourceFocusSettingArias.Target.IsAutoFocusEnabled;
            }
            set
            {
                if (!(this.SourceFocusSettingArias is null))
                {
                    this.SourceFocusSettingArias.Target.IsAutoFocusEnabled = value;
                }
                this.RaisePropertyChanged("IsAutoFocusEnabled");
            }
        }

        /// <summary>
        /// レーザー自動焦点合わせ（AF）モード選択肢
        /// </summary>
        public ObservableCollection<System.Tuple<LaserAFType, string>> LaserAFTypeDic
        {
            get { return laserAFTypeDic; }
            set
            {
                this.laserAFTypeDic = value;
                this.RaisePropertyChanged("LaserAFTypeDic");
            }
        }

        /// <summary>
        /// レーザー自動焦点合わせ（AF）モード
        /// </summary>
        public System.Tuple<LaserAFType, string> SelectedLaserAFType
        {
            get { return selectedLaserAFType; }
            set
            {
                this.selectedLaserAFType = value;
                // A null value is still kept in the field but is not written, so the setting keeps
                // its previous laser type.
                if (!(this.focusSettingArias is null) && !(value is null))
                {
                    this.focusSettingArias.Target.LaserAFType = value.Item1;
                }
                this.RaisePropertyChanged("SelectedLaserAFType");
            }
        }

        /// <summary>
        /// ソフトウェア焦点フォーカス コントロール有効
        /// </summary>
        public bool IsSoftFocusEnabled
        {
            get
            {
                // Reads false when no setting is attached, unlike UseAF and IsAutoFocusEnabled,
                // which read true.
                return !(this.focusSettingArias is null) && this.focusSettingArias.Target.IsSoftFocusEnabled;
            }
            set
            {
                if (!(this.focusSettingArias is null))
                {
                    this.focusSettingArias.Target.IsSoftFocusEnabled = value;
                    if (value)
                    {
                        // Only switching soft focus on refreshes the map's imaging area; switching
                        // it off does not.
                        MainViewModel.Current.MapViewModel.UpdateImagingArea();
                    }
                }
                this.RaisePropertyChanged("IsSoftFocusEnabled");

            }
        }

        /// <summary>
        /// 全ウェルで毎回実行
        /// </summary>
        public bool IsSoftFocusRunEveryTimepoint
        {
            get
            {
                // Reads true when no setting is attached.
                return (this.SourceFocusSettingArias is null) || this.SourceFocusSettingArias.Target.IsSoftFocusRunEveryTimepoint;
            }
            set
            {
                if (!(this.SourceFocusSettingArias is null))
                {
                    this.SourceFocusSettingArias.Target.IsSoftFocusRunEveryTimepoint = value;
                }
                this.RaisePropertyChanged("IsSoftFocusRunEveryTimepoint");
            }
        }

        /// <summary>
        /// ソフトウェア焦点フォーカス情報
        /// </summary>
        public ZSoftwareFocusViewModel ZSoftwareFocusViewModel
        {
            get { return zSoftwareFocusViewModel; }
            set
            {
                this.zSoftwareFocusViewModel = value;
                // The soft focus flags are re-notified, although their values come from the focus
                // setting rather than from the new sub view model.
                this.RaisePropertyChanged("IsSoftFocusEnabled");
                this.RaisePropertyChanged("IsSoftFocusRunEveryTimepoint");
            }
        }

        ///<summary>
        /// ソフトウェア焦点(画像解析型)（SF）モード + Z Offset修正
        ///</summary>
        public ObservableCollection<System.Tuple<ImageAFType, string>> ImageAFTypeDic
        {
            get { return imageAFTypeDic; }
            set
            {
                this.imageAFTypeDic = value;
                this.RaisePropertyChanged("ImageAFTypeDic");
            }
        }

        ///<summary>
        /// ソフトウェア焦点(画像解析型)（SF）モード
        ///</summary>
        public System.Tuple<ImageAFType, string> SelectedImageAFType
        {
            get { return selectedImageAFType; }

            set
            {
                this.selectedImageAFType = value;
                if (!(this.focusSettingArias is null) && !(value is null))
                {
                    // The image AF type lives in the nested SFParameter, not directly on the
                    // setting.
                    this.focusSettingArias.Target.SFParameter.ImageAFType = value.Item1;
                }
                this.RaisePropertyChanged("SelectedImageAFType");
            }
        }

        /// <summary>
        /// Laser AF setting Visibility
        /// </summary>
        public bool LaserAFSettingVisibility
        {
            get
            {
                return this.laserAFSettingVisibility;
            }
            set
            {
                // The result is true only while Z range reports AF as available. For example,
                // assigning true while AF is unavailable stores false.
                this.laserAFSettingVisibility = value && MainViewModel.Current.ZRangeViewModel.IsAfAbailable;
                this.RaisePropertyChanged("LaserAFSettingVisibility");
            }
        }

        //■ public method ■
        /// <summary>
        /// AFPointタイプ リスト初期化
        /// </summary>
        public void InitializeAFType()
        {
            // With no setting attached, nothing is rebuilt and the current lists remain.
            if (this.focusSettingArias is null)
            {
                return;
            }
            // No container is passed here, so totalWell is 0 and WellVirtual is not offered until
            // a container is selected.
            this.InitializeLaserAFType(this.focusSettingArias.Target.LaserAFType);

            this.ImageAFTypeDic.Clear();

            foreach (ImageAFType ft in System.Enum.GetValues(typeof(ImageAFType)))
            {
                // use3point is never added to the image AF choices.
                if (ft == ImageAFType.use3point)
                {
                    continue;
                }

                string name;

                switch (ft)
                {
                    case ImageAFType.CurrentPosition:
                        name = "Every Field";
                        break;
                    case ImageAFType.use3point:
                        name = "Center of Well";
                        break;
                    case ImageAFType.useneighbor:
                        name = "Center of Area";
                        break;
                    default:
                        // Any other mode is labelled with its enum name.
                        name = ft.ToString();
                        break;
                }

                this.ImageAFTypeDic.Add(new System.Tuple<ImageAFType, string>(ft, name));
            }

            // Assigns the backing field, so the setter's write-back is bypassed. The result is
            // null when the stored type has no entry, as with use3point.
            this.selectedImageAFType = this.ImageAFTypeDic.SingleOrDefault((item) => item.Item1 == this.focusSettingArias.Target.SFParameter.ImageAFType);

            // Raised by hand because the setter was not used.
            this.RaisePropertyChanged("SelectedImageAFType");
        }

        /// <summary>
        /// Laser AFPointタイプ リスト初期化
        /// </summary>
        public void InitializeLaserAFType(LaserAFType laserAFType, SampleContainer container = null)
        {
            // Holds the well count only for microplate containers with at least 96 wells, and 0
            // otherwise. For example, a 384-well microplate gives 384, while a 24-well plate or a
            // null container gives 0.
            int totalWell = container != null && container.ContainerType == ESampleContainerType.Microplate &&
                            (container as IWellHandling).WellCount >= 96 ? (container as IWellHandling).WellCount : 0;

            LaserAFTypeDic.Clear();
            foreach (LaserAFType ft in System.Enum.GetValues(typeof(LaserAFType)))
            {
                // WellVirtual is therefore offered only when totalWell is 96 or more.
                if (totalWell < 96 && ft == LaserAFType.WellVirtual)
                {
                    continue;
                }

                string name = string.Empty;

                switch (ft)
                {
                    case LaserAFType.CurrentPosition:
                        name = "Every Field";
                        break;
                    case LaserAFType.UseCenter:
                        name = "Center of Well";
                        break;
                    case LaserAFType.UseNeighbor:
                        name = "Center of Area";
                        break;
                    default:
                        name = ft.ToString();
                        break;
                }

                this.LaserAFTypeDic.Add(new System.Tuple<LaserAFType, string>(ft, name));
            }

            // Looks up the requested type. If it is not offered, for example WellVirtual after
            // switching to a small plate, the first entry is used instead.
            System.Tuple<LaserAFType, string> selectedLaserAFType = this.LaserAFTypeDic.SingleOrDefault((item) => item.Item1 == laserAFType);

            // Goes through the setter, so the chosen type is also written to the setting.
            this.SelectedLaserAFType = (selectedLaserAFType != null) ? selectedLaserAFType : this.LaserAFTypeDic.FirstOrDefault();
            // Makes the setting hold the same type as the selection, including a fallback.
            this.SourceFocusSettingArias.Target.LaserAFType = this.selectedLaserAFType.Item1;
        }

        /// <summary>
        /// EventHanlder：MeasurementContextViewModel:SampleContainerSelected
        /// </summary>
        public void MeasurementContextViewModel_SampleContainerSelected(MeasurementContextViewModel context, SampleContainer container)
        {
            if (!(context is null) && !(context.SelectedSampleContainer is null))
            {
                // Dropping the pre-AF view model makes the next access build one for the new
                // container.
                this.preAFPointsSettingViewModel = null;
                // Laser AF settings show only when the container's IsBottomDetect has a value and
                // Z range reports AF as available.
                this.LaserAFSettingVisibility = context.SelectedSampleContainer.IsBottomDetect.HasValue;
                // With prediction wells cleared, the WellVirtual branch of the command below
                // reseeds them from the plate and marks selection automatic.
                this.SourceFocusSettingArias.Target.PredictionAFParameter.PredictionWells = null;

                // Passing the container lets WellVirtual appear for microplates of 96 or more
                // wells; otherwise a stored WellVirtual falls back to the first entry.
                this.InitializeLaserAFType(this.SourceFocusSettingArias.Target.LaserAFType, container);
                // The command only needs a non-null argument; it acts on SelectedLaserAFType, not
                // on this tuple.
                this.LaserAFModeSelectCommand.Execute(new System.Tuple<LaserAFType, string>(this.SourceFocusSettingArias.Target.LaserAFType, this.SourceFocusSettingArias.Target.LaserAFType.ToString()));
            }
            else
            {
                // With no container, visibility is requested but still gated by Z range
                // availability.
                this.LaserAFSettingVisibility = true;
            }
        }

        /// <summary>
        /// EventHandler: Measurement設定オブジェクト更新通知
        /// </summary>
        public void MeasurementViewModel_MeasurementSettingReloaded(object sender, System.EventArgs e)
        {
            // The reload replaced the underlying values, so each bound flag is re-notified and the
            // soft focus view model refreshes.
            this.RaisePropertyChanged("UseAF");
            this.RaisePropertyChanged("IsAutoFocusEnabled");
            this.RaisePropertyChanged("IsSoftFocusEnabled");
            this.RaisePropertyChanged("IsSoftFocusRunEveryTimepoint");
            this.ZSoftwareFocusViewModel.UpdateUI(sender, e);
            this.RaisePropertyChanged("LaserAFSettingVisibility");

            // Reselects the stored laser type without rebuilding the list. If that type is not
            // offered, the first entry is chosen and written back through the setter.
            System.Tuple<LaserAFType, string> selectedLaserAFType = this.LaserAFTypeDic.SingleOrDefault((item) => item.Item1 == this.SourceFocusSettingArias.Target.LaserAFType);

            this.SelectedLaserAFType = (selectedLaserAFType != null) ? selectedLaserAFType : this.LaserAFTypeDic.FirstOrDefault();
            // Reruns the mode logic so WellVirtual state matches the reloaded setting.
            this.LaserAFModeSelectCommand.Execute(new System.Tuple<LaserAFType, string>(this.SourceFocusSettingArias.Target.LaserAFType, this.SourceFocusSettingArias.Target.LaserAFType.ToString()));

            // Sets the field directly, as InitializeAFType does, then notifies by hand.
            this.selectedImageAFType = this.ImageAFTypeDic.SingleOrDefault((item) => item.Item1 == this.focusSettingArias.Target.SFParameter.ImageAFType);

            this.RaisePropertyChanged("SelectedImageAFType");
        }

        /// <summary>
        /// EventHandler: Measurement設定オブジェクト更新通知
        /// </summary>
        public void MeasurementViewModel_CurrentObjectiveLensChanged2(object sender, System.EventArgs e)
        {
            // Continues only when the sender is a MeasurementViewModel whose current objective
            // lens has a Source; any other sender is ignored.
            if (sender is null || !(sender is MeasurementViewModel && (sender as MeasurementViewModel).CurrentObjectiveLens != null
                && (sender as MeasurementViewModel).CurrentObjectiveLens.Source != null))
            {
                return;
            }

            MeasurementViewModel measurement = sender as MeasurementViewModel;

            // Wells are refreshed only when the lens has a revolver position, the protocol has at
            // least 96 wells, and CheckPredictionAFAvailableWells accepts them.
            if (measurement.CurrentObjectiveLens.Source.RevolverPosition.HasValue
                && measurement.SourceMesurementSettingArias.Target.MeasurementProtocol.ImagingProtocol.Wells.Count >= 96
                && PreAFPointsSettingViewModel.CheckPredictionAFAvailableWells(measurement.SourceMesurementSettingArias.Target.MeasurementProtocol.ImagingProtocol.Wells))
            {
                var wells = measurement.SourceMesurementSettingArias.Target.MeasurementProtocol.ImagingProtocol.Wells.FindAll((well) => well.IsIgnore);
                // Cleared before refilling so IgnoreWells holds exactly the current IsIgnore set.
                this.IgnoreWells.Clear();
                wells.ForEach((well) => this.IgnoreWells.Add(well));

                if (this.UseAF && this.SelectedLaserAFType.Item1 == LaserAFType.WellVirtual)
                {
                    // The getter builds the view model under the same UseAF and WellVirtual
                    // condition tested here. The stored prediction wells are then replaced by a
                    // clone of its plate wells, overwriting any earlier selection.
                    this.PreAFPointsSettingViewModel?.UpdateIgnoreWellPlateViewModelAll(this.IgnoreWells);
                    this.SourceFocusSettingArias.Target.PredictionAFParameter.PredictionWells = this.PreAFPointsSettingViewModel?.ParamWellPlateViewModel.Wells.Clone() as Models.ModelData.Schema.Wells;
                }
            }
        }

        /// <summary>
        /// Laser AF 予測 Point Setting ViewModel
        /// </summary>
        public PreAFPointsSettingViewModel PreAFPointsSettingViewModel
        {
            get
            {
                // Built only on first access while AF is on and WellVirtual is selected. Otherwise
                // any earlier instance is returned, which may be null.
                if (this.preAFPointsSettingViewModel is null && this.UseAF && this.SelectedLaserAFType.Item1 == LaserAFType.WellVirtual)
                {
                    this.preAFPointsSettingViewModel = new PreAFPointsSettingViewModel();
                }

                return this.preAFPointsSettingViewModel;
            }
        }

        private bool IsAutoWellSelectionParameter
        {
            get
            {
                // True when the dialog's mode is Auto. After the dialog is accepted, this is
                // stored as IsAutoWellSelection.
                return this.PreAFPointsSettingViewModel.ParamPreAFPointsMode == LaserAFPredictionType.Auto;
            }
        }

        //■ Commands
        //■ public
        public RelayCommand<System.Tuple<LaserAFType, string>> laserAFModeSelectCommand;
        public ICommand LaserAFModeSelectCommand
        {
            get
            {
                if (!(this.laserAFModeSelectCommand is null))
                    return this.laserAFModeSelectCommand;

                // Built on first access and cached in the public field.
                this.laserAFModeSelectCommand = new RelayCommand<System.Tuple<LaserAFType, string>>(
                    param =>
                    {
                        // A null argument does nothing; any other argument's content is not used.
                        if (param == null)
                            return;

                        // The setting takes the currently selected laser type.
                        this.SourceFocusSettingArias.Target.LaserAFType = this.SelectedLaserAFType.Item1;

                        switch (this.SelectedLaserAFType.Item1)
                        {
                            // These modes need no extra setup.
                            case LaserAFType.CurrentPosition:
                            case LaserAFType.UseCenter:
                            case LaserAFType.UseNeighbor:
                                break;

                            case LaserAFType.WellVirtual:
                                {
                                    // Ignored wells are read from the main window's measurement
                                    // view model.
                                    var wells = MainViewModel.Current.MeasurementViewModel.SourceMesurementSettingArias.Target.MeasurementProtocol.ImagingProtocol.Wells.FindAll((well) => well.IsIgnore);
                                    this.IgnoreWells.Clear();
                                    wells.ForEach((well) => this.IgnoreWells.Add(well));

                                    // The view model is null while AF is off; in that case only
                                    // IgnoreWells is refreshed.
                                    if (this.PreAFPointsSettingViewModel is null)
                                    {
                                        break;
                                    }

                                    this.PreAFPointsSettingViewModel.UpdateIgnoreWellPlateViewModelAll(this.IgnoreWells);

                                    // When no prediction wells are stored, for example right after
                                    // a container change, they are seeded from the plate view
                                    // model and selection is marked automatic.
                                    if (this.SourceFocusSettingArias.Target.PredictionAFParameter.PredictionWells is null)
                                    {
                                        this.SourceFocusSettingArias.Target.PredictionAFParameter.PredictionWells = this.PreAFPointsSettingViewModel.ParamWellPlateViewModel.Wells.Clone() as Models.ModelData.Schema.Wells;
                                        this.SourceFocusSettingArias.Target.PredictionAFParameter.IsAutoWellSelection = true;
                                    }

                                    // If any stored prediction well is enabled, the mode follows
                                    // IsAutoWellSelection; with none enabled, the mode is forced
                                    // to Auto.
                                    if (this.SourceFocusSettingArias.Target.PredictionAFParameter.PredictionWells?.FindAll(well => well.IsEnabled).Count > 0)
                                    {
                                        this.PreAFPointsSettingViewModel.ParamPreAFPointsMode = this.SourceFocusSettingArias.Target.PredictionAFParameter.IsAutoWellSelection ? LaserAFPredictionType.Auto : LaserAFPredictionType.Manual;
                                    }
                                    else
                                    {
                                        this.PreAFPointsSettingViewModel.ParamPreAFPointsMode = LaserAFPredictionType.Auto;
                                    }
                                    // Copies the chosen parameter mode into IsPreAFPointsMode as
                                    // well.
                                    this.PreAFPointsSettingViewModel.IsPreAFPointsMode = this.PreAFPointsSettingViewModel.ParamPreAFPointsMode;

                                    // Stored wells, including those just seeded, are loaded into
                                    // the plate view model; only if they are still null is seeding
                                    // repeated.
                                    if (this.SourceFocusSettingArias.Target.PredictionAFParameter.PredictionWells is null)
                                    {
                                        this.SourceFocusSettingArias.Target.PredictionAFParameter.PredictionWells = this.PreAFPointsSettingViewModel.ParamWellPlateViewModel.Wells.Clone() as Models.ModelData.Schema.Wells;
                                    }
                                    else
                                    {
                                        this.PreAFPointsSettingViewModel.LoadParamWellPlateViewModel = this.SourceFocusSettingArias.Target.PredictionAFParameter.PredictionWells;
                                    }
                                }
                                break;
                        }
                    },
                    param =>
                    {
                        // Always executable; the null check is inside the action.
                        return true;
                    }
                    );

                return this.laserAFModeSelectCommand;
            }
        }

        /// <summary>
        /// Built on first access and cached in this public field, like laserAFModeSelectCommand.
        /// </summary>
        public RelayCommand<object> preAfPointsCommand;
        public ICommand PreAfPointsCommand
        {
            get
            {
                if (!(this.preAfPointsCommand is null))
                    return this.preAfPointsCommand;

                this.preAfPointsCommand = new RelayCommand<object>(
                    param =>
                    {
                        // Modal dialog centred on the main window, with the pre-AF view model as
                        // its data context.
                        var pointSetting = new PreAfPointsSettingDialog
                        {
                            Owner = Application.Current.MainWindow,
                            DataContext = this.PreAFPointsSettingViewModel,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };

                        // ShowDialog returns a nullable bool, and null counts as cancel. Only an
                        // accepted dialog writes the auto flag and wells back to the setting.
                        if (pointSetting.ShowDialog() ?? false)
                        {
                            this.SourceFocusSettingArias.Target.PredictionAFParameter.IsAutoWellSelection = this.IsAutoWellSelectionParameter;
                            this.SourceFocusSettingArias.Target.PredictionAFParameter.PredictionWells = this.PreAFPointsSettingViewModel.ParamWellPlateViewModel.Wells.Clone() as Models.ModelData.Schema.Wells;
                        }

                        // Called after the modal ShowDialog has returned.
                        pointSetting.Close();
                    },
                    param =>
                    {
                        // Enabled only while AF is on and WellVirtual is selected, the same
                        // condition under which the pre-AF view model is created; ?. tolerates no
                        // selection.
                        return (this.UseAF && (this.SelectedLaserAFType?.Item1 == LaserAFType.WellVirtual));
                    }
                    );

                return this.preAfPointsCommand;
            }
        }
    }
}
