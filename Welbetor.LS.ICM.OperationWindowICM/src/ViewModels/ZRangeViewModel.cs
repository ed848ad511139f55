/*
 * Keeps the Z range of a Z-stack acquisition for one ZSetting. Positions are in micrometres, and
 * every absolute position comes from one bottom offset plus Source.Range: bottom = offset, centre
 * = offset + Range/2, top = offset + Range. Each edit is clamped between a lower limit and an
 * upper limit. These limits come from the objective lens moving range or the stage teaching range,
 * narrowed on both sides by the largest DPC DeltaZ. The bottom offset is copied out to the
 * measurement view model's areas and back into Source, and a range change also re-centres the
 * other wells or areas that share the same setting. User edits of top, centre or bottom pass a
 * snap mode and an auto-preview flag to a cache timer, whose callback starts a single snap or only
 * refreshes the map. MeasurementContextViewModel and MeasurementViewModel must be assigned before
 * most members are read, because nearly every getter goes through them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Utility;
using Welbetor.LS.ICM.Util.Extensions;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Validation messages for IDataErrorInfo come from the errors dictionary, keyed by property
    /// name.
    /// </summary>
    public class ZRangeViewModel : ViewModelBase, IDataErrorInfo, IFocusStatus
    {
        /// <summary>
        /// Anchor choice held by Ancer. Within this class the value is only stored and announced,
        /// never used in a calculation.
        /// </summary>
        public enum EAncer
        {
            Top = 0,
            Center = 1,
            Bottom = 2,
        }

        /// <summary>
        /// Selects which of IsStepAcquisitionMode and IsLinerAcquisitionMode reports Visible; the
        /// other reports Collapsed.
        /// </summary>
        public enum EZAcquisitionMethod
        {
            Step = 0,
            Liner = 1,
        }

        /// <summary>
        /// The TopAbs_um, CenterAbs_um and BottomAbs_um setters hand this timer a two-element
        /// array: a SnapMode, then a bool auto-preview flag.
        /// DoPreviewAcquisitionOnPositionChanged_Main casts both elements back, so any new caller
        /// must keep that order and those types.
        /// </summary>
        private ParameterCacheTimer previewTimer; 
        private AliasObject<ZSetting> zRangeAlias;
        /// <summary>
        /// Z position worked out when a preview snap starts. When the snap ends it is compared with
        /// the current one to tell whether the user moved the range meanwhile.
        /// </summary>
        private decimal previewZPosition = decimal.MinValue;

        /// <summary>
        /// Only stores the alias and builds the timer and profile view model. Events are wired
        /// later, when MeasurementViewModel is assigned.
        /// </summary>
        public ZRangeViewModel(AliasObject<ZSetting> zRangeAlias)
        {
            this.zRangeAlias = zRangeAlias;
            previewTimer = new ParameterCacheTimer(DoPreviewAcquisitionOnPositionChanged_Main) { WaitTime = 30 };
            // The Z profile of the sample Z search belongs to this range: its centre and range
            // buttons move this range.
            ZProfileViewModel = new ZProfileViewModel { SetNewCenter = center => CenterAbs_um = center, SetNewRange = range => Range_um = range };
        }

        /// <summary>
        /// Range and Slices are read from and written to this ZSetting directly, and
        /// NotifyBottomOffsetAbs_umChanged writes BottomAbs_um back into it.
        /// </summary>
        public ZSetting Source { get { return zRangeAlias.Target; } }

        /// <summary>
        /// Resolved on every access through the MainViewModel.Current singleton.
        /// </summary>
        public MainCommands MainCommands { get { return MainViewModel.Current.MainCommands; } }

        public ZProfileViewModel ZProfileViewModel { get; set; }

        /// <summary>
        /// SetTopAbs_um, SetCenterAbs_um, SetBottomAbs_um and the Is*Selected setters overwrite
        /// this to record which handle was last moved or selected; none of the range arithmetic
        /// here reads it.
        /// </summary>
        private EZRelationMode zRelationMode = EZRelationMode.TopFre_CenterMod_BottomFre;
        public EZRelationMode ZRelationMode
        {
            get { return zRelationMode; }
            set { zRelationMode = value; }
        }

        private MeasurementContextViewModel measurementContextViewModel;
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set { measurementContextViewModel = value; }
        }

        private MeasurementViewModel measurementViewModel;
        public MeasurementViewModel MeasurementViewModel
        {
            get { return measurementViewModel; }
            // Assigning subscribes this view model to the new instance's events, so the value must
            // not be null.
            set
            {
                measurementViewModel = value;
                OnMeasurementViewModelChanged();
            }
        }

        /// <summary>
        /// Throws unless MeasurementViewModel is already assigned. Nearly every limit and preview
        /// member depends on this protocol.
        /// </summary>
        public ImagingProtocol MeasurementSetting { get { return MeasurementViewModel.SourceMesurementSettingArias.Target.Imaging.Protocol; } }

        /// <summary>
        /// Starts true, so edits of top, centre or bottom trigger a preview snap until it is
        /// switched off.
        /// </summary>
        private bool onZCenterOperating = true;
        private ICommand startSnapSingleAcquisionCommand;
        private bool isRangeLocked;
        /// <summary>
        /// Largest DPC DeltaZ among the channels, set by UpdateTopBottomLimitsOffset.
        /// TopLimitAbs_um subtracts it and BottomLowerLimitAbs_um adds it, narrowing the window at
        /// both ends.
        /// </summary>
        private decimal _topBottomLimitsOffset;
        /// <summary>
        /// Used until a lens is assigned. The CurrentObjectiveLens setter replaces it with the lens
        /// working distance ×1000, or with 1.0 when the lens is null.
        /// </summary>
        private decimal lensWorkingDistance_um = 1000;
        private ObjectiveLens currentObjectiveLens;
        private StackMode stackMode;
        private ZRangeViewModel.EAncer ancer = ZRangeViewModel.EAncer.Center;
        private bool doesLensRangeLimit = true;
        private EZAcquisitionMethod zAcquisitionMethod;
        private SnapMode snapMode;
        private bool isCenterSelected = true;
        private bool isTopSelected;
        private bool isBottomSelected;
        /// <summary>
        /// Shared bottom position of the stack. SetBottomFromAreasBottom replaces the instance and
        /// hands it unchanged to OneArea and BroadRangePreviewArea. BottomOffsetAbs_um changes its
        /// value in place, after which NotifyBottomOffsetAbs_umChanged hands out clones.
        /// </summary>
        private ZPosition bottomOffset = ZPosition.Zero;
        /// <summary>
        /// Its negated micron value is the base of BottomLowerLimitAbs_um, so it must be assigned
        /// before any clamp runs.
        /// </summary>
        private Position zeroPositionUnderMarginFromObsOrg;
        /// <summary>
        /// Written by the CurrentObjectiveLens setter only while it still equals Uninitialized, so
        /// the first lens with a container fixes it.
        /// </summary>
        private ECoordinateSystem coordinateSystem;

        /// <summary>
        /// A new channel can bring a different DPC DeltaZ. The source is reloaded first, then the
        /// limits offset is recomputed and the positions clamped to it.
        /// </summary>
        private void MeasurementViewModel_ChannelRegisted(object sender, EventArgs e)
        {
            SourceReloaded();
            UpdateTopBottomLimitsOffset();
        }
        /// <summary>
        /// The setter announces the four limit properties because each one reads this offset.
        /// </summary>
        private decimal TopBottomLimitsOffset
        {
            get { return _topBottomLimitsOffset; }
            set
            {
                _topBottomLimitsOffset = value;
                RaisePropertyChanged("TopLimitAbs_um");
                RaisePropertyChanged("CenterLimitAbs_um");
                RaisePropertyChanged("BottomLowerLimitAbs_um");
                RaisePropertyChanged("RangeLimitAbs_um");
            }
        }

        /// <summary>
        /// Created once on first access. CanExecute only checks the idle state. Execute forwards
        /// the SnapMode to the main command, and only if that command also allows it.
        /// </summary>
        public ICommand StartSnapSingleAcquisionCommand
        {
            get
            {
                if (startSnapSingleAcquisionCommand == null)
                {
                    startSnapSingleAcquisionCommand = new RelayCommand<SnapMode>
                        (
                        param =>
                        {
                            if (MainCommands.StartSnapSingleAcquisionCommand.CanExecute(param))
                                MainCommands.StartSnapSingleAcquisionCommand.Execute(param);
                        },
                        param => IsEnabledOnIdle
                       );
                }
                return startSnapSingleAcquisionCommand;
            }
        }

        /// <summary>
        /// Lets callers run the same bottom reload and limit fitting that a current-area change
        /// triggers.
        /// </summary>
        public void NotifyCurrentAreaChanged()
        {
            measurementViewModel_CurrentAreaChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reloads the bottom from the protocol ZSetting, then fits the stack into the limits. The
        /// stack first moves down with its range kept if the top is too high, then the range is cut
        /// if the bottom is still too low. Example: top limit 500, top 600, range 200 gives top 500
        /// and bottom 300; with a lower limit of 350, bottom becomes 350 and range 150.
        /// </summary>
        private void measurementViewModel_CurrentAreaChanged(object sender, EventArgs e)
        {
            // The protocol-level bottom becomes the bottom offset before any limit is checked, so
            // top, centre and bottom below are read relative to it.
            SetBottomFromAreasBottom(new ZPosition { Value_um = MeasurementSetting.ZSetting.BottomAbs_um });

            var top = TopAbs_um;
            var bottom = BottomAbs_um;
            var range = Range_um;
            decimal newTop;
            decimal newBottom;
            decimal newRange;

            if (TopLimitAbs_um < top)
            {
                newTop = TopLimitAbs_um;
                newBottom = newTop - range;
            }
            else
            {
                newTop = top;
                newBottom = bottom;
            }
            if (BottomLowerLimitAbs_um > newBottom)
            {
                newBottom = BottomLowerLimitAbs_um;
                newRange = newTop - newBottom;
            }
            else
            {
                newRange = range;
            }

            // When the range is not locked, SetBottomAbs_um keeps the old top and recomputes the
            // range. SetTopAbs_um then recomputes the range from the new bottom, so both ends land
            // where computed. The Range_um assignment then returns early unless a clamp has
            // changed the range.
            SetBottomAbs_um(newBottom);
            SetTopAbs_um(newTop);
            Range_um = newRange;
        }

        /// <summary>
        /// Skips the BottomOffsetAbs_um setter, so neither Source.BottomAbs_um nor the current area
        /// is written here; only OneArea and BroadRangePreviewArea receive the instance.
        /// </summary>
        private void SetBottomFromAreasBottom(ZPosition areasBottomOffset)
        {
            bottomOffset = areasBottomOffset;
            RaisePropertyChanged("TopAbs_um");
            RaisePropertyChanged("CenterAbs_um");
            RaisePropertyChanged("BottomAbs_um");
            MeasurementViewModel.OneArea.ZBottomOffset = bottomOffset;
            MeasurementViewModel.BroadRangePreviewArea.ZBottomOffset = bottomOffset;
        }

        /// <summary>
        /// Copies the bottom offset to the current area (if any), to OneArea and to
        /// BroadRangePreviewArea, then writes it into Source.BottomAbs_um. The last two areas share
        /// one clone, while the current area gets its own.
        /// </summary>
        private void NotifyBottomOffsetAbs_umChanged()
        {
            if (MeasurementViewModel.CurrentArea != null)
            {
                ZPosition currentZBottomOffset = (ZPosition)bottomOffset.Clone();
                MeasurementViewModel.CurrentArea.ZBottomOffset = currentZBottomOffset;
            }
            ZPosition oneAreaZBottomOffset = (ZPosition)bottomOffset.Clone();
            MeasurementViewModel.OneArea.ZBottomOffset = oneAreaZBottomOffset;
            MeasurementViewModel.BroadRangePreviewArea.ZBottomOffset = oneAreaZBottomOffset;

            Source.BottomAbs_um = oneAreaZBottomOffset.Value_um;
        }

        /// <summary>
        /// After a range change, moves the bottom of every other well or area that shares the
        /// current setting by half the range change, using CalcNewBottom, so their centres stay put
        /// within the limits. The current well or area is skipped because the Range_um setter has
        /// already moved its bottom.
        /// </summary>
        private void NotifyBottomOffsetChangeBecauseRangeChanged(decimal newRange, decimal deltaRange)
        {
            var sourceMeasurementSettingArias = MeasurementViewModel.SourceMesurementSettingArias.Target;

            if (sourceMeasurementSettingArias.Imaging.Protocol.SubItemKeyMode == ESubItemKeyMode.Well)
            {
                // Default group: wells with no entry in WellSubItemDic, which share the common
                // setting.
                var wellList = sourceMeasurementSettingArias.Imaging.Protocol.Wells.Except(sourceMeasurementSettingArias.Imaging.Protocol.WellSubItemDic.Keys).ToList();
                // If the current well has its own setting, the group becomes every well mapped to
                // that same setting object, compared with ==.
                if (MeasurementViewModel.CurrentWell != null && sourceMeasurementSettingArias.Imaging.Protocol.WellSubItemDic.ContainsKey(MeasurementViewModel.CurrentWell))
                {
                    var specialSet = sourceMeasurementSettingArias.Imaging.Protocol.WellSubItemDic[MeasurementViewModel.CurrentWell];
                    wellList = sourceMeasurementSettingArias.Imaging.Protocol.WellSubItemDic.Where(asd => asd.Value == specialSet).Select(asd => asd.Key).ToList();
                }

                foreach (var well in wellList)
                {
                    if (well == MeasurementViewModel.CurrentWell) continue;

                    // In well mode every area of each grouped well is shifted, each from its own
                    // previous bottom.
                    foreach (var area in well.Areas)
                    {
                        var prevBottomAbs = area.ZBottomOffset.Value_um;
                        var newBottom = CalcNewBottom(newRange, deltaRange, prevBottomAbs);
                        area.ZBottomOffset = new ZPosition { Value_um = newBottom };
                    }
                }
            }
            else
            {
                // Area mode works only within the protocol's current well, grouping areas in the
                // same way through AreaSubItemDic.
                var areaList = sourceMeasurementSettingArias.Imaging.Protocol.CurrentWell.Areas.Except(sourceMeasurementSettingArias.Imaging.Protocol.AreaSubItemDic.Keys).ToList();
                if (MeasurementViewModel.CurrentArea != null && sourceMeasurementSettingArias.Imaging.Protocol.AreaSubItemDic.ContainsKey(MeasurementViewModel.CurrentArea))
                {
                    var specialSet = sourceMeasurementSettingArias.Imaging.Protocol.AreaSubItemDic[MeasurementViewModel.CurrentArea];
                    areaList = sourceMeasurementSettingArias.Imaging.Protocol.AreaSubItemDic.Where(asd => asd.Value == specialSet).Select(asd => asd.Key).ToList();
                }
                foreach (var area in areaList)
                {
                    if (area == MeasurementViewModel.CurrentArea) continue;
                    {
                        var prevBottomAbs = area.ZBottomOffset.Value_um;
                        var newBottom = CalcNewBottom(newRange, deltaRange, prevBottomAbs);
                        area.ZBottomOffset = new ZPosition { Value_um = newBottom };
                    }
                }
            }

            // Redraws the imaging areas on the map so the moved bottoms show.
            MainViewModel.Current.MapViewModel.UpdateImagingArea(); 
       }

        /// <summary>
        /// Both lens events lead to the same handler. The completion event also refreshes the
        /// command and enabled-state bindings, as do measurement status changes.
        /// </summary>
        private void OnMeasurementViewModelChanged()
        {
            measurementViewModel.CurrentAreaChanged += measurementViewModel_CurrentAreaChanged;
            measurementViewModel.MeasurementSettingReloaded += measurementViewModel_MeasurementSettingReloaded;
            this.MeasurementViewModel.ChannelRegisted += MeasurementViewModel_ChannelRegisted;
            measurementViewModel.SourceMeasurementContextViewModel.MeasurementStatus.SatusChanged += UpdateMoveCommandCanExecute;
            measurementViewModel.SourceMeasurementContextViewModel.SampleContainerSelected += SourceMeasurementContextViewModel_SampleContainerSelected;
            measurementViewModel.CurrentObjectiveLensChangeCompleted += UpdateMoveCommandCanExecute;
            measurementViewModel.CurrentObjectiveLensChanged += measurementViewModel_CurrentObjectiveLensChangeCompleted;
            measurementViewModel.CurrentObjectiveLensChangeCompleted += measurementViewModel_CurrentObjectiveLensChangeCompleted;
        }

        /// <summary>
        /// Only re-announces SubItemKeyMode, which reads straight from the protocol.
        /// </summary>
        public void OnOnMesurementSettingSubItemKeyChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged("SubItemKeyMode");
        }

        /// <summary>
        /// A change of sub-item setting can swap which ZSetting applies. The source is reloaded,
        /// then the special well, special area and current item bindings are refreshed.
        /// </summary>
        public void OnMesurementSettingSubItemChanged(object sender, EventArgs e)
        {
            SourceReloaded();
            RaisePropertyChanged("SpecialSettingWell");
            RaisePropertyChanged("SpecialSettingArea");
            RaisePropertyChanged("CurrentAreaViewModel");
            RaisePropertyChanged("CurrentWellViewModel");
        }

        public ESubItemKeyMode SubItemKeyMode { get { return MeasurementSetting.SubItemKeyMode; } }
        public Well SpecialSettingWell { get { return measurementViewModel.GetSubItemSpecializedWell(); } }
        public Area SpecialSettingArea { get { return measurementViewModel.GetSubItemSpecializedArea(); } }

        public AreaViewModel CurrentAreaViewModel
        {
            get
            {
                return MeasurementViewModel.CurrentAreaViewModel;
            }
        }

        public WellBtnViewModel CurrentWellViewModel
        {
            get
            {
                return MeasurementViewModel.CurrentWellViewModel;
            }
        }

        /// <summary>
        /// Both lens events lead here. The new lens is assigned first, so the limits are recomputed
        /// and the range clamped for it.
        /// </summary>
        private void measurementViewModel_CurrentObjectiveLensChangeCompleted(object sender, EventArgs e)
        {
            RaisePropertyChanged("IsAfAbailable");
            // The lens view model may be null; its Source is then treated as no lens.
            var nextObjectiveLens = MeasurementViewModel.CurrentObjectiveLens == null ? null : MeasurementViewModel.CurrentObjectiveLens.Source;
            // Limits are recomputed only when the lens actually differs. If both lens events
            // arrive for the same lens, the second finds nothing to do.
            if (CurrentObjectiveLens != nextObjectiveLens)
            {
                CurrentObjectiveLens = nextObjectiveLens;
                UpdateTopBottomLimitsOffset();
            }
            // In stage adjust mode the centre is reset to 0 after every lens event, even when the
            // lens did not change.
            if (IsStageAdjustMode) SetCenterAbs_um(0);
        }

        /// <summary>
        /// Asks the snap and one-click acquisition commands to re-query CanExecute.
        /// </summary>
        private void zRangeViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.RaiseCanExecuteChanged();
            MainViewModel.Current.MainCommands.StartOneClickAcquision.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Reload and range clamp come before the area re-fit, so the fit works on the reloaded
        /// range. Command states are refreshed last.
        /// </summary>
        private void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
        {
            SourceReloaded();
            NotifyCurrentAreaChanged();
            UpdateMoveCommandCanExecute(sender, e);
        }

        /// <summary>
        /// A null container means nothing was selected, so the bindings are not refreshed.
        /// </summary>
        void SourceMeasurementContextViewModel_SampleContainerSelected(MeasurementContextViewModel sender, SampleContainer sampleContainer)
        {
            if (null == sampleContainer) return;
            UpdateMoveCommandCanExecute(null, null);
        }

        /// <summary>
        /// Re-announces every property that depends on measurement status, lens, container or
        /// sample, then forces the auto-focus command to re-query CanExecute.
        /// </summary>
        public void UpdateMoveCommandCanExecute(object sender, EventArgs e)
        {
            RaisePropertyChanged("CenterLimitAbs_um");
            RaisePropertyChanged("BottomLowerLimitAbs_um");
            RaisePropertyChanged("LensWorkingDistancePlusMargin_um");
            RaisePropertyChanged("RangeLimitAbs_um");
            RaisePropertyChanged("IsAfAbailable");
            RaisePropertyChanged("IsSFAbailable");
            RaisePropertyChanged("IsEnabledOnIdle");
            RaisePropertyChanged("IsEnabledOnIdleAndPause");
            RaisePropertyChanged("IsEnabledOnIdleAndPreview");
            RaisePropertyChanged("IsEnabledOnIdleAndPauseAndPreview");
            RaisePropertyChanged("IsEnabledOnIdleAndZStackMode");
            RaisePropertyChanged("IsEnabledOnIdleAndPauseAndZStackMode");
            RaisePropertyChanged("ZStepProperToolTipText");
            RaisePropertyChanged("IsNumberOfSlicesEnabled");
            // Reading the property creates the command lazily, so the field is set before the cast
            // and RaiseCanExecuteChanged call that follow.
            if (null == autoFocusExecCommand) AutoFocusExecCommand.CanExecute(null);
            ((RelayCommand)autoFocusExecCommand).RaiseCanExecuteChanged();
        }

        public bool IsNumberOfSlicesEnabled
        {
            get
            {
                // Always false while not idle. When idle, it is false only for the Fast timelapse
                // type.
                return !IsEnabledOnIdle ? false
                    : MeasurementSetting.TimelapsSetting.TimelapseSelectType != ETimelapseSelectType.Fast;
            }
        }

        public bool IsEnabledOnIdle
        {
            get
            {
                return MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle;
            }
        }
        public bool IsEnabledOnIdleAndPause
        {
            get
            {
                return MeasurementContextViewModel.MeasurementStatus.Status.IsIdleOrPaused();
            }
        }
        public bool IsEnabledOnIdleAndPreview
        {
            get
            {
                // Requires both a selected sample container and a current objective lens before
                // any status is checked.
                var isTransitionalCell = MeasurementContextViewModel.SelectedSampleContainer != null && measurementViewModel.CurrentObjectiveLens != null;
                var status = MeasurementContextViewModel.MeasurementStatus.Status;
                // A pause while the recording mode is PreviewOnRunning also counts as usable.
                var isCurtSheetBinnningZstcak
                    = status == EMeasurementStatus.Paused
                    && MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.PreviewOnRunning;
                return isTransitionalCell && (status == EMeasurementStatus.Idle || isCurtSheetBinnningZstcak);
            }
        }
        public bool IsEnabledOnIdleAndPauseAndPreview
        {
            get
            {
                var isTransitionalCell = MeasurementContextViewModel.SelectedSampleContainer != null && measurementViewModel.CurrentObjectiveLens != null;
                var status = MeasurementContextViewModel.MeasurementStatus.Status;
                var isCurtSheetBinnningZstcak
                    = status == EMeasurementStatus.Paused
                    && MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.PreviewOnRunning;
                return isTransitionalCell && (status.IsIdleOrPaused() || isCurtSheetBinnningZstcak);
            }
        }
        public bool IsEnabledOnIdleAndPauseAndZStackMode
        {
            get
            {
                return IsEnabledOnIdleAndPause && StackMode == StackMode.ZStack;
            }
        }
        public bool IsEnabledOnIdleAndZStackMode
        {
            get
            {
                return IsEnabledOnIdle && StackMode == StackMode.ZStack;
            }
        }
        /// <summary>
        /// When true, moving top or bottom drags the other end and keeps the range. When false, the
        /// moved end changes Range and the other end stays.
        /// </summary>
        public bool IsRangeLocked
        {
            get
            {
                return isRangeLocked;
            }
            set
            {
                isRangeLocked = value;
                RaisePropertyChanged("IsRangeLocked");
            }
        }
        /// <summary>
        /// Second element of the cached timer parameters. When false, a position change only
        /// redraws the map instead of snapping. UpdateTopBottomLimitsOffset turns it off while it
        /// clamps.
        /// </summary>
        public bool IsOnZAutoPreviewMode
        {
            get
            {
                return this.onZCenterOperating;
            }
            set
            {
                this.onZCenterOperating = value;
                RaisePropertyChanged("IsOnZAutoPreviewMode");
            }
        }
        /// <summary>
        /// Checks in order: an auto-focus unit is fitted, a container is selected, and that
        /// container has a bottom-detect value. With those met and no lens it returns true;
        /// otherwise AFConditionProvider decides for the container and lens.
        /// </summary>
        public bool IsAfAbailable
        {
            get
            {
                if (!MeasurementViewModel.SourceEquipmentProvider.OptionUnits.IsAutoFocusUnit) return false;

                if (null == MeasurementContextViewModel.SelectedSampleContainer) return false;

                if (!MeasurementContextViewModel.SelectedSampleContainer.IsBottomDetect.HasValue) return false;

                if (null == this.MeasurementViewModel.CurrentObjectiveLens) return true;

                return AFConditionProvider.IsAvailable(MeasurementContextViewModel.SelectedSampleContainer, MeasurementViewModel.CurrentObjectiveLens.Source);
            }
        }
        public bool IsSfAbailable
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// The setter recomputes working distance, may fix the coordinate system, clamps range and
        /// bottom to the new limits, and announces every derived position.
        /// </summary>
        public ObjectiveLens CurrentObjectiveLens
        {
            get
            {
                return this.currentObjectiveLens;
            }
            set
            {
                this.currentObjectiveLens = value;
                // Example: a working distance of 0.5 gives 500.
                LensWorkingDistance_um = CurrentObjectiveLens != null ? CurrentObjectiveLens.WorkingDistance * 1000 : 1.0m;
                var coordinateSystemPrev = coordinateSystem;
                // The auto-focus glass-surface system is chosen only when AF is available, a lens
                // is set and its AF origin is positive; otherwise the observation origin is used.
                var coordinateSystemNext = IsAfAbailable && CurrentObjectiveLens != null && AfOriginZeroOrg_um > 0 ? ECoordinateSystem.FromAFGlassSurface : ECoordinateSystem.FromObservOrgin;
                if (coordinateSystem == ECoordinateSystem.Uninitialized) coordinateSystem = coordinateSystemNext;

                RaisePropertyChanged("CurrentObjectiveLens");

                // Without a container or attachment provider the limits cannot be computed, so
                // clamping is skipped after the lens is announced.
                if (null == MeasurementContextViewModel.SelectedSampleContainer) return;
                if (null == MeasurementContextViewModel.AttachmentProvider) return;

                // CheckRangeLimit returns true only when it changed the value, so Range_um is
                // written only on a clamp.
                decimal range = Source.Range;
                if (CheckRangeLimit(Source.Range, out range))
                {
                    Range_um = range;
                }
                decimal topAbs = TopLimitAbs_um - Range_um;
                // If the top would pass the limit, the bottom is lowered so the top sits exactly
                // at it. Example: limit 800, range 300, bottom 600 gives bottom 500.
                if (BottomOffsetAbs_um > topAbs)
                {
                    topAbs = TopLimitAbs_um - Range_um;
                    this.BottomOffsetAbs_um = topAbs;
                }
                RaisePropertyChanged("CenterLimitAbs_um");
                RaisePropertyChanged("CenterRel_um");
                RaisePropertyChanged("TopLimitAbs_um");
                RaisePropertyChanged("TopAbs_um");
                RaisePropertyChanged("CenterAbs_um");
                RaisePropertyChanged("BottomAbs_um");
                RaisePropertyChanged("RangeLimitAbs_um");
                RaisePropertyChanged("IsAfAbailable");
                RaisePropertyChanged("IsSfAbailable");
                // Compares against the value captured before the first initialisation, so the
                // bottom offset is pushed out again whenever the system this lens calls for
                // differs.
                if (coordinateSystemNext!=coordinateSystemPrev)
                    NotifyBottomOffsetAbs_umChanged();
            }
        }
        /// <summary>
        /// The setter announces the margin values and the three limits that are derived from them.
        /// </summary>
        public decimal LensWorkingDistance_um
        {
            get
            {
                return this.lensWorkingDistance_um;
            }
            set
            {
                this.lensWorkingDistance_um = value;
                RaisePropertyChanged("LensWorkingDistance_um");
                RaisePropertyChanged("LensWorkingDistancePlusMargin_um");
                RaisePropertyChanged("LensWorkingDistanceWithoutMargin_um");
                RaisePropertyChanged("TopLimitAbs_um");
                RaisePropertyChanged("CenterLimitAbs_um");
                RaisePropertyChanged("RangeLimitAbs_um");
            }
        }
        /// <summary>
        /// Range from LensMovingRangeCalculator for the lens, attachment and container, with the
        /// flag set to !IsAfAbailable. It is 0 without a lens.
        /// </summary>
        public decimal LensWorkingDistancePlusMargin_um
        {
            get
            {
                return null != CurrentObjectiveLens ?
                    MainViewModel.Current.LensMovingRangeCalculator.GetRange(
                      CurrentObjectiveLens,
                      MainCommands.MeasurementContextViewModel.AttachmentProvider,
                      MainCommands.MeasurementContextViewModel.SelectedSampleContainer,
                      !IsAfAbailable).Micron : 0.0m;
            }
        }
        /// <summary>
        /// Same calculator, with the flag passed as !DoesLensRangeLimit. It is 0 without a lens, in
        /// which case CheckRangeLimit falls back to RangeLimitAbs_um.
        /// </summary>
        public decimal LensWorkingDistanceWithoutMargin_um
        {
            get
            {
                if (null == CurrentObjectiveLens) return 0.0m;

                return DoesLensRangeLimit
                    ? MainViewModel.Current.LensMovingRangeCalculator.GetRange(CurrentObjectiveLens, MainCommands.MeasurementContextViewModel.AttachmentProvider, MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer, false).Micron
                    : MainViewModel.Current.LensMovingRangeCalculator.GetRange(CurrentObjectiveLens, MainCommands.MeasurementContextViewModel.AttachmentProvider, MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer, true).Micron;
            }
        }
        /// <summary>
        /// Example: top limit 700 and lower limit -100 give 800; with a working distance of 500 the
        /// limit is 500.
        /// </summary>
        public decimal RangeLimitAbs_um
        {
            get
            {
                return Math.Min(TopLimitAbs_um - BottomLowerLimitAbs_um, LensWorkingDistance_um);
            }
        }
        /// <summary>
        /// In stage adjust mode the teaching Z range ×1000 is used; otherwise the lens moving range
        /// with margin. The DPC offset is subtracted only when a lens is set. Example: range 900,
        /// offset 20 gives 880.
        /// </summary>
        public decimal TopLimitAbs_um
        {
            get
            {
                decimal topLimit = IsStageAdjustMode ? LensPositionTeachingParameter.TeachingZRange * 1000 : LensWorkingDistancePlusMargin_um;
                if(null!=CurrentObjectiveLens) topLimit -= TopBottomLimitsOffset;
                return topLimit;
            }
        }
        /// <summary>
        /// Highest centre that still keeps the current range's top at the limit, because the centre
        /// is half the range above the bottom.
        /// </summary>
        public decimal CenterLimitAbs_um
        {
            get
            {
                return TopLimitAbs_um - CenterRel_um;
            }
        }

        public LensPositionTeachingParameter LensPositionTeachingParameter
        {
            get { return MainViewModel.Current.SystemSetting.ZPositions.LensPositionTeachingParameter; }
        }

        public EAncer Ancer
        {
            get
            {
                return this.ancer;
            }
            set
            {
                this.ancer = value;
                RaisePropertyChanged("Ancer");
            }
        }

        public StackMode StackMode
        {
            get { return this.stackMode; }
            set
            {
                this.stackMode = value;
                RaisePropertyChanged("StackMode");
                RaisePropertyChanged("IsEnabledOnIdleAndZStackMode");
                RaisePropertyChanged("IsEnabledOnIdleAndPauseAndZStackMode");
            }
        }

        /// <summary>
        /// Set to the opposite of IsStageAdjustMode. No change is announced, so dependent bindings
        /// refresh only through other notifications.
        /// </summary>
        public bool DoesLensRangeLimit
        {
            get { return this.doesLensRangeLimit; }
            set
            {
                this.doesLensRangeLimit = value;
            }
        }

        /// <summary>
        /// The setter raises no notification, so the two visibility properties do not update by
        /// themselves.
        /// </summary>
        public EZAcquisitionMethod ZAcquisitionMethod
        {
            get { return zAcquisitionMethod; }
            set { zAcquisitionMethod = value; }
        }

        public Visibility IsStepAcquisitionMode
        {
            get
            {
                return ZAcquisitionMethod != EZAcquisitionMethod.Step ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility IsLinerAcquisitionMode
        {
            get
            {
                return ZAcquisitionMethod != EZAcquisitionMethod.Liner ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        /// <summary>
        /// Derived, not stored: Range plus the bottom offset.
        /// </summary>
        public decimal TopAbs_um
        {
            get
            {
                return Source.Range + BottomOffsetAbs_um;
            }
            set
            {
                var prev = TopAbs_um;
                // Values equal to the current top or below the bottom are ignored without
                // feedback.
                if(value == prev || value < BottomAbs_um) return;
                SetTopAbs_um(value);

                // Only user-facing sets schedule a preview; SetTopAbs_um itself never does.
                previewTimer.SetCache(new object[] { SnapMode.Top, IsOnZAutoPreviewMode });
            }
        }

        /// <summary>
        /// Moves the top without scheduling a preview. Whether the bottom or the range follows
        /// depends on IsRangeLocked.
        /// </summary>
        public void SetTopAbs_um(decimal newTopAbs)
        {
            ZRelationMode = EZRelationMode.TopMod_CenterFre_BottomAnc;
            if (IsRangeLocked)
                CalucNewBotttomFromTop(newTopAbs);
            else
                CalucNewRangeFromTop(newTopAbs);

            VaridateTopCenterBottom();
            RaisePropertyChanged("TopAbs_um");
            RaisePropertyChanged("Range_um");
            RaisePropertyChanged("CenterRel_um");
            RaisePropertyChanged("CenterLimitAbs_um");
            RaisePropertyChanged("CenterAbs_um");
            RaisePropertyChanged("StepHeight_um");
        }

        /// <summary>
        /// Keeps the bottom and sets range = new top − bottom. If CheckRangeLimit cuts that range
        /// to r, the bottom becomes new top − r, so the top still lands on the requested value.
        /// </summary>
        private void CalucNewRangeFromTop(decimal newTopAbs)
        {
            var newRange = newTopAbs - BottomOffsetAbs_um;
            if (CheckRangeLimit(newRange, out newRange))
            {
                this.BottomOffsetAbs_um = newTopAbs - newRange;
                RaisePropertyChanged("BottomAbs_um");
            }
            Source.Range = newRange;
        }

        /// <summary>
        /// Keeps the range and moves the bottom to new top − range, raising it to the lower limit
        /// when needed. Example: range 200, new top 150, lower limit 0 gives bottom 0 and top 200.
        /// </summary>
        private void CalucNewBotttomFromTop(decimal newTopAbs)
        {
            var dec = newTopAbs - Range_um;
            if (dec < BottomLowerLimitAbs_um) dec = BottomLowerLimitAbs_um;
            this.BottomOffsetAbs_um = dec;
            RaisePropertyChanged("BottomAbs_um");
        }
        /// <summary>
        /// Centre measured from the bottom offset, always half the range.
        /// </summary>
        public decimal CenterRel_um
        {
            get
            {
                return Source.Range / 2;
            }
        }
        public decimal CenterAbs_um
        {
            get
            {
                return CenterRel_um + BottomOffsetAbs_um;
            }
            set
            {
                var prev = CenterAbs_um;
                // Equal values are ignored so rebinding does not schedule a preview.
                if(value == prev) return;
                SetCenterAbs_um(value);
                previewTimer.SetCache(new object[] { SnapMode.Center, IsOnZAutoPreviewMode });
            }
        }
        /// <summary>
        /// Moves the whole stack so the centre hits the target, keeping the range, then clamps the
        /// bottom into [lower limit, top limit − range]. Example: bottom 100, range 200 (centre
        /// 200), target 350 gives bottom 250; with a top limit of 400 the bottom is pulled back to
        /// 200 and the centre ends at 300.
        /// </summary>
        public void SetCenterAbs_um(decimal newCenterAbs)
        {
            this.ZRelationMode = EZRelationMode.TopFre_CenterMod_BottomFre;
            var prevCenterRel = CenterRel_um;
            // bottomOffset.Value_um plus CenterRel_um is the current centre, so delta is the
            // distance between target and current centre.
            var delta = newCenterAbs - bottomOffset.Value_um - prevCenterRel;
            var dec = BottomOffsetAbs_um + delta;
            if (dec < BottomLowerLimitAbs_um)
            {
                dec = BottomLowerLimitAbs_um;
            }
            if (dec + Range_um > TopLimitAbs_um)
            {
                dec = TopLimitAbs_um - Range_um;
            }
            BottomOffsetAbs_um = dec;
            VaridateTopCenterBottom();
            RaisePropertyChanged("TopAbs_um");
            RaisePropertyChanged("CenterAbs_um");
            RaisePropertyChanged("BottomAbs_um");
        }
        /// <summary>
        /// Uses the last snap mode set by the selection setters or a previous preview.
        /// </summary>
        public void DoPreviewAcquisition()
        {
            previewTimer.SetCache(new object[] { snapMode, IsOnZAutoPreviewMode });
        }
        /// <summary>
        /// Skips the timer wait and runs the preview callback at once.
        /// </summary>
        public void DoPreviewAcquisitionNoWait(SnapMode mode)
        {
            DoPreviewAcquisitionOnPositionChanged_Main(new object[] { mode, IsOnZAutoPreviewMode });
        }

        /// <summary>
        /// Starts a snap only if auto-preview is requested and the main snap command allows this
        /// mode; in every other case only the map is redrawn.
        /// </summary>
        private void DoPreviewAcquisitionOnPositionChanged_Main(object[] param)
        {
            snapMode = (SnapMode)param[0];
            bool check = (bool)param[1];
            bool b = false;
            if (check)
            {
                b = MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.CanExecute(snapMode);
                if (b)
                {
                    DoPreviewAcquisition_Main();
                }
            }

            if (!(check && b))
            {
                MainViewModel.Current.MapViewModel.UpdateImagingArea();
            }
        }

        /// <summary>
        /// Records the Z position before starting and subscribes to ExitAcquision, so the handler
        /// can check for moves made during the snap.
        /// </summary>
        private void DoPreviewAcquisition_Main()
        {
            this.previewZPosition = GetPreviewZPosition();
            MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.ExitAcquision += StartSnapSingleAcquisionCommand_ExitAcquision;
            MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.Execute(snapMode);
        }

        /// <summary>
        /// Unsubscribes itself, so it runs once per snap. If the Z position moved while acquiring,
        /// it schedules another preview with auto-preview forced on, so the latest position gets an
        /// image too.
        /// </summary>
        private void StartSnapSingleAcquisionCommand_ExitAcquision()
        {
            MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.ExitAcquision -= StartSnapSingleAcquisionCommand_ExitAcquision;
            var current = this.GetPreviewZPosition();
            if (this.previewZPosition != current)
            {
                previewTimer.SetCache(new object[] { snapMode, true });
            }
        }

        /// <summary>
        /// Reads the current sub-item's ZSetting when there is one, otherwise the protocol's, and
        /// adds the snap mode's relative Z to that setting's bottom.
        /// </summary>
        private decimal GetPreviewZPosition()
        {
            var temp = MeasurementSetting.GetCurrentSubItem();
            var zset = null != temp ? temp.ZSetting : MeasurementSetting.ZSetting;
            return SnapModeEnumExtendMethod.GetZRelFromSnapMode(snapMode, zset) + zset.BottomAbs_um;
        }
        public SnapMode GetSnapModeFromControlPannel()
        {
            // Top wins over centre, and bottom is the fallback even when no flag is set.
            if (IsTopSelected) return SnapMode.Top;
            if (IsCenterSelected) return SnapMode.Center;
            return SnapMode.Bottom;
        }
        public bool IsTopSelected
        {
            get
            {
                return this.isTopSelected;
            }
            set
            {
                // snapMode and ZRelationMode are assigned whatever value is passed, true or false.
                snapMode = SnapMode.Top;
                this.isTopSelected = value;
                RaisePropertyChanged("IsTopSelected");
                ZRelationMode = EZRelationMode.TopMod_CenterFre_BottomAnc;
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
                snapMode = SnapMode.Center;
                this.isCenterSelected = value;
                RaisePropertyChanged("IsCenterSelected");
                ZRelationMode = EZRelationMode.TopFre_CenterMod_BottomFre;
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
                snapMode = SnapMode.Bottom;
                this.isBottomSelected = value;
                RaisePropertyChanged("IsBottomSelected");
                ZRelationMode = EZRelationMode.TopAnc_CenterFre_BottomMod;
            }
        }

        private void VaridateTopCenterBottom()
        {
        }

        /// <summary>
        /// Keys are property names. A key whose value is null still counts in errors.Count.
        /// </summary>
        private Dictionary<string, string> errors = new Dictionary<string, string>();
        public string Error_Top
        {
            get { return !errors.ContainsKey("TopAbs_um") ? null : errors["TopAbs_um"]; }
            set { errors["TopAbs_um"] = value; RaisePropertyChanged("Error_Top"); }
        }
        public string Error_Center
        {
            get { return !errors.ContainsKey("CenterAbs_um") ? null : errors["CenterAbs_um"]; }
            set { errors["CenterAbs_um"] = value; RaisePropertyChanged("Error_Center"); }
        }
        public string Error_Bottom
        {
            get { return !errors.ContainsKey("BottomAbs_um") ? null : errors["BottomAbs_um"]; }
            set { errors["BottomAbs_um"] = value; RaisePropertyChanged("Error_Bottom"); }
        }
        public decimal BottomAbs_um
        {
            get
            {
                return BottomOffsetAbs_um;
            }
            set
            {
                var prev = BottomOffsetAbs_um;
                // Values equal to the current bottom or above the top are ignored.
                if(value == prev || value > TopAbs_um) return;
                SetBottomAbs_um(value);
                previewTimer.SetCache(new object[] { SnapMode.Bottom, IsOnZAutoPreviewMode });
            }
        }
        /// <summary>
        /// Example: a zero position of 50 µm below the origin and a DPC offset of 10 give -40.
        /// </summary>
        public decimal BottomLowerLimitAbs_um
        {
            get { return -ZeroPositionUnderMarginFromObsOrg.Micron+TopBottomLimitsOffset; }
        }
        public Position ZeroPositionUnderMarginFromObsOrg { get { return zeroPositionUnderMarginFromObsOrg; } set { zeroPositionUnderMarginFromObsOrg = value; } }

        /// <summary>
        /// When the range is locked, only the top limit is enforced and the range stays. When
        /// unlocked, the range becomes old top − new bottom and is clamped, so the top stays fixed
        /// unless the clamp cuts it. Example: bottom 100, range 300, new bottom 50 gives range 350.
        /// </summary>
        public void SetBottomAbs_um(decimal newBottomAbs)
        {
            ZRelationMode = EZRelationMode.TopAnc_CenterFre_BottomMod;
            if (IsRangeLocked)
            {
                if (newBottomAbs + Range_um > TopLimitAbs_um)
                    newBottomAbs = TopLimitAbs_um - Range_um;
            }
            else
            {
                decimal wrkNewRange = BottomOffsetAbs_um + Source.Range - newBottomAbs;
                CheckRangeLimit(wrkNewRange, out wrkNewRange);
                Source.Range = wrkNewRange;
            }
            this.BottomOffsetAbs_um = newBottomAbs;
            VaridateTopCenterBottom();
            RaisePropertyChanged("BottomAbs_um");
            RaisePropertyChanged("Range_um");
            RaisePropertyChanged("CenterRel_um");
            RaisePropertyChanged("CenterLimitAbs_um");
            RaisePropertyChanged("CenterAbs_um");
            RaisePropertyChanged("TopAbs_um");
            RaisePropertyChanged("StepHeight_um");
        }

        /// <summary>
        /// Changes the shared ZPosition in place; each set then propagates to the areas and to
        /// Source.
        /// </summary>
        private decimal BottomOffsetAbs_um
        {
            get { return bottomOffset.Value_um; }
            set
            {
                bottomOffset.Value_um = value;
                NotifyBottomOffsetAbs_umChanged();
            }
        }

        /// <summary>
        /// Shifts by the distance between the lens AF origin and its observation origin. Example:
        /// AF origin 1200, observation origin 1000, position 500 gives 300; AfOrgToObsOrg reverses
        /// it.
        /// </summary>
        public decimal ObsOrgToAfOrg(decimal zPosObsOrg)
        {
            return zPosObsOrg - (AfOriginZeroOrg_um - ObservOriginZeroOrg_um);
        }

        public decimal AfOrgToObsOrg(decimal zPosAfOrg)
        {
            return zPosAfOrg + (AfOriginZeroOrg_um - ObservOriginZeroOrg_um);
        }

        /// <summary>
        /// Both values need a current lens and convert its millimetre origins ×1000.
        /// </summary>
        public decimal AfOriginZeroOrg_um { get { return MeasurementViewModel.CurrentObjectiveLens.AFObserveOrignAbs_mm*1000; } }
        public decimal ObservOriginZeroOrg_um { get { return MeasurementViewModel.CurrentObjectiveLens.ObserveOrignAbs_mm*1000; } }
        /// <summary>
        /// Step between slices is range / (slices − 1). Steps under 0.1 get an error message.
        /// Example: range 10 with 101 slices gives 0.1, which passes; 102 slices fails. One slice
        /// or fewer clears the error and yields 0.
        /// </summary>
        private decimal ValidateStepHeight()
        {
            decimal wrkRes;
            if (NumberOfSlices > 1)
            {
                wrkRes = decimal.Divide(Range_um, (NumberOfSlices - 1));
                errors["StepHeight_um"] = wrkRes >= 0.1m ? null : "Must be larger than 0.1";
                return wrkRes;
            }
            else
            {
                errors["StepHeight_um"] = null;
                return 0;
            }
        }
        public decimal Range_um
        {
            get
            {
                return Source.Range;
            }
            // Clamps the value, ignores no-op changes, moves the bottom by half the change so the
            // centre stays, writes the range, and then shifts the other wells or areas of the same
            // setting.
            set
            {
                decimal newRange;
                CheckRangeLimit(value, out newRange);
                var prev = Source.Range;
                if (newRange == prev) return;
                // Example: range 200 to 300 with bottom 100 gives delta 100 and bottom 50, so the
                // centre stays at 200, within limits.
                decimal deltaRange = newRange - prev;
                decimal prevBottomAbs = BottomOffsetAbs_um;
                decimal newBottom = CalcNewBottom(newRange, deltaRange, prevBottomAbs);
                // Range is stored before the bottom is set, so the propagation and TopAbs_um read
                // the new range together with the new bottom.
                Source.Range = newRange;
                BottomOffsetAbs_um = newBottom;
                NotifyBottomOffsetChangeBecauseRangeChanged(newRange, deltaRange);
                RaisePropertyChanged("BottomAbs_um");
                RaisePropertyChanged("Range_um");
                RaisePropertyChanged("Thickness_um");
                ValidateStepHeight();
                VaridateTopCenterBottom();
                RaisePropertyChanged("StepHeight_um");
                RaisePropertyChanged("TopAbs_um");
                RaisePropertyChanged("CenterLimitAbs_um");
                RaisePropertyChanged("CenterAbs_um");
                RaisePropertyChanged("CenterRel_um");
            }
        }

        /// <summary>
        /// Moves the bottom down by half the range increase, or up for a decrease. It raises the
        /// bottom to the lower limit, then lowers it so the top fits; the top clamp wins if both
        /// apply. Example: bottom 100, range 300, delta 100, top limit 350 gives 50, then 50 + 300
        /// ≤ 350, so 50.
        /// </summary>
        private decimal CalcNewBottom(decimal newRange, decimal deltaRange, decimal prevBottomAbs)
        {
            var newAbs = prevBottomAbs - deltaRange / 2.0m;
            if (newAbs < BottomLowerLimitAbs_um)
            {
                newAbs = BottomLowerLimitAbs_um;
            }
            if (newAbs + newRange > TopLimitAbs_um)
            {
                newAbs = TopLimitAbs_um - newRange;
            }
            return newAbs;
        }

        /// <summary>
        /// The limit is the smaller of RangeLimitAbs_um and the range without margin when that is
        /// positive. Above the limit, the output becomes TopLimitAbs_um when that is positive,
        /// otherwise the limit. Negative results become 0. Returns true when the output differs
        /// from the target.
        /// </summary>
        private bool CheckRangeLimit(decimal target, out decimal newRange)
        {
            newRange = target;
            decimal limitRange = (LensWorkingDistanceWithoutMargin_um > 0)
                ? Math.Min(RangeLimitAbs_um, LensWorkingDistanceWithoutMargin_um)
                : RangeLimitAbs_um;
            if (target > limitRange)
            {
                if (TopLimitAbs_um > 0) newRange = TopLimitAbs_um; else newRange = limitRange;
            }
            if (newRange < 0) newRange = 0;
            return target != newRange;
        }

        /// <summary>
        /// Decimal division, so NumberOfSlices of 0 throws DivideByZeroException.
        /// </summary>
        public decimal Thickness_um
        {
            get
            {
                return Range_um / NumberOfSlices;
            }
        }
        /// <summary>
        /// Also refreshes the step-height error. Example: range 100 with 4 slices gives 33.33,
        /// shown as 33.3.
        /// </summary>
        public decimal StepHeight_um
        {
            get
            {
                decimal wrkRes;
                if (NumberOfSlices > 1)
                {
                    ValidateStepHeight();
                    wrkRes = Range_um / (NumberOfSlices - 1);
                    return decimal.Round(wrkRes, 1);
                }
                else
                {
                    errors["StepHeight_um"] = null;
                    return 0;
                }
            }
        }

        public int NumberOfSlices
        {
            get
            {
                return Source.Slices;
            }
            // NumberOfSlicesChanged is invoked without a null check, so it must be assigned before
            // this setter runs; false marks a user edit.
            set
            {
                SetNumberOfSlices(value);
                NumberOfSlicesChanged.Invoke(value, false);
            }
        }

        /// <summary>
        /// Same as the setter but reports true, marking the value as coming from sample search.
        /// </summary>
        public void SetNumberOfSlicesFromSampleSearch(int number)
        {
            SetNumberOfSlices(number);
            NumberOfSlicesChanged.Invoke(number, true);
        }

        /// <summary>
        /// Stores the count without bounds checks, then refreshes thickness, step and its
        /// validation.
        /// </summary>
        private void SetNumberOfSlices(int number)
        {
            Source.Slices = number;
            RaisePropertyChanged("NumberOfSlices");
            RaisePropertyChanged("Thickness_um");
            ValidateStepHeight();
            RaisePropertyChanged("StepHeight_um");
            RaisePropertyChanged("IsNumberOfSlicesEnabled");
        }

        public Action<int, bool> NumberOfSlicesChanged { get; set; }

        /// <summary>
        /// Re-announces values read from Source, clamps the range to the current limits, and lowers
        /// the bottom if the top passes a positive top limit.
        /// </summary>
        public void SourceReloaded()
        {
            RaisePropertyChanged("Range_um");
            RaisePropertyChanged("Thickness_um");
            ValidateStepHeight();
            RaisePropertyChanged("StepHeight_um");
            RaisePropertyChanged("TopAbs_um");
            RaisePropertyChanged("TopLimitAbs_um");
            decimal newRange;
            if (CheckRangeLimit(Source.Range, out newRange))
            {
                Source.Range = newRange;
            }

            if (TopLimitAbs_um > 0 && TopAbs_um > TopLimitAbs_um)
            {
                BottomOffsetAbs_um = TopLimitAbs_um - Range_um;
            }
            RaisePropertyChanged("CenterAbs_um");
            RaisePropertyChanged("CenterRel_um");
            RaisePropertyChanged("BottomAbs_um");
            RaisePropertyChanged("NumberOfSlices");
            RaisePropertyChanged("Channels");
            RaisePropertyChanged("IsEnabledOnIdleAndPause");
        }

        /// <summary>
        /// Needs a lens and a container. It takes the largest DPC DeltaZ as the limits offset, then
        /// clamps bottom, top and centre in that order through their public setters.
        /// </summary>
        public void UpdateTopBottomLimitsOffset()
        {
            if (null == CurrentObjectiveLens) return;
            if (null == MeasurementContextViewModel.SelectedSampleContainer) return;

            // Non-DPC channels are ignored and a missing DPC parameter counts as 0. Example:
            // DeltaZ values 5 and 12 give 12; no DPC channel gives 0.
            TopBottomLimitsOffset = MeasurementSetting.ChannelList
                .Where(x => x.Method == MethodType.DPC)
                .Select(x => x?.DPCParameter?.DeltaZ ?? 0)
                .DefaultIfEmpty(0)
                .Max();

            var wasAutoFocus = IsOnZAutoPreviewMode;
            try
            {
                // With auto-preview off, each clamp's scheduled preview only redraws the map
                // instead of snapping; the finally restores the flag even if a clamp throws.
                IsOnZAutoPreviewMode = false;
                // Bottom is clamped first against the old top, then the top against the new
                // bottom, so the pair cannot cross.
                BottomAbs_um = BottomAbs_um.Clamp(BottomLowerLimitAbs_um, TopAbs_um);
                TopAbs_um = TopAbs_um.Clamp(BottomAbs_um, TopLimitAbs_um);
                CenterAbs_um = CenterAbs_um.Clamp(BottomLowerLimitAbs_um, CenterLimitAbs_um);
            }
            finally
            {
                IsOnZAutoPreviewMode = wasAutoFocus;
            }
        }

        private ICommand autoFocusExecCommand;
        /// <summary>
        /// Created once. If the mounted container's bottom offset was never measured, that is
        /// remeasured instead of running AF zero. CanExecute asks only the AF command.
        /// </summary>
        public ICommand AutoFocusExecCommand
        {
            get
            {
                if (autoFocusExecCommand == null)
                {

                    autoFocusExecCommand = new DelegateCommand(
                        () =>
                        {
                            if (!MeasurementContextViewModel.GetCurrentSampleHolder(MeasurementSetting.CurrentWell.Number).MountedSampleContainer.IsBottomOffsetMeasured)
                            {
                                MainViewModel.Current.RemeasureBottomOffset();
                            }
                            else
                            {
                                MainCommands.AutoFocusExec.Execute(AFExecMode.AFZero);
                            }
                        },
                        () => { return MainCommands.AutoFocusExec.CanExecute(AFExecMode.AFZero); });
                }
                return autoFocusExecCommand;
            }
        }

        /// <summary>
        /// Per-user choice of which recommended-step value to read from ZProperStepDic, which is
        /// keyed by the lens product name.
        /// </summary>
        ZProperStepMode ZProperStepMode
        {
            get { return MainViewModel.Current.UserSetting.OtherUserParameters.ZProperStepMode; }
        }
        ZProperStepDic ZProperStepDic
        {
            get { return MainViewModel.Current.SystemSetting.ZPositions.ZProperStepDic; }
        }

        private ICommand zStepSetProperlyCommand;
        /// <summary>
        /// Applies the recommended step for the current lens. A recommended value of 0 means a
        /// single slice.
        /// </summary>
        public ICommand ZStepSetProperlyCommand
        {
            get
            {
                if (zStepSetProperlyCommand == null)
                {
                    zStepSetProperlyCommand = new DelegateCommand(
                        () =>
                        {
                            var modelName = MainCommands.MeasurementViewModel.CurrentObjectiveLens.ProductName;
                            if (ZProperStepDic.HasValue(modelName, ZProperStepMode))
                            {
                                var recommendValue = ZProperStepDic[modelName].GetValue(ZProperStepMode);
                                if (recommendValue == 0)
                                {
                                    NumberOfSlices = 1;
                                }
                                else
                                {
                                    // Example: range 25, step 10 gives ceil(2.5) + 1 = 4 slices
                                    // and range 30. The range still passes through Range_um's
                                    // clamps, so it may end smaller.
                                    NumberOfSlices = (int)Math.Ceiling(Range_um / recommendValue) + 1;
                                    Range_um = recommendValue * (NumberOfSlices - 1);
                                }
                            }
                        },
                        () =>
                        {
                            // Allowed only with a lens, idle equipment, a known recommendation,
                            // and a timelapse type that is not Fast.
                            if (null == MainCommands.MeasurementViewModel.CurrentObjectiveLens) return false;

                            var isEnbledEquipState = MainCommands.MeasurementViewModel.IsIdle;
                            var modelName = MainCommands.MeasurementViewModel.CurrentObjectiveLens.ProductName;
                            var hasValue = ZProperStepDic.HasValue(modelName, ZProperStepMode);

                            return isEnbledEquipState && hasValue && MeasurementSetting.TimelapsSetting.TimelapseSelectType != ETimelapseSelectType.Fast;
                        });
                }
                return zStepSetProperlyCommand;
            }
        }

        /// <summary>
        /// Empty without a lens. Otherwise it tells which recommendation the step command would
        /// apply, with the value shown as a whole number.
        /// </summary>
        public string ZStepProperToolTipText
        {
            get
            {
                if (null == MainCommands.MeasurementViewModel.CurrentObjectiveLens) return "";

                var modelName = MainCommands.MeasurementViewModel.CurrentObjectiveLens.ProductName;
                if (ZProperStepDic.HasValue(modelName, ZProperStepMode))
                {
                    var recommendValue = ZProperStepDic[modelName].GetValue(ZProperStepMode);
                    return recommendValue == 0
                        ? LocalizeResource.Properties.Resources.ImageZstack_Step_Tooltip_Slices
                        : LocalizeResource.Properties.Resources.ImageZstack_Step_Tooltip_Step + " " + recommendValue.ToString("F0") + " [μm]";
                }
                else
                {
                    return LocalizeResource.Properties.Resources.ImageZstack_Step_Tooltip_Unknown;
                }
            }
        }

        /// <summary>
        /// Returns whichever entry the dictionary enumerates first, which can be null even when
        /// other keys hold messages.
        /// </summary>
        public string Error
        {
            get
            {
                return errors.Count > 0 ? errors.First().Value : null;
            }
        }

        /// <summary>
        /// Null when the property has no entry.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                errors.TryGetValue(columnName, out result);
                return result;
            }
        }
        /// <summary>
        /// Each selected handle moves by the delta through its public setter, so those setters'
        /// ignore rules and the preview scheduling apply; if several flags are set, several handles
        /// move.
        /// </summary>
        internal void MoveRel(decimal val_um)
        {
            if (IsTopSelected)
            {
                var newAbs = TopAbs_um + val_um;
                this.TopAbs_um = newAbs;
            }

            if (IsCenterSelected)
            {
                var newAbs = CenterAbs_um + val_um;
                this.CenterAbs_um = newAbs;
            }

            if (IsBottomSelected)
            {
                var newAbs = BottomAbs_um + val_um;
                this.BottomAbs_um = newAbs;
            }
        }

        /// <summary>
        /// Asks the main snap command whether the last snap mode can run.
        /// </summary>
        public bool MoveRelCanExeCute()
        {
            return MainViewModel.Current.MainCommands.StartSnapSingleAcquisionCommand.CanExecute(snapMode);
        }

        private bool isStageAdjustMode;
        /// <summary>
        /// Switches the top limit to the teaching range and flips DoesLensRangeLimit, then
        /// announces the limits that depend on both.
        /// </summary>
        public bool IsStageAdjustMode
        {
            get { return isStageAdjustMode; }
            set
            {
                isStageAdjustMode = value;
                DoesLensRangeLimit = !isStageAdjustMode;

                RaisePropertyChanged("TopLimitAbs_um");
                RaisePropertyChanged("BottomLowerLimitAbs_um");
                RaisePropertyChanged("CenterLimitAbs_um");
                RaisePropertyChanged("RangeLimitAbs_um");
            }
        }

        /// <summary>
        /// Upper Z reach of the whole protocol: stack top over all bottoms, plus the largest
        /// channel offset, plus half the software-focus range. A negative total becomes 0. Example:
        /// 300 + 20 + 10 gives 330 µm.
        /// </summary>
        public static Position GetZOffsetMax()
        {
            Position zOffsetMax = new Position(0.0m);
            var protocol = MainViewModel.Current.ProtocolProvider.MeasurementProtocol.ImagingProtocol;
            zOffsetMax.Micron = GetZStackAbs_um(MainViewModel.Current.ZRangeViewModel, protocol);
            zOffsetMax.Micron += GetChannelListZMaxOffset(protocol);
            zOffsetMax.Micron += GetImageAFZMax(MainViewModel.Current.AutofocusConditionViewModel);
            if(zOffsetMax.Milli < 0.0m) zOffsetMax.Milli = 0.0m;
            return zOffsetMax;
        }

        private static decimal GetZStackAbs_um(ZRangeViewModel zRange, ImagingProtocol protocol)
        {
            decimal zStackAbs_um = 0.0m;
            // More than one slice, or the top handle selected, uses the full range; exactly one
            // slice uses half; any other count adds nothing.
            if (protocol.ZSetting.Slices > 1 || zRange.IsTopSelected)
            {
                zStackAbs_um = protocol.ZSetting.Range;
            }
            else if (protocol.ZSetting.Slices == 1)
            {
                zStackAbs_um = protocol.ZSetting.Range / 2;
            }

            zStackAbs_um += GetMaxZBottom(protocol);
            return zStackAbs_um;
        }

        /// <summary>
        /// Starts from the protocol bottom and raises it to the highest area bottom, over either
        /// the same-setting well or every enabled well.
        /// </summary>
        private static decimal GetMaxZBottom(ImagingProtocol protocol)
        {
            decimal maxZBottom = protocol.ZSetting.BottomAbs_um;
            if (protocol.Wells.UsesSameSettingParWell)
            {
                UpdateMaxZBottom(protocol.Wells.SameSetting, ref maxZBottom);
            }
            else
            {
                foreach (var well in protocol.Wells)
                {
                    if (well.IsEnabled)
                    {
                        UpdateMaxZBottom(well, ref maxZBottom);
                    }
                }
            }
            return maxZBottom;
        }

        private static void UpdateMaxZBottom(Well well, ref decimal maxZBottom)
        {
            foreach (var area in well.Areas)
            {
                // Areas without their own bottom are skipped.
                if (area.BottomAbs_um != null)
                {
                    if (maxZBottom < area.BottomAbs_um.Value)
                    {
                        maxZBottom = area.BottomAbs_um.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Starts at 0, so only positive sums of channel offset and DPC DeltaZ raise the result.
        /// Example: offsets 5 and 8 with DeltaZ 4 on the first give 9.
        /// </summary>
        private static decimal GetChannelListZMaxOffset(ImagingProtocol protocol)
        {
            decimal zOffsetMax = 0.0m;
            foreach (var channel in protocol.ChannelList)
            {
                decimal dpcZOffset = 0.0m;
                if (channel.DPCParameter != null)
                {
                    dpcZOffset = channel.DPCParameter.DeltaZ;
                }
                if (channel.ZParameter.ZOffset + dpcZOffset > zOffsetMax)
                {
                    zOffsetMax = channel.ZParameter.ZOffset + dpcZOffset;
                }
            }
            return zOffsetMax;
        }
        /// <summary>
        /// Half the software-focus range when soft focus is enabled and it has at least one slice,
        /// otherwise 0.
        /// </summary>
        private static decimal GetImageAFZMax(AutofocusConditionViewModel autoFocusCondition)
        {
            decimal zOffsetMax = 0.0m;
            if (autoFocusCondition.IsSoftFocusEnabled)
            {
                var zSoftwareFocus = autoFocusCondition?.ZSoftwareFocusViewModel;
                if (zSoftwareFocus.Slices > 0)
                {
                    zOffsetMax = zSoftwareFocus.Range / 2;
                }
            }
            return zOffsetMax;
        }
    }
}
