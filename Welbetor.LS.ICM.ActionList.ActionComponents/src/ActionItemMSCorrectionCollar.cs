/*
 * Holds an objective lens, a correction collar model and the MS correction collar device as
 * settable properties. Exec reads none of them and only returns base.Exec(), so running this
 * action has no device effect.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Ms補正リングのアクションアイテム（Ｍｓ搭載機拡張、ＩＭＣ用のアクション。)
    /// </summary>
    public class ActionItemMSCorrectionCollar : ActionItem
    {
        /// <summary>
        /// 使用する対物レンズ
        /// </summary>
        private ObjectiveLens objectiveLens;

        /// <summary>
        /// ＭＳ補正リングのデバイス、Ｍｓ搭載機拡張、ＩＭＣⅡで存在するデバイス
        /// </summary>
        private IMSCorrectionCollar deviceMSCC;

        /// <summary>
        /// 補正リング・モデル・クラス
        /// </summary>
        private CorrectionCollarModel ccModel;

        /// <summary>
        /// 使用する対物レンズ
        /// </summary>
        public ObjectiveLens ObjectiveLens { get { return this.objectiveLens; } set { this.objectiveLens = value; } }

        /// <summary>
        /// 補正リング・モデル・クラス
        /// </summary>
        public CorrectionCollarModel CcModel { get { return this.ccModel; } set { this.ccModel = value; } }

        /// <summary>
        /// Device property backed by deviceMSCC; the Exec override does not read it.
        /// </summary>
        public IMSCorrectionCollar DeviceMSCC { get { return this.deviceMSCC; } set { this.deviceMSCC = value; } }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemMSCorrectionCollar()
        {
        }

        /// <summary>
        /// アクション
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            // Index and properties are not read; the result is whatever base.Exec() returns.
            return base.Exec();
        }
    }
}
