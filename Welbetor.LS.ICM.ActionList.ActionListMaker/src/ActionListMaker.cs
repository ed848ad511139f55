using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.ActionList.ActionComponents.R104;

namespace Welbetor.LS.ICM.ActionList.ActionListMaker
{
    /// <summary>
    /// ActionListを作成する
    /// </summary>
	public class ActionListMaker
	{
		public enum ActionType
		{
			Channel, FieldPosition, ZPosition, Shutter, Revolver, CorrectionCollar, Camera
		}

        public enum ActionTypeOfSequence
        {
            CHFirstThenZ, ZFirstThenCH, Map
        }

        /// <summary>
        /// Source of every device handle and device model that the factories copy into items. Items
        /// copy the references when they are built, so replacing MeasurementManager later does not
        /// change items that already exist.
        /// </summary>
        public IDeviceManageable MeasurementManager { get { return measurementManager; } set { measurementManager = value; } }
        IDeviceManageable measurementManager;

        /// <summary>
        /// ImagingProtocol and several builders read through this alias each time they run, so
        /// pointing it at a different Target changes what later builders produce but not items
        /// already made.
        /// </summary>
        public AliasObject<ProtocolProvider> MeasurementSettingAlias { get { return measurementSettingAlias; } set { measurementSettingAlias = value; } }

        AliasObject<ProtocolProvider> measurementSettingAlias;
		/// <summary>
		/// Re-evaluated on every access through the alias chain. A null alias or null Target makes
		/// any builder that uses it throw NullReferenceException.
		/// </summary>
		public ImagingProtocol ImagingProtocol { get { return this.MeasurementSettingAlias.Target.Imaging.Protocol; } }

        public SettingProvider SettingProvider { set { settingProvider = value; } get { return settingProvider; } }

        SettingProvider settingProvider;

        /// <summary>
        /// Copied into shutter and exciter items as they are built. MakeShutterClose overrides it
        /// with null on its own shutter item and gives that item an explicit channel instead.
        /// </summary>
        public AliasObject<Channel> CurrentChannelAlias { get { return currentChannelAlias; } set { currentChannelAlias = value; } }
        AliasObject<Channel> currentChannelAlias;
        /// <summary>
        /// The constructor does not set this. MakeActionItemField1 dereferences it through
        /// WaitForNextFieldMeasurementPossible, and makeActionItemImageTransfer writes callbacks
        /// onto it, so both throw NullReferenceException while it is null.
        /// </summary>
        public Model.Models.R104.ImageAcquisition ImageAquisition { get; set; }
        public MeasurementContextViewModel MeasurementContextViewModel { set { measurementContextViewModel = value; } get { return measurementContextViewModel; } }
        MeasurementContextViewModel measurementContextViewModel;
        public EquipmentProvider EquipmentProvider { set { equipmentProvider = value; } get { return equipmentProvider; } }
        EquipmentProvider equipmentProvider;
        /// <summary>
        /// Reads the delegate from ImageAquisition.Deliverer when the getter runs, so each fields
        /// item holds whatever delegate was current when that item was built.
        /// </summary>
        Action WaitForNextFieldMeasurementPossible { get { return ImageAquisition.Deliverer.WaitForNextFieldMeasurementPossible; } }
        public Area CurrentArea { set; get; }

        /// <summary>
        /// Turns a snap mode into the matching relative Z position, in micrometres, of a ZSetting.
        /// makeActionItemZMove indexes the dictionary directly, so any SnapMode other than these
        /// three keys throws KeyNotFoundException.
        /// </summary>
        Dictionary<SnapMode, Func<ZSetting, decimal>> ZSnapPosDic = new Dictionary<SnapMode, Func<ZSetting, decimal>>()
        {
             {SnapMode.Top        , zRange => zRange.TopRel_um     }
            ,{SnapMode.Center     , zRange => zRange.CenterRel_um  }
            ,{SnapMode.Bottom     , zRange => zRange.BottomRel_um  }
        };

		/// <summary>
		/// Stores the collaborators for later builder calls. ImageAquisition and CurrentArea are
		/// left for the caller to set.
		/// </summary>
		public ActionListMaker(IDeviceManageable measurementManager, AliasObject<ProtocolProvider> measurementSettingAlias, AliasObject<Channel> channelAlias, SettingProvider settingProvider, MeasurementContextViewModel measurementContextViewModel, EquipmentProvider equipmentProvider)
		{
			this.MeasurementManager = measurementManager;
			this.MeasurementSettingAlias = measurementSettingAlias;
			this.CurrentChannelAlias = channelAlias;
            this.MeasurementContextViewModel = measurementContextViewModel;
            this.CurrentChannelAlias = channelAlias;
            this.SettingProvider = settingProvider;
            this.EquipmentProvider = equipmentProvider;
        }


        #region "Action X" (チャンネル変更，フィールド移動，Zポジション移動，シャッターOpen/Close，レボルバ回転，補正環)

        /// <summary>
        /// Wraps a single channel-change item in a composite so that callers get the same
        /// ActionComponent shape as the other builders. Only SingleChannel is set here; ChList
        /// keeps whatever the item's default is.
        /// </summary>
        public ActionComponent MakeChangeChannel(Channel newValue)
		{
			ActionItemCH ac = this.makeActionItemCH_base();
			ac.SingleChannel = newValue;
			ActionComposite reterun = new ActionComposite();
			reterun.Add(ac);

			return reterun;
		}

		/// <summary>
		/// The revolver factory sets TemperatureControlUnitMounted to true, so it is set again here
		/// from the argument. The two flags pass straight to the item, which decides at execution
		/// time whether to change the model and whether to move Z to the first position.
		/// </summary>
		public ActionComponent MakeChangeObjectiveLens(ObjectiveLens newValue, bool temperatureControlUnitMounted, bool isAllowChangingModel = true, bool isAllowMovingZFirstPos = true)
		{
			ActionItemMSRevolver ac = this.makeActionItemMSRevolver();
            ac.TemperatureControlUnitMounted = temperatureControlUnitMounted;
            ac.ObjectiveLens = newValue;
			ac.IsAllowMovingZFirstPos = isAllowMovingZFirstPos;
            ac.IsAllowChangingModel = isAllowChangingModel;
			ActionComposite reterun = new ActionComposite();
			reterun.Add(ac);

			return reterun;
		}

		/// <summary>
		/// Builds an item that reads the revolver position when it runs and reports the lens
		/// through ReturnsObtainedLens. TemperatureControlUnitMounted is first set to true and then
		/// replaced by the argument, so the argument is the value that counts.
		/// </summary>
		public ActionComponent MakeReadObjectiveLens(Action<ObjectiveLens> ReturnsObtainedLens, bool temperatureControlUnitMounted)
		{
			ActionItemMSRevolverRead ac = new ActionItemMSRevolverRead();
            ac.RevolverModel = this.MeasurementManager.MSRevolverModel;
            ac.DeviceMSRevolver = this.MeasurementManager.DeviceMSRevolver;
            ac.DeviceTempetature = this.MeasurementManager.DeviceTemperatureControl;
            ac.TemperatureControlUnitMounted = true;
            ac.TemperatureControlUnitMounted = temperatureControlUnitMounted;
            ac.CurrentObjectiveLensObtained = ReturnsObtainedLens;
			ActionComposite reterun = new ActionComposite();
			reterun.Add(ac);

            // Set after the item has been added to the composite; this is fine because the item
            // only calls the delegate when it executes. SingleOrDefault returns null when no
            // configured lens has that revolver position and throws InvalidOperationException when
            // two lenses share one.
            ac.GetObjectiveLensFromPosNumDelig = (int lensPosNum) =>
            {
                return this.EquipmentProvider.Config.ObjectiveLenses.SingleOrDefault(_lens => _lens.RevolverPosition.Value == lensPosNum);
            };
			return reterun;
		}

        /// <summary>
        /// Builds a new SelectedChannelModel holding ch rather than using
        /// MeasurementManager.SelectedChannelModel, so this FPS query runs against the given
        /// channel without touching the shared selected-channel model.
        /// </summary>
        public ActionComponent MakeReadCameraMaxFPS(Action<double> ReturnsMaxFPS, Channel ch)
        {
            ActionItemCameraMaxFPSGetter ac = new ActionItemCameraMaxFPSGetter()
            {
                ChannelModel = new SelectedChannelModel() { CurrentChannel = ch },
                ImageAquisition = this.ImageAquisition,
                FPSObtained = ReturnsMaxFPS,
            };

            ActionComposite reterun = new ActionComposite();

            reterun.Add(ac);
            return reterun;
        }

        /// <summary>
        /// The oil-position item is given the Z motor as well as the revolver, unlike the plain
        /// revolver read, so it can move Z together with the lens change.
        /// </summary>
        public ActionComponent MakeChangeObjectiveLensToOilPos(ObjectiveLens newValue)
        {
            ActionItemMSRevolverOilPos ac = new ActionItemMSRevolverOilPos();
            ac.ObjectiveLens = newValue;
            ac.RevolverModel = this.MeasurementManager.MSRevolverModel;
            ac.DeviceMSRevolver = this.MeasurementManager.DeviceMSRevolver;
            ac.DeviceZMotor = this.MeasurementManager.DeviceZMotor;
            ActionComposite reterun = new ActionComposite();
            reterun.Add(ac);

            return reterun;
        }

        /// <summary>
        /// The speed value goes unchanged into the stage-speed item; its meaning and range are
        /// decided by DeviceStage.
        /// </summary>
        public ActionComponent MakeXYStageSpeed(int speed)
		{
			ActionItemStageSpeed ac = this.makeActionItemStageSpeed(speed);
			ActionComposite reterun = new ActionComposite();
			reterun.Add(ac);

			return reterun;
		}

		#endregion "Action X" (チャンネル変更，フィールド移動，Zポジション移動，シャッターOpen/Close，レボルバ回転，補正環)
		
		/// <summary>
		/// Only CV1000 and ICM add an item; for any other machine type the returned composite is
		/// empty and executing it does nothing. Only the ICM variant uses saveMode and the
		/// temperature flag.
		/// </summary>
		public ActionComponent MakeSaveMemory(EMachineType machineType, ESaveMemoryMode saveMode, bool tempertureControlMounted)
		{
			ActionComposite reterun = new ActionComposite();
			switch (machineType)
			{
				case EMachineType.CV1000:
					reterun.Add(this.makeActionItemSave());
					break;
				case EMachineType.ICM:
					reterun.Add(this.makeActionItemICMRomSave(saveMode, tempertureControlMounted));
					break;
				default:
					break;
			}
			return reterun;
		}

		/// <summary>
		/// The stage speed comes from the protocol's XY move mode and is added before the loader
		/// item, so the speed is set before the loader moves the stage.
		/// </summary>
		public ActionComponent MakeChangeLoad(bool isOpen, Model.ViewModels.MeasurementContextViewModel measurementContextViewModel, EquipmentConfiguration equipmentConfiguration)
		{
			ActionItemLoader ac = this.makeActionItemLoader();
			ac.IsOpen = isOpen;

			int movemode = (int)this.MeasurementSettingAlias.Target.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.XYStageControlParameter.MoveMode;
			ActionItemStageSpeed asItemStageSpeed = this.makeActionItemStageSpeed(movemode);

			ActionComposite reterun = new ActionComposite();
			reterun.Add(asItemStageSpeed);
			reterun.Add(ac);
			return reterun;
		}

