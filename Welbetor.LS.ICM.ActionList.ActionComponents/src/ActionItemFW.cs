/*
 * Moves the emission filter wheel to the position of the channel at the given index in ChList and
 * records that channel's emission filter as current in the filter-wheel model. If positioning
 * fails, the current filter is cleared and the exception rethrown, so the model does not keep the
 * previous filter.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

using Welbetor.LS.ICM.Models.ModelData;

using Welbetor.LS.ICM.Models.ModelData.Primitive;





namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    public class ActionItemFW : ActionItem
    {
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
        /// モデルのインスタンスを示す。
        /// </summary>
        FilterWheelModel fwModel = null;
        /// <summary>
        /// モデルのインスタンスを示す。
        /// </summary>
        public FilterWheelModel FwModel
        {
            get { return fwModel; }
            set { fwModel = value; }
        }

        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        IFilterWheel deviceFW = null;
        /// <summary>
        /// デバイスのインスタンスを示す。
        /// </summary>
        public IFilterWheel DeviceFW
        {
            get { return deviceFW; }
            set { deviceFW = value; }
        }

        public ActionItemFW()
            : base()
        {

        }
        public override ExecResult Exec(int index)
        {
            // An index at or past ChList.Count throws before any device call.
            if (ChList.Count <= index) throw new ArgumentOutOfRangeException("ActionItemCH in Exec-> ");
            Channel targetChannel = ChList[index];
            try
            {
                DeviceFW.SetPos(targetChannel.Emission.FilterWheelPosition.Value);
            }
            catch (Exception ex)
            {
                FwModel.CurrentEmissionFilter = null;
                throw ex;
            }
            //カレントの設定
            FwModel.CurrentEmissionFilter = targetChannel.Emission.Target;

            // Only the filter-wheel model changes here; the channel, beam and cursor state set by
            // ActionItemCH stay as they were.
            return base.Exec();
        }

    }
}
