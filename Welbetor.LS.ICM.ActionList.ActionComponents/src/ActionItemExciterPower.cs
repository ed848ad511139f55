/*
 * Drives excitation light for the channel that ChangeChannel resolves at call time. For a laser
 * with an ND filter only the shutter is switched; for other lasers the shutter is switched first
 * and then power is sent as a legacy on/off level or as an intensity. For a lamp, power and
 * intensity are sent together. BeamModel's UnderEmission for the channel's light source is set to
 * IsOpen only after a laser path that ends normally, and is set to null when a device call fails
 * with an exception other than a remote command error from SetSH. IsOpen and IsUseShutter are
 * fixed by the constructor but can be changed later through their setters.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Primitive;


using Welbetor.LS.ICM.Models.ModelData;







namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Opens or closes excitation light for one channel: laser shutter and power, or bright-field
    /// lamp power and intensity. Shutter interlock failures return ErrRetry so ErrExec can offer a
    /// retry dialog.
    /// </summary>
    public class ActionItemExciterPower : ActionItem
    {

        /// <summary>
        /// When non-null, ChangeChannel reads this alias's Target on every access, so the channel
        /// is picked when Exec runs rather than when the item is built.
        /// </summary>
        AliasObject<Channel> currentChannelAlias = null;
        /// <summary>
        /// チャンネルAliasを設定する必要がある場合はチャンネルAliasを使う。
        /// ない場合はこちらを使う。
        /// </summary>
        public AliasObject<Channel> CurrentChannelAlias
        {
            get { return currentChannelAlias; }
            set { currentChannelAlias = value; }
        }

        Channel changeChannel = null;
        /// <summary>
        /// 変更チャンネルを示す。
        /// </summary>
        public Channel ChangeChannel
        {
            // A set alias always wins over the directly assigned channel.
            get { return currentChannelAlias == null ? changeChannel : currentChannelAlias.Target; }
            // While an alias is set, a value stored here is kept but never returned.
            set { changeChannel = value; }
        }

        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        BeamModel beamModel = null;
        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public BeamModel BeamModel
        {
            get { return beamModel; }
            set { beamModel = value; }
        }

        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        IBeam deviceBeamCombiner = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IBeam DeviceBeamCombiner
        {
            get { return deviceBeamCombiner; }
            set { deviceBeamCombiner = value; }
        }

        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        IBrightField deviceBF = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IBrightField DeviceBF
        {
            get { return deviceBF; }
            set { deviceBF = value; }
        }

        IUtility deviceUtility = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IUtility DeviceUtility
        {
            get { return deviceUtility; }
            set { deviceUtility = value; }
        }

        /// <summary>
        /// When false, SetSH is never called, so a laser with an ND filter gets no device command
        /// at all.
        /// </summary>
        bool isUseShutter = false;
        public bool IsUseShutter
        {
            get { return isUseShutter; }
            set { isUseShutter = value; }
        }
        /// <summary>
        /// Defaults to false, so an item built without a status closes the light.
        /// </summary>
        bool isOpen;
        public bool IsOpen
        {
            get { return isOpen; }
            set { isOpen = value; }
        }
        /// <summary>
        /// Builds a closed item that leaves the shutter alone.
        /// </summary>
        public ActionItemExciterPower()
            : this(ExciterPowerStatus.OFF, MechanicalShutter.UnUse)
        {

        }

        public ActionItemExciterPower(ExciterPowerStatus status)
            : this(status, MechanicalShutter.UnUse)
        {

        }
        /// <summary>
        /// Any status other than OFF means open, and any shutter value other than UnUse means the
        /// shutter is driven.
        /// </summary>
        public ActionItemExciterPower(ExciterPowerStatus status, MechanicalShutter mechanicalShutter)
        {
            // Both flags are only ever set to true here, so the field defaults of false stand for
            // OFF and UnUse.
            if (status != ExciterPowerStatus.OFF)
            {
                IsOpen = true;
            }
            if (mechanicalShutter != MechanicalShutter.UnUse)
            {
                IsUseShutter = true;
            }
        }
        public override ExecResult Exec(int index)
        {
            // A null channel makes the next line throw before any device is touched.
            Channel targetChannel = ChangeChannel;

            // A light source that is neither Laser nor Lamp gets no device call and no model
            // update, and falls through to base.Exec.
            if (targetChannel.LightSource.Type == LightSourceType.Laser)
            {
                Laser laser = (Laser)targetChannel.LightSource.Target;
                // With an ND filter only the shutter is switched, and nothing at all happens when
                // IsUseShutter is false, yet UnderEmission is still recorded below.
                if (laser.NDFilter != null)
                {
                    if (IsUseShutter)
                    {
                        // The shutter command is 1 to open and 0 to close.
                        int shuttrt = (IsOpen) ? 1 : 0;
                        try
                        {
                            // The device is addressed by the laser's own index, while BeamModel
                            // entries are keyed by the channel's light source index.
                            DeviceBeamCombiner.SetSH(laser.LightSourceIndex, shuttrt);
                        }
                        catch (RemoteDeviceBaseCommandException reex)
                        {
                            //インターロック解除前のエラー
                            if (reex.Result.ErrorInfo.Code == (int)AlarmDefines.CCVErrorManager_E_LaserShutterFail)
                            {
                                Provider.Current.WriteLog(new HandledException() { Information = "Shutter interlocked error has occurred. Continue.", InnerException = reex });
                                // Returning here skips the UnderEmission update at the end, so the
                                // model keeps its previous value until the retry runs Exec again.
                                return new ExecResult() { Result = EResult.ErrRetry, ErrCode = reex.Result.ErrorCode, OccurredException = reex };
                            }
                            // Any other remote command error aborts the sequence, and
                            // UnderEmission is left unchanged.
                            return new ExecResult() { Result = EResult.AbortSequence, ErrCode = reex.Result.ErrorCode, OccurredException = reex };
                        }
                        catch (Exception ex)
                        {
                            //異常のときは、ビームモデルを初期化
                            BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].UnderEmission = null;
                            throw ex;
                        }
                    }
                }
                else
                {
                    // This outer try also catches the rethrow from the inner catch, so
                    // UnderEmission is cleared a second time before the exception leaves the
                    // method. A remote command error from SetPower or SetIntensity also lands in
                    // this outer catch, so it is rethrown instead of returning ErrRetry.
                    try
                    {
                        // The shutter is switched before laser power, so an interlock return here
                        // skips the power change entirely.
                        if (IsUseShutter)
                        {
                            // Same shutter mapping as in the ND filter branch: 1 opens and 0
                            // closes.
                            int shuttrt = (IsOpen) ? 1 : 0;
                            try
                            {
                                DeviceBeamCombiner.SetSH(laser.LightSourceIndex, shuttrt);
                            }
                            catch (RemoteDeviceBaseCommandException reex)
                            {
                                //インターロック解除前のエラー
                                if (reex.Result.ErrorInfo.Code == (int)AlarmDefines.CCVErrorManager_E_LaserShutterFail)
                                {
                                    Provider.Current.WriteLog(new HandledException() { Information = "Shutter interlocked error has occurred. Continue.", InnerException = reex });
                                    // Because this is a return and not a throw, the outer catch is
                                    // bypassed and the power step below never runs.
                                    return new ExecResult() { Result = EResult.ErrRetry, ErrCode = reex.Result.ErrorCode, OccurredException = reex };
                                }
                                return new ExecResult() { Result = EResult.AbortSequence, ErrCode = reex.Result.ErrorCode, OccurredException = reex };
                            }
                            catch (Exception ex)
                            {
                                //異常のときは、ビームモデルを初期化
                                BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].UnderEmission = null;
                                throw ex;
                            }
                        }

                        // LaserType comes from the cached beam model, not from the device, so the
                        // model entry must exist before Exec runs.
                        int laserType = BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].LaserType;

                        if (DeviceUtility.IsLegacyTypeLaser(laserType) == true)
                        {
                            //legacy
                            int power = (IsOpen == true) ? 2 : 0;
                            // Legacy lasers take a power level of 2 for on and 0 for off, and the
                            // channel's Power value is not used.
                            DeviceBeamCombiner.SetPower(laser.LightSourceIndex, power);
                        }
                        else
                        {
                            //LgiComplete
                            //power 0 : close shutter
                            DeviceBeamCombiner.SetIntensity(laser.LightSourceIndex, (IsOpen == true) ? (float)targetChannel.LightSource.Power : 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        //異常のときは、ビームモデルを初期化
                        BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].UnderEmission = null;
                        throw ex;
                    }
                }
                //異常がなかったら、現在設定値を保存
                BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].UnderEmission = IsOpen;
            }
            else if (targetChannel.LightSource.Type == LightSourceType.Lamp)
            {
                // In the lamp branch UnderEmission is never set on success; it is only set to null
                // when a lamp call fails.
                try
                {
                    if (IsOpen)
                    {
                        // Power is switched on before intensity is sent, and switched off before
                        // intensity drops to zero, so each direction uses the same order.
                        DeviceBF.SetPower(1);
                        // Intensity is rounded half up to an integer, for example 12.6 becomes 13
                        // and 12.4 becomes 12.
                        DeviceBF.SetIntensity((int)(targetChannel.LightSource.Power + 0.5m));

                    }
                    else
                    {
                        DeviceBF.SetPower(0);
                        DeviceBF.SetIntensity(0);

                    }
                }
                catch (Exception ex)
                {
                    //異常のときは、ビームモデルを初期化
                    BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].UnderEmission = null;
                    throw ex;
                }
            }

            // Every path that does not return early or throw ends here and returns the base
            // result.
            return base.Exec();
        }
        /// <summary>
        /// エキサイトランプ点灯状態
        /// </summary>
        public enum ExciterPowerStatus : int
        {
            /// <summary>
            /// 消灯
            /// </summary>
            OFF = 0,
            /// <summary>
            /// 点灯
            /// </summary>
            ON = 1,
        }
        /// <summary>
        /// メカニカルシャッター使用有無
        /// </summary>
        public enum MechanicalShutter : int
        {
            /// <summary>
            /// Not use mechanical shutter.
            /// </summary>
            UnUse = 0,
            /// <summary>
            /// Use mechanical shutter.
            /// </summary>
            Use = 1,
        }

        /// <summary>
        /// Interlock alarm shows a dialog; Retry re-runs Exec and Stop aborts. Other codes, and any
        /// button not handled, return OK.
        /// </summary>
        public override ExecResult ErrExec(int code)
        {
            // Starts as OK, so any code other than the shutter interlock returns OK without
            // showing a dialog.
            ExecResult res = ExecResult.OK;
            switch (code)
            {
                //ND Filter インターロック角度未達（Retry）
                case (int)AlarmDefines.CCVErrorManager_E_LaserShutterFail:
                    // Only a Retry button is passed to the dialog. The callback stores its choice
                    // in res, which this method returns.
                    Provider.Current.RaiseAlarm((AlarmDefines)code, true, new EDialogButton[] { EDialogButton.Retry }, btn =>
                    {
                        switch (btn)
                        {
                            case EDialogButton.Stop:
                                res = new ExecResult() { Result = EResult.AbortSequence };
                                break;
                            case EDialogButton.Retry:
                                // ExecRetry asks the caller to run Exec again. It is distinct from
                                // the ErrRetry that Exec returns to reach this method.
                                res = new ExecResult() { Result = EResult.ExecRetry };
                                break;
                        }
                    });
                    break;
            }
            return res;
        }
    }
}