        #region "Area-field"

        /// <summary>
        /// 視野のアクションリストを作る
        /// </summary>
        public ActionComponent MakeActionListOneField(Area oneFieldArea)
        {
            ActionComposite reterun = new ActionComposite();

           
                        // The well item must run before the field item. Its GetCurrentWAFSi is
                        // bound to the field item's WAFSiManage, so both items read the same
                        // current well, area and field entry.
                        ActionItemFields ac = this.makeActionItemOneField(oneFieldArea);

                        ActionItemWell ai_well = new ActionItemWell()
                        {
                            ZPosDownWhenWellMoving = this.MeasurementContextViewModel.AttachmentProvider.IsZposDownWhenWellMoving,
                            DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                            GetCurrentWAFSi = ac.WAFSiManage.GetCurrentFieldWAFSi
                        };

                        reterun.Add(ai_well);
                        reterun.Add(ac);

            return reterun;
        }

        #endregion "Area-field"


        /// <summary>
        /// Appends one acquisition step in a fixed order: check camera parameters, exciter on, zero
        /// delay, exposure, exciter off, the configured delay after power off, then image transfer.
        /// Transfer runs last, after the power-off delay. doShutterManagement only controls whether
        /// the two exciter items also use the shutter.
        /// </summary>
        void AddAcquisitionActions(ActionComponent actionComposite, bool doShutterManagement)
        {
            ActionItemCameraParamChecker acCheckParam = this.makeActionItemCameraParamSetter();

            ActionItemCameraExposure acExp = this.makeActionItemCameraExposure();

            ActionItemImageTransfer acTr = this.makeActionItemImageTransfer();

            ActionItemDelay acDelayAfterPowerOff = this.makeActionItemDelay(this.SettingProvider.System.OtherSystemParameters.DelayAfterExciterPowerOff);

            ActionItemDelay acDelayBeforeTransfer = this.makeActionItemDelay(0);

            ActionItemExciterPower acOn = this.makeActionItemExciterPower();
            acOn.IsOpen = true;
            acOn.IsUseShutter = doShutterManagement;

            ActionItemExciterPower acOff = this.makeActionItemExciterPower();
            acOff.IsOpen = false;
            acOff.IsUseShutter = doShutterManagement;

            // Runs first, so camera parameters are checked for the current channel before the
            // light is switched on.
            actionComposite.Add(acCheckParam);     // ◎？？Setup()-SetExposure()に含まれていたが、チャンネル単位でやるべきなので別出し
            actionComposite.Add(acOn);             // DoShutterManagement = true のとき ON
            actionComposite.Add(acDelayBeforeTransfer);
            actionComposite.Add(acExp);
            actionComposite.Add(acOff);             // DoShutterManagement = true のとき OFF
            // DelayAfterExciterPowerOff is read from system settings at build time, so later
            // changes to that setting do not affect this sequence.
            actionComposite.Add(acDelayAfterPowerOff);
            actionComposite.Add(acTr);
        }

        /// <summary>
        /// Builds a full imaging run with Z inside the channel loop. From outside in: a well
        /// composite that repeats per well (well move, optional well-centre AF), an area composite
        /// per area (area item, optional area-centre AF or SF), and a field composite per field
        /// (stage speed, field move, optional per-field AF or SF). Inside the field composite is a
        /// channel composite (channel change, Z move, shutter open, acquisition or Z stack, shutter
        /// close). isCancelledPending is passed to each composite level so that a run can be
        /// stopped between repeats.
        /// </summary>
        public ActionComposite MakeSequenceZFirstPriority(ERecordingMode recordingMode, bool isMultiColor, bool isSnap, SnapMode? snapModePara, Func<bool> isCancelledPending)
        {
            ActionItemZRel acZ = null;
            ActionCompositeZSupressBasic acCompositeC = null;
            ActionCompositeZSupressForZPriority acCompositeZ = null;
            // A Z stack is built only when not snapping. The Z composite repeats NumberOfSlices
            // times; each pass steps Z relative by Stepheight pulses and then acquires.
            if (!isSnap)
            {
                acZ = this.makeActionItemZRel();
                acZ.NumberOfSlices = this.ImagingProtocol.ZSetting.Slices;
                acZ.Stepheight = ZPositionMotorWrap.GetStepHeight_pulse(this.ImagingProtocol.ZSetting);

                // Single colour uses the basic Z composite. Multi colour uses the Z-priority
                // variant, which also gets the selected-channel model so it can follow the channel
                // in use on each pass.
                if (!isMultiColor)
                {
                    acCompositeC = new ActionCompositeZSupressBasic()
                    {
                        FootPrintCursor = this.MeasurementContextViewModel.FootPrintCursor,
                        IsCancelledPending = isCancelledPending,
                    };
                    acCompositeC.IndexCount = acZ.NumberOfSlices;
                    acCompositeC.Add(acZ);
                    AddAcquisitionActions(acCompositeC, this.ImagingProtocol.ChannelList.DoShutterManagement);
                }
                else
                {
                    acCompositeZ = new ActionCompositeZSupressForZPriority()
                    {
                        FootPrintCursor = this.MeasurementContextViewModel.FootPrintCursor,
                        IsCancelledPending = isCancelledPending,
                    };
                    acCompositeZ.ChannelModel = this.MeasurementManager.SelectedChannelModel;
                    acCompositeZ.IndexCount = acZ.NumberOfSlices;
                    acCompositeZ.Add(acZ);
                    AddAcquisitionActions(acCompositeZ, this.ImagingProtocol.ChannelList.DoShutterManagement);
                }
            }
            
            // Both factories also write FootPrintCursor.C_Count at build time: 1 for a single
            // channel, the number of enabled channels for multi colour.
            ActionItemCH acCH;
            if (isMultiColor)
            {
                acCH = this.makeActionItemCH_Multi();
            }
            else
            {
                acCH = this.makeActionItemCH_Single();
            }

            // channel 変更後にシャッターを開ける
            ActionItemShutter acSOn = this.makeActionItemShutter();
            acSOn.IsOpen = true;
            
            ActionItemShutter acSOff = this.makeActionItemShutter();
            acSOff.IsOpen = false;

            // Without snap, Z first goes to the bottom of the current field so that the relative
            // steps of the stack start from there. With snap, Z goes to one absolute position
            // chosen by SnapMode.
            ActionItemZMoveToBottomOnTheCurrentField acZMoveToBottom = null;
            if (!isSnap)
            {
                acZMoveToBottom = this.makeActionItemZMoveToBottomOnTheCurrentField();
            }
            ActionItemZMove acZMove = null;
            if (isSnap)
            {
                // Value throws InvalidOperationException when isSnap is true but snapModePara is
                // null.
                var snapMode = snapModePara.Value;
                acZMove = this.makeActionItemZMove(snapMode);
            }
            ActionCompositeCHSupressBasic acCompositeCH_BASICTYPE = new ActionCompositeCHSupressBasic()
            {
                FootPrintCursor = this.MeasurementContextViewModel.FootPrintCursor,
                IsMutiColor = isMultiColor,
                IsCancelledPending = isCancelledPending,
            };
            acCompositeCH_BASICTYPE.Add(acCH);
            if (isSnap)
            {
                acCompositeCH_BASICTYPE.Add(acZMove);
            }
            else
            {
                acCompositeCH_BASICTYPE.Add(acZMoveToBottom);
            }
            acCompositeCH_BASICTYPE.Add(acSOn);

            // A snap acquires once per channel with no Z stack. Single colour passes false for
            // shutter management and multi colour passes true, regardless of the protocol's
            // DoShutterManagement. IndexCount is 1 or the channel count, so a 3-channel
            // multi-colour snap repeats the channel composite 3 times.
            if (isSnap)
            {
                if (!isMultiColor)
                {
                    acCompositeCH_BASICTYPE.IndexCount = 1;
                    AddAcquisitionActions(acCompositeCH_BASICTYPE, false);
                }
                else
                {
                    acCompositeCH_BASICTYPE.IndexCount = acCH.ChList.Count;
                    AddAcquisitionActions(acCompositeCH_BASICTYPE, true);
                }
            }
            else
            {
                // Without snap, the Z composite built above goes inside the channel composite, so
                // each channel repeat runs a whole Z stack before the shutter closes.
                if (!isMultiColor)
                {
                    acCompositeCH_BASICTYPE.IndexCount = 1;
                    acCompositeCH_BASICTYPE.Add(acCompositeC);
                }
                else
                {
                    acCompositeCH_BASICTYPE.IndexCount = acCH.ChList.Count;
                    acCompositeCH_BASICTYPE.Add(acCompositeZ);
                }
            }


            acCompositeCH_BASICTYPE.Add(acSOff);

            var mes = this.ImagingProtocol;
            // True when AFConditionProvider reports that AF cannot work with the selected
            // container and the current objective. It suppresses AF in the per-field and
            // well-centre helpers and in the area AF check.
            var canNotDetectAFPeek = !AFConditionProvider.IsAvailable(this.MeasurementContextViewModel.SelectedSampleContainer, this.MeasurementManager.MSRevolverModel.CurrentObjectiveLens);
            var actionCompositeWell = new ActionComposite()
            {
                IsCancelledPending = isCancelledPending,
            };
            // Picks the field list by mode: the full zigzag well plan for density maps, the
            // protocol's one area for OneField and AfDataReading, the preview area (per well in
            // multi-well map mode) for PreviewImage, and the current area for Snap. For any other
            // recordingMode af stays null and reading af.WAFSiManage below throws
            // NullReferenceException.
            ActionItemFields af = null;
            if (recordingMode == ERecordingMode.DensityMapRecording || recordingMode == ERecordingMode.DensityMapPreview)
            {
                af = this.makeActionItemFieldsForRec();
            }
            else if (recordingMode == ERecordingMode.OneField || recordingMode == ERecordingMode.AfDataReading)
            {
                af = this.makeActionItemOneField(this.ImagingProtocol.OneArea);
            }
            else if (recordingMode == ERecordingMode.PreviewImage)
            {
                if (MeasurementContextViewModel.IsMultiWellMapMode)
                {
                    af = MakeActionItemMultiWell(MeasurementContextViewModel.MeasurementPrevirewData.BroadRangePreviewArea);
                }
                else
                {
                    af = this.makeActionItemOneField(MeasurementContextViewModel.MeasurementPrevirewData.BroadRangePreviewArea);
                }
            }
            else if (recordingMode == ERecordingMode.Snap)
            {
                af = this.makeActionItemOneField(this.ImagingProtocol.CurrentArea);
            }
            WAFSiManage wafsiManage = af.WAFSiManage;

            ActionItemStageSpeed acMVSpd = this.makeActionItemStageSpeed((int)this.MeasurementSettingAlias.Target.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.XYStageControlParameter.MoveMode);
            var actionCompositeFields = new ActionComposite()
            {
                IsCancelledPending = isCancelledPending,
            };
            // The field composite asks WAFSiManage for its repeat count when it runs instead of
            // holding a fixed IndexCount, so the count follows the current area.
            actionCompositeFields.GetIndexCountDelegate = wafsiManage.GetIndexFieldCount;

            actionCompositeFields.Add(acMVSpd);
            actionCompositeFields.Add(af);

            // Any per-field AF or SF is inserted after the field move and before the channel loop,
            // so focus is set at the new field before anything is acquired.
            AddEveryFieldSoftFocusActionCoposite(wafsiManage, recordingMode, mes, canNotDetectAFPeek, actionCompositeFields);

            actionCompositeFields.Add(acCompositeCH_BASICTYPE);

            var acArea = new ActionItemArea();
            var actionCompositeArea = new ActionComposite()
            {
                IsCancelledPending = isCancelledPending,
            };
            // Density-map modes count areas with the recording plan's area count; the other modes
            // count them with the preview variant.
            if (recordingMode == ERecordingMode.DensityMapPreview || recordingMode == ERecordingMode.DensityMapRecording)
            {
                actionCompositeArea.GetIndexCountDelegate = wafsiManage.GetIndexAreaCountForRec;
            }
            else
            {
                actionCompositeArea.GetIndexCountDelegate = wafsiManage.GetIndexAreaCountForPreview;
            }
            actionCompositeArea.Add(acArea);
            // Area-centre focus items go between the area item and the field loop, so they run
            // once per area before its fields.
            AddSoftFocusActionAreaComposite(recordingMode, mes, canNotDetectAFPeek, wafsiManage, actionCompositeArea);
            actionCompositeArea.Add(actionCompositeFields);

            actionCompositeWell.Add(acArea);
            actionCompositeWell.Add(actionCompositeArea);

            // GetCurrentWAFSi comes from the same WAFSiManage as the field item, so the well move
            // and the field moves agree on the current entry.
            ActionItemWell aiWell = new ActionItemWell()
            {
                ZPosDownWhenWellMoving = this.MeasurementContextViewModel.AttachmentProvider.IsZposDownWhenWellMoving,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                GetCurrentWAFSi = wafsiManage.GetCurrentFieldWAFSi,
            };

            // The returned root repeats once per well, taking the well count from WAFSiManage at
            // run time.
            ActionComposite actionCompositeWellMovementCheckAF = new ActionComposite()
            {
                IsCancelledPending = isCancelledPending,
                GetIndexCountDelegate = wafsiManage.GetIndexWellCount,
            };
            actionCompositeWellMovementCheckAF.Add(aiWell);
            // Adds a well-centre AF only in PreviewImage multi-well map mode; it runs after the
            // well move and before the area loop.
            AddActionCenterWellMoveAF(recordingMode, canNotDetectAFPeek, actionCompositeWellMovementCheckAF);
            actionCompositeWellMovementCheckAF.Add(actionCompositeArea);
            return actionCompositeWellMovementCheckAF;
        }

