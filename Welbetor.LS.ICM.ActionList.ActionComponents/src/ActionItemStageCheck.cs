/*
 * Reads the interlock state and, when GetInterlock returns anything other than 1, reads the stage
 * position and sets it again. An interlock value of 1 skips the stage entirely. Exceptions are
 * rethrown.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// ステージの位置を取得し、再設定するアクションアイテム
    /// </summary>
    public class ActionItemStageCheck : ActionItem
    {
        private IStage deviceStage;

        //ステージデバイス
        public IStage DeviceStage
        {
            get
            {
                return this.deviceStage;
            }
            set { this.deviceStage = value; }
        }

        //ユーティリティデバイス
        public IUtility DeviceUtility { get; set; }

        //コンストラクタ
        public ActionItemStageCheck()
        {

        }

        //インターロックが掛かっていなければステージの位置を取得し、再設定
        public override ExecResult Exec(int index)
        {
            try
            {
                //インターロック状態
                int interlock = DeviceUtility.GetInterlock();

                // True for every interlock value except 1.
                if (interlock == 1 ? false : true)
                {
                    // The list from GetMove(0) must hold at least two entries: X first, then Y.
                    List<int> list = this.DeviceStage.GetMove(0);
                    int xPos = list[0];
                    int yPos = list[1];

                    // The position just read is sent back unchanged.
                    this.DeviceStage.SetMove(0, xPos, yPos);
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
