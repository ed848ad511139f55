/*
 * Reads the stage's mechanical origin pulses for motors 1 and 2, converts them to mm and stores
 * them as the static FieldStageWrap.StageCenter_mm. Any later reader of that value sees the result
 * of the most recent run. Exceptions are rethrown.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// ステージのメカニカルオリジンを取得するアクションアイテム
    /// </summary>
    public class ActionItemStage : ActionItem
    {
        /// <summary>
        /// ユーティリティデバイスクラス
        /// </summary>
        private IUtility deviceUtility;

        /// <summary>
        /// ユーティリティデバイスクラス
        /// </summary>
        public IUtility DeviceUtility
        {
            get
            {
                return this.deviceUtility;
            }
            set { this.deviceUtility = value; }
        }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemStage()
        {

        }

        /// <summary>
        /// ステージのメカニカルオリジンを取得する機能
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            try
            {
                int xOrg = this.DeviceUtility.GetMotorPosPulse(1, 1);
                int yOrg = this.DeviceUtility.GetMotorPosPulse(2, 1);
                // Pulses times µm per pulse, divided by 1000: if MicronParPulse were 1, 50000
                // pulses would give 50 mm.
                decimal x_mm = xOrg * FieldStageWrap.MicronParPulse / 1000.0M;
                decimal y_mm = yOrg * FieldStageWrap.MicronParPulse / 1000.0M;

                Coord centerMm = new Coord();
                centerMm.X = x_mm;
                centerMm.Y = y_mm;
                // A new Coord is assigned each run, replacing the previous stage center.
                FieldStageWrap.StageCenter_mm = centerMm;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return base.Exec();
        }

    }
}
