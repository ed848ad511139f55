/*
 * Sets the stage speed with argument 0 to the Speed property on each Exec. Exceptions are
 * rethrown.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// ステージのスピードを設定するアクションアイテム
    /// </summary>
    public class ActionItemStageSpeed : ActionItem
    {
        /// <summary>
        /// ステージデバイスクラス
        /// </summary>
        public IStage DeviceStage { get; set; }

        /// <summary>
        /// スピード設定したい数値
        /// </summary>
        public int Speed { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemStageSpeed()
        {

        }

        /// <summary>
        /// ステージの速度を設定するアクションアイテム
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            try
            {
                // Speed defaults to 0 when never assigned, and the value is passed on without a
                // range check.
                DeviceStage.SetSpeed(0, this.Speed);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return base.Exec();
        }
    }
}