        /// <summary>
        /// Builds a run where the channel loop is inside the Z loop: for each slice Z steps once
        /// and then every enabled channel is acquired at that height. It has no shutter items or
        /// snap path, and the shutter is left to the exciter items, with shutter management forced
        /// on. Supported modes are the density maps, Snap, OneField and AfDataReading; PreviewImage
        /// and other modes leave af null and throw NullReferenceException on the next use.
        /// </summary>
        public ActionComposite MakeSequenceCHFirstPriority(ERecordingMode recordingMode, Func<bool> isCancelledPending)
        {
            // Sets FootPrintCursor.C_Count to the enabled channel count while building.
            ActionItemCH acCH = this.makeActionItemCH_Multi();
            ActionCompositeZSupressForChFirstThenZ acCompositeZ = new ActionCompositeZSupressForChFirstThenZ();
            // The inner composite shares the same ChList object as the channel item and cycles
            // through it at each slice, acquiring once per channel.
            acCompositeZ.EnabledChannels = acCH.ChList;
            acCompositeZ.FootPrintCursor = this.MeasurementContextViewModel.FootPrintCursor;

            acCompositeZ.NumberOfSlices = this.ImagingProtocol.ZSetting.Slices;
            acCompositeZ.Add(acCH);
            AddAcquisitionActions(acCompositeZ, true);

            ActionItemZRel acZ = this.makeActionItemZRel();
            acZ.NumberOfSlices = this.ImagingProtocol.ZSetting.Slices;
            acZ.Stepheight = ZPositionMotorWrap.GetStepHeight_pulse(this.ImagingProtocol.ZSetting);

            ActionCompositeZSupressBasic acCompositeC = new ActionCompositeZSupressBasic()
            {
                FootPrintCursor = this.MeasurementContextViewModel.FootPrintCursor,
                IsCancelledPending = isCancelledPending,
            };
            // Outer Z loop: NumberOfSlices passes, each a relative Z step followed by the whole
            // channel cycle. For 5 slices and 3 channels that is 5 Z steps and 15 acquisitions.
            acCompositeC.IndexCount = acZ.NumberOfSlices;
            acCompositeC.Add(acZ);
            acCompositeC.Add(acCompositeZ);
            var mes = this.ImagingProtocol;
            bool canNotDetectAFPeek = !AFConditionProvider.IsAvailable(this.MeasurementContextViewModel.SelectedSampleContainer, this.MeasurementManager.MSRevolverModel.CurrentObjectiveLens);
            ActionItemFields af = null;
            if (recordingMode == ERecordingMode.DensityMapRecording || recordingMode == ERecordingMode.DensityMapPreview)
            {
                af = this.makeActionItemFieldsForRec();
            }
            else if (recordingMode == ERecordingMode.Snap)
            {
                af = this.makeActionItemOneField(this.ImagingProtocol.CurrentArea);
            }
            else if (recordingMode == ERecordingMode.OneField || recordingMode == ERecordingMode.AfDataReading)
            {
                af = this.makeActionItemOneField(this.ImagingProtocol.OneArea);
            }

            WAFSiManage wafsiManage = af.WAFSiManage;

            ActionItemStageSpeed acMVSpd = this.makeActionItemStageSpeed((int)this.MeasurementSettingAlias.Target.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.XYStageControlParameter.MoveMode);
            ActionItemZMoveToBottomOnTheCurrentField acZMoveToBottom = this.makeActionItemZMoveToBottomOnTheCurrentField();
            var actionCompositeFields = new ActionComposite()
            {
                IsCancelledPending = isCancelledPending,
            };
            actionCompositeFields.GetIndexCountDelegate = wafsiManage.GetIndexFieldCount;
            actionCompositeFields.Add(acMVSpd);
            actionCompositeFields.Add(af);

            AddEveryFieldSoftFocusActionCoposite(wafsiManage, recordingMode, mes, canNotDetectAFPeek, actionCompositeFields);

            // Z goes to the bottom of the field after any focus items and before the stack, so the
            // relative steps start from the bottom position.
            actionCompositeFields.Add(acZMoveToBottom);
            actionCompositeFields.Add(acCompositeC);

            var acArea = new ActionItemArea();
            var actionCompositeArea = new ActionComposite()
            {
                IsCancelledPending = isCancelledPending,
            };

            if (recordingMode == ERecordingMode.DensityMapPreview || recordingMode == ERecordingMode.DensityMapRecording)
            {
                actionCompositeArea.GetIndexCountDelegate = wafsiManage.GetIndexAreaCountForRec;
            }
            else
            {
                actionCompositeArea.GetIndexCountDelegate = wafsiManage.GetIndexAreaCountForPreview;
            }
            actionCompositeArea.Add(acArea);
            AddSoftFocusActionAreaComposite(recordingMode, mes, canNotDetectAFPeek, wafsiManage, actionCompositeArea);
            actionCompositeArea.Add(actionCompositeFields);

            ActionItemWell aiWell = new ActionItemWell()
            {
                ZPosDownWhenWellMoving = this.MeasurementContextViewModel.AttachmentProvider.IsZposDownWhenWellMoving,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                GetCurrentWAFSi = wafsiManage.GetCurrentFieldWAFSi,
            };
            ActionComposite actionCompositeWellMovementCheckAF = new ActionComposite()
            {
                IsCancelledPending = isCancelledPending,
            };
            actionCompositeWellMovementCheckAF.GetIndexCountDelegate = wafsiManage.GetIndexWellCount;
            actionCompositeWellMovementCheckAF.Add(aiWell);

            AddActionCenterWellMoveAF(recordingMode, canNotDetectAFPeek, actionCompositeWellMovementCheckAF);
            actionCompositeWellMovementCheckAF.Add(actionCompositeArea);
            return actionCompositeWellMovementCheckAF;
        }

        /// <summary>
        /// isEveryField is true when AF is set to EveryField, and also for every mode that is not a
        /// density map or Snap, so OneField, AfDataReading and PreviewImage get per-field AF
        /// whenever the unit and conditions allow it. Example: DensityMapRecording with AF at
        /// CenterArea gives isEveryField false, so no per-field AF is added here and the area-level
        /// helper handles it instead.
        /// </summary>
        void AddEveryFieldSoftFocusActionCoposite(WAFSiManage wafsiManage, ERecordingMode recordingMode, ImagingProtocol mes, bool canNotDetectAFPeek, ActionComposite actionCompositeFields)
        {
            bool isRecMode_or_ScanImageOrErtenism = recordingMode == ERecordingMode.DensityMapRecording || recordingMode == ERecordingMode.DensityMapPreview || recordingMode == ERecordingMode.Snap;
            bool isEveryField = mes.FocusSetting.AFFocusLocation == FocusLocationType.EveryField || !isRecMode_or_ScanImageOrErtenism;

            if (this.EquipmentProvider.OptionUnits.IsAutoFocusUnit
                && !this.MeasurementContextViewModel.SkipsAutoFocus
                && !canNotDetectAFPeek
                && isEveryField)
            {
                // IsAutoChecked and IsBackRushAfterAFRetry are static, so they are shared by every
                // ActionItemAutoFocusCurrentField and are not stored in the composite built here.
                // A later builder that sets them also changes what this sequence sees if the items
                // read them at run time.
                ActionItemAutoFocusCurrentField.IsAutoChecked = this.ImagingProtocol.FocusSetting.IsAutoFocusEnabled;
                ActionItemAutoFocusCurrentField.IsBackRushAfterAFRetry = true;
                ActionComposite acAF = this.MakeActionItemAutoFocusCurrentField(true);
                actionCompositeFields.Add(acAF);
            }

            // Per-field soft focus is added only in density-map and Snap modes, needs the AF unit
            // and SF enabled with SF location EveryField, and is placed after any per-field AF.
            if (isRecMode_or_ScanImageOrErtenism)
            {
                if (this.EquipmentProvider.OptionUnits.IsAutoFocusUnit && mes.FocusSetting.IsSoftFocusEnabled && mes.FocusSetting.SFParameter.SFFocusLocation == FocusLocationType.EveryField)
                {
                    ActionComposite acSF = this.MakeSequenceSoftFocus(wafsiManage, FocusLocationType.EveryField);
                    actionCompositeFields.Add(acSF);
                }
            }
        }

