/*
 * Holds an equipment configuration, a temperature device and a Mode, which defaults to
 * ObjectiveLens. Exec reads none of these and only returns base.Exec(), so running it has no
 * device effect.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// 温度コントローラのEPROMから対物レンズの保存情報を読み込む温度コントローラアクションアイテム
    /// （温調デバイスのEEPROMにある対物情報を使用するため、Utilityはない）
    /// </summary>
    public class ActionItemTemperatureRomSet : ActionItem
    {
        private ITemperature deviceTemperature;

        /// <summary>
        /// 機器構成管理クラス
        /// </summary>
        public EquipmentConfiguration EquipmentConfiguration
        {
            get
            {
                return this.equipmentConfiguration;
            }
            set { this.equipmentConfiguration = value; }
        }
        private EquipmentConfiguration equipmentConfiguration;

        /// <summary>
        /// モードの設定
        /// </summary>
        public RomMode Mode
        {
            get
            {
                return this.mode;
            }
            set { this.mode = value; }
        }
        /// <summary>
        /// ObjectiveLens is the default until Mode is assigned.
        /// </summary>
        private RomMode mode = RomMode.ObjectiveLens;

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
        /// モードの種類
        /// </summary>
        public enum RomMode
        {
            /// <summary>
            /// ObjectiveLens is explicitly 0, so StageIncubator takes the value 1.
            /// </summary>
            ObjectiveLens = 0,
            StageIncubator,

        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemTemperatureRomSet()
        {

        }

        /// <summary>
        /// アクション
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            // The index, Mode and devices are not read; the result is whatever base.Exec()
            // returns.
            return base.Exec();
        }
    }
}
