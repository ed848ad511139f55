/*
 * Moves the stage to the next field of a scan and publishes that field's position context. Exec
 * takes the current entry from WAFSiManage, advances its index and compares the field's stage
 * pulses with the position held in StageModel. When a move is needed, it may first step to an
 * offset point so that the final approach comes from below the target on both axes. Stage errors
 * become retry, abort or logged-and-continue results. After the move it fills FootPrintCursor with
 * field, area and well data and sets the Z offsets and AF zero point; ErrExec shows the alarm
 * dialog for an interlock error.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Models.ModelData.Schema;

using Welbetor.LS.ICM.Models.ModelData;






using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    public class ActionItemFields : ActionItem
    {
        WAFSiManage wafsiManage = null;
        public WAFSiManage WAFSiManage
        {
            get { return wafsiManage; }
            set { wafsiManage = value; }
        }
        /// <summary>
        /// Optional; when set, Exec calls it before anything else and waits for it to return.
        /// </summary>
        public Action WaitForNextFieldMeasurementPossible { get; set; }

        public ActionComposite actCenterAFSF { get; set; }


        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        StageModel stageModel = null;
        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public StageModel StageModel
        {
            get { return stageModel; }
            set { stageModel = value; }
        }

        MSRevolverModel msRevolverModel = null;
        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public MSRevolverModel MSRevolverModel
        {
            get { return msRevolverModel; }
            set { msRevolverModel = value; }
        }
        SelectedChannelModel selectedChannelModel = null;
        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public SelectedChannelModel SelectedChannelModel
        {
            get { return selectedChannelModel; }
            set { selectedChannelModel = value; }
        }

        ImagingProtocol measurementSetting = null;
        public ImagingProtocol MeasurementSetting
        {
            get { return measurementSetting; }
            set { measurementSetting = value; }
        }

        /// <summary>
        /// Defaults to true, so back-lash pre-moves happen unless turned off.
        /// </summary>
        bool doXYBackRushControl = true;
        /// <summary>
        /// 前回値と、今回位置が負方向または同値以下の場合に、一旦マイナス方向に移動し、反発量をキャンセルして、
        /// 目的位置に移動するかどうか。
        /// </summary>
        public bool DoXYBackLashControl
        {
            get { return doXYBackRushControl; }
            set { doXYBackRushControl = value; }
        }

        /// <summary>
        /// Takes effect only while DoXYBackLashControl is also true.
        /// </summary>
        bool doEveryTimeXYBackRushControl = false;
        /// <summary>
        /// 常に反発キャンセルを行うかどうか。
        /// true:常に反発キャンセルを行う
        /// false:負方向または同値以下の場合に、反発キャンセルを行う
        /// </summary>
        public bool DoEveryTimeXYBackLashControl
        {
            get { return doEveryTimeXYBackRushControl; }
            set { doEveryTimeXYBackRushControl = value; }
        }

        /// <summary>
        /// The sign is ignored because Exec applies -Math.Abs: 300 and -300 both give a pre-move
        /// 300 pulses below the target on each axis.
        /// </summary>
        int xyBackDistance_pulse = 0;
        /// <summary>
        /// pulse. +値指定しても自動でマイナス方向に移動する。
        /// </summary>
        public int XYBackDistance_pulse
        {
            get { return xyBackDistance_pulse; }
            set { xyBackDistance_pulse = value; }
        }


        /// <summary>
        /// 現在測定中のステージX座標(_pulse)
        /// </summary>
        public int CurrentX_Pulse
        {
            // Backed by StageModel, so the position is shared with every item that uses the same
            // model instance.
            get { return StageModel.CurrentX_Pulse; }
            set { StageModel.CurrentX_Pulse = value; }
        }
        /// <summary>
        /// 現在測定中のステージY座標(_pulse)
        /// </summary>
        public int CurrentY_Pulse
        {
            get{ return StageModel.CurrentY_Pulse;}
            set{ StageModel.CurrentY_Pulse = value;}
        }

        /// <summary>
        /// XYback用、候補座標の更新
        /// </summary>
        public int OldX_Pulse
        {
            // Holds the position from before the last StageMove; Exec uses current minus old to
            // see whether the last move along an axis was zero.
            get { return StageModel.OldX_Pulse; }
            set { StageModel.OldX_Pulse = value; }
        }
        /// <summary>
        /// XYback用、候補座標の更新
        /// </summary>
        public int OldY_Pulse
        {
            get { return StageModel.OldY_Pulse; }
            set { StageModel.OldY_Pulse = value; }
        }

        /// <summary>
        /// 観察フィールドの半Field分だけ次に移動する座標
        /// </summary>
        public int OneHalfdFieldDistance_Pulse
        {
            get 
            {
                // Returns 0 while the cursor has no current channel.
                if (FootPrintCursor.CurrentChannel == null) return 0;

                // Truncates 10 × cell size (µm) × effective horizontal pixels × 1.5 ÷
                // magnification: 6.5 µm, 2048 pixels and 20× give 10 × 6.5 × 2048 × 1.5 / 20 =
                // 9984.
                return (int)(10 * (double)SelectedChannelModel.CurrentChannel.CameraSetting.Camera.HorizonalCellSize_um
                    * (double)SelectedChannelModel.CurrentChannel.CameraSetting.Camera.EffectiveHorizontalPixels_pixel
                    * (1.5)
                    / (double)MSRevolverModel.CurrentObjectiveLens.Magnification);
            }
        }

        IStage deviceStage = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IStage DeviceStage
        {
            get { return deviceStage; }
            set { deviceStage = value; }
        }
        IZMotor deviceZMotor = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IZMotor DeviceZMotor
        {
            get { return deviceZMotor; }
            set { deviceZMotor = value; }
        }

        public FootPrintCursor FootPrintCursor { get; set; }

        public ActionItemFields()
            : base()
        {
        }

        public override ExecResult Exec(int index)
        {
            if (WaitForNextFieldMeasurementPossible != null) WaitForNextFieldMeasurementPossible();

            // The index advances before the move, so even when the move below fails WAFSiManage
            // already points at the following entry.
            WAFSi wafsi = WAFSiManage.GetCurrentFieldWAFSi();
            WAFSiManage.IncrementIndex();
            Field field = wafsi.Field;

            //===========フィールド内情報を取得============
            try
            {
                // The difference is the target minus the position held in StageModel, not a fresh
                // device reading.
                int diffX = FieldStageWrap.GetStageX_pulse(field) - CurrentX_Pulse;
                int diffY = FieldStageWrap.GetStageY_pulse(field) - CurrentY_Pulse;

                int oldDiffX = CurrentX_Pulse - OldX_Pulse;
                int oldDiffY = CurrentY_Pulse - OldY_Pulse;

                // An axis counts as negative when it moves down, or when it moves at all after a
                // last move of zero on that axis. Example: current 1000, old 1000 and target 1500
                // give diffX 500 and oldDiffX 0, so true; with old 900 it is false.
                bool isNegativeDirX = (diffX < 0 || (oldDiffX == 0 && diffX != 0)); //前回値＞今回値 も含む
                bool isNegativeDirY = (diffY < 0 || (oldDiffY == 0 && diffY != 0)); //前回値＞今回値 も含む
                bool isNothingMove = (diffX == 0 && diffY == 0);

                //フィールドが同じでも、合計ステージ座標が違うヤツもいる
                if (isNothingMove)
                {
                    //GetStatusを自質しネ違いないか確認する
                    List<int> xyPalseList = DeviceStage.GetMove(0);
                    // With no planned move, the device position from GetMove(0) is checked against
                    // the model, and a mismatch corrects the model and forces the move. Both
                    // direction flags are false here because both diffs were zero, so a forced
                    // move gets a pre-move only in always-on mode.
                    if ((CurrentX_Pulse != xyPalseList[0]) || (CurrentY_Pulse != xyPalseList[1]))
                    {
                        CurrentX_Pulse = xyPalseList[0];
                        CurrentY_Pulse = xyPalseList[1];
                        isNothingMove = false;
                    }
                }

                //同じフィールドでない場合
                if (!isNothingMove)
                {
                    //XYバックラッシュ方向を戻るサイズ
                    int back_x_pulse = 0;
                    int back_y_pulse = 0;

                    // Always-on mode pre-moves to the target offset by the back distance on both
                    // axes, whatever the direction.
                    if ((DoXYBackLashControl == true) && (DoEveryTimeXYBackLashControl == true))
                    {
                        back_x_pulse = -Math.Abs(XYBackDistance_pulse);
                        back_y_pulse = -Math.Abs(XYBackDistance_pulse);

                        StageMove(FieldStageWrap.GetStageX_pulse(field) + back_x_pulse
                            , FieldStageWrap.GetStageY_pulse(field) + back_y_pulse);

                    }
                    else if ((DoXYBackLashControl == true) && (isNegativeDirX || isNegativeDirY))
                    {
                        // Direction mode: a negative move on either axis offsets both axes.
                        // Example: target (10000, 20000) with back distance 300 pre-moves to
                        // (9700, 19700), then moves to (10000, 20000).
                        back_x_pulse = -Math.Abs(XYBackDistance_pulse);
                        back_y_pulse = -Math.Abs(XYBackDistance_pulse);

                        StageMove(FieldStageWrap.GetStageX_pulse(field) + back_x_pulse
                            , FieldStageWrap.GetStageY_pulse(field) + back_y_pulse);
                    }

                    // The final move runs whenever a move is needed, after any pre-move. After a
                    // pre-move the old position is the pre-move point, so the next call sees a
                    // nonzero last move unless the back distance is 0.
                    StageMove(FieldStageWrap.GetStageX_pulse(field)
                        , FieldStageWrap.GetStageY_pulse(field));
                }
            }
            catch (RemoteDeviceBaseCommandException reex)
            {
                // The current field is cleared on any stage command error.
                StageModel.CurrentField = null;

                switch (reex.Result.ErrorInfo.Code)
                {
                    //原点移動失敗エラー
                    case (int)AlarmDefines.CCVErrorManager_E_DevMotTimeout:
                        // A timeout is only logged. The break leads to the steps after the try,
                        // where CurrentField is set to the field again and the field's context is
                        // published.
                        Provider.Current.WriteLog(new HandledException() { Information = "Stage motor timeout error has occurred. Continue.", InnerException = reex });
                        break;
                    //サーボインターロック渋滞
                    case (int)AlarmDefines.CCVErrorManager_E_DevMotorILockAbort:
                        Provider.Current.WriteLog(new HandledException() { Information = "Stage motor servo interlock has occurred. Continue.", InnerException = reex });
                        // A servo interlock returns ErrRetry with the error code; ErrExec below
                        // handles the same alarm code with a retry dialog.
                        return new ExecResult() { Result = EResult.ErrRetry, ErrCode = reex.Result.ErrorCode, OccurredException = reex };

                    default:
                        // Every other device error code aborts the sequence.
                        return new ExecResult() { Result = EResult.AbortSequence, ErrCode = reex.Result.ErrorCode, OccurredException = reex };
                }
            }
            catch (Exception ex)
            {
                StageModel.CurrentField = null;
                throw ex;
            }
            StageModel.CurrentField = field;


            // The Z bottom offset comes from the field and is set only after the move step has
            // finished or been skipped.
            ZPositionMotorWrap.CurrentFieldsZBottomOffset_um = field.BottomOffset.Value_um;

            // Cursor indices and counts come from the WAFSi entry taken at the start of Exec, not
            // from the stage position.
            FootPrintCursor.F = wafsi.FieldIndex;
            FootPrintCursor.CurrentField = field;
            FootPrintCursor.A = wafsi.AreaIndex;
            FootPrintCursor.W = wafsi.WellIndex;
            FootPrintCursor.Row = wafsi.Well.Row;
            FootPrintCursor.Col = wafsi.Well.Column;
            if (FootPrintCursor.CurrentArea != wafsi.Area) FootPrintCursor.CurrentArea = wafsi.Area;


            FootPrintCursor.F_Count = wafsi.FieldIndexCount;
            FootPrintCursor.A_Count = wafsi.AreaIndexCount;
            if (FootPrintCursor.CurrentWell != wafsi.Well)
            {
                // A well flagged to share settings copies the common items from
                // SameSettingUsingWell, and the cursor then holds SameSettingUsingWell instead of
                // the field's own well.
                if (wafsi.UsesSameSettingParWell == true)
                {
                    wafsi.Well.CopyCommonItem(wafsi.SameSettingUsingWell);
                    FootPrintCursor.CurrentWell = wafsi.SameSettingUsingWell;
                }
                else
                {
                    FootPrintCursor.CurrentWell = wafsi.Well;
                }
            }

            // The well center offset is set on every call, even when the well is unchanged.
            FieldStageWrap.WellCenterOffset_mm = wafsi.Well.CenterCoord;
            // The AF zero position is changed only for every-field focus; other focus locations
            // leave it as it was.
            if (WAFSiManage.MeasurementSetting.FocusSetting.AFFocusLocation == FocusLocationType.EveryField)
            {
                if (WAFSiManage.MeasurementSetting.FocusSetting.IsUseAF == true)
                {
                    // A null origin keeps the previous zero position, while AF being off clears it
                    // to null.
                    decimal? af = StageModel.GetAFOrigin(field);

                    if (af != null)
                    {
                        ZPositionMotorWrap.CurrentFieldsAFZeroPosition_mm = af;
                    }
                    //AF原点が取れていない場合は前回の位置をそのままにする
                }
                else
                {
                    ZPositionMotorWrap.CurrentFieldsAFZeroPosition_mm = null;
                }
            }
            // The sub-item set here is what ActionItemCH reads to pick its channel among the
            // enabled ones.
            FootPrintCursor.CurrentMeasurementSettingSubItem = wafsi.MeasurementSettingSubItem;
            return base.Exec();
        }

        /// <summary>
        /// Updates the model before SetMove, so the current position holds the requested point even
        /// if SetMove throws, and the old position gets the point from before this call.
        /// </summary>
        private void StageMove(int nextX_Pulse, int nextY_Pulse)
        {
            //移動前に現在位置を古い座標として保持したうえで、現在の座標を格納する
            OldX_Pulse = CurrentX_Pulse;
            OldY_Pulse = CurrentY_Pulse;
            CurrentX_Pulse = nextX_Pulse;
            CurrentY_Pulse = nextY_Pulse;
            DeviceStage.SetMove(0, nextX_Pulse, nextY_Pulse);

        }

        public override ExecResult Exec()
        {
            // Both entry points do the same work, since Exec(index) ignores its index.
            return Exec(0);
        }

        /// <summary>
        /// Only the servo interlock code raises the alarm dialog, which offers Retry. The callback
        /// maps Retry to ExecRetry and Stop to AbortSequence, and any other code returns
        /// ExecResult.OK.
        /// </summary>
        public override ExecResult ErrExec(int code)
        {
            ExecResult res = ExecResult.OK;
            switch (code)
            {
                //サーボインターロック渋滞
                case (int)AlarmDefines.CCVErrorManager_E_DevMotorILockAbort:
                    Provider.Current.RaiseAlarm((AlarmDefines)code, true, new EDialogButton[] { EDialogButton.Retry }, btn =>
                    {
                        switch (btn)
                        {
                            case EDialogButton.Stop:
                                res = new ExecResult() { Result = EResult.AbortSequence };
                                break;
                            case EDialogButton.Retry:
                                res = new ExecResult() { Result = EResult.ExecRetry };
                                break;
                        }
                    });
                    break;
            }
            // Returns whatever the callback set by the time RaiseAlarm returns, or OK if it has
            // not run.
            return res;
        }
    }
}
