using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Specified構文に属する環境制御装置関連アクセッサ
    /// </summary>
    public interface IEnvironmentControlParameterAccessor
    {
        /// <summary>
        /// 温度制御スイッチ
        /// </summary>
        BoolSettingItemBase IsTemperatureControlEnabled { get; }

        /// <summary>
        /// 培養温度
        /// </summary>
        NumericSettingItemBase<decimal> ChamberTemperature_degree { get; }

        /// <summary>
        /// CO2濃度制御スイッチ
        /// </summary>
        BoolSettingItemBase IsCO2ControlEnabled { get; }

        /// <summary>
        /// ガス流量制御スイッチ
        /// </summary>
        BoolSettingItemBase IsFlowControlEnabled { get; }

        /// <summary>
        /// CO2濃度(%)設定値
        /// </summary>
        NumericSettingItemBase<decimal> CO2Concentration_percent { get; }

        /// <summary>
        /// 流量(ml/min)設定値
        /// </summary>
        NumericSettingItemBase<decimal> CO2Gasflow_mlPerMin { get; }

        /// <summary>
        /// Reports whether the chamber temperature setting may be changed, as opposed to the on or
        /// off switch above.
        /// </summary>
        bool IsVariableTemperatureSettingEnabled { get; }


        /// <summary>
        /// Hardware presence flags. The tube pump type below is meaningful only when a tube pump is
        /// mounted.
        /// </summary>
        bool IsChamberMounted { get; }
        bool IsTubePumpMounted { get; }
        ETubePumpType TubePumpType { get; }

        /// <summary>
        /// Switch for water supply, held as a setting item like the other switches so it can be
        /// copied with CopyBoolSettingItem.
        /// </summary>
        BoolSettingItemBase IsWaterSupplyEnabled { get; }

        /// <summary>
        /// Tells whether the user may choose to turn water supply on or off.
        /// </summary>
        bool IsWaterSupplySelectionEnabled { get; }

        /// <summary>
        /// 現在温度表示テキスト
        /// </summary>
        string CurrentTemperatureCaption { get; }

        /// <summary>
        /// CO2 の流量制御を表示するか(表が決めていなければ null)
        /// </summary>
        bool? IsCO2FlowControlVisible { get; }

        /// <summary>
        /// パラメータコピー(数値パラメータ)
        /// </summary>
        /// <param name="dst">コピー先</param>
        /// <param name="src">コピー元</param>
        void CopyNumeriSettingItem(NumericSettingItemBase<decimal> dst, NumericSettingItemBase<decimal> src);

        /// <summary>
        ///　パラメータコピー(オンオフパラメータ)
        /// </summary>
        /// <param name="dst">コピー先</param>
        /// <param name="src">コピー元</param>
        void CopyBoolSettingItem(BoolSettingItemBase dst, BoolSettingItemBase src);
    }
}
