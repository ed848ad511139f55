/*
 * Reads the stage speed with argument 0 and passes it to the CurrentSpeedObtained callback.
 * Exceptions are rethrown.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// ステージスピードを取得するアクションアイテム
    /// </summary>
    public class ActionItemStageSpeedRead : ActionItem
    {
        /// <summary>
        /// ステージデバイスクラス
        /// </summary>
        public IStage DeviceStage { get; set; }

        /// <summary>
        /// ストラテジー後に返すステージの速度
        /// </summary>
        public Action<int> CurrentSpeedObtained { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemStageSpeedRead()
        {

        }

        /// <summary>
        /// ステージの速度を受け取るアクションアイテム
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            try
            {
                int speed = DeviceStage.GetSpeed(0);
                // If the callback is not set, the call throws a NullReferenceException, which is
                // rethrown.
                CurrentSpeedObtained(speed);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return base.Exec();
        }
    }
}