        /// <summary>
        /// Only density-map and Snap modes get area-level focus. AF qualifies when its location is
        /// CenterArea and the unit, skip flag and peak check allow it; SF qualifies when it is
        /// enabled at CenterArea. If either qualifies, the stage first moves to the area's centre
        /// field so that the focus result comes from the middle of the area.
        /// </summary>
        void AddSoftFocusActionAreaComposite(ERecordingMode recordingMode, ImagingProtocol mes, bool canNotDetectAFPeek, WAFSiManage wafsiManage, ActionComposite actionCompositeArea)
        {
            if (recordingMode == ERecordingMode.DensityMapRecording || recordingMode == ERecordingMode.DensityMapPreview || recordingMode == ERecordingMode.Snap)
            {
                var isAF = this.EquipmentProvider.OptionUnits.IsAutoFocusUnit && !this.MeasurementContextViewModel.SkipsAutoFocus && !canNotDetectAFPeek
                    && mes.FocusSetting.AFFocusLocation == FocusLocationType.CenterArea;

                var isSF = this.EquipmentProvider.OptionUnits.IsAutoFocusUnit && mes.FocusSetting.IsSoftFocusEnabled && mes.FocusSetting.SFParameter.SFFocusLocation == FocusLocationType.CenterArea;

                if (isAF || isSF)
                {
                    var acAreaMove = new ActionItemCenterAreaMove() { WAFSiManage = wafsiManage, GetCenterFieldWAFSi = wafsiManage.GetCenterFieldWAFSi, FootPrintCursor = this.MeasurementContextViewModel.FootPrintCursor, StageModel = this.MeasurementManager.StageModel, DeviceStage = this.MeasurementManager.DeviceStage };
                    actionCompositeArea.Add(acAreaMove);

                    // AF at the centre also runs when per-field AF is selected and only SF
                    // qualified, so SF starts from a focused position. That second case does not
                    // check SkipsAutoFocus or canNotDetectAFPeek.
                    if (isAF || (mes.FocusSetting.AFFocusLocation == FocusLocationType.EveryField))
                    {
                        ActionItemAutoFocusCurrentField.IsAutoChecked = this.ImagingProtocol.FocusSetting.IsAutoFocusEnabled;
                        ActionItemAutoFocusCurrentField.IsBackRushAfterAFRetry = false;
                        ActionComposite acAF = this.MakeActionItemAutoFocusCurrentField(true);
                        actionCompositeArea.Add(acAF);
                    }

                    if (isSF)
                    {
                        // Since isSF is true here, SFFocusLocation is CenterArea, so the
                        // soft-focus item is told it is not an every-field run.
                        ActionComposite acs_area_sf = this.MakeSequenceSoftFocus(wafsiManage, ImagingProtocol.FocusSetting.SFParameter.SFFocusLocation);
                        actionCompositeArea.Add(acs_area_sf);
                    }
                }
            }
        }

        /// <summary>
        /// Only PreviewImage in multi-well map mode adds anything: a move to the well centre
        /// followed by AF, when the AF unit is fitted and a peak can be detected. SkipsAutoFocus is
        /// not checked here, and IsAutoChecked is forced to true.
        /// </summary>
        void AddActionCenterWellMoveAF(ERecordingMode recordingMode, bool canNotDetectAFPeek, ActionComposite actionCompositeWell)
        {
            if (recordingMode == ERecordingMode.PreviewImage)
            {
                if (MeasurementContextViewModel.IsMultiWellMapMode)
                {
                    if (EquipmentProvider.OptionUnits.IsAutoFocusUnit && !canNotDetectAFPeek)
                    {
                        var acWellMove = new ActionItemCenterWellMove() { DeviceStage = this.MeasurementManager.DeviceStage, StageModel = this.MeasurementManager.StageModel };
                        ActionItemAutoFocusCurrentField.IsAutoChecked = true;
                        ActionItemAutoFocusCurrentField.IsBackRushAfterAFRetry = false;
                        ActionComposite acAF = this.MakeActionItemAutoFocusCurrentField(true);

                        actionCompositeWell.Add(acWellMove);
                        actionCompositeWell.Add(acAF);
                    }
                }
            }
        }



        /// <summary>
        /// Passed as MakeSequenceSFFunc to the soft-focus item, which calls it with the Z range to
        /// scan. The result is a single pass that switches to the soft-focus channel, moves Z to
        /// the bottom, opens the shutter, runs a Z stack of zRange.Slices relative steps with one
        /// acquisition each, and closes the shutter.
        /// </summary>
        ActionComposite MakeSequenceSF(ZSetting zRange)
        {
            ActionItemZRel acZ = this.makeActionItemZRel();
            acZ.NumberOfSlices = zRange.Slices;
            acZ.Stepheight = ZPositionMotorWrap.GetStepHeight_pulse(zRange);

            ActionComposite acCompositeC = new ActionComposite();
            acCompositeC.IndexCount = acZ.NumberOfSlices;
            acCompositeC.Add(acZ);
            // Shutter management here follows the protocol's DoShutterManagement, like the
            // non-snap Z stacks.
            AddAcquisitionActions(acCompositeC, this.ImagingProtocol.ChannelList.DoShutterManagement);

            ActionItemCH acCH2 = this.makeActionItemCH_Single_SF();

            // channel ø¤ˆÊŒã‚ÉƒVƒƒƒbƒ^[‚ðŠJ‚¯‚é
            ActionItemShutter acSOn2 = this.makeActionItemShutter();
            acSOn2.IsOpen = true;

            ActionItemShutter acSOff2 = this.makeActionItemShutter();
            acSOff2.IsOpen = false;

            ActionItemZMoveToBottomOnTheCurrentField acZMoveToBottom2 = this.makeActionItemZMoveToBottomOnTheCurrentField();

            // IndexCount 1 makes the outer sequence run once; the slice repeats come from
            // acCompositeC.
            ActionComposite reterun = new ActionComposite() { IndexCount = 1 };
            reterun.Add(acCH2);           // channel•ÏX‚ÆˆêŒÂ‚Ì‰æ‘œŽæ“¾
            reterun.Add(acZMoveToBottom2);           // Z -Limit ‚Ö‚Ì‘€ì
            reterun.Add(acSOn2);           // channel•ÏX‚ÆˆêŒÂ‚Ì‰æ‘œŽæ“¾
            reterun.Add(acCompositeC);
            reterun.Add(acSOff2);

            return reterun;
        }

		#region "Actions in ActionComposite"

        /// <summary>
        /// Convenience overload with a do-nothing completion callback and no glass-thickness
        /// measurement.
        /// </summary>
        public ActionComposite MakeActionItemAutoFocusCurrentField(bool passesIfInitializedField)
        {
            Action<bool, decimal?, decimal?, AFPeaks> noCallback = (successed, afRes, glassThick, afRes2) => { };
            return MakeActionItemAutoFocusCurrentField(passesIfInitializedField, noCallback, false);
        }
        /// <summary>
        /// Returns three items that run in order: prepare, AF at the current field, postprocess.
        /// The prepare item treats AF parameters as invalid while the objective or sample-container
        /// conditions are marked changed on the view model.
        /// </summary>
        public ActionComposite MakeActionItemAutoFocusCurrentField( bool passesIfInitializedField,
                                                                    Action<bool, decimal?, decimal?, AFPeaks> afSuccessed,
                                                                    bool measureWithGlassThick
                                                                    )
        {
            var actPre = new ActionItemAutoFocusPrepare()
            {
                DeviceAF = this.MeasurementManager.DeviceAF,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                HasAFParamInvalid = () => this.MeasurementContextViewModel.HasAFObjectiveLensChanged || this.MeasurementContextViewModel.HasAFSampleContainerConditionChanged,
                MSRevolverModel = this.MeasurementManager.MSRevolverModel,
                StageModel = this.MeasurementManager.StageModel,
                MeasurementContext = this.MeasurementContextViewModel.Source,
                EquipmentProvider = this.EquipmentProvider,
                SettingProvider = this.SettingProvider,
            };

            // Evaluated when the AF item calls it, so the search limit reflects the view model's
            // state at that moment, converted to Z-motor pulses at the configured resolution.
            Func<int> getSearchTopLimit_pulse = () => {
                Position searchLimit = this.MeasurementContextViewModel.GetAfSerchTopLimitMOrg();
                return searchLimit.GetPulse(EquipmentProvider.Config.MotorsSpecification.ZMotorResolution);
            };

            // The start position is Z0 minus AfStartOffset, in millimetres. If 1.5 times the
            // sample thickness exceeds AfStartOffset, MaxAfStartOffset is subtracted instead.
            // Example: thickness 1.0 mm and AfStartOffset 1.2 give 1.5 > 1.2, so the larger offset
            // is used; thickness 0.5 gives 0.75, so AfStartOffset stays.
            Func<int> getStartPos_pulse = () => {
                Position mZ0Pos = this.MeasurementContextViewModel.GetZ0PosMOrg();
                Position afStartpos = new Position() { Milli = mZ0Pos.Milli - this.SettingProvider.System.ZPositions.AfStartOffset };
                if (this.MeasurementContextViewModel.Source.SelectedSampleContainer.SampleThickness_mm * (decimal)1.5 > this.SettingProvider.System.ZPositions.AfStartOffset)
                {
                    afStartpos.Milli = mZ0Pos.Milli - this.SettingProvider.System.ZPositions.MaxAfStartOffset;
                }
                return afStartpos.GetPulse(EquipmentProvider.Config.MotorsSpecification.ZMotorResolution);
            };

            var actAF = new ActionItemAutoFocusCurrentField()
            {
                PassesIfInitializedField = passesIfInitializedField,
                DeviceAF = this.MeasurementManager.DeviceAF,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                DeviceStage = this.MeasurementManager.DeviceStage,
                MSRevolverModel = this.MeasurementManager.MSRevolverModel,
                StageModel = this.MeasurementManager.StageModel,
                MeasurementContextViewModel = this.MeasurementContextViewModel,
                AutoFocusRetry = this.SettingProvider.System.AutoFocusRetryParameter,
                FootPrintCursor = this.MeasurementContextViewModel.FootPrintCursor,
                GetAfSerchTopLimit_pulseDeleg = getSearchTopLimit_pulse,
                GetAfStartingPos_pulseDeleg = getStartPos_pulse,
                XYBackDistance_pulse = this.SettingProvider.System.BacklashSetting.XYBackDistance,
                AfEndMinusOffsetFromWD = new Position() { Milli = this.SettingProvider.System.ZPositions.AfEndMinusOffsetFromWD },
                EquipmentConfiguration = this.EquipmentProvider.Config,
                HasAutoFocusDone = (successed, afResult_mm, glassThick_mm, afRes) =>
                {
                    // Clearing both change flags after AF finishes makes HasAFParamInvalid return
                    // false for later prepares until the lens or container changes again. The
                    // flags are cleared whatever the value of successed.
                    this.MeasurementContextViewModel.HasAFObjectiveLensChanged = false;
                    this.MeasurementContextViewModel.HasAFSampleContainerConditionChanged = false;
                    afSuccessed(successed, afResult_mm, glassThick_mm, afRes);
                },
                MeasureWithGlassThick = measureWithGlassThick,
                UseAF = this.ImagingProtocol.FocusSetting.IsUseAF,
            };

            var actAFPostProcess = new ActionItemAutoFocusPostprocess()
            {
                DeviceAF = this.MeasurementManager.DeviceAF,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor
            };

            // The prepare item's delegate also stores its result on the postprocess item as a side
            // effect and returns the same value. The postprocess item therefore sees the value
            // computed when prepare last called the delegate; if prepare never calls it,
            // postprocess keeps its default.
            actPre.IsAFExecEnabled = () => actAFPostProcess.IsAFExecEnabled = actAF.IsAFExecEnabledShutterOpen() && this.ImagingProtocol.FocusSetting.IsUseAF;

            ActionComposite reterun = new ActionComposite();

            reterun.Add(actPre);
            reterun.Add(actAF);
            reterun.Add(actAFPostProcess);
            return reterun;
        }

