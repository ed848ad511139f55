/*
 * Switches the objective lens when the revolver's reported position differs from the target lens's
 * RevolverPosition. It parks Z at INITIAL, rotates the revolver, optionally moves Z to FIRST and,
 * when a temperature control unit is mounted, points the temperature reference at the new
 * position. Any exception clears RevolverModel.CurrentObjectiveLens and is rethrown. The current
 * lens in the model is set only when IsAllowChangingModel is true, and this happens even when no
 * rotation was needed. Every device and model comes in through properties and must be assigned
 * before Exec.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using static Welbetor.LS.ICM.Devices.DeviceInterface.IZMotor;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>対物レンズを切り替え</summary>
	public class ActionItemMSRevolver : ActionItem
    {
        private ObjectiveLens objectiveLens;
        private MSRevolverModel revolverModel;
        private IMSRevolver deviceMSRevolver;
        private IZMotor deviceZMotor;
        private ITemperature deviceTempetature;
        private bool temperatureControlUnitMounted;

        #region プロパティ
        public ObjectiveLens ObjectiveLens { get { return objectiveLens; } set { objectiveLens = value; } }
        public MSRevolverModel RevolverModel { get { return revolverModel; } set { revolverModel = value; } }
        public IMSRevolver DeviceMSRevolver { get { return deviceMSRevolver; } set { deviceMSRevolver = value; } }
        public IZMotor DeviceZMotor { get { return deviceZMotor; } set { deviceZMotor = value; } }
        public ITemperature DeviceTempetature { get { return deviceTempetature; } set { deviceTempetature = value; } }
        public bool TemperatureControlUnitMounted { get { return temperatureControlUnitMounted; } set { temperatureControlUnitMounted = value; } }

        public bool IsAllowMovingZFirstPos { get; set; }
        public bool IsAllowChangingModel { get; set; }
        #endregion

        /// <summary>対物レンズを切り替え</summary>
        public override ExecResult Exec(int index)
        {
            try
            {
                // 現在の位置と目標位置を比較して、異なるならば切り替え処理を行う
                if (this.ObjectiveLens.RevolverPosition != this.DeviceMSRevolver.GetPos())
                {
                    // 対物レンズの回転ハンドルを原点に移動
                    // 対物レンズを回転
                    // スライドホルダを安全な原点位置に移動
                    this.DeviceZMotor.SetPos(Z_Pos.INITIAL);
                    // Z has already been sent to INITIAL on the line above, so the revolver turns
                    // only after the stage is at its safe position.
                    this.DeviceMSRevolver.SetPos(this.ObjectiveLens.RevolverPosition.Value);
                    if (this.IsAllowMovingZFirstPos)
                    {
                        // FIRST is reached only after the rotation has finished, and only when the
                        // caller allows it.
                        this.DeviceZMotor.SetPos(Z_Pos.FIRST);
                    }

                    if (this.temperatureControlUnitMounted)
                    {
                        // Channel 1 is always used, with the new revolver position as the second
                        // argument.
                        this.deviceTempetature.SetDARefTemperatureChannel(1, this.objectiveLens.RevolverPosition.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                // Nulls the current lens so that, after a failed switch, the model does not report
                // a lens that may not be in place.
                this.RevolverModel.CurrentObjectiveLens = null;

                throw ex;
            }

            // フラグが立っている場合は、この処理内でモデルを変更する
            // フラグがオフならば、｢もうすぐ観察するレンズ｣のlensと同じレンズを切り替えてる途中はモデル変更しない
            // (同じ物理位置かつ対物レンズ名が異なる場合のzPos退避位置を保持するデータのコンフリクトを防ぐため)
            if (this.IsAllowChangingModel)
            {
                // Runs after the try block, so a thrown exception never reaches this assignment.
                this.RevolverModel.CurrentObjectiveLens = this.ObjectiveLens;
            }

            return base.Exec();
        }
    }
}
