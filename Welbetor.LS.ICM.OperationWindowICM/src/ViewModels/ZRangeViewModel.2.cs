/*
 * Edits a Z stack window for imaging: the bottom of the window is held as an absolute micrometre
 * offset, and the top (bottom + Source.Range) and centre (bottom + half range) are derived from
 * it. User edits to top, centre, bottom, range or slice count go through the Set* methods and
 * setters. These clamp the window between BottomLowerLimitAbs_um and TopLimitAbs_um, write the
 * result back to the ZSetting, copy the bottom offset into the measurement areas, and may start a
 * preview snap. A range change also shifts the bottom of every other area or well that shares the
 * same setting, keeping each one's centre. The MeasurementViewModel and
 * MeasurementContextViewModel properties must be assigned before most members are read, because
 * assigning the former wires the event handlers and nearly every getter dereferences one of them.
 */
namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;
    using Welbetor.LS.ICM.Models.ModelData.Primitive;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using Welbetor.LS.ICM.Model.Primitive;
    using Welbetor.LS.ICM.Model.Models;
    using Welbetor.LS.ICM.Util;
    using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
    using System.Windows;
    using Welbetor.LS.ICM.Model.ViewModels;
    using GalaSoft.MvvmLight;
    using Welbetor.LS.ICM.Model.Commands;
    using Welbetor.LS.ICM.OperationWindowICM.Commands;
    using Welbetor.LS.ICM.OperationWindowICM.Controls;
    using System.Windows.Input;
    using Welbetor.LS.ICM.OperationWindowICM.Helpers;

    /// <summary>
    /// State is split between the ZSetting behind the alias (Range, Slices, BottomAbs_um) and the
    /// bottomOffset field. The errors dictionary backs the IDataErrorInfo members. Derived values
    /// are announced by raising PropertyChanged with their names after each edit.
    /// </summary>
    public class ZRangeViewModel : ViewModelBase, IDataErrorInfo, IFocusStatus
    {
        /// <summary>
        /// Only stored and re-raised through the Ancer property in this class.
        /// </summary>
        public enum EAncer
        {
            Top,
            Center,
            Bottom
        }

        /// <summary>
        /// Chooses which of IsStepAcquisitionMode and IsLinerAcquisitionMode reports Visible. Step
        /// is the starting value.
        /// </summary>
        public enum EZAcquisitionMethod
        {
            Step,
            Liner
        }

        #region field

        /// <summary>
        /// Source reads Target from this alias on every access, so all range and slice reads and
        /// writes go to whatever setting the alias points at at that moment.
        /// </summary>
        private AliasObject<ZSetting> zRangeAlias;
        private MeasurementContextViewModel measurementContextViewModel;
        private MeasurementViewModel measurementViewModel;
        /// <summary>
        /// When true, top and bottom edits move the whole window and keep Range. When false, they
        /// move one edge and change Range instead.
        /// </summary>
        private bool isRangeLocked = false;
        private ObjectiveLens currentObjectiveLens;
        private StackMode stackMode;
        private EZAcquisitionMethod zAcquisitionMethod = EZAcquisitionMethod.Step;
        /// <summary>
        /// Written by the Set* methods and the selection setters to record which edge was last
        /// edited. This class never reads it back.
        /// </summary>
        private EZRelationMode zRelationMode = EZRelationMode.TopFre_CenterMod_BottomFre;
        /// <summary>
        /// Backs IsOnZAutoPreviewMode. Starting at true means position edits take a preview snap as
        /// soon as the snap command allows it.
        /// </summary>
        private bool onZCenterOperating = true;
        /// <summary>
        /// Replaced by the lens WorkingDistance times 1000 whenever a non-null lens is assigned.
        /// Until then 1000 is used, for example in GetLimitRange.
        /// </summary>
        private decimal lensWorkingDistance_um = 1000;
        private EAncer ancer = EAncer.Center;
        private bool doesLensRangeLimit = true;
        /// <summary>
        /// Last edge edited or selected. DoPreviewAcquisition and MoveRelCanExeCute pass it to the
        /// snap command.
        /// </summary>
        private SnapMode snapMode;
        /// <summary>
        /// The three selection flags are set independently. MoveRel acts on every flag that is
        /// true, and GetSnapModeFromControlPannel ranks them top, then centre, then bottom.
        /// </summary>
        private bool isCenterSelected = true;
        private bool isTopSelected;
        private bool isBottomSelected;
        /// <summary>
        /// Value_um is the bottom of the window in absolute micrometres. BottomOffsetAbs_um writes
        /// into this object in place, and SetBottomFromAreasBottom replaces the object.
        /// </summary>
        private ZPosition bottomOffset = ZPosition.Zero;
        /// <summary>
        /// Only the negated Micron of this position is used, as the lowest absolute bottom allowed.
        /// </summary>
        private Position zeroPositionUnderMarginFromObsOrg;
        /// <summary>
        /// Assigned only while it is still UnKnown, in the CurrentObjectiveLens setter. After that
        /// it keeps the first origin chosen, and later lens changes are compared against it.
        /// </summary>
        private ECoordinateSystem coordinateSystem;
        /// <summary>
        /// Keyed by property name. Validation stores null for "no error" rather than removing the
        /// key, so a key can be present with a null message.
        /// </summary>
        private Dictionary<string, string> errors = new Dictionary<string, string>();
        /// <summary>
        /// Created lazily by AutoFocusExecCommand. UpdateMoveCommandCanExecute casts it to
        /// RelayCommand, which relies on DelegateCommand being a RelayCommand.
        /// </summary>
        private DelegateCommand autoFocusExecCommand;
        private DelegateCommand zStepSetProperlyCommand;
        /// <summary>
        /// When true, TopLimitAbs_um becomes a fixed 3000 and DoesLensRangeLimit is turned off.
        /// </summary>
        private bool isStageAdjustMode;

        #endregion field

        #region constructor

        /// <summary>
        /// Only stores the alias. MeasurementViewModel, MeasurementContextViewModel,
        /// ZeroPositionUnderMarginFromObsOrg and NumberOfSlicesChanged are all supplied later
        /// through their properties.
        /// </summary>
        public ZRangeViewModel(AliasObject<ZSetting> zRangeAlias)
        {
            this.zRangeAlias = zRangeAlias;
        }

        #endregion constructor

        #region property

        public ZSetting Source { get { return zRangeAlias.Target; } }
        /// <summary>
        /// Resolved from the MainViewModel.Current singleton on every read, not cached.
        /// </summary>
        public MainCommands MainCommands { get { return MainViewModel.Current.MainCommands; } }
        public ZProfileViewModel ZProfileViewModel { get; set; }
        public ZSoftwareFocusViewModel ZSoftwareFocusViewModel { get; set; }
        /// <summary>
        /// Plain setter with no change notification, so bindings on ZRelationMode do not refresh
        /// when the Set* methods change it.
        /// </summary>
        public EZRelationMode ZRelationMode { get { return this.zRelationMode; } set { this.zRelationMode = value; } }
        public MeasurementContextViewModel MeasurementContextViewModel { get { return this.measurementContextViewModel; } set { this.measurementContextViewModel = value; } }

        /// <summary>
        /// Assigning a view model subscribes this instance to its area, reload, channel, status and
        /// lens events through OnMeasurementViewModelChanged.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel
        {
            get { return this.measurementViewModel; }
            set
            {
                this.measurementViewModel = value;
                OnMeasurementViewModelChanged();
            }
        }

        /// <summary>
        /// The imaging protocol of the loaded measurement setting. Reading it throws if
        /// MeasurementViewModel is still null.
        /// </summary>
        public ImagingProtocol MeasurementSetting
        {
            get
            {
                return this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol;
            }
        }

        /// <summary>
        /// Public way to rerun the area-change logic, which reloads the bottom from the protocol
        /// and re-clamps the window without any event being raised.
        /// </summary>
        public void NotifyCurrentAreaChanged()
        {
            this.measurementViewModel_CurrentAreaChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Loads the stored bottom, then clamps top and bottom to the limits. For example, with top
        /// limit 500, lower limit -100, stored bottom 400 and range 200, the top of 600 is pulled
        /// to 500 and the bottom to 300. Unlocked, SetBottomAbs_um(300) first keeps the old top
        /// (range 300), SetTopAbs_um(500) brings the range back to 200, and Range_um = 200 then
        /// finds no change and returns.
        /// </summary>
        private void measurementViewModel_CurrentAreaChanged(object sender, System.EventArgs e)
        {
            // Builds a fresh ZPosition from the protocol's stored bottom, so later in-place writes
            // to bottomOffset do not touch the object held by the previous area.
            this.SetBottomFromAreasBottom(new ZPosition() { Value_um = this.MeasurementSetting.ZSetting.BottomAbs_um });
            var top = TopAbs_um;
            var bottom = BottomAbs_um;
            var range = Range_um;
            // The top is over its limit: the whole window moves down and keeps its range.
            if (TopLimitAbs_um < top)
            {
                top = TopLimitAbs_um;
                bottom = top - range;
            }
            // The bottom is under its limit: the bottom is raised and the range shrinks so the top
            // stays where it is.
            if (BottomLowerLimitAbs_um > bottom)
            {
                bottom = BottomLowerLimitAbs_um;
                range = top - bottom;
            }
            // Applied bottom first and top second so that, when unlocked, each edit recomputes
            // Source.Range from the other edge. The final Range_um assignment then has nothing
            // left to change in the example above.
            SetBottomAbs_um(bottom);
            this.SetTopAbs_um(top);
            this.Range_um = range;
        }

        /// <summary>
        /// Swaps in a new bottom offset object and gives that same instance, uncloned, to OneArea
        /// and BroadRangePreviewArea. Source.BottomAbs_um and the current area are not written
        /// here.
        /// </summary>
        private void SetBottomFromAreasBottom(ZPosition areasBottomOffset)
        {
            this.bottomOffset = areasBottomOffset;

            this.RaisePropertyChanged("TopAbs_um");
            this.RaisePropertyChanged("CenterAbs_um");
            this.RaisePropertyChanged("BottomAbs_um");
            this.MeasurementViewModel.OneArea.ZBottomOffset = bottomOffset;
            this.MeasurementViewModel.BroadRangePreviewArea.ZBottomOffset = bottomOffset;
        }

        /// <summary>
        /// Pushes the bottom offset outward after any change. The current area, if there is one,
        /// gets its own clone. OneArea and BroadRangePreviewArea share a second clone, and
        /// Source.BottomAbs_um gets the value. Cloning means later in-place writes to bottomOffset
        /// do not reach the areas.
        /// </summary>
        private void NotifyBottomOffsetAbs_umChanged()
        {
            if (this.MeasurementViewModel.CurrentArea != null)
            {
                var bottom = (ZPosition)bottomOffset.Clone();
                this.MeasurementViewModel.CurrentArea.ZBottomOffset = bottom;
            }
            var bottom_OneArea = (ZPosition)bottomOffset.Clone();
            this.MeasurementViewModel.OneArea.ZBottomOffset = bottom_OneArea;
            this.MeasurementViewModel.BroadRangePreviewArea.ZBottomOffset = bottom_OneArea;
            Source.BottomAbs_um = bottom_OneArea.Value_um;
        }

        /// <summary>
        /// Applies the same centre-keeping bottom shift to every other well or area that uses the
        /// same setting as the current one. For example, going from range 200 to 300 (delta 100)
        /// moves an area's bottom of 100 to 50, so its centre stays at 200 unless a limit clamps
        /// it.
        /// </summary>
        private void NotifyBottomOffsetChangeBecauseRangeChanged(decimal newRange, decimal deltaRange)
        {
            var imagingProtocol = this.MeasurementViewModel.SourceMesurementSettingArias.Target;
            List<Well> wells;
            // In well mode the group is a set of wells. Otherwise it is a set of areas in the
            // protocol's current well.
            if (imagingProtocol.Imaging.Protocol.SubItemKeyMode == ESubItemKeyMode.Well)
            {
                // Wells that have their own sub-item setting are left out, so a change to the
                // common setting only reaches wells that use the common setting.
                wells = imagingProtocol.Imaging.Protocol.Wells.Except(imagingProtocol.Imaging.Protocol.WellSubItemDic.Keys).ToList();
                // When the current well has its own setting, the group becomes every well mapped
                // to that same setting object in WellSubItemDic.
                if (this.MeasurementViewModel.CurrentWell != null && imagingProtocol.Imaging.Protocol.WellSubItemDic.ContainsKey(this.MeasurementViewModel.CurrentWell))
                {
                    var specialSet = imagingProtocol.Imaging.Protocol.WellSubItemDic[this.MeasurementViewModel.CurrentWell];
                    wells = imagingProtocol.Imaging.Protocol.WellSubItemDic
                        .Where(asd => asd.Value == specialSet)
                        .Select(asd => asd.Key)
                        .ToList();
                }

                foreach (var well in wells)
                {
                    // The current well is skipped here. None of its areas are touched by this
                    // loop.
                    if (well != this.MeasurementViewModel.CurrentWell)
                    {
                        foreach (var area in well.Areas)
                        {
                            var zOffset = area.ZBottomOffset;
                            var prevBottomAbs = zOffset.Value_um;
                            // Each area is shifted by the same delta from its own previous bottom,
                            // then clamped to this view model's lower and top limits.
                            var bottomAbs = CalcNewBottom(newRange, deltaRange, prevBottomAbs);
                            area.ZBottomOffset = new ZPosition() { Value_um = bottomAbs };
                        }
                    }
                }
            }
            else
            {
                // Same grouping as the well branch, but over the areas of the protocol's current
                // well and AreaSubItemDic.
                var areas = imagingProtocol.Imaging.Protocol.CurrentWell.Areas.Except(imagingProtocol.Imaging.Protocol.AreaSubItemDic.Keys).ToList();
                if (this.MeasurementViewModel.CurrentArea != null && imagingProtocol.Imaging.Protocol.AreaSubItemDic.ContainsKey(this.MeasurementViewModel.CurrentArea))
                {
                    var specialSet = imagingProtocol.Imaging.Protocol.AreaSubItemDic[this.MeasurementViewModel.CurrentArea];
                    areas = imagingProtocol.Imaging.Protocol.AreaSubItemDic
                        .Where(asd => asd.Value == specialSet)
                        .Select(asd => asd.Key)
                        .ToList();
                }

                foreach (var area in areas)
                {
                    // The current area is skipped because the Range_um setter has already given it
                    // the new bottom through BottomOffsetAbs_um.
                    if (area != this.MeasurementViewModel.CurrentArea)
                    {
                        var zOffset = area.ZBottomOffset;
                        var prevBottomAbs = zOffset.Value_um;
                        var bottomAbs = CalcNewBottom(newRange, deltaRange, prevBottomAbs);
                        area.ZBottomOffset = new ZPosition() { Value_um = bottomAbs };
                    }
                }
            }
        }

        /// <summary>
        /// CurrentObjectiveLensChangeCompleted is subscribed twice, once for command refresh and
        /// once for the lens handler. CurrentObjectiveLensChanged also calls the lens handler, so
        /// that handler can run more than once for one lens switch.
        /// </summary>
        private void OnMeasurementViewModelChanged()
        {
            this.measurementViewModel.CurrentAreaChanged += this.measurementViewModel_CurrentAreaChanged;
            this.measurementViewModel.MeasurementSettingReloaded += measurementViewModel_MeasurementSettingReloaded;
            this.MeasurementViewModel.ChannelRegisted += MeasurementViewModel_ChannelRegisted;

            this.measurementViewModel.SourceMeasurementContextViewModel.MeasurementStatus.SatusChanged += this.UpdateMoveCommandCanExecute;
            this.measurementViewModel.SourceMeasurementContextViewModel.SampleContainerSelected += this.UpdateMoveCommandCanExecute;
            this.measurementViewModel.CurrentObjectiveLensChangeCompleted += this.UpdateMoveCommandCanExecute;
            this.measurementViewModel.CurrentObjectiveLensChanged += measurementViewModel_CurrentObjectiveLensChangeCompleted;
            this.measurementViewModel.CurrentObjectiveLensChangeCompleted += measurementViewModel_CurrentObjectiveLensChangeCompleted;
        }

        /// <summary>
        /// Public handler for outside subscription. It only re-raises SubItemKeyMode.
        /// </summary>
        public void OnOnMesurementSettingSubItemKeyChanged(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("SubItemKeyMode");
        }

        /// <summary>
        /// Reloads range, slice and position bindings, then refreshes the properties that depend on
        /// which well or area has its own sub-item setting.
        /// </summary>
        public void OnMesurementSettingSubItemChanged(object sender, EventArgs e)
        {
            this.SourceReloaded();
            this.RaisePropertyChanged("SpecialSettingWell");
            this.RaisePropertyChanged("SpecialSettingArea");
            this.RaisePropertyChanged("CurrentAreaViewModel");
            this.RaisePropertyChanged("CurrentWellViewModel");
        }

        public ESubItemKeyMode SubItemKeyMode
        {
            get
            {
                return MeasurementSetting.SubItemKeyMode;
            }
        }

        public Well SpecialSettingWell
        {
            get
            {
                // Delegates to the measurement view model. The value is re-read on every binding
                // refresh.
                return this.measurementViewModel.GetSubItemSpecializedWell();
            }
        }

        public Area SpecialSettingArea
        {
            get
            {
                return this.measurementViewModel.GetSubItemSpecializedArea();
            }
        }

        public AreaViewModel CurrentAreaViewModel
        {
            get
            {
                return this.MeasurementViewModel.CurrentAreaViewModel;
            }
        }

        public WellBtnViewModel CurrentWellViewModel
        {
            get
            {
                return this.MeasurementViewModel.CurrentWellViewModel;
            }
        }

        /// <summary>
        /// The setter is called only when the lens model object really differs, because
        /// CurrentObjectiveLens re-clamps the range and may push offsets. In stage adjust mode the
        /// centre is re-placed at 0 on every call, even when the lens is unchanged.
        /// </summary>
        void measurementViewModel_CurrentObjectiveLensChangeCompleted(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("IsAfAbailable");
            var newObjectiveLens = this.MeasurementViewModel.CurrentObjectiveLens == null ? null : this.MeasurementViewModel.CurrentObjectiveLens.Source;
            if (this.CurrentObjectiveLens != newObjectiveLens)
            {
                this.CurrentObjectiveLens = newObjectiveLens;
            }
            if (this.IsStageAdjustMode)
            {
                this.SetCenterAbs_um(0);
            }
        }

        /// <summary>
        /// Makes the main snap and one-click acquisition commands requery whether they can run.
        /// </summary>
        void zRangeViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartOneClickAcquision.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// On reload, bindings are refreshed first, then the window is rebuilt from the protocol's
        /// bottom and clamped, then enable states are refreshed.
        /// </summary>
        void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            this.SourceReloaded();
            this.NotifyCurrentAreaChanged();
            this.UpdateMoveCommandCanExecute(sender, e);
        }

        void MeasurementViewModel_ChannelRegisted(object sender, EventArgs e)
        {
            this.SourceReloaded();
        }

        /// <summary>
        /// Re-raises every status- and lens-dependent enable flag, limit and tooltip so that
        /// bindings requery after a status, container or lens change.
        /// </summary>
        public void UpdateMoveCommandCanExecute(object sender, System.EventArgs e)
        {
            this.RaisePropertyChanged("CenterLimitAbs_um");
            this.RaisePropertyChanged("BottomLowerLimitAbs_um");
            this.RaisePropertyChanged("LensWorkingDistancePlusMargin_um");
            this.RaisePropertyChanged("IsAfAbailable");
            this.RaisePropertyChanged("IsSFAbailable");

            this.RaisePropertyChanged("IsAutoFocusEnabled");
            this.RaisePropertyChanged("IsSoftFocusEnabled");

            this.RaisePropertyChanged("IsEnabledOnIdle");
            this.RaisePropertyChanged("IsEnabledOnIdleAndPause");
            this.RaisePropertyChanged("IsEnabledOnIdleAndPreview");
            this.RaisePropertyChanged("IsEnabledOnIdleAndPauseAndPreview");
            this.RaisePropertyChanged("IsEnabledOnIdleAndZStackMode");
            this.RaisePropertyChanged("IsEnabledOnIdleAndPauseAndZStackMode");

            this.RaisePropertyChanged("ZStepProperToolTipText");

            this.RaisePropertyChanged("IsNumberOfSlicesEnabled");

            // Reading AutoFocusExecCommand creates the command on first use, so the cast on the
            // next line never sees a null field.
            if (this.autoFocusExecCommand == null)
            {
                this.AutoFocusExecCommand.CanExecute(null);
            }
            ((GalaSoft.MvvmLight.Command.RelayCommand)this.autoFocusExecCommand).RaiseCanExecuteChanged();
        }

        public bool IsNumberOfSlicesEnabled
        {
            get
            {
                // True only when idle and the timelapse select type is ZStack.
                return this.IsEnabledOnIdle && MeasurementSetting.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.ZStack;
            }
        }

        public bool IsEnabledOnIdle
        {
            get
            {
                // Reads MeasurementContextViewModel, which must already be assigned.
                return this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle;
            }
        }

        public bool IsEnabledOnIdleAndPause
        {
            get
            {
                return this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                    || this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Pause;
            }
        }

        public bool IsEnabledOnIdleAndPreview
        {
            get
            {
                // A sample container and a lens are both required. While running, only Preview
                // recording mode counts.
                var isSelectedSample = this.MeasurementContextViewModel.SelectedSampleContainer != null && this.measurementViewModel.CurrentObjectiveLens != null;
                var meas = this.MeasurementContextViewModel.MeasurementStatus.Status;
                var isPreview = meas == EMeasurementStatus.Running && this.MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Preview;
                return isSelectedSample && (meas == EMeasurementStatus.Idle || isPreview);
            }
        }

        public bool IsEnabledOnIdleAndPauseAndPreview
        {
            get
            {
                var isSelectedSample = this.MeasurementContextViewModel.SelectedSampleContainer != null && this.measurementViewModel.CurrentObjectiveLens != null;
                var meas = this.MeasurementContextViewModel.MeasurementStatus.Status;
                var isPreview = meas == EMeasurementStatus.Running && this.MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Preview;
                // Same as IsEnabledOnIdleAndPreview, but Pause also counts.
                if (!isSelectedSample)
                {
                    return false;
                }
                else
                {
                    return meas == EMeasurementStatus.Idle || meas == EMeasurementStatus.Pause || isPreview;
                }
            }
        }

        public bool IsEnabledOnIdleAndPauseAndZStackMode
        {
            get
            {
                // Combines the status check with StackMode. The StackMode setter raises this
                // property, so bindings refresh on either change.
                return this.IsEnabledOnIdleAndPause && this.StackMode == StackMode.ZStack;
            }
        }

        public bool IsEnabledOnIdleAndZStackMode
        {
            get
            {
                return this.IsEnabledOnIdle && this.StackMode == StackMode.ZStack;
            }
        }

        public bool IsRangeLocked
        {
            get { return this.isRangeLocked; }
            // Every assignment raises IsRangeLocked, even when the value is unchanged.
            set { this.isRangeLocked = value; this.RaisePropertyChanged("IsRangeLocked"); }
        }

        public bool IsOnZAutoPreviewMode
        {
            get { return this.onZCenterOperating; }
            // Backs onZCenterOperating. DoPreviewAcquisition returns at once when this is false.
            set { this.onZCenterOperating = value; this.RaisePropertyChanged("IsOnZAutoPreviewMode"); }
        }

        public bool IsAutoFocusEnabled
        {
            // Reads through the full alias path. The setter writes the same FocusSetting object
            // through MeasurementSetting.
            get { return this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol.FocusSetting.IsAutoFocusEnabled; }
            set
            {
                MeasurementSetting.FocusSetting.IsAutoFocusEnabled = value;
                this.RaisePropertyChanged("IsAutoFocusEnabled");
            }
        }

        public bool IsSoftFocusEnabled
        {
            get { return this.MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol.FocusSetting.IsSoftFocusEnabled; }
            set
            {
                MeasurementSetting.FocusSetting.IsSoftFocusEnabled = value;
                this.RaisePropertyChanged("IsSoftFocusEnabled");
            }
        }

        /// <summary>
        /// Checks run in order: no unit, no selected container, or a null IsBottomDetect each give
        /// false. A missing lens gives true. Otherwise AFConditionProvider decides for the
        /// container and lens pair.
        /// </summary>
        public bool IsAfAbailable
        {
            get
            {
                if (!this.MeasurementViewModel.SourceEquipmentProvider.OptionUnits.IsAutoFocusUnit)
                {
                    return false;
                }
                if (this.MeasurementContextViewModel.SelectedSampleContainer == null)
                {
                    return false;
                }
                if (this.MeasurementContextViewModel.SelectedSampleContainer.IsBottomDetect == null)
                {
                    return false;
                }
                if (this.MeasurementViewModel.CurrentObjectiveLens == null)
                {
                    return true;
                }
                return AFConditionProvider.IsAvailable(this.MeasurementContextViewModel.SelectedSampleContainer, this.MeasurementViewModel.CurrentObjectiveLens.Source);
            }
        }

        public bool IsSfAbailable
        {
            get
            {
                // Always true; nothing is checked.
                return true;
            }
        }

        /// <summary>
        /// Assigning a lens updates the working distance, may fix the coordinate origin, clamps
        /// range and bottom to the new limits, and notifies all derived positions. Without a
        /// selected container or attachment provider it returns right after raising
        /// CurrentObjectiveLens, and none of the clamping runs.
        /// </summary>
        public ObjectiveLens CurrentObjectiveLens
        {
            get { return this.currentObjectiveLens; }
            set
            {
                this.currentObjectiveLens = value;
                if (this.currentObjectiveLens != null)
                {
                    // WorkingDistance is scaled by 1000 into the micrometre field, which also
                    // refreshes both range-limit properties.
                    this.LensWorkingDistance_um = this.currentObjectiveLens.WorkingDistance * 1000;
                }
                var prevOrg = this.coordinateSystem;
                // AF is chosen only when AF is available, this field's lens is set and
                // AfOriginZeroOrg_um is positive. AfOriginZeroOrg_um reads
                // MeasurementViewModel.CurrentObjectiveLens, not this field, and short-circuiting
                // keeps it from being read when the field is null.
                var newOrg = (this.IsAfAbailable && this.CurrentObjectiveLens != null && this.AfOriginZeroOrg_um > 0) ? ECoordinateSystem.AF : ECoordinateSystem.OBS;

                if (this.coordinateSystem == ECoordinateSystem.UnKnown)
                {
                    this.coordinateSystem = newOrg;
                }
                this.RaisePropertyChanged("CurrentObjectiveLens");

                if (this.MeasurementContextViewModel.SelectedSampleContainer == null
                    || this.MeasurementContextViewModel.AttachmentProvider == null)
                {
                    return;
                }

                // Shrinks the range to the new lens limit. Going through Range_um keeps the centre
                // and shifts the other areas too.
                if (this.CheckRangeLimit(this.Source.Range, out var limitedRange))
                {
                    this.Range_um = limitedRange;
                }

                // Then makes sure the top stays under TopLimitAbs_um. For example, with limit 800,
                // range 300 and bottom 600, the bottom moves to 500 and the top ends at 800.
                var limitBottomOffsetAbs_um = this.TopLimitAbs_um - this.Range_um;
                if (this.BottomOffsetAbs_um > limitBottomOffsetAbs_um)
                {
                    limitBottomOffsetAbs_um = this.TopLimitAbs_um - this.Range_um;
                    this.BottomOffsetAbs_um = limitBottomOffsetAbs_um;
                }

                this.RaisePropertyChanged("CenterLimitAbs_um");
                this.RaisePropertyChanged("CenterRel_um");
                this.RaisePropertyChanged("TopLimitAbs_um");
                this.RaisePropertyChanged("TopAbs_um");
                this.RaisePropertyChanged("CenterAbs_um");
                this.RaisePropertyChanged("BottomAbs_um");
                this.RaisePropertyChanged("IsAfAbailable");
                this.RaisePropertyChanged("IsSfAbailable");
                // Offsets are pushed outward only when the new origin differs from the stored
                // coordinateSystem.
                if (newOrg != prevOrg)
                {
                    this.NotifyBottomOffsetAbs_umChanged();
                }
            }
        }

        /// <summary>
        /// Setting this raises both derived limit properties, because they are recomputed from the
        /// lens on read.
        /// </summary>
        public decimal LensWorkingDistance_um
        {
            get { return this.lensWorkingDistance_um; }
            set
            {
                this.lensWorkingDistance_um = value;
                this.RaisePropertyChanged("LensWorkingDistance_um");
                this.RaisePropertyChanged("LensWorkingDistancePlusMargin_um");
                this.RaisePropertyChanged("LensWorkingDistanceWithoutMargin_um");
            }
        }

        /// <summary>
        /// Highest allowed top when not in stage adjust mode. The calculator is asked for the
        /// margin variant when AF is not available, and 0 is returned without a lens. The container
        /// comes from MainCommands' context, not this instance's MeasurementContextViewModel.
        /// </summary>
        public decimal LensWorkingDistancePlusMargin_um
        {
            get
            {
                if (this.CurrentObjectiveLens != null)
                {
                    return MainViewModel.Current.LensMovingRangeCalculator.GetRange(this.CurrentObjectiveLens, MainCommands.MeasurementContextViewModel.AttachmentProvider, MainCommands.MeasurementContextViewModel.SelectedSampleContainer, !this.IsAfAbailable).Micron;
                }
                return 0.0m;
            }
        }

        /// <summary>
        /// Upper bound on Range. The calculator's last flag is true only when DoesLensRangeLimit is
        /// off. It returns 0 without a lens, and the range checks treat 0 as "no lens limit".
        /// </summary>
        public decimal LensWorkingDistanceWithoutMargin_um
        {
            get
            {
                if (this.CurrentObjectiveLens != null)
                {
                    if (this.DoesLensRangeLimit == false)
                    {
                        return MainViewModel.Current.LensMovingRangeCalculator.GetRange(this.CurrentObjectiveLens, MainCommands.MeasurementContextViewModel.AttachmentProvider, MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer, true).Micron;
                    }
                    return MainViewModel.Current.LensMovingRangeCalculator.GetRange(this.CurrentObjectiveLens, MainCommands.MeasurementContextViewModel.AttachmentProvider, MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer, false).Micron;
                }
                return 0.0m;
            }
        }

        /// <summary>
        /// In stage adjust mode the top limit is a fixed 3000 and does not depend on the lens.
        /// </summary>
        public decimal TopLimitAbs_um
        {
            get
            {
                if (!this.IsStageAdjustMode)
                {
                    return this.LensWorkingDistancePlusMargin_um;
                }
                else
                {
                    return 3000m;
                }
            }
        }

        /// <summary>
        /// Highest centre that keeps the top within limit. For example, a limit of 800 with range
        /// 300 gives 650.
        /// </summary>
        public decimal CenterLimitAbs_um
        {
            get { return this.TopLimitAbs_um - this.CenterRel_um; }
        }

        public EAncer Ancer
        {
            get { return this.ancer; }
            set { this.ancer = value; this.RaisePropertyChanged("Ancer"); }
        }

        public StackMode StackMode
        {
            get { return this.stackMode; }
            set
            {
                this.stackMode = value;
                this.RaisePropertyChanged("StackMode");
                this.RaisePropertyChanged("IsEnabledOnIdleAndZStackMode");
                this.RaisePropertyChanged("IsEnabledOnIdleAndPauseAndZStackMode");
            }
        }

        /// <summary>
        /// No change notification. IsStageAdjustMode keeps it as its inverse.
        /// </summary>
        public bool DoesLensRangeLimit
        {
            get { return this.doesLensRangeLimit; }
            set { this.doesLensRangeLimit = value; }
        }

        /// <summary>
        /// No change notification, so the two visibility properties do not refresh when this is
        /// set.
        /// </summary>
        public EZAcquisitionMethod ZAcquisitionMethod
        {
            get { return this.zAcquisitionMethod; }
            set { this.zAcquisitionMethod = value; }
        }

        public Visibility IsStepAcquisitionMode
        {
            get
            {
                return this.ZAcquisitionMethod == EZAcquisitionMethod.Step ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility IsLinerAcquisitionMode
        {
            get
            {
                return this.ZAcquisitionMethod == EZAcquisitionMethod.Liner ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Setter ignores unchanged values and values below the current bottom. It then applies the
        /// top through SetTopAbs_um and asks for a preview snap at the top.
        /// </summary>
        public decimal TopAbs_um
        {
            get { return this.Source.Range + this.BottomOffsetAbs_um; }
            set
            {
                var top = TopAbs_um;
                if (value != top && value >= this.BottomAbs_um)
                {
                    SetTopAbs_um(value);
                    DoPreviewAcquisitionOnPositionChanged(SnapMode.Top);
                }
            }
        }

        /// <summary>
        /// Public path with no preview and no check against the bottom. Locked, the whole window
        /// moves. Unlocked, the range changes and the bottom stays, unless the range limit forces
        /// the bottom up.
        /// </summary>
        public void SetTopAbs_um(decimal newTopAbs)
        {
            this.ZRelationMode = EZRelationMode.TopMod_CenterFre_BottomAnc;

            if (this.IsRangeLocked)
            {
                this.CalucNewBotttomFromTop(newTopAbs);
            }
            else
            {
                this.CalucNewRangeFromTop(newTopAbs);
            }
            this.VaridateTopCenterBottom();

            this.RaisePropertyChanged("TopAbs_um");
            this.RaisePropertyChanged("Range_um");
            this.RaisePropertyChanged("CenterRel_um");
            this.RaisePropertyChanged("CenterLimitAbs_um");
            this.RaisePropertyChanged("CenterAbs_um");
            this.RaisePropertyChanged("StepHeight_um");
        }

        /// <summary>
        /// The range becomes top minus bottom. If the range limit cuts it, the bottom is moved so
        /// the requested top is kept: bottom 100, top 900 and limit 600 give range 600 and bottom
        /// 300. A top below the bottom clamps the range to 0 and puts the bottom at the top.
        /// Writing Source.Range directly skips the shift of other areas that Range_um does.
        /// </summary>
        private void CalucNewRangeFromTop(decimal newTopAbs)
        {
            var newRange = newTopAbs - this.BottomOffsetAbs_um;

            if (this.CheckRangeLimit(newRange, out var limitedRange))
            {
                this.BottomOffsetAbs_um = newTopAbs - limitedRange;
                this.RaisePropertyChanged("BottomAbs_um");
            }
            Source.Range = limitedRange;
        }

        /// <summary>
        /// Keeps Range and places the bottom under the new top, raising it to the lower limit if
        /// needed. Then the top ends above the request: range 200, lower limit -100 and top 50 give
        /// bottom -100 and top 100. No top limit check is made here.
        /// </summary>
        private void CalucNewBotttomFromTop(decimal newTopAbs)
        {
            var newBottomAbs = newTopAbs - this.Range_um;

            if (newBottomAbs < this.BottomLowerLimitAbs_um)
            {
                newBottomAbs = this.BottomLowerLimitAbs_um;
            }
            this.BottomOffsetAbs_um = newBottomAbs;
            this.RaisePropertyChanged("BottomAbs_um");
        }

        /// <summary>
        /// Half the range relative to the bottom. It is exact for decimal values, so an odd range
        /// like 201 gives 100.5.
        /// </summary>
        public decimal CenterRel_um
        {
            get { return this.Source.Range / 2; }
        }

        /// <summary>
        /// Setter ignores unchanged values, then applies the centre and asks for a preview snap at
        /// the centre.
        /// </summary>
        public decimal CenterAbs_um
        {
            get { return this.CenterRel_um + this.BottomOffsetAbs_um; }
            set
            {
                var center = this.CenterAbs_um;
                if (value != center)
                {
                    SetCenterAbs_um(value);
                    DoPreviewAcquisitionOnPositionChanged(SnapMode.Center);
                }
            }
        }

        /// <summary>
        /// Moves the window without changing Range, so that its centre lands on the request. The
        /// result works out to newBottom = newCenter - Range/2. The lower limit is applied first
        /// and the top limit last, so the top limit wins when the range is wider than the span
        /// between limits. Range 200, top limit 800 and centre 750 give bottom 600 and centre 700.
        /// </summary>
        public void SetCenterAbs_um(decimal newCenterAbs)
        {
            this.ZRelationMode = EZRelationMode.TopFre_CenterMod_BottomFre;
            var rangeHalf = CenterRel_um;
            var centerOffsetAbscenterOffsetAbs_um = newCenterAbs - this.bottomOffset.Value_um - rangeHalf;

            var newBottomAbs = this.BottomOffsetAbs_um + centerOffsetAbscenterOffsetAbs_um;

            if (newBottomAbs < this.BottomLowerLimitAbs_um)
            {
                newBottomAbs = this.BottomLowerLimitAbs_um;
            }
            if (newBottomAbs + Range_um > this.TopLimitAbs_um)
            {
                newBottomAbs = this.TopLimitAbs_um - Range_um;
            }
            this.BottomOffsetAbs_um = newBottomAbs;
            this.VaridateTopCenterBottom();

            this.RaisePropertyChanged("TopAbs_um");
            this.RaisePropertyChanged("CenterAbs_um");
            this.RaisePropertyChanged("BottomAbs_um");
        }

        /// <summary>
        /// snapMode is stored even when no preview is taken, so later MoveRelCanExeCute and
        /// DoPreviewAcquisition calls use this edge.
        /// </summary>
        public void DoPreviewAcquisitionOnPositionChanged(SnapMode snapMode)
        {
            this.snapMode = snapMode;
            if (this.IsOnZAutoPreviewMode && MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.CanExecute(snapMode))
            {
                DoPreviewAcquisition();
            }
        }

        /// <summary>
        /// Snaps only when auto preview is on, the first field of OneArea is inside the Z range,
        /// and the map allows moving there. Fields must therefore hold at least one entry.
        /// </summary>
        public void DoPreviewAcquisition()
        {
            if (!this.IsOnZAutoPreviewMode)
            {
                return;
            }
            var isInZRange = MainViewModel.Current.MeasurementViewModel.IsInZRange(MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0]);

            var fields = MainViewModel.Current.MeasurementSetting.Protocol.OneArea.Fields[0];
            var isEnableMoveArea = MainViewModel.Current.MapRestrictedModel.IsEnableMoveOneArea(fields.X, fields.Y);

            if (isInZRange == false || isEnableMoveArea == false)
            {
                return;
            }

            int count = 1;
            // Polls up to 1000 times with a 1 ms sleep, pumping UI messages so the status can
            // change on this thread. It gives up silently if neither Idle nor Pause is reached.
            while (MeasurementContextViewModel.MeasurementStatus.Status != EMeasurementStatus.Idle && MeasurementContextViewModel.MeasurementStatus.Status != EMeasurementStatus.Pause)
            {
                System.Threading.Thread.Sleep(1);
                UIThreadUtil.DoEvents();
                count++;
                if (count > 1000)
                {
                    return;
                }
            }
            MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.Execute(snapMode);
        }

        /// <summary>
        /// When several flags are set, top has priority over centre, and bottom is the fallback
        /// when neither is set.
        /// </summary>
        public SnapMode GetSnapModeFromControlPannel()
        {
            if (this.IsTopSelected)
            {
                return SnapMode.Top;
            }
            else if (this.IsCenterSelected)
            {
                return SnapMode.Center;
            }
            else
            {
                return SnapMode.Bottom;
            }
        }

        public bool IsTopSelected
        {
            get
            {
                return this.isTopSelected;
            }
            set
            {
                // snapMode and ZRelationMode change on every assignment, including when the flag
                // is set to false. The centre and bottom setters behave the same way.
                this.snapMode = SnapMode.Top;
                this.isTopSelected = value;
                this.RaisePropertyChanged("IsTopSelected");
                this.ZRelationMode = EZRelationMode.TopMod_CenterFre_BottomAnc;
            }
        }

        public bool IsCenterSelected
        {
            get
            {
                return this.isCenterSelected;
            }
            set
            {
                this.snapMode = SnapMode.Center;
                this.isCenterSelected = value;
                this.RaisePropertyChanged("IsCenterSelected");
                this.ZRelationMode = EZRelationMode.TopFre_CenterMod_BottomFre;
            }
        }

        public bool IsBottomSelected
        {
            get
            {
                return this.isBottomSelected;
            }
            set
            {
                this.snapMode = SnapMode.Bottom;
                this.isBottomSelected = value;
                this.RaisePropertyChanged("IsBottomSelected");
                this.ZRelationMode = EZRelationMode.TopAnc_CenterFre_BottomMod;
            }
        }

        private void VaridateTopCenterBottom()
        {
        }

        public string Error_Top
        {
            get
            {
                // Reports the message stored under TopAbs_um, so the IDataErrorInfo indexer and
                // this property share one entry. Null means none.
                if (!errors.ContainsKey("TopAbs_um"))
                {
                    return null;
                }
                return errors["TopAbs_um"];
            }
            set
            {
                this.errors["TopAbs_um"] = value;
                this.RaisePropertyChanged("Error_Top");
            }
        }

        public string Error_Center
        {
            get
            {
                if (!errors.ContainsKey("CenterAbs_um"))
                {
                    return null;
                }
                return errors["CenterAbs_um"];
            }
            set
            {
                this.errors["CenterAbs_um"] = value;
                this.RaisePropertyChanged("Error_Center");
            }
        }

        public string Error_Bottom
        {
            get
            {
                if (!errors.ContainsKey("BottomAbs_um"))
                {
                    return null;
                }
                return errors["BottomAbs_um"];
            }
            set
            {
                this.errors["BottomAbs_um"] = value;
                this.RaisePropertyChanged("Error_Bottom");
            }
        }

        public decimal BottomAbs_um
        {
            // Setter ignores unchanged values and values above the current top, then applies the
            // bottom and asks for a preview snap at the bottom.
            get { return this.BottomOffsetAbs_um; }
            set
            {
                var bottom = this.BottomOffsetAbs_um;
                if (value != bottom && value <= this.TopAbs_um)
                {
                    this.SetBottomAbs_um(value);
                    this.DoPreviewAcquisitionOnPositionChanged(SnapMode.Bottom);
                }
            }
        }

        public decimal BottomLowerLimitAbs_um
        {
            get
            {
                // The lowest bottom allowed is the negated distance, so a Micron of 200 lets the
                // bottom go down to -200.
                return -ZeroPositionUnderMarginFromObsOrg.Micron;
            }
        }

        public Position ZeroPositionUnderMarginFromObsOrg
        {
            get
            {
                return this.zeroPositionUnderMarginFromObsOrg;
            }
            set
            {
                this.zeroPositionUnderMarginFromObsOrg = value;
            }
        }

        /// <summary>
        /// Locked, only the top limit is enforced and the lower limit is not checked. Unlocked, the
        /// range becomes oldTop - newBottom, cut by CheckRangeLimit, but the bottom still takes the
        /// requested value. So top 500, new bottom -300 and limit 600 give range 600 and a top of
        /// 300.
        /// </summary>
        public void SetBottomAbs_um(decimal newBottomAbs)
        {
            this.ZRelationMode = EZRelationMode.TopAnc_CenterFre_BottomMod;
            if (this.IsRangeLocked)
            {
                if (newBottomAbs + Range_um > TopLimitAbs_um)
                {
                    newBottomAbs = TopLimitAbs_um - Range_um;
                }
            }
            else
            {
                var newRange = this.BottomOffsetAbs_um + Source.Range - newBottomAbs;
                this.CheckRangeLimit(newRange, out var limitedRange);
                Source.Range = limitedRange;
            }
            this.BottomOffsetAbs_um = newBottomAbs;

            this.VaridateTopCenterBottom();
            this.RaisePropertyChanged("BottomAbs_um");
            this.RaisePropertyChanged("Range_um");
            this.RaisePropertyChanged("CenterRel_um");
            this.RaisePropertyChanged("CenterLimitAbs_um");
            this.RaisePropertyChanged("CenterAbs_um");
            this.RaisePropertyChanged("TopAbs_um");
            this.RaisePropertyChanged("StepHeight_um");
        }

        /// <summary>
        /// Writes Value_um into the current bottomOffset object in place, then pushes clones
        /// outward. Until that push, any area sharing this object from SetBottomFromAreasBottom
        /// sees the write too.
        /// </summary>
        private decimal BottomOffsetAbs_um
        {
            get { return this.bottomOffset.Value_um; }
            set
            {
                this.bottomOffset.Value_um = value;
                this.NotifyBottomOffsetAbs_umChanged();
            }
        }

        /// <summary>
        /// Shifts by the gap between the two lens origins. AF 2.5 mm and observation 2.0 mm give a
        /// 500 µm gap, so 1000 in the observation origin becomes 500.
        /// </summary>
        public decimal ObsOrgToAfOrg(decimal zPosObsOrg)
        {
            return zPosObsOrg - (this.AfOriginZeroOrg_um - this.ObservOriginZeroOrg_um);
        }

        public decimal AfOrgToObsOrg(decimal zPosAfOrg)
        {
            return zPosAfOrg + (this.AfOriginZeroOrg_um - this.ObservOriginZeroOrg_um);
        }

        /// <summary>
        /// Needs MeasurementViewModel.CurrentObjectiveLens to be non-null. The millimetre value is
        /// scaled by 1000.
        /// </summary>
        public decimal AfOriginZeroOrg_um
        {
            get
            {
                return this.MeasurementViewModel.CurrentObjectiveLens.AFObserveOrignAbs_mm * 1000;
            }
        }

        public decimal ObservOriginZeroOrg_um
        {
            get
            {
                return this.MeasurementViewModel.CurrentObjectiveLens.ObserveOrignAbs_mm * 1000;
            }
        }

        /// <summary>
        /// Records a StepHeight_um error when the step between slices would fall under 0.1. For
        /// example, range 0.5 over 11 slices gives 0.05, which is flagged. With one slice or fewer,
        /// the entry is set to null and the step reported is 0.
        /// </summary>
        private decimal VaridateStepHeught()
        {
            if (NumberOfSlices > 1)
            {
                var stepHeight = this.Range_um / (this.NumberOfSlices - 1);
                string val = stepHeight < 0.1m ? "Must be larger than 0.1" : null;
                errors["StepHeight_um"] = val;
                return stepHeight;
            }
            else
            {
                this.errors["StepHeight_um"] = null;
                return 0m;
            }
        }

        public decimal Range_um
        {
            get { return Source.Range; }
            set
            {
                // Clamped the same way as CheckRangeLimit, but without the floor at zero. An
                // unchanged result returns before anything is written or raised.
                var newRange = value;
                var prevRange = Source.Range;
                var limitedRange = LensWorkingDistanceWithoutMargin_um;
                if (newRange > limitedRange && limitedRange > 0)
                {
                    newRange = limitedRange;
                }
                else if (newRange > Math.Abs(BottomLowerLimitAbs_um - LensWorkingDistanceWithoutMargin_um))
                {
                    newRange = Math.Abs(BottomLowerLimitAbs_um - LensWorkingDistanceWithoutMargin_um);
                }
                if (newRange == prevRange)
                {
                    return;
                }
                var deltaRange = newRange - prevRange;
                var prevBottomAbs = this.BottomOffsetAbs_um;
                // The bottom moves down by half the growth, so the centre stays put unless a limit
                // stops it.
                var bottomAbs = CalcNewBottom(newRange, deltaRange, prevBottomAbs);
                // The range is written before the bottom, so the Source.BottomAbs_um push and the
                // notifications that follow see the new top.
                Source.Range = newRange;
                this.BottomOffsetAbs_um = bottomAbs;

                // Other areas and wells sharing the setting are shifted by the same delta. Step
                // validation then reruns for the new range.
                this.NotifyBottomOffsetChangeBecauseRangeChanged(newRange, deltaRange);
                this.RaisePropertyChanged("BottomAbs_um");
                this.RaisePropertyChanged("Range_um");
                this.RaisePropertyChanged("Thickness_um");
                this.VaridateStepHeught();
                this.VaridateTopCenterBottom();
                this.RaisePropertyChanged("StepHeight_um");
                this.RaisePropertyChanged("TopAbs_um");
                this.RaisePropertyChanged("CenterLimitAbs_um");
                this.RaisePropertyChanged("CenterAbs_um");
                this.RaisePropertyChanged("CenterRel_um");
            }
        }

        /// <summary>
        /// Half the range change comes off the bottom. Then the lower limit is applied, and then
        /// the top limit, which wins if both apply. For example, bottom 100 going from range 200 to
        /// 400 gives 0. With a lower limit of 50 it becomes 50, and with a top limit of 420 it
        /// becomes 20.
        /// </summary>
        private decimal CalcNewBottom(decimal newRange, decimal deltaRange, decimal prevBottomAbs)
        {
            var bottomAbs = prevBottomAbs - deltaRange / 2;
            if (bottomAbs < this.BottomLowerLimitAbs_um)
            {
                bottomAbs = this.BottomLowerLimitAbs_um;
            }
            if (bottomAbs + newRange > this.TopLimitAbs_um)
            {
                bottomAbs = this.TopLimitAbs_um - newRange;
            }
            return bottomAbs;
        }

        /// <summary>
        /// Returns true when the target had to be changed. With a lens limit of 600, a target of
        /// 700 becomes 600. Without a lens (limit 0) and a lower limit of -200, a target of 300
        /// becomes 200. A negative target ends at 0.
        /// </summary>
        private bool CheckRangeLimit(decimal target, out decimal newRange)
        {
            newRange = target;
            var limitedRange = LensWorkingDistanceWithoutMargin_um;
            if (target > limitedRange && limitedRange > 0)
            {
                newRange = limitedRange;
            }
            else if (target > Math.Abs(BottomLowerLimitAbs_um - limitedRange))
            {
                newRange = Math.Abs(BottomLowerLimitAbs_um - limitedRange);
            }
            if (newRange < 0)
            {
                newRange = 0;
            }
            return target != newRange;
        }

        /// <summary>
        /// With a lens, takes the smaller of the calculator limit and the stored working distance.
        /// Without one, takes the span from the lower limit up to zero.
        /// </summary>
        public decimal GetLimitRange()
        {
            decimal newRange;
            if (LensWorkingDistanceWithoutMargin_um > 0)
            {
                newRange = LensWorkingDistanceWithoutMargin_um < LensWorkingDistance_um ? LensWorkingDistanceWithoutMargin_um : LensWorkingDistance_um;
            }
            else
            {
                newRange = Math.Abs(BottomLowerLimitAbs_um - LensWorkingDistanceWithoutMargin_um);
            }
            return newRange;
        }

        public decimal Thickness_um
        {
            // Plain decimal division, so a slice count of zero throws DivideByZeroException.
            get { return this.Range_um / this.NumberOfSlices; }
        }

        public decimal StepHeight_um
        {
            get
            {
                // Runs validation on every read and rounds to one decimal place. Range 100 over 7
                // slices gives 16.666…, shown as 16.7.
                if (NumberOfSlices > 1)
                {
                    VaridateStepHeught();
                    return Decimal.Round(this.Range_um / (this.NumberOfSlices - 1), 1);
                }
                else
                {
                    this.errors["StepHeight_um"] = null;
                    return 0m;
                }
            }
        }

        public int NumberOfSlices
        {
            get { return Source.Slices; }
            // Invoking a null delegate throws, so NumberOfSlicesChanged must be set before this
            // setter runs. The false flag separates user edits from sample-search updates.
            set
            {
                SetNumberOfSlices(value);
                this.NumberOfSlicesChanged.Invoke(value, false);
            }
        }

        /// <summary>
        /// Same update as the setter, but reports true to NumberOfSlicesChanged.
        /// </summary>
        public void SetNumberOfSlicesFromSampleSearch(int number)
        {
            SetNumberOfSlices(number);
            this.NumberOfSlicesChanged.Invoke(number, true);
        }

        /// <summary>
        /// Only writes the slice count and refreshes the values that depend on it. The range is not
        /// adjusted.
        /// </summary>
        private void SetNumberOfSlices(int number)
        {
            Source.Slices = number;
            this.RaisePropertyChanged("NumberOfSlices");
            this.RaisePropertyChanged("Thickness_um");
            this.VaridateStepHeught();
            this.RaisePropertyChanged("StepHeight_um");
            this.RaisePropertyChanged("IsNumberOfSlicesEnabled");
        }

        /// <summary>
        /// Receives the new slice count and whether it came from sample search.
        /// </summary>
        public Action<int, bool> NumberOfSlicesChanged { get; set; }

        /// <summary>
        /// Refreshes bindings after the setting was reloaded. Then it cuts the range to the lens
        /// limit and pulls the bottom down if the top is over its limit. Writing Source.Range
        /// directly does not shift the bottom or the other areas.
        /// </summary>
        public void SourceReloaded()
        {
            this.RaisePropertyChanged("Range_um");
            this.RaisePropertyChanged("Thickness_um");
            this.VaridateStepHeught();
            this.RaisePropertyChanged("StepHeight_um");

            this.RaisePropertyChanged("TopAbs_um");
            this.RaisePropertyChanged("TopLimitAbs_um");

            var limitedRange = this.LensWorkingDistanceWithoutMargin_um;
            if (limitedRange > 0 && this.Range_um > limitedRange)
            {
                this.Source.Range = limitedRange;
            }
            if (this.TopLimitAbs_um > 0 && this.TopAbs_um > this.TopLimitAbs_um)
            {
                this.BottomOffsetAbs_um = this.TopLimitAbs_um - this.Range_um;
            }

            this.RaisePropertyChanged("CenterAbs_um");
            this.RaisePropertyChanged("CenterRel_um");
            this.RaisePropertyChanged("BottomAbs_um");

            this.RaisePropertyChanged("NumberOfSlices");
            this.RaisePropertyChanged("Channels");

            this.RaisePropertyChanged("IsAutoFocusEnabled");
            this.RaisePropertyChanged("IsEnabledOnIdleAndPause");
        }

        public ICommand AutoFocusExecCommand
        {
            get
            {
                if (this.autoFocusExecCommand == null)
                {
                    // When the mounted container's bottom offset has not been measured, a
                    // bottom-offset remeasure is started instead, and focusing does not run this
                    // time.
                    this.autoFocusExecCommand = new DelegateCommand(() =>
                    {
                        if (MeasurementContextViewModel.GetCurrentSampleHolder(MeasurementSetting.CurrentWell.Number).MountedSampleContainer.IsBottomOffsetMeasured == false)
                        {
                            MainViewModel.Current.RemeasureBottomOffset();
                            return;
                        }
                        this.MainCommands.AutoFocusExec.Execute(AFExecMode.AFZero);
                    }, () =>
                    {
                        // Can run exactly when the main AutoFocusExec command can run in AFZero
                        // mode.
                        return this.MainCommands.AutoFocusExec.CanExecute(AFExecMode.AFZero);
                    });
                }
                return this.autoFocusExecCommand;
            }
        }

        private ZProperStepMode ZProperStepMode
        {
            // Read fresh each time from the current user settings.
            get { return MainViewModel.Current.UserSetting.OtherUserParameters.ZProperStepMode; }
        }

        private ZProperStepDic ZProperStepDic
        {
            get { return MainViewModel.Current.SystemSetting.ZPositions.ZProperStepDic; }
        }

        public ICommand ZStepSetProperlyCommand
        {
            get
            {
                if (this.zStepSetProperlyCommand == null)
                {
                    // Looks up the recommended step for the current lens product and step mode. A
                    // step of 0 means a single slice. Otherwise the slice count is rounded up and
                    // the range grows to a whole number of steps: range 100 with step 15 gives 8
                    // slices and range 105. Range_um may still clamp that range.
                    this.zStepSetProperlyCommand = new DelegateCommand(() =>
                    {
                        var productName = MainCommands.MeasurementViewModel.CurrentObjectiveLens.ProductName;
                        if (this.ZProperStepDic.HasValue(productName, this.ZProperStepMode))
                        {
                            var step = this.ZProperStepDic[productName].GetValue(this.ZProperStepMode);
                            if (step == 0)
                            {
                                NumberOfSlices = 1;
                                return;
                            }
                            NumberOfSlices = (int)Math.Ceiling(this.Range_um / step) + 1;
                            this.Range_um = step * (NumberOfSlices - 1);
                        }
                    }, () =>
                    {
                        // Needs a lens, an idle measurement, a table entry for the lens, and
                        // ZStack timelapse mode.
                        if (MainCommands.MeasurementViewModel.CurrentObjectiveLens == null)
                        {
                            return false;
                        }
                        var isinitial = MainCommands.MeasurementViewModel.IsIdle;
                        var productName = MainCommands.MeasurementViewModel.CurrentObjectiveLens.ProductName;
                        var isHasValue = this.ZProperStepDic.HasValue(productName, this.ZProperStepMode);
                        return isinitial && isHasValue && MeasurementSetting.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.ZStack;
                    });
                }
                return this.zStepSetProperlyCommand;
            }
        }

        public string ZStepProperToolTipText
        {
            get
            {
                // An empty tooltip when there is no lens, and a fixed hint when the table has no
                // entry for it.
                if (this.MainCommands.MeasurementViewModel.CurrentObjectiveLens == null)
                {
                    return "";
                }
                var productName = MainCommands.MeasurementViewModel.CurrentObjectiveLens.ProductName;
                if (this.ZProperStepDic.HasValue(productName, this.ZProperStepMode))
                {
                    var step = this.ZProperStepDic[productName].GetValue(this.ZProperStepMode);
                    if (step == 0)
                    {
                        return $"Slices = 1";
                    }
                    else
                    {
                        return $"Step = {step:F0} [μm]";
                    }
                }
                return "UnKnown, you may select special lens.";
            }
        }

        #endregion property

        #region IDataErrorInfo メンバ

        public string Error
        {
            // Returns the value of the first entry. Since keys stay with null values, this can be
            // null even when the dictionary is not empty.
            get { return this.errors.Count > 0 ? this.errors.First().Value : null; }
        }

        public string this[string columnName]
        {
            get
            {
                string msg = null;
                // TryGetValue leaves the message null when the column has no entry.
                this.errors.TryGetValue(columnName, out msg);
                return msg;
            }
        }

        /// <summary>
        /// Each selected edge is moved in turn through its public setter, so every move can trigger
        /// its own preview. If several are selected, later moves start from positions that earlier
        /// moves already changed.
        /// </summary>
        internal void MoveRel(decimal val_um)
        {
            if (IsTopSelected)
            {
                var newTop = this.TopAbs_um + val_um;
                this.TopAbs_um = newTop;
            }

            if (IsCenterSelected)
            {
                var newCenter = this.CenterAbs_um + val_um;
                this.CenterAbs_um = newCenter;
            }

            if (IsBottomSelected)
            {
                var newBottom = this.BottomAbs_um + val_um;
                this.BottomAbs_um = newBottom;
            }
        }

        public bool MoveRelCanExeCute()
        {
            // Asks the snap command about the last stored edge, not the currently selected flags.
            return MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.CanExecute(this.snapMode);
        }

        #endregion IDataErrorInfo メンバ

        public bool IsStageAdjustMode
        {
            get { return this.isStageAdjustMode; }
            set
            {
                // Flips the lens range limit and re-raises the limits, but does not clamp the
                // current positions to them.
                this.isStageAdjustMode = value;
                this.DoesLensRangeLimit = !this.isStageAdjustMode;
                this.RaisePropertyChanged("TopLimitAbs_um");
                this.RaisePropertyChanged("BottomLowerLimitAbs_um");
                this.RaisePropertyChanged("CenterLimitAbs_um");
            }
        }
    }
}