        /// <summary>
        /// 予測AF(Prediction)のタイムポイント前の事前フォーカス: 予測に使うウェル(PredictionWells の有効なウェル)の中央へ
        /// ジグザグの順に移り、それぞれでAFを実行してAF原点を記録する。記録の視野ごとのAFはこれを近くの視野の結果として使う。
        /// 予測に使うウェルが無ければ何もしない。
        /// </summary>
        public ActionComposite MakeActionItemPreAutoFocus()
        {
            var mes = this.ImagingProtocol;
            // A null PredictionWells counts as empty. Disabled wells are dropped and the rest are
            // sorted by Row, which ZigZagWellAreaSort needs because it reads the last well's Row
            // as the highest row.
            List<Well> wells = (mes.FocusSetting.PredictionAFParameter.PredictionWells ?? new Wells()).Where(well => well.IsEnabled).OrderBy(well => well.Row).ToList();
            ActionComposite reterun = new ActionComposite() { IndexCount = wells.Count };
            // Returns before ZigZagWellAreaSort, which would throw on an empty list when it calls
            // Last; the empty composite has IndexCount 0.
            if (wells.Count == 0)
            {
                return reterun;
            }

            // One shared area with a single field at zero bottom offset stands for each well's
            // centre. WellIndex follows the zigzag order: wells 1 and 2 in row 1 and wells 3 and 4
            // in row 2 are visited as 1, 2, 4, 3 with WellIndex 1 to 4.
            var center = new Area() { Fields = { new Field() { BottomOffset = new ZPosition() } } };
            List<WAFSi> wafsiList = ZigZagWellAreaSort(wells).Select((well, index) => new WAFSi()
            {
                Well = well,
                Area = center,
                Field = center.Fields[0],
                WellIndex = index + 1,
                AreaIndex = 1,
                AreaIndexCount = 1,
                EachFieldIndex = 1,
                FieldIndex = 1,
                FieldIndexCount = 1,
                MeasurementSettingSubItem = mes.GetCurrentSubItem(),
            }).ToList();
            ActionItemFields af = this.MakeActionItemField1();
            af.WAFSiManage = new WAFSiManage(wafsiList, mes);

            ActionItemWell aiWell = new ActionItemWell()
            {
                ZPosDownWhenWellMoving = this.MeasurementContextViewModel.AttachmentProvider.IsZposDownWhenWellMoving,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                GetCurrentWAFSi = af.WAFSiManage.GetCurrentFieldWAFSi,
            };

            // The AF runs at each prediction well, also where one was found at an earlier time point.
            ActionItemAutoFocusCurrentField.InvalidatdCurrentFieldsAfPos();
            // Set after invalidating the stored AF positions so that the AF built below runs with
            // auto-check on and no backlash move after a retry.
            ActionItemAutoFocusCurrentField.IsAutoChecked = true;
            ActionItemAutoFocusCurrentField.IsBackRushAfterAFRetry = false;
            // The composite repeats once per enabled well: move to the well, move to its centre
            // field, then AF. Passing false for passesIfInitializedField makes the AF run even at
            // fields that already have a result.
            reterun.Add(aiWell);
            reterun.Add(af);
            reterun.Add(this.MakeActionItemAutoFocusCurrentField(false));
            return reterun;
        }

        /// <summary>
        /// Wraps one cover-glass measurement item; getResult is called by the item with the
        /// measured thickness.
        /// </summary>
        public ActionComposite MakeActionItemMeasureCoverGlassThickness(Action<decimal> getResult)
        {
            var act = new ActionItemMeasureCoverGlassThickness()
            {
                StageModel = this.MeasurementManager.StageModel,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                DeviceAF = this.MeasurementManager.DeviceAF,
                EquipmentConfiguration = this.EquipmentProvider.Config,
                MeasurementContext = this.MeasurementContextViewModel.Source,
                HasMeasureCGThicknessDone = getResult
            };


            var result = new ActionComposite();

            result.Add(act);

            return result;
        }
        #endregion


        /// <summary>
        /// Produces the same tree as MakeSequenceZFirstPriority in AfDataReading mode with one
        /// channel, a full Z stack, no snap and no cancellation delegate, so the field list comes
        /// from the protocol's OneArea.
        /// </summary>
        public ActionComposite MakeSequenceSampleSearch(Area oneFieldArea, ZSetting findZRange)
        {
            ZSetting mZRange = this.ImagingProtocol.ZSetting;
            var acomp = MakeSequenceZFirstPriority(ERecordingMode.AfDataReading, false, false, null, null);
            return acomp;
        }

        /// <summary>
        /// Wraps one soft-focus item. The item builds its own acquisition passes through
        /// MakeSequenceSF and reads the current WAFSi from the given manager.
        /// </summary>
        public ActionComposite MakeSequenceSoftFocus(WAFSiManage wafsiManage, FocusLocationType focusLocation)
        {
            var sf = new ActionComposite();
            var sfp = ImagingProtocol.FocusSetting.SFParameter;
            var z = new ZSetting();
            z.Range = sfp.SFRange;
            z.Slices = sfp.SFSlices;

            FootPrintCursor fpcur = this.MeasurementContextViewModel.FootPrintCursor;

            var acSF = new ActionItemSoftFocus()
            {
                MakeSequenceSFFunc = this.MakeSequenceSF,
                ImageAcquistion = this.ImageAquisition,
                MeasurementContextViewModel = this.MeasurementContextViewModel,
                MeasurementPreviewData = this.MeasurementContextViewModel.MeasurementPrevirewData,
                MeasurementSetting = this.ImagingProtocol,
                SystemSetting = this.SettingProvider.System,
                EquipmentProvider = this.EquipmentProvider,
                SFParameter = ImagingProtocol.FocusSetting.SFParameter,
                StageModel = this.MeasurementManager.StageModel,
                FootPrintCursor = fpcur,
                GetCurrentWAFSi = wafsiManage.GetCurrentFieldWAFSi,
                MeasureFocusZRange = fpcur.CurrentMeasurementSettingSubItem == null ? ImagingProtocol.ZSetting : fpcur.CurrentMeasurementSettingSubItem.ZSetting,
                IsEveryField = focusLocation == FocusLocationType.EveryField,
                SoftFocusMethod = SettingProvider.CompatibleCV1000.SoftFocusMethod.Value,
            };
            sf.Add(acSF);
            return sf;
        }

        /// <summary>
        /// Moves to the area's fields and then drives Z to the bottom of the current field; no
        /// acquisition items are added.
        /// </summary>
        public ActionComposite MakeSequenceSelfDiagnosisForMapImage(Area area)
        {
            ActionComposite ac = new ActionComposite();
            ActionItemFields af = this.makeActionItemOneField(area);
            ActionItemZMoveToBottomOnTheCurrentField az = this.makeActionItemZMoveToBottomOnTheCurrentField();
            ac.Add(af);
            ac.Add(az);

            return ac;
        }

        /// <summary>
        /// Gas flow and concentration go unchanged into the CO2 item; their units and ranges are
        /// decided by the incubator device.
        /// </summary>
        public ActionComponent MakeSetCO2Gasflow(int gasFlow, float concentration)
        {
            ActionItemCO2 action = this.makeActionItemCO2();
            action.GasFlow = gasFlow;
            action.Concentration = concentration;

            ActionComposite reterun = new ActionComposite();
            reterun.Add(action);

            return reterun;
        }

		/// <summary>
		/// On a fresh connection the stage init and lens ROM items come first; on resume they are
		/// skipped. The temperature start is added only for CV1000 with the unit mounted. The stage
		/// check is added last, after the light source and disk settings.
		/// </summary>
		public ActionComponent MakeInitializeDevice(EquipmentProvider equipmentProvider, bool temperatureControlUnitMounted, bool isEnteringResumeConnection)
		{
			ActionComposite result = new ActionComposite();
            if (isEnteringResumeConnection == false)
            {
                result.Add(this.makeActionItemStage());
                result.Add(this.makeActionItemRomLnes(equipmentProvider.Config));
            }

            if (equipmentProvider.MachineType == EMachineType.CV1000)
            {
                if (temperatureControlUnitMounted)
                {
                    ActionItemTemperature asItemTemperture = this.makeActionItemTemperature();
                    asItemTemperture.IsStart = true;
                    result.Add(asItemTemperture);
                }
            }

            result.Add(this.MakeSetLightSourceAndCsuDeviceUsingImagingProtocol(equipmentProvider, isEnteringResumeConnection));

            // This loop talks to devices while the list is being built, not when it executes: it
            // reads each laser's type, stores it in BeamModel, and may set power directly.
            foreach (var ch in equipmentProvider.Config.LightSourceList)
            {
                if (ch is Laser)
                {
                    int index = ch.LightSourceIndex;
                    int laserType = MeasurementManager.DeviceUtility.GetLaserType(index);
                    MeasurementManager.BeamModel.Beams[index].LaserType = laserType;
                    if (MeasurementManager.DeviceUtility.IsLaserNone(laserType))
                    {
                        string msg = "Light source #" + index + " is not exists. Check EquipmentConfiguration.xml";
                        Provider.Current.WriteLog(new OperationLog() { Information = msg });
                        // The message box blocks the calling thread until it is dismissed;
                        // building then continues and the missing laser is left with the type just
                        // read.
                        System.Windows.MessageBox.Show(msg, "Equipment Configuration Error",
                                                        System.Windows.MessageBoxButton.OK,
                                                        System.Windows.MessageBoxImage.Warning);
                    }
                    else
                    {
                        // For lasers that are not of the legacy type, power index 2 is written at
                        // once through DeviceBeam.
                        if (!MeasurementManager.DeviceUtility.IsLegacyTypeLaser(laserType))
                        {
                            //LCOS type Power del
                            this.MeasurementManager.DeviceBeam.SetPower(index, 2);
                        }
                    }
                }
            }

            result.Add(this.makeActionItemStageCheck());
			return result;
		}

