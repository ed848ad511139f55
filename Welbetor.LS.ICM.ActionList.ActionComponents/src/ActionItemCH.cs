/*
 * Configures the hardware for one imaging channel. It picks the target channel, starts camera
 * parameter setup, and drives either the laser (through the beam combiner) or the bright-field
 * lamp to the channel's power. It then moves the emission filter wheel and writes the channel into
 * the channel, filter-wheel and footprint models before setting the Z offset. A failed laser, lamp
 * or filter-wheel call clears the matching model value before the exception is rethrown. Devices
 * and models come in through properties, and those the chosen path uses must be set before Exec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Devices.DevicesCommunication;


using Welbetor.LS.ICM.Models.ModelData;



using System.Resources;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    public class ActionItemCH : ActionItem
    {
        /// <summary>
        /// Channel list that Exec indexes only when neither SingleChannel nor a current measurement
        /// sub-item on FootPrintCursor is set.
        /// </summary>
        List<Channel> chList = null;
        /// <summary>
        /// イメージセットオブジェクト
        /// </summary>
        public List<Channel> ChList
        {
            get { return chList; }
            set { chList = value; }
        }

        /// <summary>
        /// When non-null, this channel is used whatever the index, ChList or the cursor's sub-item
        /// hold; the index still sets FootPrintCursor.C.
        /// </summary>
        Channel singleChannel = null;
        /// <summary>
        /// シングルチャネル
        /// ChListとの併用はできない。
        /// </summary>
        public Channel SingleChannel
        {
            get { return singleChannel; }
            set { singleChannel = value; }
        }

        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        SelectedChannelModel channelModel = null;
        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public SelectedChannelModel ChannelModel
        {
            get { return channelModel; }
            set { channelModel = value; }
        }
        BeamModel beamModel = null;
        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public BeamModel BeamModel
        {
            get { return beamModel; }
            set { beamModel = value; }
        }
        FilterWheelModel fwModel = null;
        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public FilterWheelModel FwModel
        {
            get { return fwModel; }
            set { fwModel = value; }
        }

        IBeam deviceBeamCombiner = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IBeam DeviceBeamCombiner
        {
            get { return deviceBeamCombiner; }
            set { deviceBeamCombiner = value; }
        }

        IBrightField deviceBF = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IBrightField DeviceBF
        {
            get { return deviceBF; }
            set { deviceBF = value; }
        }

        IFilterWheel deviceFW = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IFilterWheel DeviceFW
        {
            get { return deviceFW; }
            set { deviceFW = value; }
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

        ImageAcquisition imageAquisition = null;
        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public ImageAcquisition ImageAquisition
        {
            get { return imageAquisition; }
            set { imageAquisition = value; }
        }

        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public FootPrintCursor FootPrintCursor { get; set; }

        /// <summary>
        /// 同―フィールド内のチャンネルの測定順序実行モード
        /// </summary>
        public EPriorityMode PriorityMode { get; set; }

        public ActionItemCH() : base()
        {

        }
        public override ExecResult Exec(int index)
        {
            Channel targetChannel;
            // Selection order is SingleChannel first, then the enabled channels of the cursor's
            // current measurement sub-item, then ChList.
            if (SingleChannel == null)
            {
                if (FootPrintCursor.CurrentMeasurementSettingSubItem != null)
                {
                    // The index counts only enabled channels: with channels A (enabled), B
                    // (disabled) and C (enabled), index 1 selects C. An index at or past the
                    // enabled count throws ArgumentOutOfRangeException from the list indexer.
                    targetChannel = FootPrintCursor.CurrentMeasurementSettingSubItem.Channels.Where(c => c.IsEnabled).ToList()[index];
                }
                else
                {
                    // ChList is checked against its count before indexing; a negative index still
                    // reaches the indexer and throws there.
                    if (ChList.Count <= index)
                        throw new ArgumentOutOfRangeException("ActionItemCH in Exec-> ");
                    targetChannel = ChList[index];
                }
            }
            else
            {
                targetChannel = SingleChannel;
            }
            // Camera parameter setup for the channel is started before any light source or filter
            // wheel change.
            imageAquisition.BeginSetCameraParameter(targetChannel, false);
            //レーザ
            if (targetChannel.LightSource.Type == LightSourceType.Laser)
            {
                //setting ND fillter and ExOnPower
                Laser laser = ((Laser)targetChannel.LightSource.Target);
                // The laser must have an entry in BeamModel.Beams, since the later steps read and
                // write the power of this light source's entry.
                if (!BeamModel.Beams.ContainsKey(laser.LightSourceIndex))
                {
                    RiseErrorException reab = new RiseErrorException(AlarmDefines.LaserNotFound, "Laser " + laser.Name + " not found.");
                    reab.MsgArgs = new string[] {
                            laser.Name
                        };
                    throw reab;
                }
                // Both flags start in the failing state for the tests below, so if Check left them
                // unchanged the first test would throw. Execution continues only when Check leaves
                // the first flag false and the second true.
                bool isLaserExceedOrEqualErrorLCthreshold = true;
                bool isLaserExcessiveLC = false;

                // Laser Alarm チェック
                DeviceBeamCombiner.Check(targetChannel.LightSource.LightSourceIndex
                    , ref isLaserExceedOrEqualErrorLCthreshold, ref isLaserExcessiveLC);
                if (isLaserExceedOrEqualErrorLCthreshold)
                {
                    RiseErrorException reab = new RiseErrorException(AlarmDefines.CCVErrorManager_E_LaserAlarm, "Laser " + laser.Name + " alarm.");
                    reab.MsgArgs = new string[] {
                            laser.Name
                        };
                    throw reab;
                }
                if (!isLaserExcessiveLC)
                {
                    RiseErrorException reab = new RiseErrorException(AlarmDefines.CCVErrorManager_E_LaserUnstable, "Laser " + laser.Name + " unstable.");
                    reab.MsgArgs = new string[] {
                            laser.Name
                        };
                    throw reab;
                }
                // With an ND filter, the power is applied through SetPos, cast from its stored
                // type to float.
                if (laser.NDFilter != null)
                {
                    try
                    {
                        DeviceBeamCombiner.SetPos(targetChannel.LightSource.LightSourceIndex
                                    , (float)targetChannel.LightSource.Power);
                    }
                    catch(Exception ex)
                    {
                        //異常のときは、ビームモデルを初期化
                        BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].Power = null;
                        throw ex;
                    }
                }
                else
                {
                    // Without an ND filter, only a laser type that DeviceUtility reports as legacy
                    // gets SetIntensity. Other types get no device call here, yet their power is
                    // still recorded below.
                    int laserType = BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].LaserType;

                    if (DeviceUtility.IsLegacyTypeLaser(laserType) == true)
                    {
                        try
                        {
                            DeviceBeamCombiner.SetIntensity(targetChannel.LightSource.LightSourceIndex
                                        , (float)targetChannel.LightSource.Power);
                        }
                        catch (Exception ex)
                        {
                            //異常のときは、ビームモデルを初期化
                            BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].Power = null;
                            throw ex;
                        }
                    }
                }

                // Reached only after the checks and device calls above succeed; a failing device
                // call leaves the entry's Power null instead.
                BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].Power = targetChannel.LightSource.Power;
            }
            //BF
            else if (targetChannel.LightSource.Type == LightSourceType.Lamp)
            {
                try
                {
                    // Adding 0.5 before the int cast rounds half up for non-negative power: 49.5
                    // becomes 50 and 49.4 becomes 49.
                    DeviceBF.SetIntensity((int)(targetChannel.LightSource.Power + 0.5m));
                }
                catch (Exception ex)
                {
                    // A lamp failure clears the power of the BeamModel.Beams entry at the
                    // channel's light source index before rethrowing.
                    BeamModel.Beams[targetChannel.LightSource.LightSourceIndex].Power = null;
                    throw ex;
                }
            }
            //FW
            try
            {
                // Any exception from positioning, including one from reading the position value,
                // clears the current emission filter before rethrowing.
                DeviceFW.SetPos(targetChannel.Emission.FilterWheelPosition.Value);
            }
            catch (Exception ex)
            {
                FwModel.CurrentEmissionFilter = null;
                throw ex;
            }
            //カレントの設定
            FwModel.CurrentEmissionFilter = targetChannel.Emission.Target;
            ChannelModel.CurrentChannel = targetChannel;

            // C is one-based, so index 0 stores 1.
            FootPrintCursor.C = index + 1;
            FootPrintCursor.CurrentChannel = targetChannel;

            //Zオフセット更新
            switch (PriorityMode)
            {
                // Channel priority applies the channel's own Z offset and Z-stacking priority uses
                // 0; any other mode leaves the previous offset in place.
                case EPriorityMode.ChannelPriority:
                    ZPositionMotorWrap.CurrentChannelZOffset_um = targetChannel.ZParameter.ZOffset;
                    break;
                case EPriorityMode.ZStakingPriority:
                    ZPositionMotorWrap.CurrentChannelZOffset_um = 0;
                    break;
            }

            // The result comes from the base class's parameterless Exec.
            return base.Exec();
        }

    }
}
