/*
 * Before entering the current WAFSi's well, compares that well's centre with the one stored in
 * FieldStageWrap. If the well has changed, it asks ZPosDownWhenWellMoving, passing the old and new
 * centres, whether to lower Z. If so, Z moves to FIRST and the AF zero position is cleared. The
 * new centre is then recorded.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using static Welbetor.LS.ICM.Devices.DeviceInterface.IZMotor;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>ウエル移動</summary>
    public class ActionItemWell : ActionItem
    {
        private IZMotor deviceZMotor;
        public IZMotor DeviceZMotor { get { return deviceZMotor; } set { deviceZMotor = value; } }

        public Func<WAFSi> GetCurrentWAFSi;

        /// <summary>ウエルが移動したとき、Zを下げるかの関数</summary>
        public Func<Coord, Coord, bool> ZPosDownWhenWellMoving { get; set; }
        private bool zPosDownWhenWellMoving = true;

        /// <summary> アクションを開始する処理
        ///           アクションアイテムごとに具体的な処理を記述します。　
        /// </summary>
        public override ExecResult Exec(int index)
        {
            // GetCurrentWAFSi and ZPosDownWhenWellMoving must both be assigned before Exec.
            WAFSi aWAFSi = this.GetCurrentWAFSi();

            // Wellが異なるとき
            if (FieldStageWrap.WellCenterOffset_mm != aWAFSi.Well.CenterCoord)
            {
                // Zを下げる場合は、Zを移動してAF基準位置をクリアする
                if (ZPosDownWhenWellMoving(FieldStageWrap.WellCenterOffset_mm, aWAFSi.Well.CenterCoord))
                {
                    DeviceZMotor.SetPos(Z_Pos.FIRST);
                    // Set to null rather than recomputed.
                    ZPositionMotorWrap.CurrentFieldsAFZeroPosition_mm = null;
                }
                // Recorded whether or not Z moved, so a later call for the same well skips this
                // block.
                FieldStageWrap.WellCenterOffset_mm = aWAFSi.Well.CenterCoord;
            }

            return base.Exec();
        }
    }
}