        /// <summary>
        /// The light-source initializer runs first. CV1000 then starts excitation for light source
        /// index 3 and, when a pinhole-disk selector is fitted and a disk is set, selects that
        /// disk. The CSU speed item is added for each machine type, and ICM adds laser enhancement
        /// last.
        /// </summary>
        public ActionComponent MakeSetLightSourceAndCsuDeviceUsingImagingProtocol(EquipmentProvider equipmentProvider, bool isEnteringResumeConnection = false)
        {
            ActionComposite result = new ActionComposite();
            ActionItemLightSourceInitializer lightSourceInitializer = this.makeActionItemLightSourceInitializer();
            lightSourceInitializer.IsStart = true;
            lightSourceInitializer.HasLaserEnhancement = (equipmentProvider.Config.MachineType == EMachineType.ICM);
            lightSourceInitializer.LightSourceList = equipmentProvider.Config.LightSourceList;
            result.Add(lightSourceInitializer);
            if (equipmentProvider.MachineType == EMachineType.CV1000)
            {
                ActionComponent newAC = this.MakeExcitationStart(this.ImagingProtocol.ChannelList, 3, true);
                result.Add(newAC);
                if (equipmentProvider.OptionUnits.IsPinholeDiskSelecterUnit && this.ImagingProtocol.PinholeDiskSetting.PinholeDisk != null)
                {
                    ActionItemCSUDiskPos asItemDiskPos = this.makeActionItemCSUDiskPos();
                    asItemDiskPos.NewPinholeDisk = this.ImagingProtocol.PinholeDiskSetting.PinholeDisk;
                    result.Add(asItemDiskPos);
                }
            }

            // isEnteringResumeConnection is passed on as IsWaitSpeedChange, so only on resume does
            // the item wait for the disk speed change.
            ActionItemCSUMS asItemCSUMS = this.makeActionItemCSUMS(isEnteringResumeConnection);
            asItemCSUMS.DiskSpeed = this.ImagingProtocol.PinholeDiskSetting.Speed;
            result.Add(asItemCSUMS);

            if (equipmentProvider.Config.MachineType == EMachineType.ICM)
            {
                ActionItemICMLaserEnhancement asICMLaserEnhancement = this.makeActionItemLaserEnhancement();
                asICMLaserEnhancement.DoLaserEnhancement = this.ImagingProtocol.ChannelList.DoLaserEnhancement;
                result.Add(asICMLaserEnhancement);
            }

            return result;
        }

