/*
 * Holds a snapshot of the instrument: shutdown flags, which incubator units are mounted and what
 * may be changed, the incubator's setting items and current readings, the XY stage speed, and the
 * camera cooling settings and readings. It is a plain serializable property bag with no behaviour,
 * so the code that fills it decides whether flags and values agree. Setting items start as fresh
 * empty objects, the current readings start null, and the three per-camera lists have no
 * initialiser and stay null until assigned, with nothing here keeping their lengths equal.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 装置の状態(搭載しているユニットなど)。測定の状態(MeasurementContext)と一緒に保存する。
    /// </summary>
    [Serializable]
    public class EquipmentStatus
    {
        /// <summary>シリアル通信の装置がダミー(応答を待たない)か</summary>
        public bool UseDummySerialDevice { get; set; }

        /// <summary>ライセンスの確認で装置を止めたか</summary>
        public bool IsLicenseLockShutDown { get; set; }

        /// <summary>外部制御からアプリケーションの終了を求められたか</summary>
        public bool IsExternalShutDown { get; set; }

        #region インキュベータ(環境制御)
        /// <summary>温度制御ユニットを搭載しているか</summary>
        public bool IsTemperatureControlUnitMounted { get; set; }

        /// <summary>CO2 制御ユニットを搭載しているか</summary>
        public bool IsCo2ControlUnitMounted { get; set; }

        /// <summary>湿度制御ユニットを搭載しているか</summary>
        public bool IsHumidityControlUnitMounted { get; set; }

        /// <summary>CO2 濃度を変えられるか</summary>
        public bool IsEditableCO2Concentration { get; set; }

        /// <summary>チャンバー(インキュベータの蓋)が付いているか</summary>
        public bool IsChamberMounted { get; set; }

        /// <summary>設定温度を変えられるか(環境制御パラメータが決める)</summary>
        public bool IsVariableTemperatureSettingEnabled { get; set; }

        /// <summary>給水のオン/オフを選べるか</summary>
        public bool IsWaterSupplySelectionEnabled { get; set; }

        /// <summary>
        /// Each setting item is created up front, so a new status never starts with a null item,
        /// though any setter may still assign null later.
        /// </summary>
        public BoolSettingItemBase IsTemperatureControlEnabled { get; set; } = new BoolSettingItemBase();

        public BoolSettingItemBase IsCO2ControlEnabled { get; set; } = new BoolSettingItemBase();

        /// <summary>
        /// Flow control has a setting item here but no mounted flag or editable flag of its own
        /// above.
        /// </summary>
        public BoolSettingItemBase IsFlowControlEnabled { get; set; } = new BoolSettingItemBase();

        public BoolSettingItemBase IsHumidityControlEnabled { get; set; } = new BoolSettingItemBase();

        /// <summary>
        /// This on/off item is separate from IsWaterSupplySelectionEnabled, which only says whether
        /// the choice may be changed.
        /// </summary>
        public BoolSettingItemBase IsWaterSupplyEnabled { get; set; } = new BoolSettingItemBase();

        /// <summary>設定温度[℃]</summary>
        public NumericSettingItemBase<decimal> ChamberTemperature_degree { get; set; } = new NumericSettingItemBase<decimal>();

        /// <summary>設定 CO2 濃度[%]</summary>
        public NumericSettingItemBase<decimal> CO2Concentration_percent { get; set; } = new NumericSettingItemBase<decimal>();

        /// <summary>設定 CO2 流量[ml/min]</summary>
        public NumericSettingItemBase<decimal> CO2Gasflow_mlPerMin { get; set; } = new NumericSettingItemBase<decimal>();

        /// <summary>現在温度の表示名</summary>
        public string CurrentTemperatureCaption { get; set; }

        /// <summary>現在温度[℃](読めていなければ null)</summary>
        public decimal? CurrentChamberTemperature_degree { get; set; }

        /// <summary>現在の CO2 濃度[%](制御していなければ null)</summary>
        public decimal? CurrentCO2Concentration_percent { get; set; }

        /// <summary>現在の CO2 流量[ml/min]</summary>
        public decimal? CurrentCO2Gasflow_mlPerMin { get; set; }

        /// <summary>レーザーユニット内の室温[℃](まだ読んでいなければ null)</summary>
        public decimal? CurrentRoomTemperature_degree { get; set; }
        #endregion

        /// <summary>XY ステージの速度番号</summary>
        public int XYStageSpeed { get; set; }

        #region カメラ
        /// <summary>カメラの冷却温度の設定項目</summary>
        public NumericSettingItemBase<decimal> CameraTemperature_degree { get; set; } = new NumericSettingItemBase<decimal>();

        /// <summary>カメラごとの冷却温度の設定値[℃]</summary>
        public List<decimal> SettingCameraTemperature_degree { get; set; }

        /// <summary>カメラごとの冷却温度の状態</summary>
        public List<string> CameraTemperatureStatus { get; set; }

        /// <summary>カメラごとの現在の冷却温度[℃]</summary>
        public List<decimal> CurrentCameraTemperature_degree { get; set; }
        #endregion
    }
}
