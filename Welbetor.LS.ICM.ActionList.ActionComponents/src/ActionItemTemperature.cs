/*
 * Starts or stops temperature control on the temperature device depending on IsStart, which
 * defaults to false, so an unconfigured run stops control. The static helper only sends position 1
 * to a top stage heater device. Exceptions from Exec are rethrown.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// 温度設定を制御するアクションアイテム
    /// </summary>
    public class ActionItemTemperature : ActionItem
    {
        private bool isStart;

        private ITemperature deviceTemperature;

        /// <summary>
        /// 温度制御フラグ
        /// </summary>
        public bool IsStart
        {
            get
            {
                return this.isStart;
            }
            set { this.isStart = value; }
        }

        /// <summary>
        /// 温度デバイスクラス
        /// </summary>
        public ITemperature DeviceTemperature
        {
            get
            {
                return this.deviceTemperature;
            }
            set { this.deviceTemperature = value; }
        }

        /// <summary>
        /// トップステージのパラメータを原点位置へリセット
        /// </summary>
        /// <param name="device"></param>
        public static void InitializeTopStageHeaterPosition(ITopStageHeater device)
        {
            // Passes position 1 to the given heater device; it does not depend on any instance
            // state.
            device.SetPos(1);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemTemperature()
        {
        }

        /// <summary>
        /// 温度制御フラグに応じてスタート、ストップを切り替える
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            try
            {
                // Reads the backing field, so IsStart as set before Exec decides between start and
                // stop.
                if (this.isStart)
                {
                    this.deviceTemperature.StartTemperatureControl();
                }
                else
                {
                    this.deviceTemperature.StopTemperatureControl();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return base.Exec();
        }
    }

}