        /// <summary>
        /// Stops at the first channel whose light source index equals laserChannel and whose Target
        /// is set. An exact Laser type gives a beam-combiner item and an exact Lamp type gives a
        /// bright-field item; other types, including subclasses, add nothing. A null or unmatched
        /// list gives an empty composite.
        /// </summary>
        public ActionComponent MakeExcitationStart(System.Collections.Generic.List<Channel> channels, int laserChannel, bool start)
        {
            ActionComposite result = new ActionComposite();
            if (null != channels)
            {
                foreach (Channel ch in channels)
                {
                    if (ch.LightSource.LightSourceIndex == laserChannel && null != ch.LightSource.Target)
                    {
                        if (ch.LightSource.Target.GetType() == typeof(Laser))
                        {
                            ActionItemBeamCombiner actionBeam = this.makeActionItemBeamCombiner();
                            actionBeam.IsStart = start;
                            actionBeam.LaserChannel = laserChannel;
                            result.Add(actionBeam);
                        }
                        else if (ch.LightSource.Target.GetType() == typeof(Lamp))
                        {
                            ActionItemBrightField actionBF = this.makeActionItemBrightField();
                            actionBF.IsStart = start;
                            result.Add(actionBF);
                        }
                        break;
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Like MakeExcitationStart but closes a shutter. The item gets the channel itself and a
        /// null CurrentChannelAlias, so it acts on ch and not on the current channel. Target is not
        /// null-checked here, so a matched channel without a Target throws NullReferenceException.
        /// </summary>
        public ActionComponent MakeShutterClose(System.Collections.Generic.List<Channel> channels, int laserChannel)
        {
            ActionComposite result = new ActionComposite();
            if (null != channels)
            {
                foreach (Channel ch in channels)
                {
                    if (ch.LightSource.LightSourceIndex == laserChannel)
                    {
                        if (ch.LightSource.Target.GetType() == typeof(Laser))
                        {
                            ActionItemShutter actionS = this.makeActionItemShutter();
                            actionS.CurrentChannelAlias = null;
                            actionS.ChangeChannel = ch;
                            actionS.IsOpen = false;
                            result.Add(actionS);
                        }
                        break;
                    }
                }
            }

            return result;
        }

		/// <summary>
		/// Selects the given pinhole disk when the composite executes.
		/// </summary>
		public ActionComponent MakeActionListCSUDiskPos(PinholeDisk newValue)
		{
			ActionComposite reterun = new ActionComposite();
			ActionItemCSUDiskPos ac = this.makeActionItemCSUDiskPos();
			ac.NewPinholeDisk = newValue;
			reterun.Add(ac);

			return reterun;
		}

		public ActionComponent MakeActionListCSUSpeed(int speed_rpm)
		{
			ActionComposite reterun = new ActionComposite();
            // Passing false means the item does not wait for the disk to reach speed_rpm.
            ActionItemCSUMS ac = this.makeActionItemCSUMS(false);
			ac.DiskSpeed = speed_rpm;
			reterun.Add(ac);

			return reterun;
		}

		/// <summary>
		/// The flag is forwarded to the ICM enhancement item, which applies it through DeviceBeam.
		/// </summary>
		public ActionComponent MakeActionListLaserEnhancement(bool doLaserEnhancement)
		{
			ActionComposite reterun = new ActionComposite();
            ActionItemICMLaserEnhancement ac = this.makeActionItemLaserEnhancement();
			ac.DoLaserEnhancement = doLaserEnhancement;
			reterun.Add(ac);

			return reterun;
		}

		/// <summary>
		/// isStart decides whether the temperature item starts or stops control when it executes.
		/// </summary>
		public ActionComponent MakeActionListTemperature(bool isStart)
		{
			ActionComposite reterun = new ActionComposite();
			ActionItemTemperature ac = this.makeActionItemTemperature();
			ac.IsStart = isStart;
			reterun.Add(ac);

			return reterun;
		}
		
		#region "Make ActionItemXX"

		/// <summary>
		/// Common setup for each channel-change item. PriorityMode is read from the protocol when
		/// the item is built; callers then set SingleChannel or ChList.
		/// </summary>
		ActionItemCH makeActionItemCH_base()
		{
            return new ActionItemCH()
            {
                  ChannelModel = this.MeasurementManager.SelectedChannelModel
                , BeamModel = this.MeasurementManager.BeamModel
                , FwModel = this.MeasurementManager.FilterWheelModel
                , DeviceBeamCombiner = this.MeasurementManager.DeviceBeam
                , DeviceBF = this.MeasurementManager.DeviceBF
                , DeviceFW = this.MeasurementManager.DeviceFW
                , DeviceUtility = this.MeasurementManager.DeviceUtility
                , FootPrintCursor = this.MeasurementContextViewModel.FootPrintCursor
                , ImageAquisition = this.ImageAquisition
                , PriorityMode = this.MeasurementSettingAlias.Target.Imaging.Protocol.ImagingOption.PriorityMode
            };
		}
		
		ActionItemCH makeActionItemCH_Single()
		{
			ActionItemCH ai = this.makeActionItemCH_base();
			ai.SingleChannel = this.MeasurementSettingAlias.Target.Imaging.SelectedChannel;
		    // Writes the shared cursor while building, so building a single-channel item changes
		    // C_Count for everything that reads the cursor.
		    this.MeasurementContextViewModel.FootPrintCursor.C_Count = 1;
			return ai;
		}
		
		ActionItemCH makeActionItemCH_Multi()
		{
			ActionItemCH ai = this.makeActionItemCH_base();
            // The item holds the list returned by EnabledChannels, and C_Count is set from its
            // count at build time.
            ai.ChList = this.ImagingProtocol.EnabledChannels;
		    this.MeasurementContextViewModel.FootPrintCursor.C_Count = ai.ChList.Count;
			return ai;
		}

        ActionItemCH makeActionItemCH_Single_SF()
        {
            ActionItemCH ai = this.makeActionItemCH_base();

            // The channel is cloned so that the overrides below do not change the protocol's own
            // channel.
            var ch = (Channel)GetSoftFocusChannel(ImagingProtocol).Clone();

            ch.IsEnabled = true;
            ch.ZParameter.ZStackMode = EChannelZStackMode.OneImageAtBottom;
            // The SF method parameters come from AppModel.CurrentInstance's current protocol,
            // while the channel comes from ImagingProtocol.
            var sfmethod = GetSFMethodParameter(ch, AppModel.CurrentInstance.Experiment.CurrentImagingProtocol.FocusSetting.SFParameter, this.EquipmentProvider.MachineType);


            ch.CameraSetting.Binning = sfmethod.Binning;
            ch.CameraSetting.Gain = sfmethod.Gain;
            ch.LightSource.Power = sfmethod.Power;
            ch.LightSource.Exposure = sfmethod.Exposure;
            ai.SingleChannel = ch;
            return ai;
        }

        /// <summary>
        /// Picks the channel whose Number equals the soft-focus TargetCh, or the first channel if
        /// none matches. First throws InvalidOperationException on an empty channel list.
        /// </summary>
        public static Channel GetSoftFocusChannel(ImagingProtocol imagingProtocol)
        {
            Channel result = null;
            foreach (Channel ch in imagingProtocol.ChannelList)
            {
                if (ch.Number == imagingProtocol.FocusSetting.SFParameter.TargetCh)
                {
                    result = ch;
                    break;
                }
            }
            if (null == result)
            {
                result = imagingProtocol.ChannelList.First<Channel>();
            }
            return result;
        }


        /// <summary>
        /// Uses the configured entry for the channel's method if there is one; SingleOrDefault
        /// throws if two entries share that method. Otherwise it falls back to generated defaults
        /// (ICM defaults are built from the camera's available binnings), and First throws if those
        /// lack the method too.
        /// </summary>
        public static SFMethodParameter GetSFMethodParameter(Channel sfCh, SFParameter sfParameter, EMachineType machineType)
        {
            SFMethodParameter retval = sfParameter.SingleOrDefault(p => p.Method == sfCh.Method);
            if(null == retval)
            {
                int[] binnings = sfCh.CameraSetting.Camera.IProperty.AvailableBinnings;
                retval = (machineType == EMachineType.ICM? SFParameter.GenDefault_ICM(binnings): SFParameter.GenDefault_CV1000()).Where(p => p.Method == sfCh.Method).First<SFMethodParameter>();
            }
            return retval;
        }

        ActionItemZMoveToBottomOnTheCurrentField makeActionItemZMoveToBottomOnTheCurrentField()
        {
            ActionItemZMoveToBottomOnTheCurrentField ai = new ActionItemZMoveToBottomOnTheCurrentField();
            InitActionItemZMove(ai);
            return ai;
        }

        ActionItemZMove makeActionItemZMove(SnapMode snapMode)
        {
            // The current sub item's ZSetting takes priority over the protocol's for the snap
            // position. InitActionItemZMove still sets the item's ZSetting to the protocol's.
            var mes = ImagingProtocol.GetCurrentSubItem();

            decimal zpos_um = ZSnapPosDic[snapMode](mes != null ? mes.ZSetting : ImagingProtocol.ZSetting);
            
            var ai = new ActionItemZMove();
            ai.ZPos = new ZPosition() { Value_um = zpos_um };
            InitActionItemZMove(ai);
            return ai;
        }

        /// <summary>
        /// Shared setup for absolute Z moves, including the Z backlash switch and its distance in
        /// pulses from system settings.
        /// </summary>
        void InitActionItemZMove(IActionItemZMove actionItem)
        {
            actionItem.ZMotorModel = this.MeasurementManager.ZMotorModel;
            actionItem.DeviceZMotor = this.MeasurementManager.DeviceZMotor;
            actionItem.StageModel = this.MeasurementManager.StageModel;
            actionItem.FootPrintCursor = MeasurementContextViewModel.FootPrintCursor;
            actionItem.DoZBackLashControl = SettingProvider.System.BacklashSetting.DoZBacklash;
            actionItem.ZBackDistance_pulse = SettingProvider.System.BacklashSetting.ZBackDistance;
            actionItem.ZSetting = ImagingProtocol.ZSetting;
        }

		/// <summary>
		/// Relative steps get no backlash settings, unlike the absolute moves set up by
		/// InitActionItemZMove.
		/// </summary>
		ActionItemZRel makeActionItemZRel()
		{
            return new ActionItemZRel()
            {
                ZMotorModel = this.MeasurementManager.ZMotorModel,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                FootPrintCursor = MeasurementContextViewModel.FootPrintCursor
            };
		}

		/// <summary>
		/// Takes the current channel alias, so the shutter acts on whichever channel the alias
		/// points to when it runs.
		/// </summary>
		ActionItemShutter makeActionItemShutter()
		{
            return new ActionItemShutter() 
            { 
                CurrentChannelAlias = this.CurrentChannelAlias,
                BeamModel = this.MeasurementManager.BeamModel,
                DeviceBeamCombiner = this.MeasurementManager.DeviceBeam,
                DeviceBF = this.MeasurementManager.DeviceBF
            };
		}

        /// <summary>
        /// Same wiring as the shutter item plus DeviceUtility; callers set IsOpen and IsUseShutter.
        /// </summary>
        ActionItemExciterPower makeActionItemExciterPower()
        {
            return new ActionItemExciterPower()
            {
                CurrentChannelAlias = this.CurrentChannelAlias,
                BeamModel = this.MeasurementManager.BeamModel,
                DeviceBeamCombiner = this.MeasurementManager.DeviceBeam,
                DeviceBF = this.MeasurementManager.DeviceBF,
                DeviceUtility = this.MeasurementManager.DeviceUtility
            };
        }

        ActionItemExciterIntensity makeActionItemExciterIntensity()
        {
            return new ActionItemExciterIntensity()
            {
                CurrentChannelAlias = this.CurrentChannelAlias,
                BeamModel = this.MeasurementManager.BeamModel,
                DeviceBeamCombiner = this.MeasurementManager.DeviceBeam,
                DeviceBF = this.MeasurementManager.DeviceBF,
            };
        }

        /// <summary>
        /// TemperatureControlUnitMounted starts as true; MakeChangeObjectiveLens replaces it with
        /// its argument.
        /// </summary>
        ActionItemMSRevolver makeActionItemMSRevolver()
		{
            return new ActionItemMSRevolver() 
            { 
                RevolverModel = this.MeasurementManager.MSRevolverModel,
                DeviceMSRevolver = this.MeasurementManager.DeviceMSRevolver,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                DeviceTempetature = this.MeasurementManager.DeviceTemperatureControl,
                TemperatureControlUnitMounted = true,
            };
		}
		
		ActionItemCSUDiskPos makeActionItemCSUDiskPos()
		{
            return new ActionItemCSUDiskPos()
            {
                PinholeDiskModel = this.MeasurementManager.PinholeDiskModel,
                DeviceCSU = this.MeasurementManager.DeviceCSU,
            };
		}
		
		/// <summary>
		/// isWaitSpeedChange defaults to false, so by default the item does not wait for the disk
		/// to reach the new speed.
		/// </summary>
		ActionItemCSUMS makeActionItemCSUMS(bool isWaitSpeedChange = false)
		{
            return new ActionItemCSUMS()
            {
                PinholeDiskModel = this.MeasurementManager.PinholeDiskModel,
                DeviceCSU = this.MeasurementManager.DeviceCSU,
                IsWaitSpeedChange = isWaitSpeedChange
            };
		}
		
		ActionItemICMLaserEnhancement makeActionItemLaserEnhancement()
		{
            return new ActionItemICMLaserEnhancement()
            {
                DeviceBeam = this.MeasurementManager.DeviceBeam
            };
		}

        /// <summary>
        /// The light-source list is taken from the equipment configuration here;
        /// MakeSetLightSourceAndCsuDeviceUsingImagingProtocol assigns it again from its own
        /// argument.
        /// </summary>
        ActionItemLightSourceInitializer makeActionItemLightSourceInitializer()
        {
            return new ActionItemLightSourceInitializer()
            {
                DeviceBeam = this.MeasurementManager.DeviceBeam,
                DeviceBF = this.MeasurementManager.DeviceBF,
                DeviceUtility = this.MeasurementManager.DeviceUtility,
                LightSourceList = this.EquipmentProvider.Config.LightSourceList
            };
        }
		
		ActionItemLoader makeActionItemLoader()
		{
            return new ActionItemLoader()
            {
                StageModel = this.MeasurementManager.StageModel,
                DeviceSampleLoader = this.MeasurementManager.DeviceSampleLoader
            };
		}
		
		ActionItemCO2 makeActionItemCO2()
		{
			return new ActionItemCO2() { DeviceStageIncubator = this.MeasurementManager.DeviceStageIncubator };
		}
		
		ActionItemTemperature makeActionItemTemperature()
		{
			return new ActionItemTemperature() { DeviceTemperature = this.MeasurementManager.DeviceTemperatureControl };
		}
		
		ActionItemBeamCombiner makeActionItemBeamCombiner()
		{
			return new ActionItemBeamCombiner() { DeviceBeam = this.MeasurementManager.DeviceBeam };
		}
		
		ActionItemBrightField makeActionItemBrightField()
		{
			return new ActionItemBrightField() { DeviceBF = this.MeasurementManager.DeviceBF };
		}
		
		ActionItemStageCheck makeActionItemStageCheck()
		{
			// The lowercase field holds the same value as the MeasurementManager property.
			return new ActionItemStageCheck() { DeviceStage = this.measurementManager.DeviceStage, DeviceUtility = this.measurementManager.DeviceUtility };
		}
		
		ActionItemStage makeActionItemStage()
		{
			return new ActionItemStage() { DeviceUtility = this.measurementManager.DeviceUtility };
		}

		ActionItemStageSpeed makeActionItemStageSpeed(int speed)
		{
			return new ActionItemStageSpeed() { DeviceStage = this.measurementManager.DeviceStage, Speed = speed };
		}
		
		/// <summary>
		/// Uses DeviceTemperatureControl2, not the DeviceTemperatureControl used by the other
		/// temperature items.
		/// </summary>
		ActionItemICMRomSave makeActionItemICMRomSave(ESaveMemoryMode saveMode, bool tempertureControlMounted)
		{
			return new ActionItemICMRomSave()
            {
                DeviceStage = this.MeasurementManager.DeviceStage,
                DeviceTemperature = this.MeasurementManager.DeviceTemperatureControl2,
                DeviceUtility = this.MeasurementManager.DeviceUtility,
                Mode = saveMode,
                TemperatureControlMounted = tempertureControlMounted
            };
		}
		
		ActionItemRomSave makeActionItemSave()
		{
			return new ActionItemRomSave() { DeviceUtility = this.MeasurementManager.DeviceUtility };
		}

		ActionItemRomLens makeActionItemRomLnes(EquipmentConfiguration equipmentConfiguration)
		{
			return new ActionItemRomLens() { DeviceUtility = measurementManager.DeviceUtility, EquipmentConfiguration = equipmentConfiguration };
		}

		ActionItemTemperatureRomSet makeActionItemTemperatureRomSet(EquipmentConfiguration equipmentConfiguration, ActionItemTemperatureRomSet.RomMode mode)
		{
			return new ActionItemTemperatureRomSet() { DeviceTemperature = measurementManager.DeviceTemperatureControl, EquipmentConfiguration = equipmentConfiguration, Mode = mode };
		}

        /// <summary>
        /// Bound to the shared selected-channel model, so the exposure uses whichever channel is
        /// selected when it runs.
        /// </summary>
        ActionItemCameraExposure makeActionItemCameraExposure()
        {
            return new ActionItemCameraExposure()
            {
                ChannelModel = this.MeasurementManager.SelectedChannelModel,
                ImageAquisition = this.ImageAquisition
            };
        }

        ActionItemCameraParamChecker makeActionItemCameraParamSetter()
        {
            return new ActionItemCameraParamChecker()
            {
                ChannelModel = this.MeasurementManager.SelectedChannelModel,
                ImageAquisition = this.ImageAquisition
            };
        }
        /// <summary>
        /// Beyond building the transfer item, this replaces OnLightSourcePower and
        /// OffLightSourcePower on the shared ImageAquisition each time it is called, so the
        /// transfer item built last decides which exciter composites those callbacks run. Their
        /// IsUseShutter comes from the protocol's DoShutterManagement at build time, not from the
        /// flag passed to AddAcquisitionActions.
        /// </summary>
        ActionItemImageTransfer makeActionItemImageTransfer()
        {
            var actionItem = new ActionItemImageTransfer()
            {
                ChannelModel = this.MeasurementManager.SelectedChannelModel,
                ImageAquisition = this.ImageAquisition
            };
            ActionComponent onPowerComposite = new ActionComposite();
            ActionItemExciterPower acOn = this.makeActionItemExciterPower();
            acOn.IsOpen = true;
            acOn.IsUseShutter = this.ImagingProtocol.ChannelList.DoShutterManagement;
            onPowerComposite.Add(acOn);
            actionItem.ImageAquisition.OnLightSourcePower = () => onPowerComposite.Exec();
            
            ActionComponent offPowerComposite = new ActionComposite();
            ActionItemExciterPower acOff = this.makeActionItemExciterPower();
            acOff.IsOpen = false;
            acOff.IsUseShutter = this.ImagingProtocol.ChannelList.DoShutterManagement;
            offPowerComposite.Add(acOff);
            actionItem.ImageAquisition.OffLightSourcePower = () => offPowerComposite.Exec();

            return actionItem;
        }

        /// <summary>
        /// The time value goes unchanged into ActionItemDelay; AddAcquisitionActions passes 0 for
        /// the delay before transfer.
        /// </summary>
        ActionItemDelay makeActionItemDelay(int time)
        {
            return new ActionItemDelay(time);
        }

        /// <summary>
        /// Plans every well in the protocol's zigzag order, with all its areas and fields.
        /// </summary>
        ActionItemFields makeActionItemFieldsForRec()
        {
            var actionItem = MakeActionItemField1();

            var mes = this.ImagingProtocol;
            var wafsiList = MakeActionWAFSiListForRec(mes);
            WAFSiManage mng = new WAFSiManage(wafsiList, mes);
            actionItem.WAFSiManage = mng;

            return actionItem;
        }

        /// <summary>
        /// Makes one entry per field of the area, each in the protocol's current well with well and
        /// area index 1, and numbers the fields from 1 in list order. An area with no fields gives
        /// an empty list.
        /// </summary>
        ActionItemFields makeActionItemOneField(Area oneFieldArea)
        {
            var actionItem = MakeActionItemField1();

            var mes = this.ImagingProtocol;
            List<WAFSi> wafsiList = new List<WAFSi>();
            MeasurementSettingSubItem mesub = mes.GetCurrentSubItem();
            int eachFieldIndex = 1;


            foreach (Field field in oneFieldArea.Fields)
            {
                WAFSi wafsi = new WAFSi()
                {
                    Well = mes.CurrentWell,
                    Area = oneFieldArea,
                    Field = field,

                    WellIndex = 1,
                    AreaIndex = 1,
                    AreaIndexCount = 1,
                    EachFieldIndex = eachFieldIndex,
                    FieldIndex = eachFieldIndex,
                    FieldIndexCount = oneFieldArea.Fields.Count,

                    MeasurementSettingSubItem = mesub,
                };
                wafsiList.Add(wafsi);

                eachFieldIndex++;
            }

            WAFSiManage mng = new WAFSiManage(wafsiList, mes);
            actionItem.WAFSiManage = mng;

            return actionItem;
        }

        /// <summary>
        /// 密度マップ用。全視野淵にある視野が一つのエリアになった、Areaを作る。
        /// </summary>
        ActionItemFields MakeActionItemMultiWell(Area mapArea)
        {
            // Repeats the fields of mapArea in each well, treating them as one area per well.
            var actionItem = MakeActionItemField1();

            var mes = this.ImagingProtocol;
            var wafsiList = MakeActionWAFSiListForMultiWell(mes, mapArea);
            WAFSiManage mng = new WAFSiManage(wafsiList, mes);
            actionItem.WAFSiManage = mng;

            return actionItem;
        }

        /// <summary>
        /// Base fields item with stage, revolver, Z and backlash settings but no WAFSiManage; each
        /// caller assigns one before returning. Reading WaitForNextFieldMeasurementPossible throws
        /// while ImageAquisition is null.
        /// </summary>
        ActionItemFields MakeActionItemField1()
        {
            return new ActionItemFields()
            {
                StageModel = this.MeasurementManager.StageModel,
                MeasurementSetting = this.ImagingProtocol,
                MSRevolverModel = this.MeasurementManager.MSRevolverModel,
                SelectedChannelModel = this.MeasurementManager.SelectedChannelModel,
                DeviceStage = this.MeasurementManager.DeviceStage,
                DeviceZMotor = this.MeasurementManager.DeviceZMotor,
                FootPrintCursor = this.MeasurementContextViewModel.FootPrintCursor,
                DoXYBackLashControl = SettingProvider.System.BacklashSetting.DoXYBacklash,
                DoEveryTimeXYBackLashControl = this.SettingProvider.System.BacklashSetting.DoEveryTimeXYBacklash,
                XYBackDistance_pulse = SettingProvider.System.BacklashSetting.XYBackDistance,
                WaitForNextFieldMeasurementPossible = this.WaitForNextFieldMeasurementPossible
            };
        }

        static List<WAFSi> MakeActionWAFSiListForRec(ImagingProtocol mes)
        {
            // ZigZagWells supplies the wells in the order the stage visits them, and the list is
            // built in that order.
            List<Well> allWellInSetting = mes.ZigZagWells;
            return MakeActionWAFSiListForRecBase(mes, allWellInSetting);
        }

        static List<WAFSi> MakeActionWAFSiListForMultiWell(ImagingProtocol mes, Area mapArea)
        {
            List<Well> allWellInSetting = mes.ZigZagWells;
            return MakeActionWAFSiListForMultiWellBase(mes, allWellInSetting, mapArea);
        }

        /// <summary>
        /// Expects wells already sorted by Row, because the highest row is read from the last
        /// element; an empty list throws. Odd rows run in ascending Number and even rows in
        /// descending Number. Example: row 1 holds 1, 2, 3 and row 2 holds 4, 5, 6, giving 1, 2, 3,
        /// 6, 5, 4. Wells with Row below 1 are dropped.
        /// </summary>
        static List<Well> ZigZagWellAreaSort(List<Well> sortedWells)
        {
            int maxRow = sortedWells.Last<Well>().Row;
            List<Well> corrctlySortedList = new List<Well>();
            for (int r = 1; r <= maxRow; r++)
            {
                if (r % 2 == 1)
                {
                    corrctlySortedList.AddRange(sortedWells.Where(x => x.Row == r).OrderBy(x => x.Number).ToList<Well>());
                }
                else
                {
                    corrctlySortedList.AddRange(sortedWells.Where(x => x.Row == r).OrderByDescending(x => x.Number).ToList<Well>());
                }
            }

            sortedWells = corrctlySortedList;
            return sortedWells;
        }

        static List<WAFSi> MakeActionWAFSiListForRecBase(ImagingProtocol mes, List<Well> sortedWells)
        {
            List<WAFSi> wafsiList = new List<WAFSi>();

            int wellCount = 0;
            foreach (var w in sortedWells)
            {
                wellCount++;
                // With one setting for all wells, the area and field layout comes from
                // SameSetting, while each WAFSi still records the real well w.
                Well well = mes.Wells.UsesSameSettingParWell ? mes.Wells.SameSetting : w;
                IEnumerable<int> areaFieldCount = well.Areas.Select(a => a.Fields.Count);
                int fieldCountOnThisWell = 0;
                // Total fields in this well across all its areas, stored as FieldIndexCount on
                // each entry.
                areaFieldCount.ToList().ForEach(fcnt => fieldCountOnThisWell += fcnt);
                int areaCount = 0, fieldIndex = 0;
                foreach (var area in well.Areas)
                {

                    areaCount++;

                    MeasurementSettingSubItem mesub = null;
                    // In Area key mode the sub item is looked up by area; in Well key mode it is
                    // looked up by the real well w, since wellkey is w in both branches. A missing
                    // key leaves the sub item null.
                    if (mes.SubItemKeyMode == ESubItemKeyMode.Area)
                    {
                        mesub = mes.AreaSubItemDic.ContainsKey(area) ? mes.AreaSubItemDic[area] : null;
                    }
                    else if (mes.SubItemKeyMode == ESubItemKeyMode.Well)
                    {
                        Well wellkey = mes.Wells.UsesSameSettingParWell ? w : well;
                        mesub = mes.WellSubItemDic.ContainsKey(wellkey) ? mes.WellSubItemDic[wellkey] : null;
                    }

                    // FieldIndex runs across all areas of the well while EachFieldIndex restarts
                    // in each area. Example: areas with 2 and 3 fields give FieldIndex 1 to 5,
                    // EachFieldIndex 1, 2, 1, 2, 3, and FieldIndexCount 5.
                    int eachFieldIndex = 0;
                    foreach (var field in area.Fields)
                    {
                        fieldIndex++;
                        eachFieldIndex++;
                        WAFSi wafsi = new WAFSi()
                        {
                            Field = field,
                            Area = area,
                            Well = w,
                            MeasurementSettingSubItem = mesub,

                            UsesSameSettingParWell = mes.Wells.UsesSameSettingParWell,
                            SameSettingUsingWell = (Well)mes.Wells.SameSetting.Clone(),


                            EachFieldIndex = eachFieldIndex,

                            FieldIndex = fieldIndex,
                            FieldIndexCount = fieldCountOnThisWell,

                            AreaIndex = areaCount,
                            AreaIndexCount = well.Areas.Count,

                            WellIndex = Calc_ZigZag_WellIndex(sortedWells, w),
                        };
                        wafsiList.Add(wafsi);
                    }

                }

            }
            return wafsiList;
        

        }

        /// <summary>
        /// Each well in sortedWells gets one entry per field of mapArea, with AreaIndex and
        /// AreaIndexCount 1 and FieldIndexCount equal to mapArea's field count. The sub item is the
        /// protocol's current one for each well.
        /// </summary>
        static List<WAFSi> MakeActionWAFSiListForMultiWellBase(ImagingProtocol mes, List<Well> sortedWells, Area mapArea)
        {
            bool completeRegR = false;
            List<WAFSi> wafsiList = new List<WAFSi>();

            int wellCount = 0;
            foreach (var w in sortedWells)
            {
                if (completeRegR)
                {
                    if (mes.CurrentWell.Number == w.Number) completeRegR = false;
                }
                if (!completeRegR)
                {
                    wellCount++;
                    
                    IEnumerable<int> areaFieldCount = (mes.Wells.UsesSameSettingParWell ? mes.Wells.SameSetting : w).Areas.Select(a => a.Fields.Count);
                    int fieldCountOnThisWell = 0;
                    areaFieldCount.ToList().ForEach(fcnt => fieldCountOnThisWell += fcnt);
                    int areaCount = 0, fieldIndex = 0;

                    areaCount++;

                    MeasurementSettingSubItem mesub = mes.GetCurrentSubItem();

                    int eachFieldIndex = 0;
                    foreach (var field in mapArea.Fields)
                    {
                        fieldIndex++;
                        eachFieldIndex++;
                        WAFSi wafsi = new WAFSi()
                        {
                            Field = field,
                            Area = mapArea,
                            Well = w,
                            MeasurementSettingSubItem = mesub,


                            UsesSameSettingParWell = mes.Wells.UsesSameSettingParWell,
                            SameSettingUsingWell = (Well)mes.Wells.SameSetting.Clone(),



                            EachFieldIndex = eachFieldIndex,

                            FieldIndex = fieldIndex,
                            FieldIndexCount = mapArea.Fields.Count,

                            AreaIndex = areaCount,
                            AreaIndexCount = 1,

                            WellIndex = Calc_ZigZag_WellIndex(sortedWells, w),
                        };
                        wafsiList.Add(wafsi);
                    }
                }

            }
            return wafsiList;
        }

        /// <summary>
        /// Returns the 1-based position of well after sorting the list by Number ascending, or 0
        /// when the well is not in the list, because IndexOf returns -1.
        /// </summary>
        public static int Calc_ZigZag_WellIndex(List<Well> zigzagWells, Well well)
        {
            return zigzagWells.OrderBy(x => x.Number).ToList().IndexOf(well) + 1;
        }

        /// <summary>
        /// Returns the 1-based position of the field counted across all areas of the well in order.
        /// Example: areas with 3 and 2 fields and the second field of the second area give 3 + 2 =
        /// 5. Each Single call throws unless exactly one match exists.
        /// </summary>
        public static int Calc_ZigZag_AreaIndex(ImagingProtocol mes, Well well, Area area, Field field)
        {
            Well widx = mes.Wells.UsesSameSettingParWell ? mes.Wells.SameSetting : mes.Wells.Single(w => w == well);
            Area aidx = widx.Areas.Single(a => a == area);
            Field fidx = aidx.Fields.Single(f => f == field);
            int prevCount = 0;
            foreach (Area area2 in widx.Areas)
            {
                if (area2 == area) break;
                prevCount += area2.Fields.Count;
            }
            return aidx.Fields.IndexOf(fidx) + 1 + prevCount;
        }

		#endregion
    }
}
